/*
 * Music playback settings: folders, pause conditions and display toggles. Both folders default to
 * the user's Music special folder, resolved by Environment.GetFolderPath each time an instance is
 * constructed. Every pause flag starts false, and the ticker, visualization and auto-resume flags
 * start true.
 */
using System;

namespace EliteG19s.Options
{
	public class MusicOptions
	{
		public string DefaultFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
		public bool PauseOnJump { get; set; }
		public bool PauseOnSpeech { get; set; }
		public bool PauseWhileDocked { get; set; }
		public bool PauseInNormalSpace { get; set; }
		public bool PauseInDanger { get; set; }
		public bool PauseInVessel { get; set; }
		public bool PauseOnFoot { get; set; }
		public bool PauseOnTraffic { get; set; }
		public string AudiobookFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
		public bool AutoShowVisualization { get; set; } = true;
		public bool EnableSongTicker { get; set; } = true;
		public bool AutoResume { get; set; } = true;
	}
}
