/*
 * Holds an executable path, parameters and a first-window flag; both strings default to null.
 */
namespace EliteG19s.Options
{
	public class OnTopReplicaOptions
	{
		public bool AttachFirstWindow { get; set; }
		public string? ExePath { get; set; }
		public string? Parameters { get; set; }
	}
}
