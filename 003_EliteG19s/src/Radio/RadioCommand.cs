using EliteG19s.Menus;

namespace EliteG19s.Radio
{
    /// <summary>
    /// Represents the selection state of a radio station based on a menu command.
    /// <para>
    /// Toggling the Selection state of a RadioCommand (switching between Station.Selected=(true|false) will call play| stop on the RadioManager instance being used.
    /// </para>
    /// </summary>
    public class RadioCommand : MenuToggleCommand
    {
        private readonly RadioStation station;

        public RadioCommand(Display display, RadioStation station) : base(display, station.Name)
        {
            this.station = station;
        }

        protected override void Toggle()
        {
            // IsChecked already holds the new state here, so checked means start this station and
            // unchecked means stop the radio.
            if (IsChecked)
            {
                Display.ScreenManager.RadioManager.Play(station);
                // The visualizer is shown only when a station starts, not when playback stops.
                Display.ScreenManager.MusicPlayer.ShowAudioVisualizer(Display);
            }
            else
            {
                Display.ScreenManager.RadioManager.Stop();
            }
        }
    }
}
