namespace EliteG19s.Windows.Controls.StepEditors
{
    public partial class DelayEditor
    {
        private System.Windows.Forms.NumericUpDown numDelay;
        private System.Windows.Forms.Label lblDelay;

        private void InitializeComponent()
        {
            this.lblDelay = new System.Windows.Forms.Label();
            this.numDelay = new System.Windows.Forms.NumericUpDown();
            this.numDelay.BeginInit();
            this.SuspendLayout();
            //
            // lblDelay
            //
            this.lblDelay.AutoSize = true;
            this.lblDelay.Location = new System.Drawing.Point(3, 6);
            this.lblDelay.Name = "lblDelay";
            this.lblDelay.Size = new System.Drawing.Size(88, 20);
            this.lblDelay.TabIndex = 0;
            this.lblDelay.Text = "Delay (ms):";
            //
            // numDelay
            //
            this.numDelay.BackColor = System.Drawing.Color.FromArgb(29, 16, 14);
            this.numDelay.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.numDelay.Location = new System.Drawing.Point(108, 0);
            this.numDelay.Maximum = new decimal(new int[] { 60000, 0, 0, 0 });
            this.numDelay.Name = "numDelay";
            this.numDelay.Size = new System.Drawing.Size(173, 26);
            this.numDelay.TabIndex = 1;
            this.numDelay.Value = new decimal(new int[] { 100, 0, 0, 0 });
            //
            // DelayEditor
            //
            this.BackColor = System.Drawing.Color.FromArgb(10, 8, 9);
            this.Controls.Add(this.numDelay);
            this.Controls.Add(this.lblDelay);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
            this.Name = "DelayEditor";
            this.Size = new System.Drawing.Size(284, 30);
            this.numDelay.EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
