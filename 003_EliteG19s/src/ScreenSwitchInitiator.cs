/*
 * Tells what started a screen switch: the default path or camera auto-show.
 */
namespace EliteG19s
{
    internal enum ScreenSwitchInitiator
    {
        Default,
        CameraAutoShow
    }
}
