/*
 * Shows a block of centred, word-wrapped text in the vertical middle of the display for a fixed
 * time. Each constructor builds a DirectWrite TextLayout and then calls Initialize, which sets the
 * duration, the top-left position and the brush colour. Rendering only draws the prepared layout
 * and leaves the caller's cursor unchanged. The shortest constructor picks the Prose font role and
 * a Medium size on colour displays.
 */
using SharpDX;
using SharpDX.DirectWrite;

namespace EliteG19s.Animations
{
    public class TextPopupAnimationScene : AnimationScene
    {
        private Vector2 pos;
        private readonly TextLayout layout;
        private EliteBrush brush;

        public TextPopupAnimationScene(Display display, string text, double durationInSeconds)
            : this(display, text, MonoFontPolicy.Select(display.IsMono, MonoFontRole.Prose, EliteFont.Sintony), display.IsColor ? FontSize.Medium : FontSize.Mono, durationInSeconds)
        {
        }

        public TextPopupAnimationScene(Display display, string text, EliteFont font, FontSize size, double durationInSeconds)
            : base(display)
        {
            // The wrap width is display.Width - 10, and x is fixed at 5, which leaves a 5-unit
            // margin on each side. The unlimited height lets the layout grow with the text.
            layout = DXManager.CreateTextLayout(font, size, text, SharpDX.DirectWrite.TextAlignment.Center, WordWrapping.Wrap, display.Width - 10, float.MaxValue);

            Initialize(display, durationInSeconds);
        }

        public TextPopupAnimationScene(Display display, string text, EliteFont font, float fontSize, double durationInSeconds)
            : base(display)
        {
            layout = DXManager.CreateTextLayout(font, fontSize, text, SharpDX.DirectWrite.TextAlignment.Center, WordWrapping.Wrap, display.Width - 10, float.MaxValue);

            Initialize(display, durationInSeconds);
        }

        private void Initialize(Display display, double durationInSeconds)
        {
            SetDurationInSeconds(durationInSeconds);

            // Centres the text vertically. For example, display height 240 and layout height 60
            // give y = 90; text taller than the display gets a negative y and is clipped at both
            // edges.
            pos = new Vector2(5f, (display.Height - layout.Metrics.Height) / 2f);
            brush = display.IsColor ? EliteBrush.Orange : EliteBrush.Black;
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            Display.RenderTarget.DrawTextLayout(pos, layout, Display.GetBrush(brush));

            return vector;
        }

        protected override void Dispose(bool disposing)
        {
            // The layout is disposed whatever the disposing flag is. Any exception it throws is
            // ignored so that base.Dispose still runs.
            try { layout?.Dispose(); } catch { }
            base.Dispose(disposing);
        }
    }
}
