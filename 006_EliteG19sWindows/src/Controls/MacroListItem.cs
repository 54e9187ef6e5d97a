using EliteG19s.Macros;

namespace EliteG19s.Windows.Controls
{
    public class MacroListItem : IReorderableListItem<Macro>
    {
        public Macro Macro { get; }

        public MacroListItem(Macro macro)
        {
            Macro = macro ?? new Macro();
        }

        public string Name
        {
            get => Macro.Name;
            set => Macro.Name = value;
        }

        public Macro Value => Macro;

        /// <summary>
        /// Disabled macros are marked so they stand out in the list.
        /// </summary>
        public override string ToString() => Macro.IsEnabled ? Name : Name + " (disabled)";
    }
}
