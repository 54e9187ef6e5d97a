using EliteG19s.Animations;
using EliteG19s.GPS;

namespace EliteG19s.Screens.GPS
{
    /// <summary>
    /// Shown when the GPS screen is opened to set a target: names the new waypoint, then raises
    /// Finished so the screen refreshes its navigation data.
    /// </summary>
    internal class SetTargetAnimation : DisplayAnimation
    {
        internal SetTargetAnimation(IScreen screen) : base(screen.Display)
        {
            var waypoint = screen.ScreenManager.GPSManager?.Waypoint ?? Position.UNKNOWN;
            string text = waypoint.IsUnknown ? "NO TARGET SET" : "TARGET SET\n" + (waypoint.Name ?? GPSUtil.CreateWaypointName(waypoint));
            Scenes.Add(new TextPopupAnimationScene(screen.Display, text, EliteFont.EuroCaps, FontSize.Large, 2));
            IsFullScreen = true;
        }
    }
}
