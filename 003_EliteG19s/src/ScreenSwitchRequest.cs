/*
 * Base request to switch a display to a named screen, tagged with its initiator.
 */
namespace EliteG19s
{
    public abstract class ScreenSwitchRequest
    {
        internal Display Display { get; set; }
        internal string Name { get; set; }
        internal bool IsInitialScreen { get; set; }
        internal ScreenSwitchInitiator Initiator { get; set; }
    }
}
