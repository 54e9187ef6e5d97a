/*
 * Settings for Calbelia lighting, LCD and key-binding display, with one hex colour string per
 * key-binding group.
 */
namespace EliteG19s.Options
{
	/// <summary>
	/// Calbelia lighting and LCD settings. The defaults turn on the background colour, effects and
	/// LCD.
	/// </summary>
	public class CalbeliaSettingsClass
	{
		public bool Ambilight { get; set; }
		public bool SetBackgroundColor { get; set; } = true;
		public bool PlayEffects { get; set; } = true;
		public CalbeliaKeyBindingOptions KeyBindingColors { get; set; } = new CalbeliaKeyBindingOptions();
		public bool IsLcdEnabled { get; set; } = true;
		public bool ShowKeyBindings { get; set; }
		public bool UseDirectUSBConnection { get; set; }
	}

	public class CalbeliaKeyBindingOptions
	{
		/// <summary>
		/// Colours are "#rrggbb" strings. Flight and buggy controls share one default, as do FSS
		/// and SAA.
		/// </summary>
		public string FlightControls { get; set; } = "#007fe1";
		public string BuggyControls { get; set; } = "#007fe1";
		public string Fighting { get; set; } = "#c40606";
		public string Utilities { get; set; } = "#029e4c";
		public string Targeting { get; set; } = "#ff7f00";
		public string Orders { get; set; } = "#ffb000";
		public string FSS { get; set; } = "#71bffb";
		public string SAA { get; set; } = "#71bffb";
	}
}
