using EliteG19s.Fonts;

namespace EliteG19s.Menus
{
    /// <summary>
    /// A menu command to present a drop-down expansion for selecting from multiple options
    /// </summary>
    public class MenuDropdownCommand : MenuCommand
    {
        /// <summary>
        /// The options to choose to from
        /// </summary>
        public string[] Options { get; private set; }

        /// <summary>
        /// Instantiates a new <see cref="MenuDropdownCommand"/>
        /// </summary>
        /// <param name="display">The associated display</param>
        /// <param name="label">The label</param>
        /// <param name="options">The options to choose to from</param>
        /// <param name="icon">An optional icon; Defaults to <see langword="null"/></param>
        public MenuDropdownCommand(Display display, string label, string[] options, FontAwesome? icon = null)
            : base(display, label, icon)
        {
            // The array is kept by reference, not copied, so later changes by the caller show
            // through. Activating this command does nothing by itself.
            Options = options;
        }

        /// <inheritdoc/>
        public override void Activate()
        {
        }
    }
}
