/*
 * Sets up the manager. It picks the journal folder, creates the journal and status watchers and
 * subscribes to them, builds and attaches the handlers, and mirrors the status manager's live
 * state. It also reacts to switches between UDP and file mode by opening or closing a replay
 * journal file. Finally, it tracks one pending exit-confirmation request that handlers begin,
 * cancel and end through the context; the request is swapped under a lock so that only the newest
 * one stays pending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;

using Newtonsoft.Json.Linq;
using EDDBInfo;
using EDDBInfo.Models.Spansh;
using EliteG19s.JournalHandlers;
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
    /// the tracking websites like EDSM and Inara.
    /// </summary>
    public partial class JournalWatcherManager : IDisposable
    {
        public JournalWatcherManager(IScreenManager screenManager)
        {
            // Throws ArgumentNullException before anything else, so every later step can use
            // screenManager.
            this.screenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));
            eddb = new EDDBInfoUpdater(screenManager);
            inara = new InaraUploader(screenManager, null);

            // The configured folder is used only when it is set and exists. Otherwise the Saved
            // Games journal folder is looked up, falling back to the working directory.
            if (!string.IsNullOrEmpty(screenManager.Options.JournalsFolder) && Directory.Exists(screenManager.Options.JournalsFolder))
            {
                journalPath = screenManager.Options.JournalsFolder;
            }
            else
            {
                journalPath = GetSavedGamesFolder();
            }

            Trace.TraceInformation("Looking for Elite Journal files in " + journalPath + ".");

            JournalWatcher = new UdpJournalWatcher(journalPath, screenManager.Options);
            JournalWatcher.Error += JournalWatcher_Error;

            statusWatcher = new StatusWatcher(journalPath);
            statusWatcher.StatusUpdated += StatusWatcher_StatusUpdated;

            if (JournalWatcher is UdpJournalWatcher udpWatcher)
            {
                udpWatcher.SwitchedUdpMode += OnSwitchedUdpMode;
                // In UDP mode, Status.json watching stops at once, matching what OnSwitchedUdpMode
                // does on a later switch.
                if (IsUdpMode)
                {
                    statusWatcher.StopWatching();
                }
            }

            // Handlers must exist before their listeners are attached to the watcher.
            SetupHandlers();
            SetupEventListeners(JournalWatcher);

            // Copies the status manager's values once. Afterwards only the Live event updates
            // IsLive, and it only sets it to true.
            IsLive = StatusManager.IsLive;
            IsFsdCharging = StatusManager.IsFsdCharging;
            Language = StatusManager.Language;
            StatusManager.Live += StatusManager_Live;
        }

        /// <summary>
        /// Leaves every field unset, including statusWatcher, which the guard in OnSwitchedUdpMode
        /// checks.
        /// </summary>
        protected JournalWatcherManager()
        {
        }

        private void OnSwitchedUdpMode(object?sender, bool isUdpMode)
        {
            if (statusWatcher == null)
                return; // For some reason Design mode isn't using our new overloaded constructor

            // Switching to UDP clears status state and opens a new replay journal. Switching back
            // restarts status watching only while live, and closes the journal.
            if (isUdpMode)
            {
                statusWatcher.StopWatching();
                StatusManager.ClearAll();
                CreateReplayJournal();
                screenManager.VrOverlay.Enable();
                screenManager.VrOverlay.Refresh(VRTransformResetMode.PreserveBaseTransform);
            }
            else
            {
                if (IsLive)
                    statusWatcher.StartWatching();
                CloseReplayJournal();
            }
        }

        private void CreateReplayJournal()
        {
            try
            {
                if (screenManager?.Options?.Logging?.IsCreateReplayJournal == true)
                {
                    try { Directory.CreateDirectory(journalPath); } catch { /* ignore */ }
                    // The UTC timestamp in the name gives each session its own file;
                    // FileMode.Create overwrites a file with the same name.
                    replayFilePath = Path.Combine(journalPath, $"ReplayJournal.{DateTime.UtcNow:yyyy-MM-ddTHHmmss}.log");
                    // FileShare.Read lets other readers open the file while it is being written,
                    // and AutoFlush pushes every line to disk immediately.
                    replayWriter = new StreamWriter(File.Open(replayFilePath, FileMode.Create, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
                }
            }
            catch (Exception ex)
            {
                // On failure the writer and path are reset to null, so OnJournalEventReceived
                // skips writing instead of failing on every event.
                Trace.TraceError("Could not create replay journal file: " + ex.Message);
                try { replayWriter?.Dispose(); } catch { }
                replayWriter = null;
                replayFilePath = null;
            }
        }

        private void CloseReplayJournal()
        {
            try { replayWriter?.Flush(); } catch { }
            try { replayWriter?.Dispose(); } catch { }
            replayWriter = null;
            replayFilePath = null;
        }

        /// <summary>
        /// Swaps the new request in under the lock but cancels the previous one outside it, so the
        /// previous request's Cancel runs without the lock held.
        /// </summary>
        private ExitConfirmationRequest BeginExitConfirmationRequest()
        {
            var request = new ExitConfirmationRequest();
            ExitConfirmationRequest? previousRequest;

            lock (exitConfirmationLock)
            {
                previousRequest = pendingExitConfirmationRequest;
                pendingExitConfirmationRequest = request;
            }

            previousRequest?.Cancel();
            return request;
        }

        /// <summary>
        /// Queue calls this for every queued event, so any incoming journal or status event cancels
        /// a pending confirmation. The field stays set until EndExitConfirmationRequest clears it.
        /// </summary>
        private void CancelPendingExitConfirmation()
        {
            ExitConfirmationRequest? request;

            lock (exitConfirmationLock)
            {
                request = pendingExitConfirmationRequest;
            }

            request?.Cancel();
        }

        private void EndExitConfirmationRequest(ExitConfirmationRequest? request)
        {
            if (request == null)
            {
                return;
            }

            lock (exitConfirmationLock)
            {
                // Clearing only on a reference match stops an older request that finishes late
                // from removing a newer pending one.
                if (ReferenceEquals(pendingExitConfirmationRequest, request))
                {
                    pendingExitConfirmationRequest = null;
                }
            }
        }

        ExitConfirmationRequest IJournalHandlerContext.BeginExitConfirmationRequest() => BeginExitConfirmationRequest();

        void IJournalHandlerContext.CancelExitConfirmationRequest() => CancelPendingExitConfirmation();

        void IJournalHandlerContext.EndExitConfirmationRequest(ExitConfirmationRequest request) => EndExitConfirmationRequest(request);
    }
}
