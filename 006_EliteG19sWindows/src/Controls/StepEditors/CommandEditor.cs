/*
 * Edits a command step as a function name and a parameter object typed as JSON text. The function
 * list comes from the handlers that the command catalog creates. Picking a function from the list
 * fills the text box with that handler's example payload, indented when it parses as JSON. SetStep
 * loads a saved step without triggering that autofill and remembers its parameters. GetStep turns
 * the text back into a step and falls back to those remembered parameters when the text is not a
 * JSON object.
 */
using EliteG19s.Macros;
using EliteG19s.RemoteCommands;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EliteG19s.Windows.Controls.StepEditors
{
    /// <summary>
    /// Provides an editor control for a step that executes remote commands.
    /// </summary>
    public class CommandEditor : StepEditorBase
    {
        private TextBox txtParameters;
        private Label lblParameters;
        private ComboBox cmbFunction;
        private Label lblFunction;
        private Dictionary<string, RemoteCommandHandler> _handlers;
        /// <summary>
        /// True while SetStep writes the controls, so the selection handler does not replace the
        /// loaded parameters with an example payload.
        /// </summary>
        private bool _isSettingStep;
        /// <summary>
        /// Parameters of the last step given to SetStep, which GetStep returns when the edited text
        /// fails to parse.
        /// </summary>
        private JObject _parameters;

        public CommandEditor()
        {
            InitializeComponent();

            // Populate commands
            _handlers = RemoteCommandCatalog.CreateHandlers();
            // Handler names are listed in sorted order, and the same keys look the handler up
            // again when the selection changes.
            cmbFunction.Items.AddRange(_handlers.Keys.OrderBy(k => k).ToArray());

            cmbFunction.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            cmbFunction.AutoCompleteSource = AutoCompleteSource.ListItems;

            cmbFunction.SelectedIndexChanged += CmbFunction_SelectedIndexChanged;
        }

        private void CmbFunction_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isSettingStep) return;
            if (cmbFunction.SelectedItem is string cmd && _handlers.TryGetValue(cmd, out var handler))
            {
                try
                {
                    // A payload that is not valid JSON throws here, and the catch below then shows
                    // it unformatted.
                    var formatted = JToken.Parse(handler.ExamplePayload).ToString(Newtonsoft.Json.Formatting.Indented);
                    txtParameters.Text = formatted;
                }
                catch
                {
                    txtParameters.Text = handler.ExamplePayload;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                txtParameters?.Dispose();
                lblParameters?.Dispose();
                cmbFunction?.Dispose();
                lblFunction?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblFunction = new Label();
            cmbFunction = new ComboBox();
            lblParameters = new Label();
            txtParameters = new TextBox();
            SuspendLayout();
            // 
            // lblFunction
            // 
            lblFunction.AutoSize = true;
            lblFunction.Location = new Point(3, 6);
            lblFunction.Name = "lblFunction";
            lblFunction.Size = new Size(75, 20);
            lblFunction.TabIndex = 0;
            lblFunction.Text = "Function:";
            // 
            // cmbFunction
            // 
            cmbFunction.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cmbFunction.BackColor = Color.FromArgb(29, 16, 14);
            cmbFunction.ForeColor = Color.FromArgb(255, 127, 0);
            cmbFunction.FormattingEnabled = true;
            cmbFunction.Location = new Point(132, 3);
            cmbFunction.Name = "cmbFunction";
            cmbFunction.Size = new Size(259, 28);
            cmbFunction.TabIndex = 1;
            // 
            // lblParameters
            // 
            lblParameters.AutoSize = true;
            lblParameters.Location = new Point(3, 41);
            lblParameters.Name = "lblParameters";
            lblParameters.Size = new Size(123, 20);
            lblParameters.TabIndex = 2;
            lblParameters.Text = "Params (JSON):";
            // 
            // txtParameters
            // 
            txtParameters.AcceptsReturn = true;
            txtParameters.AcceptsTab = true;
            txtParameters.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtParameters.BackColor = Color.FromArgb(29, 16, 14);
            txtParameters.Font = new Font("Consolas", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            txtParameters.ForeColor = Color.FromArgb(255, 127, 0);
            txtParameters.Location = new Point(132, 38);
            txtParameters.Multiline = true;
            txtParameters.Name = "txtParameters";
            txtParameters.ScrollBars = ScrollBars.Both;
            txtParameters.Size = new Size(259, 411);
            txtParameters.TabIndex = 3;
            txtParameters.WordWrap = false;
            // 
            // CommandEditor
            // 
            BackColor = Color.FromArgb(10, 8, 9);
            Controls.Add(txtParameters);
            Controls.Add(lblParameters);
            Controls.Add(cmbFunction);
            Controls.Add(lblFunction);
            Font = new Font("Microsoft Sans Serif", 12F);
            ForeColor = Color.FromArgb(255, 127, 0);
            Name = "CommandEditor";
            Size = new Size(394, 462);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Returns the current state of the step represented by this control.
        /// </summary>
        public override ActionStep GetStep()
        {
            // Empty text leaves the parameters null. Text that is not a JSON object is refused with
            // a message, and the step keeps the parameters it was shown with.
            JObject parameters = null;
            if (!string.IsNullOrWhiteSpace(txtParameters.Text))
            {
                try
                {
                    parameters = JObject.Parse(txtParameters.Text);
                }
                catch (Exception ex)
                {
                    parameters = _parameters;
                    MessageBox.Show(this, $"Params (JSON) must be a JSON object; the step keeps its previous parameters.\n{ex.Message}", "Command", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // Function is read from the combo text, so a name that was typed but is not in the
            // handler list is kept unchanged.
            return new CommandActionStep
            {
                Function = cmbFunction.Text,
                Parameters = parameters
            };
        }

        /// <summary>
        /// Sets the current state of this step represented by this control.
        /// </summary>
        public override void SetStep(ActionStep step)
        {
            if (step is CommandActionStep cas)
            {
                _isSettingStep = true;
                try
                {
                    // Assigning Text can select a matching list item and raise
                    // SelectedIndexChanged, which the flag turns into a no-op.
                    cmbFunction.Text = cas.Function;
                    _parameters = cas.Parameters;
                    // A step with null parameters shows an empty box, and GetStep turns that empty
                    // box back into null.
                    txtParameters.Text = cas.Parameters?.ToString() ?? "";
                }
                finally
                {
                    _isSettingStep = false;
                }
            }
        }
    }
}
