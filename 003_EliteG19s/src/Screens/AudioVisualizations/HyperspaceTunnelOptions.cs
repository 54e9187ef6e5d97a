namespace EliteG19s.Screens.AudioVisualizations
{
    public class HyperspaceTunnelOptions
    {
        /// <summary>
        /// Draws the tunnel in one colour gradient instead of the spectrum colours; off by default.
        /// </summary>
        public bool MonochromeMode { get; set; }
    }
}
