/*
 * Scrolls a horizontal ticker of a star system's bodies, one styled text line per body. The
 * constructor builds a single scene that sorts the bodies by arrival distance and turns each one
 * into a formatted DisplayText queued on a TickerBand. Update appends further bodies to that same
 * scene. Each renderer only borrows its body's text and brush; the scene keeps every text in a
 * list and disposes them along with the band.
 */
using EliteG19s;
using EliteG19s.Animations;
using EliteG19s.Utilities;
using EDDBInfo.Models.Spansh;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System.Globalization;

namespace EliteG19s.Screens.Status;

/// <summary>
/// Animates our currently selected solar system.
/// </summary>
internal class BodyAnimation : LoopingAnimation
{
    public BodyAnimation(Display display, StarSystem system) : base(display)
    {
        BodyAnimationScene scene = new(display, system);
        Scenes.Add(scene);
    }

    public void Update(Body body)
    {
        // Scenes[0] is the one scene added in the constructor, so this cast matches.
        BodyAnimationScene scene = (BodyAnimationScene)Scenes[0];
        scene.Add(body);
    }

    class BodyAnimationScene : AnimationScene
    {
        private sealed class BodyItem
        {
            public DisplayText Text { get; set; }
            public EDDBInfo.Models.Spansh.Body Body { get; set; }
            public Brush Brush { get; set; }
            public float TextDeltaY { get; set; }
        }

        /// <summary>
        /// Moves its text linearly from StartX to TargetEndX over Duration, and hides itself once
        /// the text has left the left edge.
        /// </summary>
        private sealed class BodyTickerRenderer : TickerRenderer<BodyItem>
        {
            private DisplayText layout;
            private Brush brush;
            private float textDeltaY;
            private const float margin = 20;

            public override void Initialize(Display display, BodyItem item)
            {
                base.Initialize(display, item);
                layout = item.Text;
                brush = item.Brush;
                textDeltaY = item.TextDeltaY;
                Width = layout.Metrics.Width;
            }

            public override float Render(float y, long currentTicks)
            {
                if (!IsVisible)
                {
                    return 0;
                }
                long ticksInScene = currentTicks - StartTick;
                float x = EasingFunctions.LinearTween(ticksInScene, StartX, TargetEndX, Duration);
                // The text is centred vertically on y and then shifted by the scene's textDeltaY.
                float baselineY = y - layout.Metrics.Height / 2 + textDeltaY;
                layout.Draw(new Vector2(x, baselineY), brush);
                // Once the whole width is left of x = 0, the item stops drawing and later calls
                // return 0.
                if (x + Width < 0)
                {
                    IsVisible = false;
                }
                // Returns the item's right edge plus the margin; e.g. x = 100 with Width 150
                // returns 270.
                return x + Width + margin;
            }

            protected override void Dispose(bool disposing)
            {
                // Only forwards to the base, because the DisplayText belongs to the scene, which
                // disposes it.
                base.Dispose(disposing);
            }
        }

        const string titleTemplateLs = "{2} {0} {3} \uF124\u00A0{1:#,0}\u00A0ls";
        const string titleTemplate = "{1} {0} {2}";

        private readonly TickerBand<BodyItem, BodyTickerRenderer> tickerBand;
        private readonly float singleLineHeight;
        private readonly float textDeltaY;
        private readonly List<DisplayText> bodyLayouts = new List<DisplayText>();

        public BodyAnimationScene(Display display, StarSystem system) : base(display)
        {
            // Without a body list the scene has no ticker band; RenderScene and Dispose tolerate
            // this through null checks.
            if (system.Bodies == null)
            {
                return;
            }

            Duration = Int64.MaxValue;

            long tickerInterval = DisplayAnimation.SecondsToTicks(23);
            tickerBand = new TickerBand<BodyItem, BodyTickerRenderer>(display, tickerInterval);

            // Measures a short sample string to get the height of one medium-size line.
            using (var letter = display.CreateText(EliteFont.Sintony, FontSize.Medium, "Gg"))
            {
                singleLineHeight = letter.Metrics.Height;
            }
            // Centres a line of that height in 24 units; e.g. an 18-unit line gives an offset of
            // 3.
            textDeltaY = (24 - singleLineHeight) / 2;

            // Bodies with no arrival distance sort last because of the Int64.MaxValue fallback.
            var orderedBodies = system.Bodies.OrderBy(s => s.DistanceToArrival ?? Int64.MaxValue);
            foreach (var body in orderedBodies)
            {
                Add(body);
            }
        }

        internal void Add(EDDBInfo.Models.Spansh.Body body)
        {
            if (body.IsBaryCenter)
            {
                return;
            }

            Brush brush = Display.GetBrush(EliteBrush.Blue);
            char typ;
            // A null type falls through to the default glyph. Stars and compact stars share one
            // glyph, and belts get another.
            switch (body.Type?.ToUpperInvariant())
            {
                case "STAR":
                case "COMPACT STAR":
                    typ = '\uF185';
                    break;
                case "BELT":
                    typ = '\uF10C';
                    break;
                default:
                    typ = '\uF0AC';
                    break;
            }

            // Tag glyphs are added in a fixed order: scoopable, has materials, landable. A
            // trailing space is added only when at least one tag exists.
            string tags = String.Empty;
            if (body.IsScoopable)
            {
                tags = tags + '\uF043';
            }
            if (body.Materials?.Any() ?? false)
            {
                tags = tags + '\uF219';
            }
            if (body.IsLandable == true)
            {
                tags = tags + '\uF197'; // Space Shuttle Horizontal
            }
            if (tags.Length > 0)
            {
                tags += " ";
            }

            string title;
            if (body.DistanceToArrival.HasValue)
            {
                title = String.Format(CultureInfo.InvariantCulture, titleTemplateLs, body.Name, body.DistanceToArrival, typ, tags);
            }
            else
            {
                title = String.Format(CultureInfo.InvariantCulture, titleTemplate, body.Name, typ, tags);
            }
            // Index 0 holds the type glyph, so a found index is always above 0. Titles built
            // without a distance normally lack this glyph and give -1.
            int typeIndex = title.IndexOf('\uF124');
            DisplayText styledText = Display.CreateText(EliteFont.Sintony, FontSize.MediumLarge, title, false);
            bodyLayouts.Add(styledText);
            if (typeIndex > 0)
            {
                // From the glyph onward, the glyph uses FontAwesome, the distance (after the glyph
                // and its non-breaking space) uses Telegrama Render, and the whole tail is set to
                // size 14.
                styledText.Layout.SetFontFamilyName("FontAwesome", new TextRange(typeIndex, 1));
                styledText.Layout.SetFontFamilyName("Telegrama Render", new TextRange(typeIndex + 2, title.Length - typeIndex - 2));
                styledText.Layout.SetFontSize(14, new TextRange(typeIndex, title.Length - typeIndex));
            }
            styledText.Layout.SetFontFamilyName("FontAwesome", new TextRange(0, 1));
            if (tags.Length > 0)
            {
                // Tags start after the glyph, a space, the name and another space; e.g. the name
                // "Sol" (length 3) puts them at index 6.
                TextRange textRange = new TextRange(body.Name.Length + 3, tags.Length);
                styledText.Layout.SetFontFamilyName("FontAwesome", textRange);
                styledText.Layout.SetFontSize(14, textRange);
            }

            // Metrics are recalculated after restyling, because the renderer reads their width and
            // height.
            styledText.CalcMetrics();

            tickerBand.AddItem(new BodyItem { Body = body, Text = styledText, Brush = brush, TextDeltaY = textDeltaY });
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            // The band is centred half a line below the scene's top, and each call advances the
            // layout by 36 units.
            tickerBand?.Render(vector.Y + singleLineHeight / 2, Display.Width, ticksInScene);
            vector.Y += 36;
            return vector;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tickerBand?.Dispose();
                foreach (var bodyLayout in bodyLayouts)
                {
                    bodyLayout.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
