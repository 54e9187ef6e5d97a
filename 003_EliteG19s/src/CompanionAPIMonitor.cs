using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using CompanionService;

namespace EliteG19s
{
    /// <summary>
    /// Polls the Companion API profile on a 30-second interval and applies
    /// new profiles to the commander's location.
    /// </summary>
    class CompanionAPIMonitor
    {
        private volatile bool      _isRunning;
        private          Profile   _lastProfile;

        private readonly CompanionServiceConfigurator                    _configurator;
        private readonly Func<bool, Task<Profile>>                       _getProfile;
        private readonly Func<Profile, Task>                             _updateLocation;
        private readonly Func<CancellationToken, Task>                   _uploadJournal;
        private readonly Func<bool>                                      _isCommanderPC;
        private readonly Func<bool>                                      _isMarketDataDownloadAllowed;

        // Profile size history used by the stale-profile heuristic.
        private readonly Queue<int> _previousProfileLengths = new Queue<int>();

        // ── Constructor ───────────────────────────────────────────────────────

        /// <summary>
        /// Initialises a new monitor instance with all external dependencies injected.
        /// </summary>
        /// <param name="configurator">Companion service configuration; its authentication is reset when the loop starts.</param>
        /// <param name="getProfile">Delegate that fetches the current CAPI <see cref="CompanionService.Profile"/>.</param>
        /// <param name="updateLocation">Delegate that applies a fetched profile to the commander's location state.</param>
        /// <param name="uploadJournal">Delegate that uploads the journal when the monitor loop ends.</param>
        /// <param name="isCommanderPC">When this returns <c>true</c>, monitoring stops.</param>
        /// <param name="isMarketDataDownloadAllowed">When this returns <c>false</c>, monitoring stops.</param>
        public CompanionAPIMonitor(
            CompanionServiceConfigurator configurator,
            Func<bool, Task<Profile>> getProfile,
            Func<Profile, Task> updateLocation,
            Func<CancellationToken, Task> uploadJournal,
            Func<bool> isCommanderPC,
            Func<bool> isMarketDataDownloadAllowed)
        {
            _configurator   = configurator;
            _getProfile     = getProfile;
            _updateLocation = updateLocation;
            _uploadJournal  = uploadJournal;
            _isCommanderPC  = isCommanderPC;
            _isMarketDataDownloadAllowed = isMarketDataDownloadAllowed;
        }

        // ── Public API ────────────────────────────────────────────────────────

        /// <summary>
        /// Signals the monitor loop to stop after the current iteration completes.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
        }

        /// <summary>
        /// Clears the cached last profile so that the next successful poll is applied
        /// without the timestamp and stale-profile checks.
        /// </summary>
        public void Reset()
        {
            _lastProfile = null;
        }

        /// <summary>
        /// Runs the CAPI polling loop until it is stopped or <paramref name="token"/> is cancelled,
        /// then uploads the journal unless this is the commander's PC.
        /// </summary>
        /// <param name="token">
        /// Cancellation token checked both between polls and during the 30-second inter-poll delay.
        /// </param>
        public void RunMonitorLoop(CancellationToken token)
        {
            // Set on every start, so a Stop call made before the loop begins is overwritten and
            // has no effect.
            _isRunning = true;
            _configurator.ResetAuth();

            while (_isRunning && !token.IsCancellationRequested)
            {
                try
                {
                    // Blocks the calling thread until the fetch completes, so the whole loop runs
                    // synchronously.
                    Profile profile = _getProfile(false).Result;

                    // Checked after each fetch. Leaving here skips the delay and goes straight to
                    // the journal step, which is skipped on the commander's PC.
                    if (_isCommanderPC() || !_isMarketDataDownloadAllowed())
                    {
                        _isRunning = false;
                        break;
                    }

                    if (profile != null)
                    {
                        bool apply = true;

                        // The first profile after a start or Reset is applied unchecked, and its
                        // length is not recorded for the heuristic.
                        if (_lastProfile != null)
                        {
                            // Equal timestamps also count as stale. The length heuristic runs only
                            // for strictly newer profiles, and only those reach its length
                            // history.
                            if (_lastProfile.Timestamp >= profile.Timestamp)
                            {
                                Trace.TraceInformation("Last profile is newer than current, skipping.");
                                apply = false;
                            }
                            else if (IsSuspiciousProfile(profile))
                            {
                                Trace.TraceInformation("Heuristics say this profile is probably old, skipping.");
                                apply = false;
                            }
                        }

                        if (apply)
                        {
                            Trace.TraceInformation("Updating location from profile");
                            // Stored before the update runs, so a failing update still makes later
                            // profiles with the same or an older timestamp be skipped.
                            _lastProfile = profile;
                            _updateLocation(profile).Wait();
                        }
                    }
                    else
                    {
                        Trace.TraceInformation("Received a null CAPI profile while monitoring");
                    }
                }
                catch (TaskCanceledException)
                {
                    // Cancellation ends the loop at once without the delay, and the journal step
                    // still follows.
                    _isRunning = false;
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error leaves the loop running, and the delay below then acts as
                    // the wait before retrying.
                    Trace.TraceError("Error while monitoring CAPI: " + ex.Message);
                    Trace.TraceInformation(ex.ToString());
                }

                // Sleep for 30 s after every poll.
                // After a failure this provides the back-off period before the next attempt.
                const int DELAY_UNIT_MS = 500;
                const int DELAY_TOTAL_S = 30;
                // 30 * 1000 / 500 = 60 slices of 500 ms, so Stop or cancellation is noticed within
                // about half a second.
                for (int i = 0; _isRunning && !token.IsCancellationRequested && i < DELAY_TOTAL_S * 1000 / DELAY_UNIT_MS; i++)
                    try { Task.Delay(DELAY_UNIT_MS, token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { break; }
            }

            // Upload the journal when the monitor stops, unless this is the commander's PC.
            if (!_isCommanderPC())
                _uploadJournal(CancellationToken.None).Wait();
        }

        // ── Stale-profile heuristic ───────────────────────────────────────────

        /// <summary>
        /// Returns <c>true</c> if <paramref name="profile"/> has a JSON length that was seen
        /// recently, which indicates that the server has returned a stale copy rather than
        /// fresh data.
        /// </summary>
        private bool IsSuspiciousProfile(Profile profile)
        {
            // A repeated length returns true without touching the queue, so the history keeps its
            // previous two entries.
            if (_previousProfileLengths.Contains(profile.JsonLength))
                return true;

            // Removes the oldest entry first so at most two lengths are kept. With [100, 200], a
            // new 300 gives [200, 300], and a later 100 is accepted again.
            if (_previousProfileLengths.Count >= 2)
                _previousProfileLengths.Dequeue();

            _previousProfileLengths.Enqueue(profile.JsonLength);
            return false;
        }
    }
}
