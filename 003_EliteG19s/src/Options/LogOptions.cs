/*
 * Logging switches. The replay-journal flag is nullable, so unset is distinct from false.
 */
namespace EliteG19s.Options
{
	public class LogOptions
	{
		public bool IsEnabled { get; set; }
		public bool IsVerbose { get; set; }
		public bool? IsCreateReplayJournal { get; set; }
	}
}
