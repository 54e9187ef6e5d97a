/*
 * Turns the GPS manager's race events and its current race into one presentation snapshot for the
 * display. The constructor subscribes a handler to each manager event. Lifecycle handlers record
 * ready, countdown and outcome state under syncRoot, then store and raise a transient feedback
 * record. Position updates only refresh the heading cue. GetCurrentPresentation is polled
 * separately: it reads the live race, copies the recorded state under the lock, and combines both
 * through RacePresentationRules into a RacePresentationModel, while stored state is tied to one
 * Race instance by reference and wiped when a different instance appears.
 */
using System;
using System.Globalization;
using System.Linq;

namespace EliteG19s.GPS {
    /// <summary>
    /// Owns race-scoped presentation state and converts GPSManager lifecycle events
    /// into a single presentation model.
    /// </summary>
    public sealed class RaceExperienceOrchestrator : IDisposable {
        /// <summary>
        /// Angles are in radians; HalfPi offsets the north marker and TwoPi is the wrap period used
        /// by NormalizeAngle.
        /// </summary>
        private const float HalfPi = MathF.PI / 2f;
        private const float TwoPi = MathF.PI * 2f;

        private readonly GPSManager gpsManager;
        /// <summary>
        /// Guards the race-scoped fields below; both the event handlers and the polling path read
        /// and write them only inside lock(syncRoot).
        /// </summary>
        private readonly object syncRoot = new();

        /// <summary>
        /// The Race instance the stored state belongs to, compared by reference so that a new race
        /// object clears everything left over from the previous one.
        /// </summary>
        private Race? currentRace;
        private RaceHeadingCue currentHeadingCue = RaceHeadingCue.None;
        private bool isReadyToStart;
        /// <summary>
        /// Null outside the countdown; the countdown events set it and the race-started event
        /// clears it.
        /// </summary>
        private int? countdownSecondsLeft;
        /// <summary>
        /// Last whole second for which the time warning sound played; int.MinValue means none yet,
        /// so the first critical poll of a race always plays.
        /// </summary>
        private int lastTimeWarningSecond = int.MinValue;
        /// <summary>
        /// Outcome recorded by the finish, lost and abort events; DerivePhase reads it to tell a
        /// lost finish from a won one after the feedback has expired.
        /// </summary>
        private RaceTransientFeedbackKind terminalOutcomeKind = RaceTransientFeedbackKind.None;
        /// <summary>
        /// Most recent feedback record; it is the source of the next sequence number and of the
        /// active feedback reported until it expires.
        /// </summary>
        private RaceTransientFeedback latestFeedback = RaceTransientFeedback.None;
        /// <summary>
        /// Set by the first Dispose call so a second call does not unsubscribe again.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Throws ArgumentNullException for a null manager before subscribing; the handlers stay
        /// attached until Dispose.
        /// </summary>
        public RaceExperienceOrchestrator(GPSManager gpsManager) {
            this.gpsManager = gpsManager ?? throw new ArgumentNullException(nameof(gpsManager));

            gpsManager.UpdateReceived += GPSManager_UpdateReceived;
            gpsManager.RaceGotoStart += GPSManager_RaceGotoStart;
            gpsManager.RaceReadyToStart += GPSManager_RaceReadyToStart;
            gpsManager.RaceStartCountdown += GPSManager_RaceStartCountdown;
            gpsManager.RaceCountdownProgress += GPSManager_RaceCountdownProgress;
            gpsManager.RaceStarted += GPSManager_RaceStarted;
            gpsManager.RaceCheckpoint += GPSManager_RaceCheckpoint;
            gpsManager.RaceFinish += GPSManager_RaceFinish;
            gpsManager.RaceLost += GPSManager_RaceLost;
            gpsManager.RaceAborted += GPSManager_RaceAborted;
        }

        /// <summary>
        /// Raised by each lifecycle handler after the new record is stored, carrying the same
        /// record GetCurrentPresentation reports until it expires.
        /// </summary>
        public event EventHandler<RaceTransientFeedbackEventArgs>? FeedbackRaised;

        /// <summary>
        /// Returns the cue built from the latest position update; race resets do not clear it, so
        /// it carries over between races.
        /// </summary>
        public RaceHeadingCue CurrentHeadingCue {
            get {
                lock(syncRoot) {
                    return currentHeadingCue;
                }
            }
        }

        /// <summary>
        /// Builds the snapshot from the live race plus recorded state, and returns Inactive when
        /// the manager has no race after clearing state tied to the previous one.
        /// </summary>
        public RacePresentationModel GetCurrentPresentation() {
            Race? race = gpsManager.Race;
            if(race is null) {
                ResetRaceScopedState(null);
                lock(syncRoot) {
                    return RacePresentationModel.Inactive;
                }
            }

            // Drops stored state if the manager now holds a different race instance than the one
            // it was recorded for.
            ResetRaceScopedState(race);

            // An Outrun race whose clock has run out while still racing is ended by the poll
            // itself; the manager's race is then read again and a null result yields Inactive.
            if(race.Mode == RaceMode.Outrun &&
               race.State == RaceState.Racing &&
               race.TimeRemaining <= TimeSpan.Zero) {
                race.GameOver();
                race = gpsManager.Race;
                if(race is null) {
                    ResetRaceScopedState(null);
                    return RacePresentationModel.Inactive;
                }
            }

            RaceHeadingCue headingCue;
            RaceTransientFeedback feedback;
            bool readyToStart;
            int? localCountdownSecondsLeft;
            RaceTransientFeedbackKind localTerminalOutcomeKind;

            // All recorded values are copied in one locked block so the phase, texts and feedback
            // below come from one consistent set of values; feedback that has expired comes back
            // as None.
            lock(syncRoot) {
                headingCue = currentHeadingCue;
                feedback = GetActiveFeedbackNoLock(DateTime.UtcNow);
                readyToStart = isReadyToStart;
                localCountdownSecondsLeft = countdownSecondsLeft;
                localTerminalOutcomeKind = terminalOutcomeKind;
            }

            RacePresentationPhase phase = DerivePhase(race, readyToStart, feedback, localTerminalOutcomeKind);
            TimeSpan timer = TimeSpan.Zero;
            // The timer is only computed for Racing and Finished; otherwise it stays zero and the
            // urgency rules receive a zero span.
            bool showTimer = ShouldShowTimer(race.State);
            string? timerText = showTimer ? BuildTimerText(race, out timer) : null;
            RacePresentationUrgency urgency = RacePresentationRules.GetUrgency(race.Mode, phase, timer);

            bool isOutrunCritical = race.Mode == RaceMode.Outrun
                                    && race.State == RaceState.Racing
                                    && urgency == RacePresentationUrgency.Critical;

            // The cast truncates, so 4.7 s left becomes 4; the sound plays when the value first
            // reaches 4 and again at 3, while repeated polls within the same second play nothing.
            if(showTimer && isOutrunCritical) {
                int warningSecond = Math.Max(0, (int)timer.TotalSeconds);
                PlayTimeWarningOncePerSecond(race, warningSecond);
            }

            // Score is hidden before the race starts (GoToStart and Starting) and the model then
            // carries 0.
            bool showScore = ShouldShowScore(race);
            int displayScore = showScore ? race.TotalScore : 0;
            // N0 with the invariant culture groups thousands with commas, so 12500 becomes
            // "12,500".
            string? scoreText = showScore ? displayScore.ToString("N0", CultureInfo.InvariantCulture) : null;

            // Counts are clamped at zero: 8 total with 3 remaining gives 5 completed, and 3 total
            // with 5 remaining gives 0 completed rather than a negative number.
            int totalCheckpoints = Math.Max(0, race.CheckpointCount);
            int checkpointsRemaining = Math.Max(0, race.CheckpointsRemaining);
            int checkpointsCompleted = Math.Max(0, totalCheckpoints - checkpointsRemaining);
            RaceCheckpointProgress progress = new(checkpointsCompleted, checkpointsRemaining, totalCheckpoints);

            string phaseText = RacePresentationRules.GetPhaseText(race.Mode, phase, localCountdownSecondsLeft, feedback);
            string defaultStatusText = RacePresentationRules.GetDefaultStatusText(race.Mode, phase, progress, timer);
            // Non-blank status text from the active feedback takes priority over the phase
            // default; once that feedback expires the default text returns.
            string statusText = !string.IsNullOrWhiteSpace(feedback?.StatusText) ? feedback.StatusText! : defaultStatusText;
            string urgencyText = RacePresentationRules.GetUrgencyText(race.Mode, phase, urgency, timer, feedback);

            return new RacePresentationModel(
                true,
                race.State,
                race.Mode,
                phase,
                phaseText,
                statusText,
                urgency,
                urgencyText,
                showTimer,
                timer,
                timerText,
                isOutrunCritical,
                showScore,
                displayScore,
                scoreText,
                progress,
                headingCue,
                localCountdownSecondsLeft,
                feedback);
        }

        /// <summary>
        /// Only detaches the handlers; stored state and FeedbackRaised subscribers are left as they
        /// are.
        /// </summary>
        public void Dispose() {
            if(isDisposed) {
                return;
            }

            isDisposed = true;

            gpsManager.UpdateReceived -= GPSManager_UpdateReceived;
            gpsManager.RaceGotoStart -= GPSManager_RaceGotoStart;
            gpsManager.RaceReadyToStart -= GPSManager_RaceReadyToStart;
            gpsManager.RaceStartCountdown -= GPSManager_RaceStartCountdown;
            gpsManager.RaceCountdownProgress -= GPSManager_RaceCountdownProgress;
            gpsManager.RaceStarted -= GPSManager_RaceStarted;
            gpsManager.RaceCheckpoint -= GPSManager_RaceCheckpoint;
            gpsManager.RaceFinish -= GPSManager_RaceFinish;
            gpsManager.RaceLost -= GPSManager_RaceLost;
            gpsManager.RaceAborted -= GPSManager_RaceAborted;
        }

        /// <summary>
        /// Position updates only refresh the heading cue and never touch race state or feedback.
        /// </summary>
        private void GPSManager_UpdateReceived(object? sender, UpdateReceivedEventArgs e) {
            lock(syncRoot) {
                currentHeadingCue = BuildHeadingCue(e);
            }
        }

        /// <summary>
        /// Uses the unconditional lifecycle reset, so going to the start clears ready, countdown,
        /// warning and outcome state even when the manager reuses the same Race instance.
        /// </summary>
        private void GPSManager_RaceGotoStart(object? sender, RaceGotoStartEventArgs e) {
            Race? race;
            lock(syncRoot) {
                race = gpsManager.Race;
                ResetRaceLifecycleStateNoLock(race);
            }

            RaiseFeedback(CreateFeedback(RaceTransientFeedbackKind.GoToStart, race,
                                         statusText: "Line up at the start gate"));
        }

        private void GPSManager_RaceReadyToStart(object? sender, RaceReadyToStartEventArgs e) {
            Race? race;
            lock(syncRoot) {
                race = gpsManager.Race;
                // The scoped reset only clears state when the race instance changed, so values
                // already recorded for this race are kept.
                ResetRaceScopedStateNoLock(race);
                isReadyToStart = true;
            }

            RaiseFeedback(CreateFeedback(RaceTransientFeedbackKind.ReadyToStart, race,
                                         statusText: "Hold steady for the green"));
        }

        private void GPSManager_RaceStartCountdown(object? sender, RaceStartCountdownEventArgs e) {
            Race? race;
            lock(syncRoot) {
                race = gpsManager.Race;
                ResetRaceScopedStateNoLock(race);
                isReadyToStart = false;
                // The countdown begins at 4; each progress event then overwrites it with the
                // event's own value.
                countdownSecondsLeft = 4;
            }

            RaiseFeedback(CreateFeedback(RaceTransientFeedbackKind.CountdownStarted, race,
                                         statusText: "Stand by for launch",
                                         countdownSecondsLeft: 4));
        }

        private void GPSManager_RaceCountdownProgress(object? sender, RaceCountdownProgressEventArgs e) {
            Race? race;
            lock(syncRoot) {
                race = gpsManager.Race;
                ResetRaceScopedStateNoLock(race);
                countdownSecondsLeft = e.SecondsLeft;
            }

            // Zero or a negative count shows "GO"; 3 gives "Launch in 3".
            string statusText = e.SecondsLeft > 0 ? $"Launch in {e.SecondsLeft}" : "GO";
            RaiseFeedback(CreateFeedback(RaceTransientFeedbackKind.CountdownProgress, race,
                                         statusText: statusText,
                                         countdownSecondsLeft: e.SecondsLeft));
        }

        private void GPSManager_RaceStarted(object? sender, RaceStartedEventArgs e) {
            Race? race;
            lock(syncRoot) {
                race = gpsManager.Race;
                ResetRaceScopedStateNoLock(race);
                // With the countdown cleared, the model's countdown value stays null for the rest
                // of the race.
                countdownSecondsLeft = null;
            }

            // A null race or any mode other than Outrun gets "Race on".
            string statusText = race?.Mode == RaceMode.Outrun ? "Beat the clock" : "Race on";
            RaiseFeedback(CreateFeedback(RaceTransientFeedbackKind.RaceStarted, race,
                                         statusText: statusText));
        }

        private void GPSManager_RaceCheckpoint(object? sender, RaceCheckpointEventArgs e) {
            Race? race;
            lock(syncRoot) {
                race = gpsManager.Race;
                ResetRaceScopedStateNoLock(race);
            }

            // Checkpoint feedback carries the event's own score, counts and time rather than
            // values read from the race.
            string statusText = BuildCheckpointStatus(e);
            RaiseFeedback(CreateFeedback(RaceTransientFeedbackKind.Checkpoint, race,
                                         statusText: statusText,
                                         pointsEarned: e.PointsEarned,
                                         totalScore: e.TotalScore,
                                         averageAltitude: e.AverageAltitude,
                                         altitudeMultiplier: e.AltitudeMultiplier,
                                         checkpointIndex: e.CheckpointIndex,
                                         checkpointsCompleted: e.CheckpointsCompleted,
                                         checkpointsRemaining: e.CheckpointsRemaining,
                                         totalCheckpoints: e.TotalCheckpoints,
                                         timeRemaining: e.TimeRemaining));
        }

        private void GPSManager_RaceFinish(object? sender, RaceFinishEventArgs e) {
            Race? race;
            lock(syncRoot) {
                race = gpsManager.Race;
                ResetRaceScopedStateNoLock(race);
                // An unsuccessful finish is recorded as Lost, so DerivePhase shows Lost even after
                // the feedback expires; the feedback itself keeps kind Finish with wasSuccessful
                // false.
                terminalOutcomeKind = e.WasSuccessful
                                          ? RaceTransientFeedbackKind.Finish
                                          : RaceTransientFeedbackKind.Lost;
            }

            string statusText = BuildFinishStatus(e);
            RaiseFeedback(CreateFeedback(RaceTransientFeedbackKind.Finish, race,
                                         statusText: statusText,
                                         totalScore: e.FinalScore,
                                         totalTime: e.TotalTime,
                                         checkpointsCompleted: e.CheckpointsCompleted,
                                         checkpointsRemaining: e.CheckpointsRemaining,
                                         totalCheckpoints: e.TotalCheckpoints,
                                         timeRemaining: e.TimeRemaining,
                                         wasSuccessful: e.WasSuccessful));
        }

        private void GPSManager_RaceLost(object? sender, RaceLostEventArgs e) {
            Race? race;
            lock(syncRoot) {
                race = gpsManager.Race;
                ResetRaceScopedStateNoLock(race);
                // Time remaining is passed below as zero explicitly, which also keeps
                // CreateFeedback from filling it in from the race.
                terminalOutcomeKind = RaceTransientFeedbackKind.Lost;
            }

            RaiseFeedback(CreateFeedback(RaceTransientFeedbackKind.Lost, race,
                                         statusText: "Outrun failed",
                                         totalScore: e.FinalScore,
                                         totalTime: e.TotalTime,
                                         checkpointsCompleted: e.CheckpointsCompleted,
                                         checkpointsRemaining: e.CheckpointsRemaining,
                                         totalCheckpoints: e.TotalCheckpoints,
                                         timeRemaining: TimeSpan.Zero,
                                         wasSuccessful: false));
        }

        private void GPSManager_RaceAborted(object? sender, RaceAbortedEventArgs e) {
            Race? race;
            lock(syncRoot) {
                race = gpsManager.Race;
                ResetRaceScopedStateNoLock(race);
                // The phase for an abort comes from race.State in DerivePhase; this stored kind
                // only records the outcome.
                terminalOutcomeKind = RaceTransientFeedbackKind.Aborted;
            }

            RaiseFeedback(CreateFeedback(RaceTransientFeedbackKind.Aborted, race,
                                         statusText: "Race aborted"));
        }

        /// <summary>
        /// The record is stored before the event is raised, so a poll made from inside a subscriber
        /// already sees it; a null record is stored as None.
        /// </summary>
        private void RaiseFeedback(RaceTransientFeedback feedback) {
            lock(syncRoot) {
                latestFeedback = feedback ?? RaceTransientFeedback.None;
            }

            // Invoked after the lock is released, so subscribers run without holding syncRoot.
            FeedbackRaised?.Invoke(this, new RaceTransientFeedbackEventArgs(feedback));
        }

        /// <summary>
        /// Fills the fields every feedback record shares (mode, sequence, UTC timestamp, urgency,
        /// display duration and priority) and passes the optional event details through unchanged.
        /// </summary>
        private RaceTransientFeedback CreateFeedback(RaceTransientFeedbackKind kind,
                                                     Race? race,
                                                     string? statusText,
                                                     int? countdownSecondsLeft = null,
                                                     int? pointsEarned = null,
                                                     int? totalScore = null,
                                                     double? averageAltitude = null,
                                                     double? altitudeMultiplier = null,
                                                     int? checkpointIndex = null,
                                                     TimeSpan? totalTime = null,
                                                     int? checkpointsCompleted = null,
                                                     int? checkpointsRemaining = null,
                                                     int? totalCheckpoints = null,
                                                     TimeSpan? timeRemaining = null,
                                                     bool? wasSuccessful = null) {
            // Without a race the mode falls back to Timed.
            RaceMode mode = race?.Mode ?? RaceMode.Timed;

            // Outrun feedback raised while racing gets the live time remaining when the caller
            // gave none, so its urgency follows the clock; every other case without a time uses
            // zero for urgency.
            if(timeRemaining is null && mode == RaceMode.Outrun && race?.State == RaceState.Racing) {
                timeRemaining = race.TimeRemaining;
            }

            RacePresentationPhase feedbackPhase = DeriveFeedbackPhase(kind, wasSuccessful);
            RacePresentationUrgency urgency = RacePresentationRules.GetUrgency(
                mode,
                feedbackPhase,
                timeRemaining ?? TimeSpan.Zero);

            return new RaceTransientFeedback(
                kind,
                GetNextSequence(),
                DateTime.UtcNow,
                mode,
                urgency,
                statusText,
                RacePresentationRules.GetFeedbackDisplayDuration(kind),
                RacePresentationRules.GetFeedbackPriority(kind),
                countdownSecondsLeft,
                pointsEarned,
                totalScore,
                averageAltitude,
                altitudeMultiplier,
                checkpointIndex,
                totalTime,
                checkpointsCompleted,
                checkpointsRemaining,
                totalCheckpoints,
                timeRemaining,
                wasSuccessful);
        }

        /// <summary>
        /// Maps a feedback kind to the phase used only for that record's urgency; a Finish with
        /// wasSuccessful false maps to Lost, while null counts as success.
        /// </summary>
        private static RacePresentationPhase DeriveFeedbackPhase(RaceTransientFeedbackKind kind, bool? wasSuccessful) {
            return kind switch {
                RaceTransientFeedbackKind.GoToStart => RacePresentationPhase.GoToStart,
                RaceTransientFeedbackKind.ReadyToStart => RacePresentationPhase.ReadyToStart,
                RaceTransientFeedbackKind.CountdownStarted or
                RaceTransientFeedbackKind.CountdownProgress => RacePresentationPhase.Countdown,
                RaceTransientFeedbackKind.RaceStarted or
                RaceTransientFeedbackKind.Checkpoint => RacePresentationPhase.Racing,
                RaceTransientFeedbackKind.Finish => wasSuccessful == false
                    ? RacePresentationPhase.Lost
                    : RacePresentationPhase.Finished,
                RaceTransientFeedbackKind.Lost => RacePresentationPhase.Lost,
                RaceTransientFeedbackKind.Aborted => RacePresentationPhase.Aborted,
                _ => RacePresentationPhase.Inactive
            };
        }

        /// <summary>
        /// Locked wrapper used by the polling path.
        /// </summary>
        private void ResetRaceScopedState(Race? race) {
            lock(syncRoot) {
                ResetRaceScopedStateNoLock(race);
            }
        }

        /// <summary>
        /// No-op when the race reference is unchanged, including null to null; otherwise every
        /// race-scoped field is cleared.
        /// </summary>
        private void ResetRaceScopedStateNoLock(Race? race) {
            if(ReferenceEquals(currentRace, race)) {
                return;
            }

            ResetRaceLifecycleStateNoLock(race);
        }

        /// <summary>
        /// Clears all race-scoped fields and adopts the given race; the heading cue is left
        /// untouched.
        /// </summary>
        private void ResetRaceLifecycleStateNoLock(Race? race) {
            currentRace = race;
            isReadyToStart = false;
            countdownSecondsLeft = null;
            lastTimeWarningSecond = int.MinValue;
            terminalOutcomeKind = RaceTransientFeedbackKind.None;
            // Resetting feedback to None also makes the next sequence number start again from
            // None's sequence plus one.
            latestFeedback = RaceTransientFeedback.None;
        }

        /// <summary>
        /// Sequence numbers count up from the latest stored record, whatever its kind.
        /// </summary>
        private int GetNextSequence() {
            lock(syncRoot) {
                return latestFeedback.Sequence + 1;
            }
        }

        /// <summary>
        /// Caller must hold syncRoot. Returns None for a missing, None or expired record, otherwise
        /// the stored record itself.
        /// </summary>
        private RaceTransientFeedback GetActiveFeedbackNoLock(DateTime nowUtc) {
            if(latestFeedback is null || ReferenceEquals(latestFeedback, RaceTransientFeedback.None)) {
                return RaceTransientFeedback.None;
            }

            if(latestFeedback.IsExpired(nowUtc)) {
                return RaceTransientFeedback.None;
            }

            return latestFeedback;
        }

        /// <summary>
        /// Re-checks the race identity under the lock and resets if it changed, then plays only
        /// when the whole-second value differs from the last one played; the sound call runs
        /// outside the lock.
        /// </summary>
        private void PlayTimeWarningOncePerSecond(Race race, int secondsRemaining) {
            bool shouldPlay = false;

            lock(syncRoot) {
                if(!ReferenceEquals(currentRace, race)) {
                    ResetRaceLifecycleStateNoLock(race);
                }

                if(secondsRemaining != lastTimeWarningSecond) {
                    lastTimeWarningSecond = secondsRemaining;
                    shouldPlay = true;
                }
            }

            if(shouldPlay) {
                race.PlayTimeWarningSound();
            }
        }

        /// <summary>
        /// The timer is shown while racing and after finishing, not before the start or after an
        /// abort.
        /// </summary>
        private static bool ShouldShowTimer(RaceState state) {
            return state == RaceState.Racing || state == RaceState.Finished;
        }

        /// <summary>
        /// False for a null race and for both pre-start states.
        /// </summary>
        private static bool ShouldShowScore(Race race) {
            return race is not null
                   && race.State != RaceState.GoToStart
                   && race.State != RaceState.Starting;
        }

        /// <summary>
        /// Timed mode shows elapsed race time and other modes show time remaining; negatives are
        /// clamped, so -2 s is both shown and returned as zero.
        /// </summary>
        private static string BuildTimerText(Race race, out TimeSpan timer) {
            timer = race.Mode == RaceMode.Timed ? race.Time : race.TimeRemaining;
            if(timer < TimeSpan.Zero) {
                timer = TimeSpan.Zero;
            }

            return GPSUtil.CreateETAText(timer);
        }

        /// <summary>
        /// Finished splits into Lost or Finished using the recorded outcome first, then the active
        /// feedback, so a loss is still shown after its feedback expires.
        /// </summary>
        private static RacePresentationPhase DerivePhase(Race race,
                                                         bool readyToStart,
                                                         RaceTransientFeedback? feedback,
                                                         RaceTransientFeedbackKind terminalOutcomeKind) {
            if(race is null) {
                return RacePresentationPhase.Inactive;
            }

            // GoToStart becomes ReadyToStart once the ready event has set the flag for this race.
            return race.State switch {
                RaceState.GoToStart => readyToStart
                    ? RacePresentationPhase.ReadyToStart
                    : RacePresentationPhase.GoToStart,
                RaceState.Starting => RacePresentationPhase.Countdown,
                RaceState.Racing => RacePresentationPhase.Racing,
                RaceState.Finished => terminalOutcomeKind == RaceTransientFeedbackKind.Lost
                                    || feedback?.Kind == RaceTransientFeedbackKind.Lost
                                    || feedback?.WasSuccessful == false
                    ? RacePresentationPhase.Lost
                    : RacePresentationPhase.Finished,
                RaceState.Aborted => RacePresentationPhase.Aborted,
                _ => RacePresentationPhase.Inactive
            };
        }

        /// <summary>
        /// 1500 points, 3 of 8 checkpoints and 12.2 s left in Outrun gives "+1,500 · CP 3/8 · 13s
        /// left"; seconds round up and never go below zero.
        /// </summary>
        private static string BuildCheckpointStatus(RaceCheckpointEventArgs e) {
            if(e is null) {
                return "Checkpoint";
            }

            // With a known total the count is shown as at least 1, so an event reporting 0
            // completed still reads "CP 1/8".
            string checkpointText = e.TotalCheckpoints > 0
                ? string.Format(CultureInfo.InvariantCulture, "CP {0}/{1}",
                                Math.Max(1, e.CheckpointsCompleted),
                                e.TotalCheckpoints)
                : "Checkpoint";

            string pointsText = string.Format(CultureInfo.InvariantCulture, "+{0:N0}", e.PointsEarned);

            if(e.Mode == RaceMode.Outrun && e.TimeRemaining.HasValue) {
                int secondsLeft = Math.Max(0, (int)Math.Ceiling(e.TimeRemaining.Value.TotalSeconds));
                return string.Format(CultureInfo.InvariantCulture, "{0} · {1} · {2}s left",
                                     pointsText, checkpointText, secondsLeft);
            }

            // Outside Outrun, a multiplier above 1.0 is appended with one decimal, e.g. 1.5 gives
            // "x1.5"; at 1.0 or below only points and checkpoint are shown.
            if(e.AltitudeMultiplier > 1.0) {
                return string.Format(CultureInfo.InvariantCulture, "{0} · {1} · x{2:0.0}",
                                     pointsText, checkpointText, e.AltitudeMultiplier);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} · {1}", pointsText, checkpointText);
        }

        /// <summary>
        /// Outrun finishes read "Clock beaten" with the score and other modes read "Final score",
        /// e.g. "Final score 12,500"; WasSuccessful plays no part here.
        /// </summary>
        private static string BuildFinishStatus(RaceFinishEventArgs e) {
            if(e is null) {
                return "Race complete";
            }

            string scoreText = string.Format(CultureInfo.InvariantCulture, "{0:N0}", e.FinalScore);

            if(e.Mode == RaceMode.Outrun) {
                return string.Format(CultureInfo.InvariantCulture, "Clock beaten · {0}", scoreText);
            }

            return string.Format(CultureInfo.InvariantCulture, "Final score {0}", scoreText);
        }

        /// <summary>
        /// Null args give None; otherwise the cue always has hasCue true and carries the raw
        /// heading, bearing and distance alongside the wrapped angles.
        /// </summary>
        private static RaceHeadingCue BuildHeadingCue(UpdateReceivedEventArgs e) {
            if(e is null) {
                return RaceHeadingCue.None;
            }

            float worldYawRadians;
            float carRelativeArrowYawRadians;

            // A negative distance means there is no waypoint, so the cue points along the heading
            // and the arrow straight ahead.
            if(e.DistanceToNextWaypoint < 0) {
                // Here the cue angle is the heading itself, wrapped into [0, 2π).
                worldYawRadians = NormalizeAngle((float)e.Heading);
                carRelativeArrowYawRadians = 0f;
            } else {
                // Relative bearing: 90 minus 30 gives 60. The arrow shapes point up (ahead), so
                // they turn by the relative bearing itself.
                worldYawRadians = NormalizeAngle((float)(e.BearingToNextWaypoint - e.Heading));
                carRelativeArrowYawRadians = worldYawRadians;
            }

            // The north marker offset is the negated heading minus π/2, wrapped: heading 0 gives
            // -π/2, which becomes 3π/2.
            return new RaceHeadingCue(
                hasCue: true,
                arrowAngleRadians: carRelativeArrowYawRadians,
                northMarkerOffsetRadians: NormalizeAngle((float)-e.Heading - HalfPi),
                headingRadians: e.Heading,
                bearingRadians: e.BearingToNextWaypoint,
                distanceMeters: e.DistanceToNextWaypoint);
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, hence the extra add: -1 becomes about 5.28 and 7
        /// becomes about 0.72, both within [0, 2π).
        /// </summary>
        private static float NormalizeAngle(float angle) {
            angle %= TwoPi;
            if(angle < 0.0f) {
                angle += TwoPi;
            }

            return angle;
        }
    }

}
