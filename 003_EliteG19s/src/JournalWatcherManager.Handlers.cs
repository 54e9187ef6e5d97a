/*
 * Builds the journal event handlers, attaches them to the watcher, and exposes this manager's
 * private state and services to them through explicit IJournalHandlerContext members. Every
 * handler gets this instance as its context. Handlers therefore read and write shared fields such
 * as location, discovered signals and the last status event through it, instead of keeping their
 * own copies. SetupHandlers must run before SetupEventListeners, because the latter calls into
 * every handler field and would hit null ones otherwise. Work that handlers queue goes through the
 * same serialized event loop as the manager's own events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using EliteG19s.JournalHandlers;
using EliteG19s.Status;
using EliteJournalReader;
using EliteJournalReader.Events;

namespace EliteG19s
{
    public partial class JournalWatcherManager
    {
        /// <summary>
        /// Setup all journal event handlers.
        /// </summary>
        private void SetupHandlers()
        {
            // The same instance is passed to every handler, so all of them share one set of state.
            IJournalHandlerContext context = this;
            // Built from the eddb and inara instances, which the constructor creates before
            // calling SetupHandlers.
            _externalAPI = new JournalHandlers.ExternalAPICoordinator(eddb, inara);
            _combat = new JournalHandlers.CombatHandler(context);
            _communication = new JournalHandlers.CommunicationHandler(context);
            _missionCommunity = new JournalHandlers.MissionCommunityHandler(context);
            _shipEquipment = new JournalHandlers.ShipEquipmentHandler(context);
            _stationMarket = new JournalHandlers.StationMarketHandler(context);
            _exploration = new JournalHandlers.ExplorationHandler(context);
            _systemCore = new JournalHandlers.SystemCoreHandler(context);
            _travelNavigation = new JournalHandlers.TravelNavigationHandler(context);
        }

        /// <summary>
        /// Attach the journal event listeners of all handlers to the watcher.
        /// </summary>
        /// <param name="watcher">The journal watcher.</param>
        private void SetupEventListeners(JournalWatcher watcher)
        {
            // The manager's own listener is subscribed first. It queues OnJournalEventReceived,
            // which handles the EDSM upload, MQTT publishing and the replay journal.
            watcher.MessageReceived += JournalWatcher_MessageReceived;
            // RestartWithCurrentSettings calls this again for a new watcher, so the same handler
            // instances are attached to the new one.
            _combat.SetupEventListeners(watcher);
            _communication.SetupEventListeners(watcher);
            _missionCommunity.SetupEventListeners(watcher);
            _shipEquipment.SetupEventListeners(watcher);
            _stationMarket.SetupEventListeners(watcher);
            _exploration.SetupEventListeners(watcher);
            _systemCore.SetupEventListeners(watcher);
            _travelNavigation.SetupEventListeners(watcher);
        }

        /// <summary>
        /// Because of the as cast, this yields null when the screen manager is not a concrete
        /// ScreenManager.
        /// </summary>
        ScreenManager IJournalHandlerContext.ScreenManager => screenManager as ScreenManager;

        StatusManager IJournalHandlerContext.StatusManager => StatusManager;

        EliteG19sOptions IJournalHandlerContext.Options => Options;

        JournalWatcher IJournalHandlerContext.JournalWatcher => JournalWatcher;

        bool IJournalHandlerContext.IsReplaying => isReplaying;

        bool IJournalHandlerContext.IsWatcherReplaying => isWatcherReplaying;

        bool IJournalHandlerContext.ErrorDetected => errorDetected;

        Location IJournalHandlerContext.Location
        {
            get => location;
            set => location = value;
        }

        System.Collections.Generic.IList<EliteJournalReader.Events.FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs> IJournalHandlerContext.DiscoveredSignals
        {
            get => discoveredSignals;
            // The setter casts to List, so assigning any other IList implementation throws
            // InvalidCastException.
            set => discoveredSignals = (System.Collections.Generic.List<EliteJournalReader.Events.FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs>)value;
        }

        System.Collections.Generic.IList<EliteJournalReader.Events.ApproachSettlementEvent.ApproachSettlementEventArgs> IJournalHandlerContext.ApproachSettlements
        {
            get => approachSettlements;
            // Same cast rule as DiscoveredSignals: the assigned value must be a List.
            set => approachSettlements = (System.Collections.Generic.List<EliteJournalReader.Events.ApproachSettlementEvent.ApproachSettlementEventArgs>)value;
        }

        string IJournalHandlerContext.LastAnnouncedStationName
        {
            get => lastAnnouncedStationName;
            set => lastAnnouncedStationName = value;
        }

        EliteJournalReader.Events.StatusFileEvent IJournalHandlerContext.LastStatusEvent => _lastStatusEvent;

        /// <summary>
        /// GoLive replays the stored event through OnStatusUpdated to refresh the display once
        /// live.
        /// </summary>
        void IJournalHandlerContext.SetLastStatusEvent(EliteJournalReader.Events.StatusFileEvent e) => _lastStatusEvent = e;

        bool IJournalHandlerContext.IsStartLanded
        {
            get => isStartLanded;
            set => isStartLanded = value;
        }

        ExternalAPICoordinator IJournalHandlerContext.ExternalAPI => _externalAPI;

        /// <summary>
        /// Goes through the three-argument ShipSpeak, which does nothing unless live and not
        /// cancelled; a default token falls back to the general one.
        /// </summary>
        Task IJournalHandlerContext.ShipSpeak(EliteG19s.Utilities.SpeechMessage message, CancellationToken cancellationToken) => ShipSpeak(message, cancellationToken);
        CancellationToken IJournalHandlerContext.CancellationToken => cancellationTokenSource.Token;
        CancellationToken IJournalHandlerContext.SystemSpeechCancellationToken => _systemSpeechCts.Token;

        /// <summary>
        /// Cancels speech started with the current token, then replaces the source so later reads
        /// of SystemSpeechCancellationToken get a fresh, uncancelled token. Errors from cancel or
        /// dispose are swallowed.
        /// </summary>
        void IJournalHandlerContext.CancelSystemSpeech()
        {
            try { _systemSpeechCts.Cancel(); } catch { /* ignore */ }
            try { _systemSpeechCts.Dispose(); } catch { /* ignore */ }
            _systemSpeechCts = new CancellationTokenSource();
        }

        /// <summary>
        /// Interlocked keeps the count correct across threads. WaitForAllEvents and GoLive poll
        /// this count and keep waiting while it is above zero, so every increment needs a matching
        /// decrement.
        /// </summary>
        void IJournalHandlerContext.IncrementPendingAsyncHandlers() => Interlocked.Increment(ref _pendingAsyncHandlerCount);
        void IJournalHandlerContext.DecrementPendingAsyncHandlers() => Interlocked.Decrement(ref _pendingAsyncHandlerCount);

        void IJournalHandlerContext.QueueEvent<T>(object sender, T eventArgs, Action<object, T> eventHandler) => QueueEvent(sender, eventArgs, eventHandler);
        /// <summary>
        /// The private overload wraps the async handler in FireAndForget, so the event loop moves
        /// on without awaiting it.
        /// </summary>
        void IJournalHandlerContext.QueueEvent<T>(object sender, T eventArgs, Func<object, T, Task> asyncEventHandler) => QueueEvent(sender, eventArgs, asyncEventHandler);
        void IJournalHandlerContext.ClearEventQueue() => ClearQueue();
        /// <summary>
        /// The null-conditional makes these no-ops when there is no status watcher, as after the
        /// parameterless constructor.
        /// </summary>
        void IJournalHandlerContext.StartStatusWatcher() => statusWatcher?.StartWatching();
        void IJournalHandlerContext.StopStatusWatcher() => statusWatcher?.StopWatching();

        // Handler instance accessors for cross-handler communication
        JournalHandlers.TravelNavigationHandler IJournalHandlerContext.TravelNavigation => _travelNavigation;
        JournalHandlers.SystemCoreHandler IJournalHandlerContext.SystemCore => _systemCore;
    }
}
