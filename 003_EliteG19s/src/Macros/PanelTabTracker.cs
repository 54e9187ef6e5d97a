/*
 * Tracks which tab the user is probably on in each cyclical cockpit panel, by observing
 * panel-cycling and direct-focus actions and by reacting to GUI focus, reset, topology and
 * position events raised by the StatusManager. ObserveInterfaceAction advances or wraps a panel's
 * stored index on CycleNextPanel/CyclePreviousPanel. It also records a pending direct-focus
 * action, which a later GuiFocusChanged either confirms or discards. BeginAppDispatchedAction
 * opens a short window in which a keyboard-binding echo of the same action is ignored, so one
 * press is not counted twice. Resets clear all state, bump a generation counter and reseed default
 * tabs. Every field is guarded by stateLock, and each _NoLock helper assumes the caller already
 * holds it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EliteJournalReader.Events;

namespace EliteG19s.Macros
{
    /// <summary>
    /// Holds all state behind one lock because its public members and its StatusManager event
    /// handlers may be called from different threads; dispose it to detach the four handlers.
    /// </summary>
    internal sealed class PanelTabTracker : IDisposable
    {
        /// <summary>
        /// A direct-focus action older than this is dropped before it can confirm a later focus
        /// change, so an old key press cannot be matched to an unrelated panel opening.
        /// </summary>
        private static readonly TimeSpan PendingDirectFocusTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Width of the window after BeginAppDispatchedAction in which a keyboard observation of
        /// the same action is treated as an echo; for example, dispatch at t=0 and keyboard at
        /// t=0.1s is ignored, but keyboard at t=0.3s expires the window first and is counted.
        /// </summary>
        private static readonly TimeSpan AppDispatchedKeyboardDuplicateTimeout = TimeSpan.FromMilliseconds(250);
        private readonly StatusManager statusManager;
        private readonly object stateLock = new();
        /// <summary>
        /// Maps a panel focus to its tracked tab index; a missing key means the tab is unknown.
        /// Empty at construction until the first Reset seeds defaults.
        /// </summary>
        private readonly Dictionary<StatusGuiFocus, int> knownPanelTabIndexes = new();
        /// <summary>
        /// At most one direct-focus action waits for confirmation; a newer one replaces it.
        /// </summary>
        private PendingDirectFocusAction? pendingDirectFocusAction;
        /// <summary>
        /// At most one app-dispatched action is open for keyboard-echo suppression;
        /// BeginAppDispatchedAction overwrites any earlier one.
        /// </summary>
        private PendingKeyboardDuplicateSuppression? pendingKeyboardDuplicateSuppression;
        /// <summary>
        /// Set when up/down navigation may have changed the contact selection on external panel tab
        /// 3 without the app knowing which contact is now selected.
        /// </summary>
        private bool externalPanelContactSelectionUnknown;
        /// <summary>
        /// Incremented on each reset so callers can detect that a reset happened between reading a
        /// generation and writing a tab index.
        /// </summary>
        private int resetGeneration;

        /// <summary>
        /// Subscribes to the four StatusManager events that drive tracking; Dispose must detach the
        /// same four.
        /// </summary>
        public PanelTabTracker(StatusManager statusManager)
        {
            this.statusManager = statusManager ?? throw new ArgumentNullException(nameof(statusManager));
            this.statusManager.GuiFocusChanged += StatusManager_GuiFocusChanged;
            this.statusManager.PanelTabTrackingResetRequested += StatusManager_PanelTabTrackingResetRequested;
            this.statusManager.ExternalPanelTopologyChanged += StatusManager_ExternalPanelTopologyChanged;
            this.statusManager.OnPositionUpdated += StatusManager_OnPositionUpdated;
        }

        public void Dispose()
        {
            statusManager.GuiFocusChanged -= StatusManager_GuiFocusChanged;
            statusManager.PanelTabTrackingResetRequested -= StatusManager_PanelTabTrackingResetRequested;
            statusManager.ExternalPanelTopologyChanged -= StatusManager_ExternalPanelTopologyChanged;
            statusManager.OnPositionUpdated -= StatusManager_OnPositionUpdated;
        }

        /// <summary>
        /// Applies one observed action to the tracked state: expires stale pending entries, filters
        /// keyboard echoes, records direct-focus intents, and otherwise rotates the current panel's
        /// index for the two cycle actions only. Blank names are ignored.
        /// </summary>
        internal void ObserveInterfaceAction(string actionName, PanelActionObservationSource source)
        {
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return;
            }

            lock (stateLock)
            {
                var now = DateTime.UtcNow;
                // Expiry runs before any matching so a timed-out suppression or direct-focus entry
                // cannot affect this observation.
                ExpirePendingDirectFocusActionIfStale_NoLock($"observing {actionName}", now);
                ExpirePendingKeyboardDuplicateSuppressionIfStale_NoLock($"observing {actionName}", now);

                // A keyboard echo of an app-dispatched action returns here without touching tab
                // state, and the pending suppression stays open until it expires or is consumed,
                // so repeated echoes inside the window are all ignored.
                if (ShouldSuppressSelfObservedKeyboardDuplicate_NoLock(actionName, source))
                {
                    return;
                }

                // An app-dispatched observation with the same name closes the suppression window;
                // mismatched names leave it open.
                ConsumePendingKeyboardDuplicateSuppression_NoLock(actionName, source);
                ObserveExternalPanelContactSelectionChange_NoLock(actionName, source);

                // A direct-focus action does not move the index: the panel is expected to reopen
                // on its remembered tab once GuiFocusChanged confirms the target.
                if (PanelNavigationCatalog.TryGetDirectFocusTargetGuiFocus(actionName, out var targetGuiFocus))
                {
                    pendingDirectFocusAction = new PendingDirectFocusAction(actionName, targetGuiFocus, source, now);
                    Trace.TraceInformation(
                        TryGetKnownPanelTabIndex_NoLock(targetGuiFocus, out var targetTrackedTabIndex)
                            ? $"Panel tab tracker observed {source} direct-focus action {actionName} targeting {targetGuiFocus}; preserving tracked tab {targetTrackedTabIndex} until focus confirms."
                            : $"Panel tab tracker observed {source} direct-focus action {actionName} targeting {targetGuiFocus}; tab state remains unknown until focus confirms.");
                    return;
                }

                // Any action other than the two cycle actions has no effect on tab indexes past
                // this point.
                if (!string.Equals(actionName, "CycleNextPanel", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(actionName, "CyclePreviousPanel", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var currentGuiFocus = statusManager.CurrentGuiFocus;
                // Fixes a stale ExternalPanel index before the tab count for the current topology
                // is applied, so the modulo below works on a valid index.
                ReconcileTrackedExternalPanelTabIndexForCurrentTopology_NoLock($"observing {actionName}");

                if (!PanelNavigationCatalog.TryGetTrackedTabCount(currentGuiFocus, statusManager.HasExternalPanelTargetTab, out var tabCount))
                {
                    Trace.TraceInformation($"Panel tab tracker ignored {source} action {actionName} because {currentGuiFocus} is not a tracked cyclical panel.");
                    return;
                }

                // Without a known starting index a cycle cannot be tracked, and the panel stays
                // unknown rather than guessing.
                if (!knownPanelTabIndexes.TryGetValue(currentGuiFocus, out var currentTrackedTabIndex))
                {
                    Trace.TraceInformation($"Panel tab tracker observed {source} action {actionName} on {currentGuiFocus}, but tab state is unknown.");
                    return;
                }

                // Wraps in both directions; with tabCount 4, next from 3 gives (3+1)%4 = 0 and
                // previous from 0 gives (0+4-1)%4 = 3. Adding tabCount before subtracting keeps
                // the operand non-negative.
                var nextTrackedTabIndex = string.Equals(actionName, "CycleNextPanel", StringComparison.OrdinalIgnoreCase)
                    ? (currentTrackedTabIndex + 1) % tabCount
                    : (currentTrackedTabIndex + tabCount - 1) % tabCount;

                knownPanelTabIndexes[currentGuiFocus] = nextTrackedTabIndex;
                Trace.TraceInformation($"Panel tab tracker advanced {currentGuiFocus} from tab {currentTrackedTabIndex} to {nextTrackedTabIndex} via {source} action {actionName}.");
            }
        }

        /// <summary>
        /// Thread-safe read; false means the tab for that focus is unknown.
        /// </summary>
        internal bool TryGetKnownPanelTabIndex(StatusGuiFocus guiFocus, out int tabIndex)
        {
            lock (stateLock)
            {
                return TryGetKnownPanelTabIndex_NoLock(guiFocus, out tabIndex);
            }
        }

        /// <summary>
        /// Callers capture this before work whose result they later store through
        /// TrySetKnownPanelTabIndexIfResetGenerationMatches.
        /// </summary>
        internal int GetResetGeneration()
        {
            lock (stateLock)
            {
                return resetGeneration;
            }
        }

        /// <summary>
        /// Read under the lock so it is consistent with the other tracker state.
        /// </summary>
        internal bool IsExternalPanelContactSelectionUnknown
        {
            get
            {
                lock (stateLock)
                {
                    return externalPanelContactSelectionUnknown;
                }
            }
        }

        /// <summary>
        /// Lets callers drop the tab 3 contact uncertainty once they know the selection again; no
        /// log is written if it was already clear.
        /// </summary>
        internal void ClearExternalPanelContactSelectionUnknown(string reason)
        {
            lock (stateLock)
            {
                ClearExternalPanelContactSelectionUnknown_NoLock(reason);
            }
        }

        /// <summary>
        /// Marks an action the app itself is about to send so its keyboard-binding echo is ignored
        /// for up to AppDispatchedKeyboardDuplicateTimeout; blank names are ignored.
        /// </summary>
        internal void BeginAppDispatchedAction(string actionName)
        {
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return;
            }

            lock (stateLock)
            {
                var now = DateTime.UtcNow;
                ExpirePendingKeyboardDuplicateSuppressionIfStale_NoLock($"starting app-dispatched {actionName}", now);
                // Overwrites any earlier open window, so only the most recent dispatched action is
                // suppressed.
                pendingKeyboardDuplicateSuppression = new PendingKeyboardDuplicateSuppression(actionName, now);
            }
        }

        /// <summary>
        /// Closes the suppression window only if it belongs to this same action (case-insensitive),
        /// so a cancel cannot clear a window opened by a different dispatch.
        /// </summary>
        internal void CancelAppDispatchedAction(string actionName)
        {
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return;
            }

            lock (stateLock)
            {
                if (!pendingKeyboardDuplicateSuppression.HasValue)
                {
                    return;
                }

                if (!string.Equals(pendingKeyboardDuplicateSuppression.Value.ActionName, actionName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                pendingKeyboardDuplicateSuppression = null;
                Trace.TraceInformation($"Panel tab tracker cleared app-dispatched duplicate suppression for {actionName} because the action did not complete.");
            }
        }

        /// <summary>
        /// Stores the index after catalog normalization; if normalization fails the entry is
        /// removed and the panel becomes unknown.
        /// </summary>
        internal void SetKnownPanelTabIndex(StatusGuiFocus guiFocus, int selectedTabIndex)
        {
            lock (stateLock)
            {
                SetKnownPanelTabIndex_NoLock(guiFocus, selectedTabIndex);
            }
        }

        /// <summary>
        /// Writes the index only if no reset happened since the caller read
        /// expectedResetGeneration, so a result computed before a reset cannot overwrite the
        /// freshly seeded defaults. Returns false on a generation mismatch or on failed
        /// normalization.
        /// </summary>
        internal bool TrySetKnownPanelTabIndexIfResetGenerationMatches(
            StatusGuiFocus guiFocus,
            int selectedTabIndex,
            int expectedResetGeneration,
            string context)
        {
            lock (stateLock)
            {
                if (resetGeneration != expectedResetGeneration)
                {
                    Trace.TraceInformation($"Panel tab tracker skipped tracked tab update for {guiFocus} because reset generation changed from {expectedResetGeneration} to {resetGeneration} while {context}.");
                    return false;
                }

                return SetKnownPanelTabIndex_NoLock(guiFocus, selectedTabIndex);
            }
        }

        /// <summary>
        /// Clears and reseeds all tracking state; see Reset_NoLock.
        /// </summary>
        internal void Reset(string reason)
        {
            lock (stateLock)
            {
                Reset_NoLock(reason);
            }
        }

        /// <summary>
        /// A null args object or reason is logged as an unspecified boundary by Reset_NoLock.
        /// </summary>
        private void StatusManager_PanelTabTrackingResetRequested(object? sender, PanelTabTrackingResetEventArgs e)
        {
            lock (stateLock)
            {
                Reset_NoLock(e?.Reason);
            }
        }

        /// <summary>
        /// Only the transition into supercruise clears the contact uncertainty; other position
        /// updates, or null args, do nothing.
        /// </summary>
        private void StatusManager_OnPositionUpdated(object? sender, PositionUpdatedEventArgs e)
        {
            if (e?.IsJustEnteredSupercruise != true)
            {
                return;
            }

            lock (stateLock)
            {
                ClearExternalPanelContactSelectionUnknown_NoLock("entering supercruise");
            }
        }

        /// <summary>
        /// Adjusts the ExternalPanel index when the target tab appears or disappears, but only
        /// while that panel is focused. Otherwise the change is left for the reconcile step the
        /// next time the panel is cycled or gains focus.
        /// </summary>
        private void StatusManager_ExternalPanelTopologyChanged(object? sender, ExternalPanelTopologyChangedEventArgs e)
        {
            lock (stateLock)
            {
                if (statusManager.CurrentGuiFocus != StatusGuiFocus.ExternalPanel)
                {
                    Trace.TraceInformation($"Panel tab tracker deferred external panel topology change ({e.Reason}) because {statusManager.CurrentGuiFocus} is focused.");
                    return;
                }

                if (!knownPanelTabIndexes.TryGetValue(StatusGuiFocus.ExternalPanel, out var currentTrackedTabIndex))
                {
                    Trace.TraceInformation($"Panel tab tracker noted external panel topology change ({e.Reason}), but the tracked tab is unknown.");
                    return;
                }

                // When the target tab was removed while it was the tracked tab, the index moves to
                // the tab just before it; for example, target index N becomes N-1.
                if (e.HadTargetTab &&
                    !e.HasTargetTab &&
                    PanelNavigationCatalog.TryGetExternalTargetTabIndex(hasTargetTab: true, out var previousTargetTabIndex) &&
                    currentTrackedTabIndex == previousTargetTabIndex)
                {
                    var replacementTabIndex = previousTargetTabIndex - 1;
                    knownPanelTabIndexes[StatusGuiFocus.ExternalPanel] = replacementTabIndex;
                    Trace.TraceInformation($"Panel tab tracker moved ExternalPanel from removed target tab {previousTargetTabIndex} to {replacementTabIndex} because {e.Reason}.");
                    return;
                }

                // For every other topology change the catalog re-maps the index for the new tab
                // set; if it cannot, the panel becomes unknown instead of keeping an index that
                // may be out of range.
                if (!PanelNavigationCatalog.TryNormalizeTrackedTabIndex(
                        StatusGuiFocus.ExternalPanel,
                        currentTrackedTabIndex,
                        e.HasTargetTab,
                        out var normalizedTabIndex))
                {
                    knownPanelTabIndexes.Remove(StatusGuiFocus.ExternalPanel);
                    Trace.TraceInformation($"Panel tab tracker cleared ExternalPanel because the new topology no longer supports tracked tab normalization after {e.Reason}.");
                    return;
                }

                knownPanelTabIndexes[StatusGuiFocus.ExternalPanel] = normalizedTabIndex;
                Trace.TraceInformation($"Panel tab tracker preserved ExternalPanel on tab {normalizedTabIndex} after topology change ({e.Reason}).");
            }
        }

        /// <summary>
        /// Handles a focus change: expires stale pending entries, resets on NoFocus, and either
        /// confirms a pending direct-focus action or treats entry into a tracked panel as a direct
        /// focus. Indexes are only logged here, apart from the ExternalPanel reconcile step.
        /// </summary>
        private void StatusManager_GuiFocusChanged(object? sender, GuiFocusChangedEventArgs e)
        {
            lock (stateLock)
            {
                var now = DateTime.UtcNow;
                ExpirePendingDirectFocusActionIfStale_NoLock($"focus change to {e.NewGuiFocus}", now);
                ExpirePendingKeyboardDuplicateSuppressionIfStale_NoLock($"focus change to {e.NewGuiFocus}", now);

                // NoFocus is treated as the main menu boundary, so all tracking resets and
                // defaults are reseeded.
                if (e.NewGuiFocus == StatusGuiFocus.NoFocus)
                {
                    Reset_NoLock("main menu");
                    return;
                }

                // Leaving a tracked panel keeps its index so it can be reused when the panel
                // reopens; this branch only logs.
                if (PanelNavigationCatalog.TryGetTrackedTabCount(e.OldGuiFocus, statusManager.HasExternalPanelTargetTab, out _))
                {
                    if (e.OldGuiFocus != e.NewGuiFocus)
                    {
                        Trace.TraceInformation(
                            TryGetKnownPanelTabIndex_NoLock(e.OldGuiFocus, out var trackedTabIndex)
                                ? $"Panel tab tracker left {e.OldGuiFocus} while preserving tracked tab {trackedTabIndex}."
                                : $"Panel tab tracker left {e.OldGuiFocus} with unknown tab state.");
                    }
                }

                // Focus moved somewhere untracked, so any pending direct-focus intent was not
                // fulfilled and is discarded.
                if (!PanelNavigationCatalog.TryGetTrackedTabCount(e.NewGuiFocus, statusManager.HasExternalPanelTargetTab, out _))
                {
                    if (pendingDirectFocusAction.HasValue)
                    {
                        var pending = pendingDirectFocusAction.Value;
                        Trace.TraceInformation($"Panel tab tracker discarded pending direct-focus action {pending.ActionName} for {pending.TargetGuiFocus} because focus changed to {e.NewGuiFocus} instead.");
                        pendingDirectFocusAction = null;
                    }

                    return;
                }

                // Runs before confirmation so the logged reopening tab reflects the current
                // ExternalPanel topology.
                ReconcileTrackedExternalPanelTabIndexForCurrentTopology_NoLock($"focus changed to {e.NewGuiFocus}");

                // The pending entry is consumed whether or not it matches, so one intent can
                // confirm at most one focus change.
                if (pendingDirectFocusAction.HasValue)
                {
                    var pending = pendingDirectFocusAction.Value;
                    pendingDirectFocusAction = null;

                    // A mismatched target falls through to the assumed-direct-focus log below
                    // rather than returning.
                    if (pending.TargetGuiFocus == e.NewGuiFocus)
                    {
                        Trace.TraceInformation(
                            TryGetKnownPanelTabIndex_NoLock(e.NewGuiFocus, out var confirmedTrackedTabIndex)
                                ? $"Panel tab tracker confirmed {e.NewGuiFocus} via {pending.Source} action {pending.ActionName}; reopening on tracked tab {confirmedTrackedTabIndex}."
                                : $"Panel tab tracker confirmed {e.NewGuiFocus} via {pending.Source} action {pending.ActionName}, but tab state is unknown.");
                        return;
                    }
                }

                // Reached with no pending action or with one aimed at a different panel; either
                // way the stored index, if any, is kept.
                Trace.TraceInformation(
                    TryGetKnownPanelTabIndex_NoLock(e.NewGuiFocus, out var assumedTrackedTabIndex)
                        ? $"Panel tab tracker assumed direct-focus for {e.NewGuiFocus} from {e.OldGuiFocus}; preserving tracked tab {assumedTrackedTabIndex}."
                        : $"Panel tab tracker assumed direct-focus for {e.NewGuiFocus} from {e.OldGuiFocus}, but tab state is unknown.");
            }
        }

        private bool TryGetKnownPanelTabIndex_NoLock(StatusGuiFocus guiFocus, out int tabIndex)
        {
            return knownPanelTabIndexes.TryGetValue(guiFocus, out tabIndex);
        }

        /// <summary>
        /// Normalizes through the catalog using the current ExternalPanel topology; on failure
        /// removes the entry, so a bad index makes the panel unknown instead of storing it.
        /// </summary>
        private bool SetKnownPanelTabIndex_NoLock(StatusGuiFocus guiFocus, int selectedTabIndex)
        {
            if (!PanelNavigationCatalog.TryNormalizeTrackedTabIndex(guiFocus, selectedTabIndex, statusManager.HasExternalPanelTargetTab, out var normalizedTabIndex))
            {
                knownPanelTabIndexes.Remove(guiFocus);
                return false;
            }

            knownPanelTabIndexes[guiFocus] = normalizedTabIndex;
            Trace.TraceInformation($"Panel tab tracker set {guiFocus} to tracked tab {normalizedTabIndex}.");
            return true;
        }

        /// <summary>
        /// Brings a tracked ExternalPanel index in line with the current topology, only while
        /// ExternalPanel is focused and its index is known. Used before cycling and on focus entry,
        /// because topology changes seen while unfocused are deferred.
        /// </summary>
        private void ReconcileTrackedExternalPanelTabIndexForCurrentTopology_NoLock(string context)
        {
            if (statusManager.CurrentGuiFocus != StatusGuiFocus.ExternalPanel)
            {
                return;
            }

            if (!knownPanelTabIndexes.TryGetValue(StatusGuiFocus.ExternalPanel, out var trackedTabIndex))
            {
                return;
            }

            // Same rule as the topology handler: a tracked index on a target tab that no longer
            // exists moves to the tab before it.
            if (!statusManager.HasExternalPanelTargetTab &&
                PanelNavigationCatalog.TryGetExternalTargetTabIndex(hasTargetTab: true, out var staleTargetTabIndex) &&
                trackedTabIndex == staleTargetTabIndex)
            {
                var replacementTabIndex = staleTargetTabIndex - 1;
                knownPanelTabIndexes[StatusGuiFocus.ExternalPanel] = replacementTabIndex;
                Trace.TraceInformation($"Panel tab tracker moved ExternalPanel from stale target tab {staleTargetTabIndex} to {replacementTabIndex} while {context}.");
                return;
            }

            if (!PanelNavigationCatalog.TryNormalizeTrackedTabIndex(
                    StatusGuiFocus.ExternalPanel,
                    trackedTabIndex,
                    statusManager.HasExternalPanelTargetTab,
                    out var normalizedTabIndex))
            {
                knownPanelTabIndexes.Remove(StatusGuiFocus.ExternalPanel);
                Trace.TraceInformation($"Panel tab tracker cleared ExternalPanel because the current topology no longer supports tracked tab normalization while {context}.");
                return;
            }

            // Writes and logs only when normalization actually changed the index.
            if (normalizedTabIndex != trackedTabIndex)
            {
                knownPanelTabIndexes[StatusGuiFocus.ExternalPanel] = normalizedTabIndex;
                Trace.TraceInformation($"Panel tab tracker normalized ExternalPanel from tab {trackedTabIndex} to {normalizedTabIndex} while {context}.");
            }
        }

        /// <summary>
        /// Logs what is being dropped, then clears every piece of state and seeds default tabs,
        /// ExternalPanel on tab 1 and the other three listed panels on tab 0. Each seed passes
        /// through normalization, so a default that the catalog rejects leaves that panel unknown.
        /// </summary>
        private void Reset_NoLock(string reason)
        {
            var normalizedReason = string.IsNullOrWhiteSpace(reason) ? "unspecified boundary" : reason;
            // Formatted before clearing so the log shows the state that was lost; an empty string
            // selects the no-tracked-tabs message.
            var trackedState = FormatTrackedState_NoLock();
            if (trackedState.Length == 0)
            {
                Trace.TraceInformation($"Panel tab tracker reset because {normalizedReason}; no tracked tabs were known.");
            }
            else
            {
                Trace.TraceInformation($"Panel tab tracker reset because {normalizedReason}; clearing {trackedState}.");
            }

            // Incremented before reseeding, so generation-checked writes started earlier are
            // rejected even though defaults are present again.
            resetGeneration++;
            knownPanelTabIndexes.Clear();
            pendingDirectFocusAction = null;
            pendingKeyboardDuplicateSuppression = null;
            externalPanelContactSelectionUnknown = false;
            // Seeding uses HasExternalPanelTargetTab as it is now, so the ExternalPanel default is
            // normalized against the current topology.
            SetKnownPanelTabIndex_NoLock(StatusGuiFocus.InternalPanelRolePanel, 0);
            SetKnownPanelTabIndex_NoLock(StatusGuiFocus.ExternalPanel, 1);
            SetKnownPanelTabIndex_NoLock(StatusGuiFocus.CommsPanel, 0);
            SetKnownPanelTabIndex_NoLock(StatusGuiFocus.RolePanel, 0);
        }

        /// <summary>
        /// Raises the contact uncertainty flag only for UI_Up or UI_Down that the app did not
        /// dispatch itself, while ExternalPanel is focused with tracked tab 3; any other case
        /// leaves the flag as it is.
        /// </summary>
        private void ObserveExternalPanelContactSelectionChange_NoLock(
            string actionName,
            PanelActionObservationSource source)
        {
            // App-dispatched moves are excluded, and an unknown ExternalPanel tab counts as not
            // being on tab 3.
            if (source == PanelActionObservationSource.AppDispatched ||
                !IsExternalPanelContactSelectionAction(actionName) ||
                statusManager.CurrentGuiFocus != StatusGuiFocus.ExternalPanel ||
                !knownPanelTabIndexes.TryGetValue(StatusGuiFocus.ExternalPanel, out var currentTabIndex) ||
                currentTabIndex != 3)
            {
                return;
            }

            // Already set: return early to avoid a repeated log line.
            if (externalPanelContactSelectionUnknown)
            {
                return;
            }

            externalPanelContactSelectionUnknown = true;
            Trace.TraceInformation($"Panel tab tracker marked ExternalPanel tab 3 contact selection unknown after {source} action {actionName}.");
        }

        private static bool IsExternalPanelContactSelectionAction(string actionName)
        {
            return string.Equals(actionName, "UI_Up", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(actionName, "UI_Down", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing, not even a log, when the flag is already clear.
        /// </summary>
        private void ClearExternalPanelContactSelectionUnknown_NoLock(string reason)
        {
            if (!externalPanelContactSelectionUnknown)
            {
                return;
            }

            externalPanelContactSelectionUnknown = false;
            Trace.TraceInformation($"Panel tab tracker cleared ExternalPanel tab 3 target selection uncertainty because {reason}.");
        }

        /// <summary>
        /// Makes a panel's tab unknown and logs the previous index; if it was already unknown it
        /// only logs.
        /// </summary>
        private void InvalidateKnownPanelTabIndex_NoLock(StatusGuiFocus guiFocus, string reason)
        {
            if (knownPanelTabIndexes.TryGetValue(guiFocus, out var previousTabIndex))
            {
                knownPanelTabIndexes.Remove(guiFocus);
                Trace.TraceInformation($"Panel tab tracker marked {guiFocus} unknown (was tab {previousTabIndex}) because {reason}.");
                return;
            }

            Trace.TraceInformation($"Panel tab tracker kept {guiFocus} unknown because {reason}.");
        }

        /// <summary>
        /// True only for a KeyboardBinding observation whose name matches the open app-dispatched
        /// window case-insensitively; it does not close the window.
        /// </summary>
        private bool ShouldSuppressSelfObservedKeyboardDuplicate_NoLock(
            string actionName,
            PanelActionObservationSource source)
        {
            // Other sources, including AppDispatched itself, are never suppressed.
            if (source != PanelActionObservationSource.KeyboardBinding || !pendingKeyboardDuplicateSuppression.HasValue)
            {
                return false;
            }

            if (!string.Equals(pendingKeyboardDuplicateSuppression.Value.ActionName, actionName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Trace.TraceInformation($"Panel tab tracker ignored keyboard observation of {actionName} because it immediately followed an app-dispatched action.");
            return true;
        }

        /// <summary>
        /// Closes the window only on the app's own observation of the same action; keyboard
        /// observations never consume it.
        /// </summary>
        private void ConsumePendingKeyboardDuplicateSuppression_NoLock(
            string actionName,
            PanelActionObservationSource source)
        {
            if (source != PanelActionObservationSource.AppDispatched || !pendingKeyboardDuplicateSuppression.HasValue)
            {
                return;
            }

            if (!string.Equals(pendingKeyboardDuplicateSuppression.Value.ActionName, actionName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            pendingKeyboardDuplicateSuppression = null;
        }

        /// <summary>
        /// Drops the pending direct-focus action once it is at least PendingDirectFocusTimeout old;
        /// for example, an action seen at t=0 is still valid at t=1.9s and discarded at t=2s.
        /// </summary>
        private void ExpirePendingDirectFocusActionIfStale_NoLock(string context, DateTime observedAtUtc)
        {
            if (!pendingDirectFocusAction.HasValue)
            {
                return;
            }

            var pending = pendingDirectFocusAction.Value;
            // Strict less-than keeps the entry, so an age exactly equal to the timeout expires it.
            if (observedAtUtc - pending.ObservedAtUtc < PendingDirectFocusTimeout)
            {
                return;
            }

            pendingDirectFocusAction = null;
            Trace.TraceInformation($"Panel tab tracker discarded stale direct-focus action {pending.ActionName} for {pending.TargetGuiFocus} while {context}.");
        }

        /// <summary>
        /// Same expiry rule as the direct-focus entry, using the shorter duplicate window; an age
        /// equal to 250 ms already expires.
        /// </summary>
        private void ExpirePendingKeyboardDuplicateSuppressionIfStale_NoLock(string context, DateTime observedAtUtc)
        {
            if (!pendingKeyboardDuplicateSuppression.HasValue)
            {
                return;
            }

            var pending = pendingKeyboardDuplicateSuppression.Value;
            if (observedAtUtc - pending.ObservedAtUtc < AppDispatchedKeyboardDuplicateTimeout)
            {
                return;
            }

            pendingKeyboardDuplicateSuppression = null;
            Trace.TraceInformation($"Panel tab tracker cleared stale app-dispatched duplicate suppression for {pending.ActionName} while {context}.");
        }

        /// <summary>
        /// Builds a log string of tracked tabs sorted by focus value, such as "A=0, B=1", plus a
        /// pending direct-focus entry if one exists; returns empty only when both are absent.
        /// </summary>
        private string FormatTrackedState_NoLock()
        {
            var entries = string.Join(
                ", ",
                knownPanelTabIndexes.OrderBy(entry => entry.Key).Select(entry => $"{entry.Key}={entry.Value}"));

            if (!pendingDirectFocusAction.HasValue)
            {
                return entries;
            }

            var pending = pendingDirectFocusAction.Value;
            var pendingEntry = $"pending={pending.ActionName}->{pending.TargetGuiFocus}";
            if (!string.IsNullOrWhiteSpace(entries))
            {
                return $"{entries}, {pendingEntry}";
            }

            return pendingEntry;
        }

        /// <summary>
        /// Snapshot of a direct-focus action waiting for its target panel to gain focus; the
        /// timestamp drives expiry.
        /// </summary>
        private readonly struct PendingDirectFocusAction
        {
            public PendingDirectFocusAction(
                string actionName,
                StatusGuiFocus targetGuiFocus,
                PanelActionObservationSource source,
                DateTime observedAtUtc)
            {
                ActionName = actionName;
                TargetGuiFocus = targetGuiFocus;
                Source = source;
                ObservedAtUtc = observedAtUtc;
            }

            public string ActionName { get; }

            public StatusGuiFocus TargetGuiFocus { get; }

            public PanelActionObservationSource Source { get; }

            public DateTime ObservedAtUtc { get; }
        }

        /// <summary>
        /// Snapshot of an app-dispatched action whose keyboard echo should be ignored until
        /// ObservedAtUtc plus the duplicate timeout.
        /// </summary>
        private readonly struct PendingKeyboardDuplicateSuppression
        {
            public PendingKeyboardDuplicateSuppression(string actionName, DateTime observedAtUtc)
            {
                ActionName = actionName;
                ObservedAtUtc = observedAtUtc;
            }

            public string ActionName { get; }

            public DateTime ObservedAtUtc { get; }
        }
    }
}
