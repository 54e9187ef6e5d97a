/*
 * Declares a store of saved scan results. Queries are keyed by a long system address and can be
 * narrowed to one body by an int body id. Results come back as the journal reader's own event
 * argument types, so callers need no conversion.
 */
using EliteJournalReader.Events;
using System.Collections.Generic;

namespace EliteG19s.Memories
{
    public interface IMemoryManager
    {
        IEnumerable<ScanEvent.ScanEventArgs> GetScanEvents(long systemAddress);
        IEnumerable<ScanBaryCentreEvent.ScanBaryCentreEventArgs> GetScanBaryCentreEvents(long systemAddress);
        IEnumerable<FSSBodySignalsEvent.FSSBodySignalsEventArgs> GetFSSBodySignalsEvents(long systemAddress);
        IEnumerable<SAASignalsFoundEvent.SAASignalsFoundEventArgs> GetSAASignalsFoundEvents(long systemAddress);

        ScanEvent.ScanEventArgs GetScanEvent(long systemAddress, int bodyId);
        ScanBaryCentreEvent.ScanBaryCentreEventArgs GetScanBaryCentreEvent(long systemAddress, int bodyId);
        FSSBodySignalsEvent.FSSBodySignalsEventArgs GetFSSBodySignalsEvent(long systemAddress, int bodyId);
        SAASignalsFoundEvent.SAASignalsFoundEventArgs GetSAASignalsFoundEvent(long systemAddress, int bodyId);

        /// <summary>
        /// The save overloads share one name, and the compiler picks one by the argument's event
        /// type, so a caller passes the event args object as it is.
        /// </summary>
        void SaveScanEvent(ScanEvent.ScanEventArgs scanArgs);
        void SaveScanEvent(ScanBaryCentreEvent.ScanBaryCentreEventArgs scanArgs);
        void SaveScanEvent(FSSBodySignalsEvent.FSSBodySignalsEventArgs scanArgs);

    }
}
