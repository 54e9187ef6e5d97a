/*
 * A dialog that edits one CmdrVoiceOverride's commander name and locale. The constructor fills the
 * name list from the optional known commanders and the locale list from every culture name, then
 * preselects the override's current values. Edits are written back to the passed object only when
 * the form closes with OK. Delete sets DeleteRequested and closes with Cancel, so the caller has
 * to check that flag as well as the dialog result.
 */
using EliteG19s.Windows.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace EliteG19s.Windows
{
    internal class CmdrVoiceOverridesEditorForm : Form
    {
        private readonly CmdrVoiceOverride _override;
        private IContainer? components;

        private Label lblCmdrName;
        private Label lblLocale;
        private ComboBox cmbCmdrName;
        private ComboBox cmbLocale;
        private Button btnOk;
        private Button btnCancel;
        private Button btnDelete;

        public bool DeleteRequested { get; private set; }

        public CmdrVoiceOverridesEditorForm(CmdrVoiceOverride overrideItem, IEnumerable<string>? knownCommanders = null)
        {
            _override = overrideItem ?? throw new ArgumentNullException(nameof(overrideItem));

            InitializeComponent();

            if (knownCommanders != null)
                cmbCmdrName.Items.AddRange(knownCommanders.ToArray());

            cmbCmdrName.Text = _override.CmdrName;

            // The invariant culture's name is empty, so the filter drops it, and Distinct removes
            // any repeated names.
            var DefaultLocales = CultureInfo.GetCultures(CultureTypes.AllCultures)
                .Select(c => c.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .OrderBy(n => n)
                .ToArray();

            cmbLocale.Items.AddRange(DefaultLocales);

            if (!string.IsNullOrEmpty(_override.Locale))
            {
                // A saved locale that is not among the listed cultures is added, so it can still
                // be shown as the selected item.
                if (!cmbLocale.Items.Contains(_override.Locale))
                    cmbLocale.Items.Add(_override.Locale);

                cmbLocale.Text = _override.Locale;
            }
            else
            {
                cmbLocale.Text = "en-US";
            }

            Shown += CmdrVoiceOverridesEditorForm_Shown;
        }

        private void CmdrVoiceOverridesEditorForm_Shown(object sender, EventArgs e)
        {
            try
            {
                this.BringToFront();
                this.Activate();
                this.TopMost = true;
                // TopMost is set and then cleared on a later pass of the message loop, which lifts
                // the window above others once without leaving it pinned on top.
                this.BeginInvoke(new MethodInvoker(() => this.TopMost = false));
            }
            catch { }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            DeleteRequested = true;
            // Using Cancel stops OnFormClosed from copying the edits into the override that is
            // being deleted.
            DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (DialogResult == DialogResult.OK)
            {
                _override.CmdrName = cmbCmdrName.Text;
                _override.Locale = cmbLocale.Text;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblCmdrName = new Label();
            this.lblLocale = new Label();
            this.cmbCmdrName = new ComboBox();
            this.cmbLocale = new ComboBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.btnDelete = new Button();
            this.SuspendLayout();

            //
            // lblCmdrName
            //
            this.lblCmdrName.AutoSize = true;
            this.lblCmdrName.ForeColor = Color.FromArgb(255, 127, 0);
            this.lblCmdrName.Location = new Point(12, 14);
            this.lblCmdrName.Name = "lblCmdrName";
            this.lblCmdrName.Size = new Size(106, 20);
            this.lblCmdrName.TabIndex = 0;
            this.lblCmdrName.Text = "CMDR Name";

            //
            // cmbCmdrName
            //
            this.cmbCmdrName.BackColor = Color.FromArgb(29, 16, 14);
            this.cmbCmdrName.FlatStyle = FlatStyle.Flat;
            this.cmbCmdrName.ForeColor = Color.FromArgb(255, 127, 0);
            this.cmbCmdrName.FormattingEnabled = true;
            this.cmbCmdrName.Location = new Point(150, 12);
            this.cmbCmdrName.Name = "cmbCmdrName";
            this.cmbCmdrName.Size = new Size(250, 28);
            this.cmbCmdrName.TabIndex = 1;

            //
            // lblLocale
            //
            this.lblLocale.AutoSize = true;
            this.lblLocale.ForeColor = Color.FromArgb(255, 127, 0);
            this.lblLocale.Location = new Point(12, 50);
            this.lblLocale.Name = "lblLocale";
            this.lblLocale.Size = new Size(56, 20);
            this.lblLocale.TabIndex = 2;
            this.lblLocale.Text = "Locale";

            //
            // cmbLocale
            //
            this.cmbLocale.BackColor = Color.FromArgb(29, 16, 14);
            this.cmbLocale.FlatStyle = FlatStyle.Flat;
            this.cmbLocale.ForeColor = Color.FromArgb(255, 127, 0);
            this.cmbLocale.FormattingEnabled = true;
            this.cmbLocale.Location = new Point(150, 48);
            this.cmbLocale.Name = "cmbLocale";
            this.cmbLocale.Size = new Size(250, 28);
            this.cmbLocale.TabIndex = 3;

            //
            // btnOk
            //
            this.btnOk.BackColor = Color.FromArgb(29, 16, 14);
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.FlatAppearance.BorderSize = 0;
            this.btnOk.FlatStyle = FlatStyle.Flat;
            this.btnOk.ForeColor = Color.FromArgb(255, 127, 0);
            this.btnOk.Location = new Point(210, 100);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(90, 34);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = false;

            //
            // btnCancel
            //
            this.btnCancel.BackColor = Color.FromArgb(29, 16, 14);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            this.btnCancel.FlatStyle = FlatStyle.Flat;
            this.btnCancel.ForeColor = Color.FromArgb(255, 127, 0);
            this.btnCancel.Location = new Point(312, 100);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(90, 34);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;

            //
            // btnDelete
            //
            this.btnDelete.BackColor = Color.FromArgb(29, 16, 14);
            this.btnDelete.FlatAppearance.BorderSize = 0;
            this.btnDelete.FlatStyle = FlatStyle.Flat;
            this.btnDelete.ForeColor = Color.Red;
            this.btnDelete.Location = new Point(12, 100);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new Size(90, 34);
            this.btnDelete.TabIndex = 6;
            this.btnDelete.Text = "Delete";
            this.btnDelete.UseVisualStyleBackColor = false;
            this.btnDelete.Click += new EventHandler(this.btnDelete_Click);

            //
            // CmdrVoiceOverridesEditorForm
            //
            this.AutoScaleDimensions = new SizeF(9F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(10, 8, 9);
            this.ClientSize = new Size(420, 150);
            this.Controls.Add(this.lblCmdrName);
            this.Controls.Add(this.cmbCmdrName);
            this.Controls.Add(this.lblLocale);
            this.Controls.Add(this.cmbLocale);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnDelete);
            this.Font = new Font("Microsoft Sans Serif", 12F);
            this.ForeColor = Color.FromArgb(255, 127, 0);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CmdrVoiceOverridesEditorForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Edit CMDR Voice Override";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
