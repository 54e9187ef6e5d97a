using EliteG19s.Fonts;
using CalbeliaButtons = Calbelia.CalbeliaButtons;

namespace EliteG19s.Menus
{
    /// <summary>
    /// A command which can be given a list of fixed string values that the user can choose from
    /// </summary>
    public abstract class MenuValueCommand : MenuCommand
    {
        private int selectedValueIndex = 0;
        private readonly string baseLabel;
        private readonly string[] allowedValues;

        private string _value;

        public virtual string Value
        {
            get => _value;
            set
            {
                // With no allowed values any string is stored as is, and an index of -1 marks that
                // there is no list position to step from.
                if(allowedValues == null || allowedValues.Length == 0)
                {
                    // no values specified, assume anything goes
                    _value = value;
                    selectedValueIndex = -1;
                    return;
                }

                // Matches by ordinal string equality, and the first match wins when the list holds
                // duplicates.
                for(int i = 0; i < allowedValues.Length; i++)
                {
                    if(allowedValues[i] == value)
                    {
                        _value = value;
                        selectedValueIndex = i;
                        return;
                    }
                }

                // An unknown value falls back to the first entry: with ["Low", "High"], setting
                // "Max" stores "Low" at index 0.
                _value = allowedValues[0];
                selectedValueIndex = 0;
            }
        }

        /// <summary>
        /// Initialise a new instance of <see cref="MenuValueCommand"/>
        /// </summary>
        /// <param name="display"></param>
        /// <param name="label"></param>
        /// <param name="allowedValues"></param>
        protected MenuValueCommand(Display display, string label, string[] allowedValues) : base(display, label)
        {
            baseLabel = label;
            this.allowedValues = allowedValues;
        }

        /// <summary>
        /// Updates the <see cref="MenuCommand.Title"/> with the current <see cref="baseLabel"/> and <see cref="Value"/>
        /// </summary>
        protected void UpdateLabel()
        {
            // The title reads "label: value", e.g. "Speed: Fast".
            SetTitle(baseLabel + ": " + Value);
        }

        /// <summary>
        /// Selects the next item in the <see cref="allowedValues"/> string array
        /// </summary>
        public override void Activate()
        {
            if(allowedValues == null || allowedValues.Length == 0) return;
            // move to next value
            selectedValueIndex = (selectedValueIndex + 1) % allowedValues.Length;
            // Goes through the virtual Value setter so subclasses see every change. With three
            // values, index 2 wraps to 0.
            Value = allowedValues[selectedValueIndex];

            UpdateLabel();
        }

        /// <summary>
        /// Selects the next or previous items from the <see cref="allowedValues"/> string array
        /// </summary>
        /// <param name="button"></param>
        /// <returns></returns>
        public override bool OnButton(CalbeliaButtons button)
        {
            switch(button)
            {
                case CalbeliaButtons.Button_H:
                    if(allowedValues == null || allowedValues.Length == 0) return true;
                    // move to previous value
                    selectedValueIndex--;
                    // Stepping back from index 0 wraps to the last entry.
                    if(selectedValueIndex < 0) selectedValueIndex = allowedValues.Length - 1;
                    Value = allowedValues[selectedValueIndex];
                    UpdateLabel();
                    return true;
                case CalbeliaButtons.Button_J:
                    if(allowedValues == null || allowedValues.Length == 0) return true;
                    // move to next value
                    selectedValueIndex = (selectedValueIndex + 1) % allowedValues.Length;
                    Value = allowedValues[selectedValueIndex];
                    UpdateLabel();
                    return true;
                default:
                    // False leaves the button for other handlers.
                    return false;
            }
        }
    }
}
