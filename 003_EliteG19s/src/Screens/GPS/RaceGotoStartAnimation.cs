/*
 * Builds a full-screen popup with one text scene that names the race mode and tells the driver to
 * go to the start line.
 */
using EliteG19s.Animations;
using EliteG19s.GPS;

namespace EliteG19s.Screens.GPS
{
    /// <summary>Full-screen prompt to drive to the start line before a race.</summary>
    internal class RaceGotoStartAnimation : DisplayAnimation
    {
        internal RaceGotoStartAnimation(Display display, RaceGotoStartEventArgs e) : base(display)
        {
            // Null event args, or any mode other than Outrun, show TIME TRIAL.
            string mode = e?.Mode == RaceMode.Outrun ? "OUTRUN" : "TIME TRIAL";
            Scenes.Add(new TextPopupAnimationScene(display, mode + "\nGO TO START AND WAIT FOR GREEN", EliteFont.EuroCaps, FontSize.Large, 3));
            IsFullScreen = true;
        }
    }
}
