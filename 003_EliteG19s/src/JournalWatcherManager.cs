using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using EDDBInfo;
using EDDBInfo.Models.Spansh;
using EliteG19s.JournalHandlers;
using EliteG19s.Mqtt;
using EliteG19s.Status;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using ApproachSettlementEventArgs = EliteJournalReader.Events.ApproachSettlementEvent.ApproachSettlementEventArgs;
using FSSSignalDiscoveredEventArgs = EliteJournalReader.Events.FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs;
using ScanEventArgs = EliteJournalReader.Events.ScanEvent.ScanEventArgs;

namespace EliteG19s
{
    /// <summary>
    /// Watches the journal files of Elite: Dangerous and passes this information to the G19 screen manager and
    /// the tracking websites like EDSM/Spansh and Inara.
    /// </summary>
    public partial class JournalWatcherManager : IDisposable, EliteG19s.JournalHandlers.IJournalHandlerContext
    {
        /// <summary>
        /// Whether we are live. When live, we do both G19 screen
        /// management and site updates; when not live, we receive event in replay mode.
        /// </summary>
        public bool IsLive { get; set; }

        /// <summary>
        /// True when the ship is charging its frame-shift drive.
        /// </summary>
        public bool IsFsdCharging { get; set; }

        /// <summary>
        /// The current language.
        /// </summary>
        public CultureInfo Language { get; set; }

        /// <summary>
        /// Queue state: eventHandlers is guarded by eventQueueLock; eventAvailable wakes the single
        /// loop thread after an enqueue so it need not poll every second.
        /// </summary>
        private readonly IScreenManager screenManager;
        private readonly CancellationTokenSource cancellationTokenSource = new();
        private readonly AutoResetEvent eventAvailable = new(false);
        /// <summary>
        /// Only the loop thread in JournalEventsLoop dequeues, so handlers run strictly one at a
        /// time and in arrival order.
        /// </summary>
        private readonly Queue<IQueuedJournalEvent> eventHandlers = new();
        private readonly object eventQueueLock = new();
        private readonly EDDBInfoUpdater eddb;
        private readonly InaraUploader inara;

        /// <summary>
        /// The object reading the journal events.
        /// </summary>
        public JournalWatcher JournalWatcher { get; set; }

        /// <summary>
        /// Gets the current file/watch path used by the active JournalWatcher.
        /// </summary>
        public string? ActiveJournalWatcherPath => JournalWatcher?.Path;

        /// <summary>
        /// Whether we are currently using UDP journal mode.
        /// </summary>
        public bool IsUdpMode => JournalWatcher is UdpJournalWatcher udpWatcher && udpWatcher.IsUdpMode;

        /// <summary>
        /// Whether UDP journal mode is currently connected.
        /// </summary>
        public bool IsUdpConnected => JournalWatcher is UdpJournalWatcher udpWatcher && udpWatcher.IsUdpConnected;

        /// <summary>
        /// Gets the current mode as string (for debugging/monitoring).
        /// </summary>
        public string CurrentJournalMode
        {
            get
            {
                if (JournalWatcher is not UdpJournalWatcher udpWatcher)
                    return "File";
                return udpWatcher.CurrentMode;
            }
        }

        /// <summary>
        /// Configures Elite Dangerous for UDP journal broadcast.
        /// </summary>
        /// <returns>True if configuration succeeded.</returns>
        public bool ConfigureEliteForUdp()
        {
            return EliteAppConfigHelper.ConfigureUdpJournalBroadcast(screenManager.Options);
        }

        /// <summary>
        /// Gets the Elite Dangerous configuration status.
        /// </summary>
        /// <returns>Status message.</returns>
        public string GetUdpConfigurationStatus()
        {
            return EliteAppConfigHelper.GetConfigurationStatus(screenManager.Options);
        }

        /// <summary>
        /// Disables UDP broadcast in Elite Dangerous configuration.
        /// </summary>
        /// <returns>True if disable succeeded.</returns>
        public bool DisableUdpInElite()
        {
            return EliteAppConfigHelper.DisableUdpJournalBroadcast(screenManager.Options);
        }

        /// <summary>
        /// Checks if UDP is configured in Elite Dangerous configuration.
        /// </summary>
        /// <returns>True if UDP broadcast is enabled.</returns>
        public bool IsUdpConfiguredInElite()
        {
            return EliteAppConfigHelper.IsUdpJournalConfigured(screenManager.Options);
        }

        /// <summary>
        /// Restart the journal watcher with current settings (e.g., after changing UDP configuration).
        /// </summary>
        public async Task RestartWithCurrentSettings()
        {
            // Only stops a running watch; StopWatching waits up to 30 seconds for the queue to
            // drain before the old watcher is torn down.
            if (IsLive)
            {
                await StopWatching(CancellationToken.None);
            }

            // Dispose old watcher
            if (JournalWatcher is UdpJournalWatcher udpWatcher)
            {
                udpWatcher.SwitchedUdpMode -= OnSwitchedUdpMode;
            }
            // These unsubscribes run before the null-conditional Dispose, so a null JournalWatcher
            // would throw here rather than be skipped.
            JournalWatcher.Error -= JournalWatcher_Error;
            JournalWatcher.MessageReceived -= JournalWatcher_MessageReceived;
            JournalWatcher?.Dispose();

            // Create new watcher with current settings
            JournalWatcher = new UdpJournalWatcher(journalPath, screenManager.Options);

            // MessageReceived is not attached here; SetupEventListeners adds it, and adding it
            // twice would queue every journal line twice.
            JournalWatcher.Error += JournalWatcher_Error;

            if (JournalWatcher is UdpJournalWatcher newUdpWatcher)
            {
                newUdpWatcher.SwitchedUdpMode += OnSwitchedUdpMode;
            }

            // Handlers subscribe to the new watcher's events; the old watcher was disposed, so its
            // subscriptions no longer deliver.
            SetupEventListeners(JournalWatcher);
            // The event processor subscribes in its constructor, so the new watcher gets a new one.
            if (screenManager.MemoryManager is { } memoryManager) { memoryManager.EventProcessor?.Stop(); memoryManager.EventProcessor = new Memories.EventProcessor(memoryManager, screenManager); }

            await StartWatching();
        }

        /// <summary>
        /// Encapsulates the Status module, which keeps track of navigation etc.
        /// </summary>
        protected virtual StatusManager StatusManager => screenManager?.StatusManager;

        /// <summary>
        /// The general options regarding screen, HUD and other settings.
        /// </summary>
        protected virtual EliteG19sOptions Options => screenManager?.Options;

        /// <summary>
        /// When a commander is set, only events for him were processed.
        /// </summary>
        public Commander CurrentCommander { get; set; }

        private readonly string journalPath;
        private bool errorDetected;

        private bool isStartLanded;
        private volatile bool isWatcherReplaying;

        private Location location;

        private readonly StatusWatcher statusWatcher;
        private Task? eventLoopTask;
        private CancellationTokenSource? eventLoopCts;
        private int _pendingAsyncHandlerCount = 0;
        private int eventLoopThreadId = 0; // Managed thread ID of the current event loop; 0 when stopped
        private bool isRunning = true;
        private bool isReplaying;
        private List<JToken> edsmBatch;
        private StreamWriter replayWriter;
        private string replayFilePath;
        private StatusFileEvent _lastStatusEvent;
        private string lastAnnouncedStationName;
        private TravelNavigationHandler _travelNavigation;
        private SystemCoreHandler _systemCore;
        private ExplorationHandler _exploration;
        private StationMarketHandler _stationMarket;
        private ShipEquipmentHandler _shipEquipment;
        private CombatHandler _combat;
        private CommunicationHandler _communication;
        private MissionCommunityHandler _missionCommunity;
        private ExternalAPICoordinator _externalAPI;
        private bool disposedValue;
        private List<FSSSignalDiscoveredEventArgs> discoveredSignals = new();
        private List<ApproachSettlementEventArgs> approachSettlements = new();

        /// <summary>
        /// Starts the journal watching.
        /// </summary>
        public async Task StartWatching()
        {
            // Replay flag is cleared first so handlers see a known state if the early return below
            // is taken.
            isWatcherReplaying = false;
            await StatusManager.SetLive(isLive: false);

            // Restore any events that were saved from a previous run
            inara.RestoreEvents();

            // Only watch current commander events
            Commander cmdr = StatusManager.Commander;
            // With no commander, or a commander on a non-PC platform, there are no local journals
            // to replay, so the manager goes live straight away.
            if (cmdr == null ||
                (!string.IsNullOrEmpty(cmdr.Platform) && !cmdr.IsPC))
            {
                await StatusManager.SetLive(true);
                await StatusManager.EnsureCurrentSystemMarketDataAtGoLive();
                return;
            }

            // The loop must exist before the watcher starts, otherwise the replayed events would
            // wait in the queue until something else started it.
            CheckJournalEventsLoop();

            // Create replay journal file
            if (IsUdpMode)
            {
                CreateReplayJournal();
            }

            try
            {
                // While true, handlers can tell the events are the watcher's catch-up of existing
                // journal lines rather than new ones.
                isWatcherReplaying = true;
                await JournalWatcher.StartWatching();
                // GoLive waits until the replayed events and async handlers have drained before
                // switching to live.
                await GoLive();
                isWatcherReplaying = false;
            }
            catch (Exception e)
            {
                isWatcherReplaying = false;
                await StatusManager.SetLive(false);
                Trace.TraceError("Error starting journal watcher: " + e.GetErrorMessage());
                Trace.TraceInformation(e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Checks wether the queue loop for processing the journal events
        /// is correctly running.
        /// </summary>
        private void CheckJournalEventsLoop()
        {
            // Restarts the loop only when none is running or the previous one ended, so there is
            // at most one consumer of the queue.
            if (eventLoopTask == null || eventLoopTask.IsCompleted)
            {
                eventLoopCts = new CancellationTokenSource();
                // Run one loop that serializes all journal event handlers
                // (so that we can't have 2+ events being handled at once)
                eventLoopTask = Task.Factory.StartNew(
                    () => { JournalEventsLoop(eventLoopCts.Token); },
                    eventLoopCts.Token,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default
                );
            }
        }

        /// <summary>
        /// Permanent shutdown: isRunning is set false and never set true again, so Queue drops
        /// every later event and the loop exits.
        /// </summary>
        public async Task Stop()
        {
            await StatusManager.SetLive(isLive: false);
            inara.SaveEvents();
            statusWatcher.StopWatching();
            isRunning = false;
            eventLoopCts?.Cancel();
            // Waiting for the loop lets its final JournalWatcher.StopWatching finish; any
            // exception from the loop is discarded here.
            if (eventLoopTask != null)
                try { await eventLoopTask; } catch { }
        }

        /// <summary>
        /// Stop the journal watcher.
        /// </summary>
        /// <param name="token">The cancellation token.</param>
        /// <returns>True when events are still in progress, false when it is stopped.</returns>
        public async Task<bool> StopWatching(CancellationToken token)
        {
            isWatcherReplaying = false;
            await StatusManager.SetLive(isLive: false);
            // Blocks the caller for up to 30000 ms; on timeout it returns false and leaves the
            // watchers running.
            if (!WaitForAllEvents(token).Wait(30000, token))
            {
                Trace.TraceError("Not all events processed in 30 seconds, cannot stop watch.");
                return false;
            }

            inara.SaveEvents();
            statusWatcher.StopWatching();
            await JournalWatcher.StopWatchingAsync(token).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Change the commander the events of which to process. When not using
        /// a designated one, set to null.
        /// </summary>
        /// <param name="cmdr">The commander.</param>
        public async Task SetCurrentCommander(Commander cmdr)
        {
            // A non-PC commander clears the filter, so events of every commander get processed.
            if (cmdr == null || !cmdr.IsPC)
            {
                CurrentCommander = null;
                return;
            }

            CurrentCommander = cmdr;

            // Restarting while live replays the journals so that state is rebuilt for the newly
            // selected commander.
            if (IsLive)
            {
                await StartWatching();
            }
        }

        /// <summary>
        /// Same PC-only rule as SetCurrentCommander, but without restarting the watcher.
        /// </summary>
        internal void SeedCurrentCommander(Commander? cmdr)
        {
            CurrentCommander = cmdr != null && cmdr.IsPC ? cmdr : null;
        }

        public void UpdateStatus(StatusFlags flags)
        {
            // Force current SSF flags into the Location, update display etc.
            OnStatusUpdated(
                this,
                new StatusFileEvent()
                {
                    Timestamp = DateTime.UtcNow,
                    Altitude = location.CurrentPosition.Altitude,
                    Latitude = location.CurrentPosition.Latitude,
                    Longitude = location.CurrentPosition.Longitude,
                    Heading = StatusManager.CurrentPosition.HeadingDegrees,
                    Firegroup = StatusManager.CurrentFiregroup,
                    GuiFocus = StatusManager.CurrentGuiFocus,
                    Pips = StatusManager.Pips,
                    Flags = flags,
                }
            );
        }

        /// <summary>
        /// Process a history file and send the required EDSM and Inara messages.
        /// </summary>
        /// <param name="journal">The journal to process.</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns>Task.</returns>
        public async Task<bool> ProcessJournal(string journal, CancellationToken token)
        {
            // Stop watching and process all lines from the file
            await JournalWatcher.StopWatchingAsync(token).ConfigureAwait(false);
            // Both watchers stop so that live events cannot interleave with the replayed file.
            statusWatcher.StopWatching();
            await StatusManager.SetLive(isLive: false);
            // isReplaying makes the loop process every event whatever the commander, and makes
            // OnJournalEventReceived add entries to edsmBatch.
            isReplaying = true;
            // Build batch for EDSM journal upload
            var batch = new List<JToken>();
            // The local batch is kept so the upload below still holds the entries after edsmBatch
            // is set back to null.
            edsmBatch = batch;
            await Task.Run(() =>
            {
                // ParseText only raises events that get queued; they are handled later on the loop
                // thread, hence the wait below.
                JournalWatcher.ParseText(journal);
            });

            CheckJournalEventsLoop();
            var finished = await WaitForAllEvents(token);
            // On failure isReplaying stays true and edsmBatch still points to the partial batch.
            if (!finished)
            {
                Trace.TraceError("Not all events processed, cannot stop watch.");
                return false;
            }
            // Submit journal entries to EDSM
            await StatusManager.UploadJournalToEdsmAsync(batch, token);
            edsmBatch = null;
            await inara.UploadEvents(token);
            isReplaying = false;
            return true;
        }

        /// <summary>
        /// Wait for the event loop to process all queued events.
        /// </summary>
        private async Task<bool> WaitForAllEvents(CancellationToken cancellationToken)
        {
            // Wakes a loop that may be inside its one-second WaitOne, so draining starts at once.
            eventAvailable.Set(); // Unblock the event loop so it can drain the queue
            int cnt = 0;
            // Async handlers report through Increment/DecrementPendingAsyncHandlers, so both
            // counts must reach zero before the replay counts as done.
            while (GetQueuedEventCount() > 0 || Volatile.Read(ref _pendingAsyncHandlerCount) > 0)
            {
                // Logs once per ten polls, so about once a second at the 100 ms delay.
                if (cnt++ % 10 == 0)
                {
                    Trace.TraceInformation($"Replaying journal, {GetQueuedEventCount()} events to go, {Volatile.Read(ref _pendingAsyncHandlerCount)} async handlers pending");
                }

                await Task.Delay(100);

                // The token is checked only after each delay, so an empty queue returns true even
                // when the token is already cancelled.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clear the event queue.
        /// </summary>
        private void ClearQueue()
        {
            lock (eventQueueLock)
            {
                eventHandlers.Clear();
                // Wakes any thread waiting on eventQueueLock for the queue count to change.
                Monitor.PulseAll(eventQueueLock);
            }

            // Reset the event to avoid spinning the loop
            eventAvailable.Reset();
        }

        /// <summary>
        /// Placeholder for copying Status info from the existing source to the new source; currently copies nothing.
        /// </summary>
        /// <param name="source">The status we're copying info from.</param>
        /// <param name="dest">The status we're copying info to.</param>
        private static void CopyStatusInfo(Location source, Location dest)
        {
            if (source == null)
            {
                return;
            }
        }

        /// <summary>
        /// Gets the folder containing the Elite: Dangerous save games, including the
        /// journal.
        /// </summary>
        private static string GetSavedGamesFolder()
        {
            // https://stackoverflow.com/questions/3548227/finding-out-actual-values-of-csidl-appdata-csidl-local-appdata-etc
            string journalPath = null;
            // Test the Windows API, which will work on Windows Vista and 7
            if (Environment.OSVersion.Version.Major >= 6)
                try
                {
                    // Saved Games is a known folder that Environment.SpecialFolder cannot give,
                    // hence the native lookup.
                    journalPath = NativeMethods.GetKnownFolderPath(NativeMethods.FolderSavedGames);
                }
                catch (Exception e)
                {
                    Trace.TraceWarning("Error in retrieving Saved Games: " + e.GetErrorMessage());
                }

            if (journalPath == null)
            {
                try
                {
                    // Fallback when the known-folder lookup failed or returned nothing.
                    journalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Saved Games");
                }
                catch (Exception e)
                {
                    Trace.TraceWarning("Error in retrieving Saved Games from personal folder: " + e.GetErrorMessage());
                }
            }

            if (journalPath == null || !Directory.Exists(journalPath))
            {
                // Fall back to current directory (it's better than nothing, right?)
                journalPath = Directory.GetCurrentDirectory();
                Trace.TraceError("No existing path to Saved Games folder found. Instead using " + journalPath + ".");
            }

            // Journal and Status.json files live in this subfolder of Saved Games.
            var fullJournalPath = Path.Combine(journalPath, "Frontier Developments", "Elite Dangerous");

            if (!Directory.Exists(fullJournalPath))
            {
                Trace.TraceWarning($"The journal path {fullJournalPath} does not exist. Creating it...");
                try
                {
                    Directory.CreateDirectory(fullJournalPath);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Could not create directory " + fullJournalPath + ": " + e.Message);
                    Trace.TraceInformation(e.StackTrace);
                    fullJournalPath = Directory.GetCurrentDirectory();
                    Trace.TraceWarning("Instead using folder \"" + fullJournalPath + "\" to find Journal files, but that will probably not work.");
                }
            }

            return fullJournalPath;
        }

        /// <summary>
        /// This will be called on completing of a change of live or not live state.
        /// </summary>
        private async Task GoLive()
        {
            // Already live means an earlier call finished the drain and status setup, so they are
            // not repeated.
            if (StatusManager.IsLive)
            {
                return;
            }

            int cnt = 0;
            // This wait has no timeout and no cancellation; it ends only when the queue and async
            // handlers reach zero.
            while (GetQueuedEventCount() > 0 || Volatile.Read(ref _pendingAsyncHandlerCount) > 0)
            {
                if (cnt++ % 10 == 0)
                {
                    Trace.TraceInformation($"Still {GetQueuedEventCount()} events and {Volatile.Read(ref _pendingAsyncHandlerCount)} async handlers to go");
                }

                await Task.Delay(100);
            }

            // If watching journal files directly, enabling the status file now will result
            // in Status.json events when a new commander is played.
            if (statusWatcher != null && !IsUdpMode)
            {
                statusWatcher.StartWatching();
            }

            await StatusManager.SetLive(isLive: true);

            // Use the _lastStatusEvent captured during replay (or from the statusWatcher before live)
            // to update the display with the most current status
            if (_lastStatusEvent != null)
            {
                // The status event recorded during replay takes precedence over the file watcher's
                // last reading.
                OnStatusUpdated(this, _lastStatusEvent);
            }
            else if (statusWatcher.LastEvent != null)
            {
                OnStatusUpdated(this, statusWatcher.LastEvent);
            }

            if (StatusManager.LastNavRoute != null)
            {
                _travelNavigation.ReanalyzeCurrentRoute().FireAndForget();
            }
            if (location != null)
            {
                await StatusManager.EnsureCurrentSystemMarketDataAtGoLive();
            }
        }

        /// <summary>
        /// Loop processing all events from the queue.
        /// </summary>
        private void JournalEventsLoop(CancellationToken token)
        {
            // Records the loop thread's id; it is reset to 0 on exit so 0 always means no loop is
            // running.
            eventLoopThreadId = Environment.CurrentManagedThreadId;
            try
            {
                while (isRunning && !token.IsCancellationRequested)
                {
                    IQueuedJournalEvent handler = null;
                    lock (eventQueueLock)
                    {
                        if (eventHandlers.Count > 0)
                        {
                            handler = eventHandlers.Dequeue();
                            Monitor.PulseAll(eventQueueLock);
                        }
                    }

                    if (handler != null)
                    {
                        // Reads the commander afresh for every event, since events handled earlier
                        // can change it.
                        Commander FileCmdr = screenManager.StatusManager.Commander;
                        // Events run when the file's PC commander matches the selected one (or
                        // none is selected), when the file has no commander yet, when live with no
                        // selection, or always during replay.
                        bool process = (FileCmdr.IsPC && (CurrentCommander == null || CurrentCommander.Name == FileCmdr.Name)) || FileCmdr.IsEmpty
                            || (IsLive && CurrentCommander == null) || isReplaying; // (File mode and a commander list) or Journal or File without commander selected yet
                        if (process)
                        {
                            try
                            {
                                handler.Invoke();
                            }
                            catch (Exception e)
                            {
                                Trace.TraceError("Error processing event: " + e.Message);
                                Trace.TraceInformation(e.StackTrace);
                                // If an error occurs, invalidate our system state to prevent others from processing
                                StatusManager.ClearCurrentSystem();
                            }
                        }
                        else if (CurrentCommander != null)
                        {
                            Trace.TraceInformation("Ignoring event for CMDR " + CurrentCommander.Name + ", current commander is " + FileCmdr.Name);
                        }
                    }
                    else
                    {
                        // The one-second timeout lets the loop notice isRunning or cancellation
                        // even when no Set arrives.
                        eventAvailable.WaitOne(1000);
                    }
                }

                // Stops the journal watcher once the loop ends, so no further events arrive for a
                // loop that is gone.
                JournalWatcher.StopWatching();
            }
            finally
            {
                eventLoopThreadId = 0;
            }
        }

        /// <summary>
        /// Upload the new event to EDSM and InaraUploader.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Eventargs.</param>
        private void OnJournalEventReceived(object sender, MessageReceivedEventArgs e)
        {
            // Only live events go to EDSM and MQTT; replayed ones are sent as one batch in
            // ProcessJournal.
            if (IsLive)
            {
                // EDSM and Inara do not support observer mode, so don't submit EDSM or Inara events if not live
                StatusManager.UploadJournalToEdsmAsync(e).FireAndForget();
                if (screenManager.MqttManager.IsEnabled)
                    screenManager.MqttManager?.PublishJournalEventAsync(e.EventType, e.EventArgs)?.FireAndForget();
            }
            else if (isReplaying && e.JToken != null)
            {
                // Batch all replayed entries while handling them as we do during regular events loop
                edsmBatch?.Add(e.JToken);
            }

            // Save event to replay journal
            try
            {
                if (replayWriter != null && IsLive)
                {
                    string? json = e.Json;
                    if (!string.IsNullOrEmpty(json))
                    {
                        // Line breaks are flattened so that each event stays on exactly one line
                        // of the replay log.
                        replayWriter.WriteLine(json.Replace('\n', ' ').Replace('\r', ' '));
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Failed to write to replay journal: " + ex.Message);
            }
        }

        /// <summary>
        /// Queue an action to be run on the event loop.
        /// </summary>
        /// <param name="action">The action to run.</param>
        private void Queue(Action action)
        {
            if (action == null)
            {
                return;
            }

            Queue(new QueuedDelegateEvent(action));
        }

        /// <summary>
        /// Add a queued event to the event loop, unless we are stopping or disposed.
        /// </summary>
        /// <param name="queuedEvent">The event to add.</param>
        private void Queue(IQueuedJournalEvent queuedEvent)
        {
            if (queuedEvent == null)
            {
                return;
            }

            // Any journal event cancels a pending exit confirmation, even one that is dropped
            // below.
            CancelPendingExitConfirmation();
            lock (eventQueueLock)
            {
                // Checked inside the lock, so no event is enqueued once stopping or disposal has
                // been seen.
                if (!isRunning || disposedValue || cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                eventHandlers.Enqueue(queuedEvent);
            }

            eventAvailable.Set();
        }

        /// <summary>
        /// The number of events still waiting in the queue.
        /// </summary>
        private int GetQueuedEventCount()
        {
            lock (eventQueueLock)
            {
                return eventHandlers.Count;
            }
        }

        /// <summary>
        /// Queue multicast events, so we have the same processing model for all events that might affect the
        /// current status. All event handlers are added to the event handlers queue,
        /// so that we are able to replay and interpret all events in separate queues.
        /// </summary>
        /// <typeparam name="T">The type of event we're queueing.</typeparam>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="eventArgs">The eventargs.</param>
        /// <param name="eventHandler">The event handler code.</param>
        private void QueueEvent<T>(object sender, T eventArgs, Action<object, T> eventHandler)
        {
            if (eventHandler == null)
            {
                return;
            }

            Queue(new QueuedJournalEvent<T>(sender, eventArgs, eventHandler));
        }

        /// <summary>
        /// Queue multicast async events, so we have the same processing model for all events that might affect
        /// the current status. All event handlers are added to the event handlers queue,
        /// so that we are able to replay and interpret all events in separate queues.
        /// </summary>
        /// <typeparam name="T">The type of event we're queueing.</typeparam>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="eventArgs">The eventargs.</param>
        /// <param name="eventHandler">The event handler code.</param>
        private void QueueEvent<T>(object sender, T eventArgs, Func<object, T, Task> eventHandler)
        {
            if (eventHandler == null)
            {
                return;
            }

            // The handler is started on the loop thread but not awaited, so the next event can
            // begin first; handlers that need waiting for use the pending async counter.
            Queue(new QueuedJournalEvent<T>(sender, eventArgs, (s, e) => eventHandler(s, e).FireAndForget()));
        }

        /// <summary>
        /// Journal watcher error.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Eventargs.</param>
        private void JournalWatcher_Error(object sender, EventArgs e)
        {
            Trace.TraceError("Error detected in JournalWatcher, no longer sending data to external parties.");
            // This flag is never cleared here, so once an error is seen it stays set for the rest
            // of the manager's life.
            errorDetected = true;
        }

        private void JournalWatcher_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            QueueEvent(sender, e, OnJournalEventReceived);
        }

        /// <summary>
        /// Process a new status message that was just received.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Eventargs.</param>
        private void StatusWatcher_StatusUpdated(object sender, StatusFileEvent e)
        {
            QueueEvent(sender, e, OnStatusUpdated);
        }

        /// <summary>
        /// Going live handler. Set the LIVE flag when StatusManager detects it needs to be set.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Eventargs.</param>
        private void StatusManager_Live(object sender, EventArgs e)
        {
            // Only ever sets live; leaving live mode is not handled here.
            IsLive = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (StatusManager != null)
                    {
                        StatusManager.Live -= StatusManager_Live;
                    }

                    if (statusWatcher != null)
                    {
                        statusWatcher.StatusUpdated -= StatusWatcher_StatusUpdated;
                    }

                    if (JournalWatcher is UdpJournalWatcher udpWatcher)
                    {
                        udpWatcher.SwitchedUdpMode -= OnSwitchedUdpMode;
                    }

                    if (JournalWatcher != null)
                    {
                        JournalWatcher.Error -= JournalWatcher_Error;
                        JournalWatcher.MessageReceived -= JournalWatcher_MessageReceived;
                        JournalWatcher.Dispose();
                    }

                    // Cancelling first makes Queue and ShipSpeak ignore any calls that come in
                    // during the rest of disposal.
                    cancellationTokenSource.Cancel();
                    cancellationTokenSource.Dispose();
                    eventAvailable.Dispose();
                    try { statusWatcher?.Dispose(); } catch { }
                    try { eventLoopCts?.Cancel(); } catch { }
                    try { eventLoopCts?.Dispose(); } catch { }
                    // Only here is speech actually disposed; CancelSystemSpeech makes a new source
                    // each time it runs.
                    try { _systemSpeechCts?.Cancel(); } catch { }
                    try { _systemSpeechCts?.Dispose(); } catch { }
                    try { replayWriter?.Flush(); } catch { }
                    try { replayWriter?.Dispose(); } catch { }
                }

                disposedValue = true;
            }
        }

        private sealed class QueuedJournalEvent<T> : IQueuedJournalEvent
        {
            private readonly object _sender;
            private readonly T _eventArgs;
            private readonly Action<object, T> _eventHandler;

            public QueuedJournalEvent(object sender, T eventArgs, Action<object, T> eventHandler)
            {
                _sender = sender;
                _eventArgs = eventArgs;
                _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
            }

            public void Invoke()
            {
                _eventHandler(_sender, _eventArgs);
            }
        }

        private sealed class QueuedDelegateEvent : IQueuedJournalEvent
        {
            private readonly Action _action;

            public QueuedDelegateEvent(Action action)
            {
                _action = action ?? throw new ArgumentNullException(nameof(action));
            }

            public void Invoke()
            {
                _action();
            }
        }

        private interface IQueuedJournalEvent
        {
            void Invoke();
        }
    }
}
