/*
 * Lets the user pick a default macro by name and converts between that choice and a
 * DefaultMacroStep. The constructor fills the drop-down from DefaultMacroManager's list, SetStep
 * selects the stored name, and GetStep builds a new step from the current selection.
 */
using EliteG19s.Macros;
using System.Linq;

namespace EliteG19s.Windows.Controls.StepEditors
{
    public partial class DefaultMacroEditor : StepEditorBase
    {
        public DefaultMacroEditor()
        {
            InitializeComponent();
            var macros = DefaultMacroManager.GetDefaultMacros();
            cmbMacro.Items.AddRange(macros.Select(m => m.Name).ToArray());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                cmbMacro?.Dispose();
                lblMacro?.Dispose();
            }
            base.Dispose(disposing);
        }

        public override void SetStep(ActionStep step)
        {
            // Steps of any other type are ignored, leaving the current selection as it is.
            if (step is DefaultMacroStep m)
            {
                cmbMacro.SelectedItem = m.MacroName;
            }
        }

        /// <summary>
        /// The step's MacroName is null when no item is selected.
        /// </summary>
        public override ActionStep GetStep() => new DefaultMacroStep
        {
            MacroName = cmbMacro.SelectedItem as string
        };
    }
}
