/*
 * Two UserControls edit macro operands. One holds a typed scalar. The other chooses where a value
 * comes from: a named variable, a data point or a literal, and for the literal case it embeds the
 * scalar editor. Each control shows only the rows its current selection uses. Get and Set pairs
 * convert between the controls and MacroScalarValue or MacroValueSource, and both the parsing and
 * formatting of numbers use the invariant culture so that values round-trip. A change of source
 * kind raises SourceTypeChanged after visibility has been updated, so a host sees the new layout.
 */
using EliteG19s.Macros;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace EliteG19s.Windows.Controls.StepEditors
{
    /// <summary>
    /// The editor is a type selector row with a text row below it; the text row is hidden, and the
    /// control shrinks to one row, when the type is Null.
    /// </summary>
    internal sealed class MacroScalarEditor : UserControl
    {
        private readonly ComboBox typeComboBox;
        private readonly TextBox valueTextBox;

        public MacroScalarEditor()
        {
            BackColor = Color.FromArgb(10, 8, 9);
            ForeColor = Color.FromArgb(255, 127, 0);
            Font = new Font("Microsoft Sans Serif", 12F);
            // Thirty-two pixels is the collapsed height of the type row alone;
            // UpdateValueVisibility adds the text row's height when a typed value is shown.
            Height = 32;
            Dock = DockStyle.Top;

            var layout = new TableLayoutPanel
            {
                BackColor = BackColor,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                RowCount = 1,
                AutoSize = true
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var typeLabel = CreateLabel("Value:");
            typeComboBox = CreateComboBox();
            typeComboBox.DataSource = Enum.GetValues<MacroValueType>();
            // The handler is attached only after binding, and UpdateValueVisibility does nothing
            // until valueTextBox sits inside valueLayout, so early selection events are harmless.
            typeComboBox.SelectedIndexChanged += (_, _) => UpdateValueVisibility();
            valueTextBox = CreateTextBox();
            valueTextBox.Dock = DockStyle.Fill;

            layout.Controls.Add(typeLabel, 0, 0);
            layout.Controls.Add(typeComboBox, 1, 0);

            var valueLayout = new TableLayoutPanel
            {
                BackColor = BackColor,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                Height = 32,
                RowCount = 1
            };
            valueLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            valueLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            valueLayout.Controls.Add(CreateLabel("Text:"), 0, 0);
            valueLayout.Controls.Add(valueTextBox, 1, 0);

            // With DockStyle.Top, the control added last docks topmost, so adding layout second
            // places the type row above the text row.
            Controls.Add(valueLayout);
            Controls.Add(layout);
            // This call sets the initial visibility, because binding happened before the handler
            // existed and so no event applied it.
            UpdateValueVisibility();
        }

        public MacroScalarValue GetValue()
        {
            // With no selection, the value is treated as Null.
            var type = typeComboBox.SelectedItem is MacroValueType selected ? selected : MacroValueType.Null;
            // Parsing never throws. Booleans accept "true" in any case, and any other text gives
            // false. Numbers use the invariant culture without thousands separators: "2.5e3" gives
            // 2500, while "1,5" fails and gives 0.
            return type switch
            {
                MacroValueType.Boolean => MacroScalarValue.FromBoolean(
                    bool.TryParse(valueTextBox.Text, out var b) && b),
                MacroValueType.Number => MacroScalarValue.FromNumber(
                    double.TryParse(valueTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0),
                MacroValueType.String => MacroScalarValue.FromString(valueTextBox.Text),
                _ => MacroScalarValue.Null(),
            };
        }

        public void SetValue(MacroScalarValue value)
        {
            // A null argument is shown as a Null value rather than failing.
            value ??= MacroScalarValue.Null();
            typeComboBox.SelectedItem = value.Type;
            valueTextBox.Text = value.Type switch
            {
                MacroValueType.Boolean => value.BooleanValue ? "true" : "false",
                MacroValueType.Number => value.NumberValue.ToString(CultureInfo.InvariantCulture),
                MacroValueType.String => value.StringValue ?? string.Empty,
                _ => string.Empty,
            };
            // This call is needed because setting SelectedItem to the type already selected does
            // not raise SelectedIndexChanged, and the text row would keep its old visibility.
            UpdateValueVisibility();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                typeComboBox?.Dispose();
                valueTextBox?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void UpdateValueVisibility()
        {
            if (valueTextBox?.Parent is Control container)
            {
                var show = typeComboBox.SelectedItem is MacroValueType selected
                    && selected != MacroValueType.Null;
                container.Visible = show;
                // With valueLayout at its 32-pixel height, the control is 64 pixels tall when the
                // text row is shown and 32 when it is hidden.
                Height = show ? 32 + container.Height : 32;
            }
        }

        /// <summary>
        /// Labels anchor left so that they centre vertically in their table cell.
        /// </summary>
        private static Label CreateLabel(string text) => new()
        {
            AutoSize = true,
            BackColor = Color.FromArgb(29, 16, 14),
            ForeColor = Color.FromArgb(255, 127, 0),
            Text = text,
            Anchor = AnchorStyles.Left
        };

        private static ComboBox CreateComboBox() => new()
        {
            BackColor = Color.FromArgb(29, 16, 14),
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(255, 127, 0),
            Dock = DockStyle.Fill
        };

        private static TextBox CreateTextBox() => new()
        {
            BackColor = Color.FromArgb(29, 16, 14),
            ForeColor = Color.FromArgb(255, 127, 0)
        };
    }

    /// <summary>
    /// The editor is a source-kind selector followed by one sub-row per kind. Only the row that
    /// matches the selected kind is visible, and AutoSize lets the height follow.
    /// </summary>
    internal sealed class MacroValueSourceEditor : UserControl
    {
        private readonly ComboBox sourceTypeComboBox;
        private readonly TextBox variableNameTextBox;
        private readonly ComboBox dataPointComboBox;
        private readonly MacroScalarEditor literalEditor;
        private readonly TableLayoutPanel variableTable;
        private readonly TableLayoutPanel dataPointTable;

        /// <summary>
        /// This event fires on every change of source kind, including changes made by SetSource,
        /// after the sub-rows have been shown or hidden.
        /// </summary>
        public event EventHandler SourceTypeChanged;

        public MacroValueSourceEditor()
        {
            BackColor = Color.FromArgb(10, 8, 9);
            ForeColor = Color.FromArgb(255, 127, 0);
            Font = new Font("Microsoft Sans Serif", 12F);
            AutoSize = true;
            Dock = DockStyle.Top;

            var mainTable = CreateTable();
            mainTable.Controls.Add(CreateLabel("Source:"), 0, 0);
            sourceTypeComboBox = CreateComboBox();
            sourceTypeComboBox.DataSource = Enum.GetValues<MacroValueSourceType>();
            sourceTypeComboBox.SelectedIndexChanged += (_, _) =>
            {
                UpdateSourceVisibility();
                SourceTypeChanged?.Invoke(this, EventArgs.Empty);
            };
            mainTable.Controls.Add(sourceTypeComboBox, 1, 0);

            variableTable = CreateTable();
            variableTable.Controls.Add(CreateLabel("Variable:"), 0, 0);
            variableNameTextBox = CreateTextBox();
            variableNameTextBox.Dock = DockStyle.Fill;
            variableTable.Controls.Add(variableNameTextBox, 1, 0);

            dataPointTable = CreateTable();
            dataPointTable.Controls.Add(CreateLabel("Data point:"), 0, 0);
            dataPointComboBox = CreateComboBox();
            // The data point list is bound only at run time, as in the step editors, while the
            // source kinds are bound unconditionally.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
                dataPointComboBox.DataSource = Enum.GetValues<MacroDataPoint>();
            dataPointTable.Controls.Add(dataPointComboBox, 1, 0);

            literalEditor = new MacroScalarEditor();

            // Because top docking is reversed, the stacking from top to bottom is source row,
            // variable row, data point row and literal editor.
            Controls.Add(literalEditor);
            Controls.Add(dataPointTable);
            Controls.Add(variableTable);
            Controls.Add(mainTable);
            UpdateSourceVisibility();
        }

        public MacroValueSource GetSource()
        {
            // With no selection, the source is treated as Literal, which matches
            // UpdateSourceVisibility.
            var sourceType = sourceTypeComboBox.SelectedItem is MacroValueSourceType selected
                ? selected
                : MacroValueSourceType.Literal;
            // Only the field for the selected kind is read; text typed for the other kinds is
            // ignored. A missing data point selection becomes the enum's default value.
            return sourceType switch
            {
                MacroValueSourceType.Variable => MacroValueSource.Variable(variableNameTextBox.Text),
                MacroValueSourceType.DataPoint => MacroValueSource.DataPointValue(
                    dataPointComboBox.SelectedItem is MacroDataPoint dataPoint
                        ? dataPoint
                        : default),
                _ => MacroValueSource.Literal(literalEditor.GetValue()),
            };
        }

        public void SetSource(MacroValueSource source)
        {
            // A null source is shown as a literal Null value.
            source ??= MacroValueSource.Literal(MacroScalarValue.Null());
            sourceTypeComboBox.SelectedItem = source.SourceType;
            // Every field is written, not only the active kind's, so switching kinds afterwards
            // shows the stored values for the other kinds.
            variableNameTextBox.Text = source.VariableName ?? string.Empty;
            dataPointComboBox.SelectedItem = source.DataPoint;
            // A null LiteralValue is handled by MacroScalarEditor.SetValue, which substitutes
            // Null.
            literalEditor.SetValue(source.LiteralValue);
            UpdateSourceVisibility();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                sourceTypeComboBox?.Dispose();
                variableNameTextBox?.Dispose();
                dataPointComboBox?.Dispose();
                literalEditor?.Dispose();
                // mainTable is not held in a field; as a child control, it is disposed by
                // base.Dispose.
                variableTable?.Dispose();
                dataPointTable?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void UpdateSourceVisibility()
        {
            var selected = sourceTypeComboBox.SelectedItem is MacroValueSourceType type
                ? type
                : MacroValueSourceType.Literal;
            variableTable.Visible = selected == MacroValueSourceType.Variable;
            dataPointTable.Visible = selected == MacroValueSourceType.DataPoint;
            // Exactly one sub-row is visible for each of the three kinds; any other enum value
            // would show none of them.
            literalEditor.Visible = selected == MacroValueSourceType.Literal;
        }

        /// <summary>
        /// The fixed 145-pixel label column matches the scalar editor's layout, so the labels of
        /// nested rows line up.
        /// </summary>
        private static TableLayoutPanel CreateTable()
        {
            var table = new TableLayoutPanel
            {
                BackColor = Color.FromArgb(10, 8, 9),
                ColumnCount = 2,
                Dock = DockStyle.Top,
                Height = 32,
                RowCount = 1
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return table;
        }

        private static Label CreateLabel(string text) => new()
        {
            AutoSize = true,
            BackColor = Color.FromArgb(29, 16, 14),
            ForeColor = Color.FromArgb(255, 127, 0),
            Text = text,
            Anchor = AnchorStyles.Left
        };

        private static ComboBox CreateComboBox() => new()
        {
            BackColor = Color.FromArgb(29, 16, 14),
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(255, 127, 0),
            Dock = DockStyle.Fill
        };

        private static TextBox CreateTextBox() => new()
        {
            BackColor = Color.FromArgb(29, 16, 14),
            ForeColor = Color.FromArgb(255, 127, 0)
        };
    }
}
