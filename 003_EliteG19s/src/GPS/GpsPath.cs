/*
 * Declares the kinds of marker on a GPS path and a navigation source that can also capture a path
 * snapshot.
 */
using EliteJournalReader.Events;
using EliteG19s;
using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.GPS
{
    internal enum GpsPathMarkerKind
    {
        Waypoint,
        Touchdown,
        Poi,
        OrganicScan,
        NamedPathPoint
    }

    internal interface IGpsPathSnapshotSource : Screens.GPS.IGpsNavigationSource
    {
        GpsPathSnapshot CaptureSnapshot();
    }
}
