/*
 * Shows a fixed donation message on the mono display and scrolls it vertically when it is taller
 * than the content area. The constructor lays out the text once at the content width and gets the
 * scroll range and duration from its measured height. Each draw turns the ticks since the first
 * draw after the last activation or deactivation into an offset, so every visit starts scrolling
 * from the top.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.MonoScreens
{
    public class DonateScreen : MonoScreen
    {
        const string msg = "This app is free and always will be.\r\nHowever, a donation is always appreciated:\r\npaypal.me/JaneDoe";

        private readonly RectangleF contentBounds;
        private readonly DisplayText text;
        private readonly float scrollRange;
        private readonly long scrollDurationTicks;
        private long scrollStartTicks;
        private bool scrollStarted;
        private bool disposedValue;

        public DonateScreen(Display display) : base("Donate", display)
        {
            this.contentBounds = MonoContentLayoutPolicy.GetContentBounds(display.Width, display.Height);
            // With float.MaxValue as the height limit, the text wraps only at the content width,
            // and its metrics report the full wrapped height used for scrolling.
            text = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, msg, contentBounds.Width, float.MaxValue, 
                TextAlignment.Leading);
            scrollRange = MonoContentLayoutPolicy.GetVerticalScrollRange(text.Metrics.Height, contentBounds.Height);
            scrollDurationTicks = MonoContentLayoutPolicy.GetScrollDurationTicks(text.Metrics.Height, contentBounds.Height, 25);

            // The next GetScrollOffset call records a new start tick after this reset.
            OnActivated += (_, _) => scrollStarted = false;
            OnDeactivated += (_, _) => scrollStarted = false;
        }

        protected override object CreateDefaultOptions()
        {
            return null;
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            //push the start position to take border into account
            vector.X += contentBounds.Left;
            // The offset comes from the layout policy's progress for the elapsed ticks and is 0
            // when the text fits.
            vector.Y += GetScrollOffset(ticks);

            text.Draw(vector, Display.GetBrush(EliteBrush.Black));
        }

        private float GetScrollOffset(long ticks)
        {
            // When the text fits or the duration is zero, there is no scrolling and the offset is
            // 0.
            if (scrollRange <= 0 || scrollDurationTicks <= 0)
            {
                return 0;
            }

            if (!scrollStarted)
            {
                scrollStartTicks = ticks;
                scrollStarted = true;
            }

            // If ticks fall below the recorded start, elapsed is treated as 0, so the progress is
            // never negative.
            var elapsed = ticks >= scrollStartTicks ? ticks - scrollStartTicks : 0;
            var progress = MonoContentLayoutPolicy.GetScrollProgress(elapsed, scrollDurationTicks);
            return MonoContentLayoutPolicy.GetVerticalScrollOffset(scrollRange, progress);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The disposedValue flag keeps the text from being disposed twice, but the base
            // Dispose runs on every call.
            if (!disposedValue)
            {
                if (disposing)
                {
                    text.Dispose();
                }

                disposedValue = true;
            }
        }
    }
}
