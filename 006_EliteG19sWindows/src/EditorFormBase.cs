using System;
using System.Drawing;
using System.Windows.Forms;

namespace EliteG19s.Windows
{
    /// <summary>
    /// A small themed dialog of labelled fields with OK, Cancel and Delete. The item is changed in
    /// place on OK only; Delete closes as Cancel and sets DeleteRequested.
    /// </summary>
    internal abstract class EditorFormBase : Form
    {
        private static readonly Color Back = Color.FromArgb(29, 16, 14);
        private static readonly Color Fore = Color.FromArgb(255, 127, 0);
        private readonly TableLayoutPanel table = new() { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };

        public bool DeleteRequested { get; private set; }

        protected EditorFormBase(string title)
        {
            Text = title;
            BackColor = Color.FromArgb(10, 8, 9);
            ForeColor = Fore;
            Font = new Font("Microsoft Sans Serif", 12F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(520, 200);
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            var cancel = new EliteButton { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var ok = new EliteButton { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            var delete = new EliteButton { Text = "Delete", AutoSize = true };
            delete.Click += (_, _) =>
            {
                DeleteRequested = true;
                DialogResult = DialogResult.Cancel;
            };
            bar.Controls.AddRange(new Control[] { cancel, ok, delete });
            Controls.Add(table);
            Controls.Add(bar);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        protected T AddField<T>(string label, T control) where T : Control
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            control.BackColor = Back;
            control.ForeColor = Fore;
            control.Dock = DockStyle.Fill;
            table.Controls.Add(control, 1, row);
            return control;
        }

        protected TextBox AddField(string label, string value) => AddField(label, new TextBox { Text = value ?? string.Empty });

        /// <summary>Copies the fields back into the edited item.</summary>
        protected abstract void Apply();

        protected static Uri ToUri(string text) => Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri uri) ? uri : null;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (DialogResult == DialogResult.OK) Apply();
        }
    }
}
