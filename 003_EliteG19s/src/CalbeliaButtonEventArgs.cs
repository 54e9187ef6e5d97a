namespace EliteG19s
{
	/// <summary>
	/// Carries which Calbelia keyboard button raised the event to button-down handlers.
	/// </summary>
	public class CalbeliaButtonEventArgs
	{
		public Calbelia.CalbeliaButtons Button { get; set; }
	}
}
