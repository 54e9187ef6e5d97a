namespace EliteG19s.Windows.Controls.StepEditors
{
    partial class DefaultMacroEditor
    {
        private System.Windows.Forms.ComboBox cmbMacro;
        private System.Windows.Forms.Label lblMacro;

        private void InitializeComponent()
        {
            this.lblMacro = new System.Windows.Forms.Label();
            this.cmbMacro = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // lblMacro
            // 
            this.lblMacro.AutoSize = true;
            this.lblMacro.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.lblMacro.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.lblMacro.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.lblMacro.Location = new System.Drawing.Point(3, 6);
            this.lblMacro.Name = "lblMacro";
            this.lblMacro.Size = new System.Drawing.Size(57, 20);
            this.lblMacro.TabIndex = 0;
            this.lblMacro.Text = "Macro:";
            // 
            // cmbMacro
            // 
            this.cmbMacro.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.cmbMacro.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.cmbMacro.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cmbMacro.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.cmbMacro.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMacro.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmbMacro.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.cmbMacro.ForeColor = System.Drawing.Color.FromArgb(238, 118, 0);
            this.cmbMacro.FormattingEnabled = true;
            this.cmbMacro.Location = new System.Drawing.Point(67, 3);
            this.cmbMacro.Name = "cmbMacro";
            this.cmbMacro.Size = new System.Drawing.Size(230, 28);
            this.cmbMacro.TabIndex = 1;
            // 
            // DefaultMacroEditor
            // 
            this.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.Controls.Add(this.cmbMacro);
            this.Controls.Add(this.lblMacro);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.Name = "DefaultMacroEditor";
            this.Size = new System.Drawing.Size(300, 35);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
