/*
 * Names where GPS is shown automatically: nowhere, embedded in large status, or standalone.
 */
using EliteG19s.Macros;

namespace EliteG19s.JournalHandlers
{
    internal enum GpsAutoShowRoute
    {
        None,
        EmbeddedLargeStatus,
        StandaloneGps
    }
}
