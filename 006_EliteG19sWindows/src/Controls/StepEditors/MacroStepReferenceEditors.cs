/*
 * Two StepEditorBase controls each map one kind of macro step to and from WinForms inputs. SetStep
 * copies a matching step's fields into the controls and ignores any other step type. GetStep
 * builds a new step from whatever the controls hold at that moment. The first editor covers a
 * panel choice and a tab index; the second covers an application path and its arguments, and its
 * browse dialog can fill in the path.
 */
using EliteG19s.Macros;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EliteG19s.Windows.Controls.StepEditors
{
    /// <summary>
    /// Reference editor for opening one cockpit panel tab.
    /// </summary>
    public class OpenPanelTabEditor : StepEditorBase
    {
        private Label lblPanel;
        private ComboBox cmbPanel;
        private Label lblIndex;
        private NumericUpDown numIndex;

        public OpenPanelTabEditor()
        {
            InitializeComponent();
            // The panel list is bound only at run time, so the designer never has to evaluate the
            // enum.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
                cmbPanel.DataSource = Enum.GetValues<MacroPanel>();
        }

        private void InitializeComponent()
        {
            lblPanel = new Label();
            cmbPanel = new ComboBox();
            lblIndex = new Label();
            numIndex = new NumericUpDown();
            ((ISupportInitialize)numIndex).BeginInit();
            SuspendLayout();
            // lblPanel
            lblPanel.AutoSize = true;
            lblPanel.BackColor = Color.FromArgb(29, 16, 14);
            lblPanel.ForeColor = Color.FromArgb(255, 127, 0);
            lblPanel.Location = new Point(3, 6);
            lblPanel.Name = "lblPanel";
            lblPanel.Size = new Size(47, 20);
            lblPanel.TabIndex = 0;
            lblPanel.Text = "Panel:";
            // cmbPanel
            cmbPanel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            cmbPanel.BackColor = Color.FromArgb(29, 16, 14);
            cmbPanel.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPanel.FlatStyle = FlatStyle.Flat;
            cmbPanel.ForeColor = Color.FromArgb(255, 127, 0);
            cmbPanel.Location = new Point(153, 3);
            cmbPanel.Name = "cmbPanel";
            cmbPanel.Size = new Size(295, 28);
            cmbPanel.TabIndex = 1;
            // lblIndex
            lblIndex.AutoSize = true;
            lblIndex.BackColor = Color.FromArgb(29, 16, 14);
            lblIndex.ForeColor = Color.FromArgb(255, 127, 0);
            lblIndex.Location = new Point(3, 38);
            lblIndex.Name = "lblIndex";
            lblIndex.Size = new Size(110, 20);
            lblIndex.TabIndex = 2;
            lblIndex.Text = "Tab Index (0+):";
            // numIndex
            numIndex.BackColor = Color.FromArgb(29, 16, 14);
            numIndex.ForeColor = Color.FromArgb(255, 127, 0);
            numIndex.Location = new Point(153, 36);
            numIndex.Maximum = new decimal(new int[] { 31, 0, 0, 0 });
            numIndex.Name = "numIndex";
            numIndex.Size = new Size(120, 26);
            numIndex.TabIndex = 3;
            // OpenPanelTabEditor
            this.BackColor = Color.FromArgb(29, 16, 14);
            Controls.Add(numIndex);
            Controls.Add(lblIndex);
            Controls.Add(cmbPanel);
            Controls.Add(lblPanel);
            this.Font = new Font("Microsoft Sans Serif", 12F);
            this.ForeColor = Color.FromArgb(255, 127, 0);
            Name = "OpenPanelTabEditor";
            Size = new Size(451, 70);
            ((ISupportInitialize)numIndex).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        public override void SetStep(ActionStep step)
        {
            if (step is OpenPanelTabActionStep tabStep)
            {
                cmbPanel.SelectedItem = tabStep.Panel;
                // Assigning Value outside Minimum..Maximum throws, so the stored index is clamped
                // to the up-down's 0 to 31 range first; an index of 40 is shown as 31.
                numIndex.Value = Math.Max(numIndex.Minimum, Math.Min(numIndex.Maximum, tabStep.Index));
            }
        }

        public override ActionStep GetStep()
        {
            // If nothing is selected, the panel falls back to the enum's default value instead of
            // failing.
            return new OpenPanelTabActionStep
            {
                Panel = cmbPanel.SelectedItem is MacroPanel p ? p : default,
                Index = (int)numIndex.Value,
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lblPanel?.Dispose();
                cmbPanel?.Dispose();
                lblIndex?.Dispose();
                numIndex?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Reference editor for launching an application.
    /// </summary>
    public class RunApplicationEditor : StepEditorBase
    {
        private Label lblFileName;
        private TextBox txtFileName;
        private Button btnBrowse;
        private Label lblArguments;
        private TextBox txtArguments;

        public RunApplicationEditor()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            lblFileName = new Label();
            txtFileName = new TextBox();
            btnBrowse = new Button();
            lblArguments = new Label();
            txtArguments = new TextBox();
            SuspendLayout();
            // 
            // lblFileName
            // 
            lblFileName.AutoSize = true;
            lblFileName.BackColor = Color.FromArgb(29, 16, 14);
            lblFileName.ForeColor = Color.FromArgb(255, 127, 0);
            lblFileName.Location = new Point(3, 6);
            lblFileName.Name = "lblFileName";
            lblFileName.Size = new Size(91, 20);
            lblFileName.TabIndex = 0;
            lblFileName.Text = "Application:";
            // 
            // txtFileName
            // 
            txtFileName.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            txtFileName.BackColor = Color.FromArgb(29, 16, 14);
            txtFileName.ForeColor = Color.FromArgb(255, 127, 0);
            txtFileName.Location = new Point(100, 3);
            txtFileName.Name = "txtFileName";
            txtFileName.Size = new Size(269, 26);
            txtFileName.TabIndex = 1;
            // 
            // btnBrowse
            // 
            btnBrowse.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            btnBrowse.BackColor = Color.FromArgb(29, 16, 14);
            btnBrowse.FlatAppearance.BorderColor = Color.FromArgb(255, 127, 0);
            btnBrowse.FlatStyle = FlatStyle.Flat;
            btnBrowse.ForeColor = Color.FromArgb(255, 127, 0);
            btnBrowse.Location = new Point(372, 2);
            btnBrowse.Margin = new Padding(0);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new Size(46, 27);
            btnBrowse.TabIndex = 2;
            btnBrowse.Text = "...";
            btnBrowse.UseVisualStyleBackColor = false;
            btnBrowse.Click += BtnBrowse_Click;
            // 
            // lblArguments
            // 
            lblArguments.AutoSize = true;
            lblArguments.BackColor = Color.FromArgb(29, 16, 14);
            lblArguments.ForeColor = Color.FromArgb(255, 127, 0);
            lblArguments.Location = new Point(3, 38);
            lblArguments.Name = "lblArguments";
            lblArguments.Size = new Size(91, 20);
            lblArguments.TabIndex = 3;
            lblArguments.Text = "Arguments:";
            // 
            // txtArguments
            // 
            txtArguments.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            txtArguments.BackColor = Color.FromArgb(29, 16, 14);
            txtArguments.ForeColor = Color.FromArgb(255, 127, 0);
            txtArguments.Location = new Point(100, 35);
            txtArguments.Name = "txtArguments";
            txtArguments.Size = new Size(318, 26);
            txtArguments.TabIndex = 4;
            // 
            // RunApplicationEditor
            // 
            this.BackColor = Color.FromArgb(29, 16, 14);
            Controls.Add(txtArguments);
            Controls.Add(lblArguments);
            Controls.Add(btnBrowse);
            Controls.Add(txtFileName);
            Controls.Add(lblFileName);
            this.Font = new Font("Microsoft Sans Serif", 12F);
            this.ForeColor = Color.FromArgb(255, 127, 0);
            Name = "RunApplicationEditor";
            Size = new Size(422, 60);
            ResumeLayout(false);
            PerformLayout();
        }
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "Executables (*.exe)|*.exe|All files (*.*)|*.*"
            };
            // The path is replaced only when the user confirms; cancelling leaves the typed text
            // untouched.
            if (dialog.ShowDialog() == DialogResult.OK)
                txtFileName.Text = dialog.FileName;
        }

        public override void SetStep(ActionStep step)
        {
            if (step is RunApplicationActionStep runApp)
            {
                txtFileName.Text = runApp.FileName;
                txtArguments.Text = runApp.Arguments;
            }
        }

        public override ActionStep GetStep()
        {
            // Both strings pass through as typed, with no trimming and no check that the file
            // exists.
            return new RunApplicationActionStep
            {
                FileName = txtFileName.Text,
                Arguments = txtArguments.Text
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lblFileName?.Dispose();
                txtFileName?.Dispose();
                btnBrowse?.Dispose();
                lblArguments?.Dispose();
                txtArguments?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    
}
