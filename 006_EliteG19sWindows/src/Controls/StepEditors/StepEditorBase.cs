using System.Drawing;
using System.Windows.Forms;
using EliteG19s.Macros;

namespace EliteG19s.Windows.Controls.StepEditors
{
    /// <summary>
    /// Editor for one macro step: SetStep shows a step, GetStep builds a new one from the controls.
    /// </summary>
    public abstract class StepEditorBase : UserControl
    {
        protected static readonly Color EditorBack = Color.FromArgb(29, 16, 14);
        protected static readonly Color EditorFore = Color.FromArgb(255, 127, 0);

        public abstract ActionStep GetStep();

        public abstract void SetStep(ActionStep step);

        /// <summary>
        /// Puts a labelled row into a two-column table that the editor builds from code.
        /// </summary>
        protected static T AddRow<T>(TableLayoutPanel table, string label, T control) where T : Control
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label { AutoSize = true, Text = label, ForeColor = EditorFore, Padding = new Padding(3) }, 0, row);
            control.BackColor = EditorBack;
            control.ForeColor = EditorFore;
            control.Dock = DockStyle.Fill;
            table.Controls.Add(control, 1, row);
            return control;
        }

        /// <summary>
        /// A themed, top-docked table with a fixed label column, filling this editor.
        /// </summary>
        protected TableLayoutPanel CreateTable()
        {
            BackColor = EditorBack;
            ForeColor = EditorFore;
            Font = new Font("Microsoft Sans Serif", 12F);
            var table = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Top, AutoSize = true, BackColor = EditorBack };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Controls.Add(table);
            return table;
        }

        protected static ComboBox CreateList(object[] items)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
            combo.Items.AddRange(items);
            return combo;
        }

        protected static NumericUpDown CreateNumber(int maximum) => new NumericUpDown { Maximum = maximum };
    }
}
