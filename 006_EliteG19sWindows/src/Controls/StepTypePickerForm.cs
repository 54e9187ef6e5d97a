/*
 * Dialog that lists every StepType value in a drop-down and exposes the chosen value through
 * SelectedType. The OK button records the selection and closes the dialog with an OK result
 * through its DialogResult. Enter maps to OK and Escape maps to Cancel. SelectedType keeps its
 * default value unless OK is clicked.
 */
using EliteG19s.Macros;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EliteG19s.Windows.Controls
{
    public class StepTypePickerForm : Form
    {
        private ComboBox cmbType;
        private Button btnOK;
        private Button btnCancel;
        private Label lblPrompt;

        public StepType SelectedType { get; private set; }

        public StepTypePickerForm()
        {
            InitializeComponent();
            ApplyTheme();
            // Binding to the enum array makes each item a StepType that the OK handler casts back,
            // and selecting index 0 means an item is already chosen when OK is pressed.
            cmbType.DataSource = Enum.GetValues(typeof(StepType));
            cmbType.SelectedIndex = 0;

        }

        private void ApplyTheme()
        {
            Color background = Color.FromArgb(29, 16, 14);
            Color foreground = Color.FromArgb(255, 127, 0);

            BackColor = background;
            ForeColor = foreground;

            // Only direct children are themed, and this form's controls are all direct children.
            foreach (Control child in Controls)
            {
                ApplyThemeToControl(child, background, foreground);
            }
        }

        private void ApplyThemeToControl(Control c, Color backColor, Color foreColor)
        {
            c.BackColor = backColor;
            c.ForeColor = foreColor;

            switch (c)
            {
                case Button button:
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderSize = 0;
                    break;
                case ComboBox comboBox:
                    comboBox.FlatStyle = FlatStyle.Flat;
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                cmbType?.Dispose();
                btnOK?.Dispose();
                btnCancel?.Dispose();
                lblPrompt?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblPrompt = new Label();
            cmbType = new ComboBox();
            btnOK = new Button();
            btnCancel = new Button();
            SuspendLayout();
            // 
            // lblPrompt
            // 
            lblPrompt.AutoSize = true;
            lblPrompt.Location = new Point(12, 9);
            lblPrompt.Name = "lblPrompt";
            lblPrompt.Size = new Size(106, 13);
            lblPrompt.TabIndex = 0;
            lblPrompt.Text = "Select type of step:";
            // 
            // cmbType
            // 
            cmbType.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbType.FormattingEnabled = true;
            cmbType.Location = new Point(15, 25);
            cmbType.Name = "cmbType";
            cmbType.Size = new Size(257, 21);
            cmbType.TabIndex = 1;
            // 
            // btnOK
            // 
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(116, 60);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(75, 23);
            btnOK.TabIndex = 2;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += BtnOK_Click;
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(197, 60);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            // 
            // StepTypePickerForm
            // 
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(284, 95);
            Controls.Add(btnCancel);
            Controls.Add(btnOK);
            Controls.Add(cmbType);
            Controls.Add(lblPrompt);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "StepTypePickerForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Add Step";
            ResumeLayout(false);
            PerformLayout();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Set inside the click handler, so the value is in place before ShowDialog returns OK;
            // Cancel leaves it unchanged.
            SelectedType = (StepType)cmbType.SelectedItem;
        }
    }
}
