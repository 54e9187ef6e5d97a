namespace EliteG19s.Options
{
	/// <summary>
	/// A named URL pairs a display name with a URL.
	/// </summary>
	public class NamedUrl
	{
		/// <summary>
		/// Name and Url may be null when absent from the options file.
		/// </summary>
		public string? Name { get; set; }
		public Uri? Url { get; set; }
	}
}
