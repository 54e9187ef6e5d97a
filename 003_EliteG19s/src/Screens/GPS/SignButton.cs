using SharpDX.Mathematics.Interop;
using SharpDX.Multimedia;
using System;

namespace EliteG19s.Screens.GPS
{
    /// <summary>
    /// Target button that holds a sign and toggles between "+" and "-".
    /// </summary>
    internal class SignButton : TargetButton<bool>
    {
        private bool value = false;

        public SignButton(Display display) : base(display)
        {
            // Starts positive; the setter refreshes the displayed text on every assignment.
            Value = true;
        }

        public override bool Value
        {
            get => value;
            set
            {
                this.value = value;
                UpdateText();
            }
        }

        public override void AddToValue(int delta)
        {
            // The amount is ignored: any adjustment flips the sign.
            Value = !Value;
        }

        protected override String GetStringValue()
        {
            if (!Value)
            {
                return "-";
            }
            else
            {
                return "+";
            }
        }
    }
}
