namespace EliteG19s.GPS
{
    /// <summary>
    /// Map width chosen by the user, kept outside the renderer so a recreated page or screen comes
    /// back at the same zoom.
    /// </summary>
    internal sealed class GpsPathZoomState
    {
        private float? storedMapWidthMeters;

        internal bool HasStoredZoom => storedMapWidthMeters.HasValue;

        internal float MapWidthMeters => storedMapWidthMeters ?? GpsPathRenderer.MinMapWidthMeters;

        internal void Store(float mapWidthMeters) => storedMapWidthMeters = mapWidthMeters;

        internal void Reset() => storedMapWidthMeters = null;
    }
}
