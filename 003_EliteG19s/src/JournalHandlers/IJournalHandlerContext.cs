/*
 * Gives journal event handlers one shared surface onto the application. It exposes the screen and
 * status managers, options and the journal watcher, plus session state that handlers read and
 * write, such as location, commander, language, discovered signals and settlements. It also offers
 * an event queue and status watcher start and stop. Exit confirmation requests are handled here
 * too, as are a pending async handler count, ship speech and cancellation tokens.
 */
#nullable enable

using System;
using System.Collections.Generic;
using EliteJournalReader;
using EliteJournalReader.Events;
using EliteG19s.Status;
using EliteG19s.Utilities;

namespace EliteG19s.JournalHandlers
{
    internal interface IJournalHandlerContext
    {
        ScreenManager ScreenManager { get; }
        EliteG19s.StatusManager StatusManager { get; }
        EliteG19sOptions Options { get; }
        JournalWatcher JournalWatcher { get; }
        bool IsLive { get; }
        bool IsFsdCharging { get; set; }
        bool IsReplaying { get; }
        bool IsWatcherReplaying { get; }
        bool ErrorDetected { get; }
        bool IsUdpMode { get; }
        EliteG19s.Status.Location Location { get; set; }
        IList<FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs> DiscoveredSignals { get; set; }
        IList<ApproachSettlementEvent.ApproachSettlementEventArgs> ApproachSettlements { get; set; }
        string LastAnnouncedStationName { get; set; }
        /// <summary>
        /// Read-only here; handlers replace it only through SetLastStatusEvent.
        /// </summary>
        StatusFileEvent LastStatusEvent { get; }
        void SetLastStatusEvent(StatusFileEvent e);
        EliteG19s.Utilities.Commander? CurrentCommander { get; set; }
        System.Globalization.CultureInfo Language { get; set; }
        bool IsStartLanded { get; set; }
        /// <summary>
        /// Two overloads queue a handler with its sender and arguments, one for synchronous
        /// handlers and one for Task-returning ones.
        /// </summary>
        void QueueEvent<T>(object sender, T eventArgs, Action<object, T> eventHandler);
        void QueueEvent<T>(object sender, T eventArgs, Func<object, T, System.Threading.Tasks.Task> asyncEventHandler);
        void ClearEventQueue();
        /// <summary>
        /// Begin returns a request object that is later handed to End; Cancel takes no request.
        /// </summary>
        ExitConfirmationRequest BeginExitConfirmationRequest();
        void CancelExitConfirmationRequest();
        void EndExitConfirmationRequest(ExitConfirmationRequest request);
        void StopStatusWatcher();
        void StartStatusWatcher();
        /// <summary>
        /// Raises and lowers a count of pending async handlers through this pair.
        /// </summary>
        void IncrementPendingAsyncHandlers();
        void DecrementPendingAsyncHandlers();
        ExternalAPICoordinator ExternalAPI { get; }
        System.Threading.Tasks.Task ShipSpeak(Utilities.SpeechMessage message, System.Threading.CancellationToken cancellationToken);
        System.Threading.CancellationToken CancellationToken { get; }
        System.Threading.CancellationToken SystemSpeechCancellationToken { get; }
        void CancelSystemSpeech();
        TravelNavigationHandler TravelNavigation { get; }
        SystemCoreHandler SystemCore { get; }
    }
}
