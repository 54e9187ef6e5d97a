/*
 * Startup settings for displays: window choice, initial screen, menu and save-on-exit flags, and
 * message mode. It also holds the lists of regular windows and Calbelia displays, which start
 * empty, plus one SteamVRDisplayOptions entry.
 */
using System.Collections.Generic;

namespace EliteG19s.Options
{
	public class DisplayStartupOptions
	{
		public bool UseUniqueWindowTitle { get; set; } = false;
		public string UseWindow { get; set; } = "auto";
		public string InitialScreen { get; set; } = "Status";
		public bool StartWithMenuOpen { get; set; } = true;
		public bool SaveWindowsOnExit { get; set; } = true;
		public string DisplayMessages { get; set; } = "all";
		public int DisplayEveryFrame { get; set; } = 1;
		public List<RegularDisplayOptions> Windows { get; set; } = new List<RegularDisplayOptions>();
		public List<CalbeliaDisplayOptions> CalbeliaDisplays { get; set; } = new List<CalbeliaDisplayOptions>();
		public SteamVRDisplayOptions SteamVRDisplay { get; set; } = new SteamVRDisplayOptions();
	}
}
