namespace EliteG19s.Options;

/// <summary>
/// Timing settings for simulated key presses. All values are in milliseconds.
/// </summary>
public class MacroOptions
{
	public bool IsEnabled { get; set; } = true;

	/// <summary>
	/// Note: SendInput limitation in InputSimulatorEx.
	/// </summary>
	public int ShortDelayMs { get; set; } = 200;

	/// <summary>
	/// This is the length of time that the Elite:Dangerous UI panel cycle functions 
	/// (<see cref="LeftPanelTab"/>, <see cref="RightPanelTab"/> and <see cref="BottomPanelTab"/>) 
	/// will hold the keypress for (default 300 ms).
	/// </summary>
	/// <remarks>
	/// If your UI panels are not switching when you press the buttons, increase this value.
	/// </remarks>
	public int PanelCyclePressDurationMs { get; set; } = 300;
	/// <summary>
	/// Longer waits, in ascending order from MediumDelayMs to ExtraLongDelayMs.
	/// </summary>
	public int MediumDelayMs { get; set; } = 750;
	public int LongDelayMs { get; set; } = 1500;
	public int VeryLongDelayMs { get; set; } = 3000;
	public int ExtraLongDelayMs { get; set; } = 5000;
}
