/*
 * Shows the pilot of a targeted ship for ten seconds: the name, then the legal status, an optional
 * bounty and, on colour displays only, the rank. On colour displays, the text fades in and out, is
 * stacked and centred vertically, and is tinted with its own brushes: red or green for the status,
 * depending on whether it reads exactly "Wanted". On monochrome displays, the name, status and
 * bounty are drawn in black from the incoming origin, with no fade and no rank line. Every text
 * layout and brush is created in the constructor and released in Dispose.
 */
using EliteJournalReader;
using System.Globalization;
using SharpDX;
using SharpDX.DirectWrite;
using DirectWrite = SharpDX.DirectWrite;

namespace EliteG19s.Animations;

public class ShipTargetedAnimation : MonoAnimation
{
    private class ShipTargetedScene : AnimationScene
    {
        private readonly TextLayout nameText;
        private readonly TextLayout rankText;
        private readonly TextLayout legalStatusText;
        private readonly TextLayout bountyText;
        private readonly bool isWanted;
        /// <summary>
        /// The three timings give a 0.2 s fade-in, full opacity from 0.2 s to 9.8 s, and a 0.2 s
        /// fade-out ending at the 10 s duration.
        /// </summary>
        private const double DURATION = 10; // seconds
        private const double FADE_DURATION = 0.2; // seconds
        private const double START_END_FADE = 9.8; // seconds
        /// <summary>
        /// Zero means the first rendered tick has not been captured yet; fade timing is measured
        /// from that tick, not from the scene's own start.
        /// </summary>
        private long startTicks;
        private readonly SharpDX.Direct2D1.Brush nameBrush;
        private readonly SharpDX.Direct2D1.Brush rankBrush;
        private readonly SharpDX.Direct2D1.Brush cleanBrush;
        private readonly SharpDX.Direct2D1.Brush wantedBrush;
        private readonly SharpDX.Direct2D1.Brush bountyBrush;

        public ShipTargetedScene(ShipTargetedAnimation shipTargetedAnimation, EliteJournalReader.Events.ShipTargetedEvent.ShipTargetedEventArgs target) : base (shipTargetedAnimation.Display)
        {
            // The brushes exist only on colour displays; the monochrome path draws with a shared
            // black brush instead and never touches these fields.
            if (Display.IsColor)
            {
                nameBrush = Display.CreateBrush(EliteColors.Yellow);
                rankBrush = Display.CreateBrush(EliteColors.Orange);
                cleanBrush = Display.CreateBrush(EliteColors.Green);
                wantedBrush = Display.CreateBrush(EliteColors.Red);
                bountyBrush = Display.CreateBrush(EliteColors.LightBlue);
            }

            // Displays wider than 320 pixels get the larger colour font sizes; monochrome always
            // uses the Mono size.
            var bigDisplay = Display.Width > 320;
            // The font comes from MonoFontPolicy, given the mono flag, the Compact role and
            // Orbitron as the colour font.
            var titleFontSize = MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.Orbitron);

            nameText = DXManager.CreateTextLayout(
                titleFontSize, 
                Display.IsColor ? bigDisplay ? FontSize.Small : FontSize.ExtraSmall : FontSize.Mono, 
                target.PilotName_Localised, TextAlignment.Center, 
                DirectWrite.WordWrapping.Wrap, Display.Width - 10, float.MaxValue);
            legalStatusText = DXManager.CreateTextLayout(
                MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps), 
                Display.IsColor ? bigDisplay ? FontSize.ExtraSmall : FontSize.Mono : FontSize.Mono, 
                target.LegalStatus, TextAlignment.Center, 
                DirectWrite.WordWrapping.Wrap, Display.Width - 10, float.MaxValue);
            isWanted = target.LegalStatus == "Wanted";

            // A bounty line is built only for a positive bounty; otherwise the field stays null,
            // and both renderers skip it.
            if (target.Bounty > 0)
            {
                // The invariant culture keeps the digit grouping fixed, so 12345 always renders as
                // "Bounty: 12,345 cr".
                var bountyString = string.Format(CultureInfo.InvariantCulture, "Bounty: {0:N0} cr", target.Bounty);
                bountyText = DXManager.CreateTextLayout(
                    MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.Sintony),
                    Display.IsColor ? bigDisplay ? FontSize.Mono : FontSize.Mono : FontSize.Mono,
                    bountyString, TextAlignment.Center,
                    DirectWrite.WordWrapping.Wrap, Display.Width - 10, float.MaxValue);
                if (Display.IsColor)
                {
                    // The credit range runs from just after the 8-character "Bounty: " prefix up
                    // to the 3-character " cr" suffix. For "Bounty: 12,345 cr" (length 17), the
                    // end is 14, so the range is (8, 6) and covers "12,345".
                    var startIndex = 8; // Credit digits in "Bounty: xxx cr"
                    var endIndex = bountyString.Length - 3;

                    bountyText.SetFontFamilyName("Telegrama Render", new DirectWrite.TextRange(startIndex, endIndex - startIndex));
                }
                else
                {
                    // Monochrome hands the whole string to MonoFontPolicy to style its numeric
                    // runs, rather than using a fixed range.
                    MonoFontPolicy.ApplyNumericRuns(bountyText, bountyString);
                }
            }
            else
            {
                bountyText = null;
            }

            if (Display.IsColor)
            {
                // Bolds the whole legal status text; its length equals the status string's length.
                legalStatusText.SetFontWeight(DirectWrite.FontWeight.Bold, new DirectWrite.TextRange(0, target.LegalStatus.Length));

                rankText?.Dispose();
                // The rank layout is created only here, so it exists only on colour displays.
                rankText = DXManager.CreateTextLayout(EliteFont.Sintony, bigDisplay ? FontSize.Mono : FontSize.Mono, "Rank: " + target.PilotRank.StringValue(), TextAlignment.Center, DirectWrite.WordWrapping.Wrap, Display.Width - 10, float.MaxValue);
            }

            SetDurationInSeconds(DURATION);
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            if (nameText is null)
            {
                return vector;
            }

            // If the first frame arrives at tick zero, the capture repeats on the next frame, so
            // the reference becomes the first nonzero tick.
            if(startTicks == 0)
            {
                startTicks = ticksInScene;
            }

            // Monochrome returns before the fade code, which relies on the colour-only brushes and
            // rank layout.
            if (Display.IsMono)
            {
                return RenderMonoScene(vector);
            }
            var fadeSeconds = DisplayAnimation.TicksToSeconds(ticksInScene - startTicks);

            float opacity;
            if (fadeSeconds < FADE_DURATION)
            {
                // Fade-in: starts at 0 and rises by 1 over FADE_DURATION.
                opacity = (float)Utilities.EasingFunctions.LinearTween(fadeSeconds, 0, 1, FADE_DURATION);
            }
            else if (fadeSeconds > START_END_FADE)
            {
                // Fade-out: starts at 1 and falls by 1 over the time past START_END_FADE.
                opacity = (float)Utilities.EasingFunctions.LinearTween(fadeSeconds - START_END_FADE, 1, -1, FADE_DURATION);
            }
            else
            {
                opacity = 1;
            }
            // One opacity is shared by all five brushes, so the whole block fades together.
            nameBrush.Opacity = rankBrush.Opacity = cleanBrush.Opacity = wantedBrush.Opacity = bountyBrush.Opacity = opacity;

            // Calculate total height of the text blocks
            var totalHeight = nameText.Metrics.Height + (legalStatusText.Metrics.Height * 1.25f) + rankText.Metrics.Height + (bountyText?.Metrics.Height ?? 0);

            // Center the block vertically
            vector.Y = (Display.Height - totalHeight) / 2;

            // Each line is drawn at the current Y, and then Y advances by that line's height. The
            // status line advances 1.25 times its height, which leaves a gap before the rank,
            // matching the total used for centring.
            Display.RenderTarget.DrawTextLayout(vector, nameText, nameBrush);
            vector.Y += nameText.Metrics.Height;

            Display.RenderTarget.DrawTextLayout(vector, legalStatusText, isWanted ? wantedBrush : cleanBrush);
            vector.Y += legalStatusText.Metrics.Height * 1.25f;

            Display.RenderTarget.DrawTextLayout(vector, rankText, rankBrush);
            vector.Y += rankText.Metrics.Height;
            
            if (bountyText is not null)
            {
                Display.RenderTarget.DrawTextLayout(vector, bountyText, bountyBrush);
            }

            // Returns the position after the rank line, where the bounty (if any) was drawn.
            return vector;
        }

        private Vector2 RenderMonoScene(Vector2 vector)
        {
            var monoBrush = Display.GetBrush(EliteBrush.Black);

            // Lines are stacked from the caller's origin, without vertical centring or the extra
            // status spacing.
            Display.RenderTarget.DrawTextLayout(vector, nameText, monoBrush);
            vector.Y += nameText.Metrics.Height;
            Display.RenderTarget.DrawTextLayout(vector, legalStatusText, monoBrush);
            vector.Y += legalStatusText.Metrics.Height;
            if (bountyText is not null)
            {
                Display.RenderTarget.DrawTextLayout(vector, bountyText, monoBrush);
            }

            return vector;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                nameText?.Dispose();
                rankText?.Dispose();
                legalStatusText?.Dispose();
                bountyText?.Dispose();

                nameBrush?.Dispose();
                rankBrush?.Dispose();
                cleanBrush?.Dispose();
                wantedBrush?.Dispose();
                bountyBrush?.Dispose();
            }
            base.Dispose(disposing);
        }

    }

    public ShipTargetedAnimation(Display display, EliteJournalReader.Events.ShipTargetedEvent.ShipTargetedEventArgs args) : base(display)
    {
        Scenes.Add(new ShipTargetedScene(this, args));
    }
}
