/*
 * Three optional strings named for the red, green and blue channels, null by default.
 */
namespace EliteG19s.Options
{
	public class EliteColorMatrix
	{
		public string? Red { get; set; }
		public string? Green { get; set; }
		public string? Blue { get; set; }
	}
}
