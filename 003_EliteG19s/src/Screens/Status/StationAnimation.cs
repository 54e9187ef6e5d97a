/*
 * Shows every station of a star system as a line of items that scrolls sideways, nearest station
 * first. Each item is an icon chosen by station type plus a title that ends in the distance to
 * arrival in ls. The single scene never ends, and UpdateStations rebuilds its items in place. The
 * scene owns all the title layouts and disposes of them both when it rebuilds and when it is
 * disposed. The ticker takes up one line in the screen's vertical flow.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EDDBInfo.Models.Spansh;
using EliteG19s.Animations;
using EliteG19s.Fonts;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;

namespace EliteG19s.Screens.Status;

internal class StationAnimation : LoopingAnimation
{
    public StationAnimation(Display display, StarSystem system) : base(display)
    {
        Scenes.Add(new StationAnimationScene(display, system));
    }

    public void UpdateStations(StarSystem system)
    {
        // Only the first scene is updated; if it is not a StationAnimationScene, the call does
        // nothing.
        var scene = Scenes.FirstOrDefault() as StationAnimationScene;
        scene?.UpdateStations(system);
    }


    private class StationAnimationScene : AnimationScene
    {
        /// <summary>
        /// The template is name, space, a FontAwesome glyph, a no-break space, the distance with
        /// thousands separators, a no-break space, then "ls". For example, 1234 becomes "1,234".
        /// </summary>
        private const string titleTemplate = "{0} \uF124\u00A0{1:#,0}\u00A0ls";

        private readonly TickerBand<StationItem, StationTickerItem> tickerBand;
        private readonly float singleLineHeight;
        private readonly List<DisplayText> stationLayouts = new List<DisplayText>();

        public StationAnimationScene(Display display, StarSystem system) : base(display)
        {
            // A duration of long.MaxValue keeps the scene from ending by itself while the ticker
            // keeps scrolling.
            Duration = long.MaxValue;
            long scrollSeconds = DisplayAnimation.SecondsToTicks(23);
            tickerBand = new TickerBand<StationItem, StationTickerItem>(display, scrollSeconds);
            // Measuring "Gg" covers both ascenders and descenders. The line height comes from the
            // Medium size, although the titles are drawn at MediumLarge.
            using (var titleSizeLayout = display.CreateText(
                EliteFont.Sintony,
                FontSize.Medium,
                "Gg",
                float.MaxValue,
                float.MaxValue,
                TextAlignment.Leading))
            {
                singleLineHeight = titleSizeLayout.Metrics.Height;
            }

            UpdateStations(system);
        }

        public void UpdateStations(StarSystem system)
        {
            // The ticker is cleared before the layouts are disposed of, so no ticker item keeps a
            // layout that is about to be disposed.
            tickerBand.Clear();
            DisposeStationLayouts();
            // A null system, a null list or null entries are tolerated; with no stations left, the
            // ticker stays empty.
            var stations = system?.GetAllStations()?.Where(s => s != null).ToList();
            if (stations == null || !stations.Any())
                return;

            Brush stationBrush = Display.GetBrush(EliteBrush.Blue);
            var orderedList = stations
                .OrderBy(s => s.DistanceToArrival ?? double.MaxValue);
            
            foreach (var station in orderedList)
            {
                string stationTitle = station.DistanceToArrival.HasValue
                    ? string.Format(CultureInfo.InvariantCulture, titleTemplate, station.DisplayName, station.DistanceToArrival)
                    : station.DisplayName;

                // The glyph appears only when the distance is known. Without a distance the index
                // is -1, and the formatting below is skipped.
                int distanceIndicatorPosition = stationTitle.IndexOf('\uF124');
                DisplayText layout = Display.CreateText(EliteFont.Sintony, FontSize.MediumLarge, stationTitle, false);
                stationLayouts.Add(layout);
                if (distanceIndicatorPosition > 0)
                {
                    layout.Layout.SetFontFamilyName("FontAwesome", new TextRange(distanceIndicatorPosition, 1));
                    layout.Layout.SetFontFamilyName("Telegrama Render", new TextRange(distanceIndicatorPosition + 2, stationTitle.Length - distanceIndicatorPosition - 2));
                    layout.Layout.SetFontSize(14F, new TextRange(distanceIndicatorPosition, stationTitle.Length - distanceIndicatorPosition));
                }

                // This runs after all the range formatting and before StationTickerItem reads
                // Metrics to size itself.
                layout.CalcMetrics();

                Icon icon = FindStationIcon(station);
                tickerBand.AddItem(new StationItem
                {
                    Station = station,
                    Text = layout,
                    Icon = icon,
                    Brush = stationBrush
                });
            }
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            // The ticker is centred half a line below vector.Y, and the returned vector moves down
            // one line for the content that follows.
            tickerBand.Render(vector.Y + (singleLineHeight / 2f), Display.Width, ticksInScene);
            return new Vector2(vector.X, vector.Y + singleLineHeight);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tickerBand.Dispose();
                DisposeStationLayouts();
            }

            base.Dispose(disposing);
        }

        private void DisposeStationLayouts()
        {
            foreach (var stationLayout in stationLayouts)
            {
                stationLayout.Dispose();
            }

            stationLayouts.Clear();
        }

        private Icon FindStationIcon(Station station)
        {
            // A non-planetary station with an empty or unrecognised type falls back to Outpost. A
            // planetary station is either a SurfacePort or, for any other type, a Settlement.
            IconType iconType = IconType.Outpost;
            if (station.IsPlanetary)
            {
                iconType = station.Type == "Planetary Port" ? IconType.SurfacePort : IconType.Settlement;
            }
            else if (!string.IsNullOrEmpty(station.Type))
            {
                iconType = station.Type switch
                {
                    "Coriolis Starport" or "Dodec Starport" or "Unknown Starport" => IconType.Coriolis,
                    "Orbis Starport" => IconType.Orbis,
                    "Ocellus Starport" => IconType.Ocellus,
                    "Outpost" => IconType.Outpost,
                    "Drake-Class Carrier" or "Fleet Carrier" => IconType.FleetCarrier,
                    "Megaship" or "Mega ship" => IconType.MegaShip,
                    "Asteroid Base" => IconType.AsteroidBase,
                    _ => iconType
                };
            }

            return Display.Icons[iconType];
        }

        private class StationTickerItem : TickerRenderer<StationItem>
        {
            private DisplayText layout;
            private Brush brush;
            private IconBitmap iconBitmap;
            private float textOffsetY;

            public StationTickerItem()
            {
            }

            public override void Initialize(Display? display, StationItem item)
            {
                base.Initialize(display, item);
                layout = item.Text;
                brush = item.Brush;
                iconBitmap = item.Icon.GetBitmap(IconSize.Small, IconColor.Blue);
                // The width is the text plus the icon plus a 4-pixel gap. textOffsetY centres the
                // text vertically only when the icon is taller than it.
                Width = layout.Metrics.Width + iconBitmap.Size.Width + 4;
                Height = System.Math.Max(layout.Metrics.Height, iconBitmap.Size.Height);
                textOffsetY = iconBitmap.Size.Height > layout.Metrics.Height
                    ? (iconBitmap.Size.Height - layout.Metrics.Height) / 2f
                    : 0f;
            }

            public override float Render(float y, long ticks)
            {
                // Ticks are made relative to the item's own start, so each item tweens from its
                // StartX over Duration.
                ticks -= StartTick;
                float currentX = EasingFunctions.LinearTween(ticks, StartX, TargetEndX, Duration);
                // The icon and the text share a top edge at half the item height above y, which
                // centres the row on y.
                float iconY = y - Height / 2f;
                float textY = y - Height / 2f;

                if (iconBitmap.Bitmap != null)
                {
                    RectangleF iconRect = new RectangleF(currentX, iconY, iconBitmap.Size.Width, iconBitmap.Size.Height);
                    Display.DrawBitmap(iconBitmap.Bitmap, iconRect, 1F, BitmapInterpolationMode.Linear);
                }

                float textX = currentX + iconBitmap.Size.Width + 4;
                layout.Draw(new Vector2(textX, textY + textOffsetY), brush);

                // The item is marked invisible once its right edge has passed the left side of the
                // screen.
                if (currentX + Width < 0)
                {
                    IsVisible = false;
                }

                // The returned x is the item's right edge plus a 20-pixel gap, where a following
                // item can start.
                return currentX + Width + 20;
            }
        }

        /// <summary>
        /// Text points to a layout owned by stationLayouts, and Brush is a shared brush from
        /// Display.GetBrush that is not disposed of here.
        /// </summary>
        private class StationItem
        {
            public DisplayText Text { get; set; }

            public Station Station { get; set; }

            public Brush Brush { get; set; }

            public Icon Icon { get; set; }
        }
    }
}
