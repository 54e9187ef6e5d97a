using System;
using EliteG19s.Fonts;

namespace EliteG19s.Menus
{
    /// <summary>
    /// A simple command with an associated <see cref="Action"/> representing an executable command
    /// </summary>
    public class BasicMenuCommand : MenuCommand
    {
        /// <summary>
        /// The <see cref="Action"/> that will be invoked when this command is executed
        /// </summary>
        public Action ActivationCommand { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="BasicMenuCommand"/>
        /// </summary>
        /// <param name="display">The associated display</param>
        /// <param name="title">The text that appears in the menu</param>
        /// <param name="activationCommand">The associated delegate to be invoked when this command is executed; Defaults to <see langword="null"/></param>
        public BasicMenuCommand(Display display, string title, Action activationCommand = null)
            : base(display, title)
        {
            // The action is stored before Initialize runs. Commands built from nodes get
            // Initialize from Menu.CreateMenuCommand instead.
            ActivationCommand = activationCommand;
            Initialize();
        }

        /// <summary>
        /// Executes the associated <see cref="ActivationCommand"/> command
        /// </summary>
        public override void Activate()
        {
            // A null action makes activation a no-op.
            ActivationCommand?.Invoke();
        }
    }
}
