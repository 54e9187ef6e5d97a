using SharpDX;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.GPS
{
    /// <summary>
    /// Layout of the GPS trail page relative to its origin: the map fills the panel and an info
    /// strip overlays its bottom. Narrow panels get a shorter strip with one metric line.
    /// </summary>
    internal readonly struct GpsTrailLayoutMetrics
    {
        private const float NarrowWidth = 300f;
        private const float NarrowInfoHeight = 40f;
        private const float WideInfoHeight = 62f;
        private const float MinMapHeight = 48f;

        private GpsTrailLayoutMetrics(RectangleF mapBounds, RectangleF infoBounds, bool isNarrow)
        {
            MapBounds = mapBounds;
            InfoBounds = infoBounds;
            IsNarrow = isNarrow;
        }

        internal RectangleF MapBounds { get; }
        internal RectangleF InfoBounds { get; }
        internal bool IsNarrow { get; }
        internal bool HasMap => MapBounds.Width > 0 && MapBounds.Height >= MinMapHeight;

        internal static GpsTrailLayoutMetrics Measure(RectangleF bounds)
        {
            float width = System.Math.Max(0f, bounds.Width), height = System.Math.Max(0f, bounds.Height);
            bool narrow = width < NarrowWidth;
            float infoHeight = System.Math.Min(height, narrow ? NarrowInfoHeight : WideInfoHeight);
            var map = height >= MinMapHeight ? new RectangleF(0, 0, width, height) : RectangleF.Empty;
            return new GpsTrailLayoutMetrics(map, new RectangleF(0, height - infoHeight, width, infoHeight), narrow);
        }

        internal RectangleF TranslateMap(Vector2 origin) => Translate(MapBounds, origin);

        internal RectangleF TranslateInfo(Vector2 origin) => Translate(InfoBounds, origin);

        private static RectangleF Translate(RectangleF r, Vector2 origin) => new RectangleF(r.X + origin.X, r.Y + origin.Y, r.Width, r.Height);
    }
}
