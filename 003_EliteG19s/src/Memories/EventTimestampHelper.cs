/*
 * Pulls the journal timestamp out of a boxed event for five event-args types: scans, barycentre
 * scans, FSS body signals, SAA signals and docking. Null input, any other type, or a timestamp
 * left at default returns false with timestamp set to default.
 */
using System;
using EliteJournalReader.Events;

namespace EliteG19s.Memories;

public static class EventTimestampHelper
{
    public static bool TryGetTimestamp(object evt, out DateTime timestamp)
    {
        timestamp = default;
        if (evt == null)
            return false;

        if (evt is ScanEvent.ScanEventArgs scan)
        {
            timestamp = scan.Timestamp;
            // A default timestamp counts as missing, so the caller gets false even though the type
            // matched.
            return timestamp != default;
        }

        if (evt is ScanBaryCentreEvent.ScanBaryCentreEventArgs baryScan)
        {
            timestamp = baryScan.Timestamp;
            return timestamp != default;
        }

        if (evt is FSSBodySignalsEvent.FSSBodySignalsEventArgs fssSignals)
        {
            timestamp = fssSignals.Timestamp;
            return timestamp != default;
        }

        if (evt is SAASignalsFoundEvent.SAASignalsFoundEventArgs saaSignals)
        {
            timestamp = saaSignals.Timestamp;
            return timestamp != default;
        }

        if (evt is DockedEvent.DockedEventArgs docked)
        {
            timestamp = docked.Timestamp;
            return timestamp != default;
        }

        return false;
    }
}
