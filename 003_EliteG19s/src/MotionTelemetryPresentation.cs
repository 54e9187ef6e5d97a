namespace EliteG19s
{
    /// <summary>The motion page's text lines as MotionTelemetryFormatter builds them; the Alternate lines may be null.</summary>
    internal sealed class MotionTelemetryPresentation
    {
        public string TitleLine { get; init; }
        public string StatusLine { get; init; }
        public string VersionLine { get; init; }
        public string RatesLine { get; init; }
        public string? AlternateRatesLine { get; init; }
        public string LinearLine { get; init; }
        public string? AlternateLinearLine { get; init; }
        public string AttitudeLine { get; init; }
        public string? AlternateAttitudeLine { get; init; }
        public string CompactSummaryLine { get; init; }
        public string CompactRatesLine { get; init; }
        public string CompactLinearLine { get; init; }
        public string CompactAttitudeLine { get; init; }
        public string Key { get; init; }
        public string CompactKey { get; init; }
    }
}
