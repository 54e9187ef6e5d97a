using System.Collections.Generic;

namespace EliteG19s.Options
{
	/// <summary>
	/// Base settings shared by window and Calbelia displays. Screens maps a name to a list of
	/// screen identifiers.
	/// </summary>
	public class DisplayOptions
	{
		public string? ActiveScreen { get; set; }
		public int DisplayEveryFrame { get; set; } = 1;
		public Dictionary<string, IEnumerable<string>> Screens { get; set; } = new Dictionary<string, IEnumerable<string>>();
	}

	public class CalbeliaDisplayOptions : DisplayOptions
	{
		/// <summary>
		/// Sets the same value the base initialiser already gives, so the default stays at 1 even
		/// if the base default changes.
		/// </summary>
		public CalbeliaDisplayOptions()
		{
			DisplayEveryFrame = 1;
		}
		public int Id { get; set; }
	}

	public class RegularDisplayOptions : DisplayOptions
	{
		/// <summary>
		/// A null position or size leaves the choice to the window rather than to this file.
		/// </summary>
		public int? X { get; set; } = null;
		public int? Y { get; set; } = null;
		public bool IsAlwaysOnTop { get; set; } = false;
		public DisplayId ShowOnDisplay { get; set; }
		public bool FullScreen { get; set; } = false;
		public bool ShowTitleBar { get; set; } = true;
		public int? Width { get; set; } = null;
		public int? Height { get; set; } = null;
		public string? WindowState { get; set; } = null;
	}
}
