/*
 * Edits a delay step as a whole number of milliseconds, held in a numeric box limited to 0 through
 * 60000.
 */
namespace EliteG19s.Windows.Controls.StepEditors
{
    public partial class DelayEditor : StepEditorBase
    {
        public DelayEditor()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                numDelay?.Dispose();
                lblDelay?.Dispose();
            }
            base.Dispose(disposing);
        }

        public override Macros.ActionStep GetStep() => new Macros.DelayActionStep
        {
            DurationMs = (int)numDelay.Value
        };

        public override void SetStep(Macros.ActionStep step)
        {
            if (step is Macros.DelayActionStep delayStep)
            {
                // NumericUpDown throws when given a value outside its 0 to 60000 range, so a
                // stored duration beyond that range fails here.
                numDelay.Value = delayStep.DurationMs;
            }
        }
    }
}
