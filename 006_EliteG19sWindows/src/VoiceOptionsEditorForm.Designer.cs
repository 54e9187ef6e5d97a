using System.Drawing;
using System.Windows.Forms;

namespace EliteG19s.Windows
{
    partial class VoiceOptionsEditorForm
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblEnabled;
        private Label lblMinPitch;
        private Label lblMaxPitch;
        private Label lblMinRate;
        private Label lblMaxRate;
        private EliteCheckBox chkEnabled;
        private NumericUpDown numMinPitch;
        private NumericUpDown numMaxPitch;
        private NumericUpDown numMinRate;
        private NumericUpDown numMaxRate;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lblEnabled = new System.Windows.Forms.Label();
            this.lblMinPitch = new System.Windows.Forms.Label();
            this.lblMaxPitch = new System.Windows.Forms.Label();
            this.lblMinRate = new System.Windows.Forms.Label();
            this.lblMaxRate = new System.Windows.Forms.Label();
            this.chkEnabled = new EliteCheckBox();
            this.numMinPitch = new System.Windows.Forms.NumericUpDown();
            this.numMaxPitch = new System.Windows.Forms.NumericUpDown();
            this.numMinRate = new System.Windows.Forms.NumericUpDown();
            this.numMaxRate = new System.Windows.Forms.NumericUpDown();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numMinPitch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxPitch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMinRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxRate)).BeginInit();
            this.SuspendLayout();
            // 
            // lblEnabled
            // 
            this.lblEnabled.AutoSize = true;
            this.lblEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblEnabled.Location = new System.Drawing.Point(12, 14);
            this.lblEnabled.Name = "lblEnabled";
            this.lblEnabled.Size = new System.Drawing.Size(68, 20);
            this.lblEnabled.TabIndex = 0;
            this.lblEnabled.Text = "Enabled";
            // 
            // lblMinPitch
            // 
            this.lblMinPitch.AutoSize = true;
            this.lblMinPitch.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMinPitch.Location = new System.Drawing.Point(12, 50);
            this.lblMinPitch.Name = "lblMinPitch";
            this.lblMinPitch.Size = new System.Drawing.Size(73, 20);
            this.lblMinPitch.TabIndex = 2;
            this.lblMinPitch.Text = "Min Pitch";
            // 
            // lblMaxPitch
            // 
            this.lblMaxPitch.AutoSize = true;
            this.lblMaxPitch.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMaxPitch.Location = new System.Drawing.Point(12, 86);
            this.lblMaxPitch.Name = "lblMaxPitch";
            this.lblMaxPitch.Size = new System.Drawing.Size(77, 20);
            this.lblMaxPitch.TabIndex = 4;
            this.lblMaxPitch.Text = "Max Pitch";
            // 
            // lblMinRate
            // 
            this.lblMinRate.AutoSize = true;
            this.lblMinRate.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMinRate.Location = new System.Drawing.Point(12, 122);
            this.lblMinRate.Name = "lblMinRate";
            this.lblMinRate.Size = new System.Drawing.Size(73, 20);
            this.lblMinRate.TabIndex = 6;
            this.lblMinRate.Text = "Min Rate";
            // 
            // lblMaxRate
            // 
            this.lblMaxRate.AutoSize = true;
            this.lblMaxRate.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMaxRate.Location = new System.Drawing.Point(12, 158);
            this.lblMaxRate.Name = "lblMaxRate";
            this.lblMaxRate.Size = new System.Drawing.Size(77, 20);
            this.lblMaxRate.TabIndex = 8;
            this.lblMaxRate.Text = "Max Rate";
            // 
            // chkEnabled
            // 
            this.chkEnabled.BackColor = System.Drawing.Color.Transparent;
            this.chkEnabled.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.chkEnabled.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.chkEnabled.Location = new System.Drawing.Point(150, 12);
            this.chkEnabled.Name = "chkEnabled";
            this.chkEnabled.Size = new System.Drawing.Size(24, 24);
            this.chkEnabled.TabIndex = 1;
            // 
            // numMinPitch
            // 
            this.numMinPitch.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numMinPitch.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numMinPitch.DecimalPlaces = 2;
            this.numMinPitch.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numMinPitch.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.numMinPitch.Location = new System.Drawing.Point(150, 48);
            this.numMinPitch.Maximum = new decimal(new int[] { 1, 0, 0, 65536 });
            this.numMinPitch.Minimum = new decimal(new int[] { 1, 0, 0, -2147418112 });
            this.numMinPitch.Name = "numMinPitch";
            this.numMinPitch.Size = new System.Drawing.Size(120, 26);
            this.numMinPitch.TabIndex = 3;
            // 
            // numMaxPitch
            // 
            this.numMaxPitch.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numMaxPitch.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numMaxPitch.DecimalPlaces = 2;
            this.numMaxPitch.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numMaxPitch.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.numMaxPitch.Location = new System.Drawing.Point(150, 84);
            this.numMaxPitch.Maximum = new decimal(new int[] { 1, 0, 0, 65536 });
            this.numMaxPitch.Minimum = new decimal(new int[] { 1, 0, 0, -2147418112 });
            this.numMaxPitch.Name = "numMaxPitch";
            this.numMaxPitch.Size = new System.Drawing.Size(120, 26);
            this.numMaxPitch.TabIndex = 5;
            // 
            // numMinRate
            // 
            this.numMinRate.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numMinRate.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numMinRate.DecimalPlaces = 2;
            this.numMinRate.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numMinRate.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.numMinRate.Location = new System.Drawing.Point(150, 120);
            this.numMinRate.Maximum = new decimal(new int[] { 15, 0, 0, 131072 });
            this.numMinRate.Minimum = new decimal(new int[] { 5, 0, 0, -2147352576 });
            this.numMinRate.Name = "numMinRate";
            this.numMinRate.Size = new System.Drawing.Size(120, 26);
            this.numMinRate.TabIndex = 7;
            // 
            // numMaxRate
            // 
            this.numMaxRate.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numMaxRate.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numMaxRate.DecimalPlaces = 2;
            this.numMaxRate.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numMaxRate.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.numMaxRate.Location = new System.Drawing.Point(150, 156);
            this.numMaxRate.Maximum = new decimal(new int[] { 15, 0, 0, 131072 });
            this.numMaxRate.Minimum = new decimal(new int[] { 5, 0, 0, -2147352576 });
            this.numMaxRate.Name = "numMaxRate";
            this.numMaxRate.Size = new System.Drawing.Size(120, 26);
            this.numMaxRate.TabIndex = 9;
            // 
            // btnOk
            // 
            this.btnOk.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.FlatAppearance.BorderSize = 0;
            this.btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnOk.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.btnOk.Location = new System.Drawing.Point(210, 204);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(90, 34);
            this.btnOk.TabIndex = 10;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = false;
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.btnCancel.Location = new System.Drawing.Point(312, 204);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 34);
            this.btnCancel.TabIndex = 11;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            // 
            // VoiceOptionsEditorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(10, 8, 9);
            this.ClientSize = new System.Drawing.Size(420, 264);
            this.Controls.Add(this.lblEnabled);
            this.Controls.Add(this.chkEnabled);
            this.Controls.Add(this.lblMinPitch);
            this.Controls.Add(this.numMinPitch);
            this.Controls.Add(this.lblMaxPitch);
            this.Controls.Add(this.numMaxPitch);
            this.Controls.Add(this.lblMinRate);
            this.Controls.Add(this.numMinRate);
            this.Controls.Add(this.lblMaxRate);
            this.Controls.Add(this.numMaxRate);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VoiceOptionsEditorForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Edit Voice Profile";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.numMinPitch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxPitch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMinRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxRate)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
