using SharpDX;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Colour view of the motion telemetry values: run state, game version and vehicle, rates,
    /// acceleration and attitude, smoothed for display. Text is rebuilt only when the values change.
    /// </summary>
    public class MotionTelemetryScreen : RegularScreen
    {
        public const string NAME = "Telemetry";

        private readonly MotionTelemetryDisplayFilter filter = new();
        private DisplayText titleText;
        private DisplayText valuesText;
        private string lastKey;

        public MotionTelemetryScreen(Display display) : base(NAME, display)
        {
        }

        protected override object CreateDefaultOptions() => null;

        public override void HandleResize()
        {
            base.HandleResize();
            lastKey = null;
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            var presentation = MotionTelemetryFormatter.Build(ScreenManager.StatusManager, filter);
            if (presentation.Key != lastKey || valuesText == null)
            {
                lastKey = presentation.Key;
                titleText?.Dispose();
                valuesText?.Dispose();
                titleText = Display.CreateText(EliteFont.EuroCaps, FontSize.Large, presentation.TitleLine, Display.Width - 20);
                var lines = new[]
                {
                    presentation.StatusLine, presentation.VersionLine, presentation.RatesLine, presentation.AlternateRatesLine,
                    presentation.LinearLine, presentation.AlternateLinearLine, presentation.AttitudeLine, presentation.AlternateAttitudeLine,
                };
                valuesText = Display.CreateText(EliteFont.Telegrama, Display.Height <= 240 ? FontSize.Small : FontSize.Medium,
                    string.Join("\n", lines.Where(l => !string.IsNullOrEmpty(l))), Display.Width - 20);
            }

            vector.X += 10;
            titleText.Draw(vector, Display.GetBrush(EliteBrush.Orange));
            vector.Y += titleText.Metrics.Height + 6;
            valuesText.Draw(vector, Display.GetBrush(EliteBrush.Yellow));
        }

        public override void StopScreen()
        {
            filter.Reset();
            base.StopScreen();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                titleText?.Dispose();
                valuesText?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
