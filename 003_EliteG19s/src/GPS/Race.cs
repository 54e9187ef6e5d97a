using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AudioStreamer;
using NAudio.Wave;

namespace EliteG19s.GPS
{
    /// <summary>
    /// Points earned at a single checkpoint crossing, with timestamps for future analysis.
    /// </summary>
    public struct CheckpointCrossingRecord
    {
        public Position Waypoint { get; set; }
        public DateTime Timestamp { get; set; }
        public double DistanceMeters { get; set; }
        public int CheckpointIndex { get; set; }
        public TimeSpan ElapsedTime { get; set; }
        public int PointsEarned { get; set; }
        public double AverageAltitude { get; set; }
        public double AltitudeMultiplier { get; set; }
    }

    /// <summary>
    /// Lifecycle is GoToStart, then Starting (countdown), then Racing, then Finished. StopRace
    /// moves any active state to Aborted, and moving away during the countdown returns to
    /// GoToStart.
    /// </summary>
    public class Race : IDisposable
    {
        /// <summary>
        /// Reads the embedded resource "EliteG19s.Sounds." plus the file name. A missing resource
        /// gives a null stream, and the throw then surfaces when the type is first used.
        /// </summary>
        private static byte[] LoadSound(string filename)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EliteG19s.Sounds." + filename))
            {
                byte[] vec = new byte[stream.Length];
                stream.Read(vec, 0, vec.Length);
                return vec;
            }
        }

        /// <summary>
        /// Loaded once for the type and shared by every race.
        /// </summary>
        private static readonly byte[] _semaphoreHigh = LoadSound("semaphore_high.mp3");
        private static readonly byte[] _semaphoreLow = LoadSound("semaphore_low.mp3");
        private static readonly byte[] _checkpoint = LoadSound("arc_checkpoint.mp3");
        private static readonly byte[] _finish = LoadSound("car_finish.mp3");
        private static readonly byte[] _gameover = LoadSound("pacman_death.mp3");
        private static readonly byte[] _timeWarning = LoadSound("Warning.mp3");

        private readonly GPSManager gpsManager;
        private DateTime startTime;
        private DateTime checkpointTime;
        private TimeSpan totalTime;
        private readonly string musicTrack;
        private CancellationTokenSource waitAtStart;
        /// <summary>
        /// Compared with gpsManager.AverageSpeed both while waiting at the start and during the
        /// countdown.
        /// </summary>
        private const double StartMovementSpeedThreshold = 0.5; // m/s - must be effectively stopped to start

        public string Name { get; set; }

        // === Vehicle Type, Layout Type and Itinerary ===

        /// <summary>
        /// Gets the current itinerary based on VehicleType and RaceLayout.
        /// Returns the itinerary from Variants dictionary, or null if not found.
        /// </summary>
        public Itinerary? CurrentItinerary
        {
            get
            {
                // The key comes from the current VehicleType and RaceLayout, so changing either
                // one changes which itinerary StartRace uses.
                var key = (VehicleType, RaceLayout);
                return Variants.TryGetValue(key, out var itinerary) ? itinerary : null;
            }
        }

        // Available variants dictionary (Vehicle + Layout => Itinerary)
        public Dictionary<(VehicleType Vehicle, RaceLayout Layout), Itinerary> Variants { get; } = new Dictionary<(VehicleType, RaceLayout), Itinerary>();

        //Race State
        public RaceState State { get; private set; }
        public RaceMode Mode { get; private set; }
        internal void SetMode(RaceMode mode)
        {
            Mode = mode;
        }

        public RaceLevel Level { get; private set; }

        // Vehicle type and layout type
        public VehicleType VehicleType { get; set; }
        public RaceLayout RaceLayout { get; set; }

        // Legacy compatibility - maps to Level
        public RaceLevel RaceDifficulty
        {
            get { return Level; }
            set { Level = value; }
        }

        // Race Time/Score
        public int CheckpointsRemaining { get; private set; }
        public TimeSpan EstimatedDuration { get; set; } = TimeSpan.Zero;

        // Race Info
        public int CheckpointCount { get; set; }
        public double MaxHeightMeters { get; set; } = 0; // For SLF training races - height limit

        /// <summary>
        /// Counts live from startTime until Finished. After that it returns totalTime, which is set
        /// only at checkpoint crossings. After GameOver it shows the elapsed time at the last
        /// crossing.
        /// </summary>
        public TimeSpan Time
        {
            get
            {
                if (State != RaceState.Finished)
                {
                    return DateTime.UtcNow - startTime;
                }
                else
                {
                    return totalTime;
                }
            }
        }

        /// <summary>
        /// Zero outside Racing. While racing it goes negative once the checkpoint deadline has
        /// passed.
        /// </summary>
        public TimeSpan TimeRemaining
        {
            get
            {
                if (State != RaceState.Racing)
                {
                    return TimeSpan.Zero;
                }
                else
                {
                    return checkpointTime - DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// True for GoToStart, Starting, Racing and also Finished. Only NotStarted and Aborted
        /// count as not racing.
        /// </summary>
        public bool IsRacing
        {
            get
            {
                return State != RaceState.NotStarted && State != RaceState.Aborted;
            }
        }

        // Score tracking
        public int TotalScore { get; private set; } = 0;
        public int LastCheckpointScore { get; private set; } = 0;
        public double CurrentSegmentAverageAltitude { get; private set; } = 0;

        // Historical data for point calculations
        public List<CheckpointCrossingRecord> CheckpointHistory { get; private set; } = new List<CheckpointCrossingRecord>();
        public double LastAltitudeMultiplier { get; private set; } = 1.0;
        private readonly List<(DateTime timestamp, double altitude)> altitudeSamples = new List<(DateTime, double)>();


        /// <summary>
        /// If no local trip has this name, the constructor returns early, leaving Name null,
        /// Variants empty and Mode and Level at their enum defaults.
        /// </summary>
        public Race(GPSManager gpsManager, string tripName, string mode, string difficulty, string musicTrack)
        {
            this.gpsManager = gpsManager ?? throw new ArgumentNullException(nameof(gpsManager));
            var sel = gpsManager.GetLocalTrips().Where(t => !string.IsNullOrWhiteSpace(t.Name)).FirstOrDefault(t => t.Name == tripName);
            if (sel == null)
            {
                return;
            }
            Name = sel?.Name;
            if (sel != null)
            {
                // Add as default variant if we haven't any
                var key = (VehicleType, RaceLayout);
                Variants[key] = sel;
            }

            if (Enum.TryParse(mode, out RaceMode modeRes))
            {
                Mode = modeRes;
            }
            else
            {
                Mode = RaceMode.Timed;
            }
            if (Enum.TryParse(difficulty, out RaceLevel diffRes))
            {
                Level = diffRes;
            }
            else
            {
                Level = RaceLevel.Harmless;
            }
            this.musicTrack = musicTrack;
            // Populate informational fields only (no player movement yet)
            UpdateInformationalFields(CurrentItinerary);

            // Rough estimate of one minute per checkpoint.
            EstimatedDuration = TimeSpan.FromMinutes(CheckpointCount);
        }

        public Race(GPSManager gpsManager, Itinerary race, RaceMode mode, RaceLevel level, string musicTrack)
        {
            this.gpsManager = gpsManager;
            Name = race?.Name;
            if (race != null)
            {
                var key = (VehicleType, RaceLayout);
                Variants[key] = race;
            }
            Mode = mode;
            Level = level;
            RaceDifficulty = level; // Sync legacy property

            // Populate informational fields only (no player movement yet)
            UpdateInformationalFields(CurrentItinerary);

            EstimatedDuration = TimeSpan.FromMinutes(CheckpointCount);
            this.musicTrack = musicTrack;
        }

        /// <summary>
        /// Creates a Race for display purposes only (no GPS manager).
        /// Used by UI to show available races without starting one.
        /// </summary>
        public Race(Itinerary race, RaceMode mode, RaceLevel level, string musicTrack)
        {
            gpsManager = null;
            Name = race?.Name;
            if (race != null)
            {
                var key = (VehicleType, RaceLayout);
                Variants[key] = race;
            }
            Mode = mode;
            Level = level;
            RaceDifficulty = level;

            // Populate informational fields only (no player movement yet)
            UpdateInformationalFields(CurrentItinerary);

            EstimatedDuration = TimeSpan.FromMinutes(CheckpointCount);
            this.musicTrack = musicTrack;
        }

        /// <summary>
        /// Leaves Variants empty, so StartRace throws until a variant is added for the current
        /// vehicle and layout.
        /// </summary>
        public Race(GPSManager gpsManager, RaceMode mode, RaceLevel level, string musicTrack)
        {
            this.gpsManager = gpsManager;
            Mode = mode;
            Level = level;
            RaceDifficulty = level; // Sync legacy property
            this.musicTrack = musicTrack;
        }

        /// <summary>
        /// Updates informational fields (CheckpointCount) without impacting player's selected itinerary.
        /// </summary>
        private void UpdateInformationalFields(Itinerary itinerary)
        {
            if (!string.IsNullOrWhiteSpace(itinerary?.Name))
            {
                Name = itinerary.Name;
            }

            // The first waypoint is the start and does not count. Five waypoints give four
            // checkpoints, and none gives 0.
            CheckpointCount = itinerary?.Waypoints?.Count > 0 ? itinerary.Waypoints.Count - 1 : 0;
        }


        /// <summary>
        /// Also called to restart when the driver leaves the start during the countdown. It always
        /// resets score, history and altitude samples.
        /// </summary>
        public void StartRace()
        {
            if (gpsManager == null)
            {
                throw new InvalidOperationException("Cannot start a race that was created without a GPSManager. This race object was created for display purposes only.");
            }
            if (string.IsNullOrEmpty(musicTrack) == false && "None" != musicTrack)
            {
                gpsManager.StopAudio();
            }

            // Clear point history and altitude tracking for fresh race
            CheckpointHistory.Clear();
            TotalScore = 0;
            LastCheckpointScore = 0;
            CurrentSegmentAverageAltitude = 0;
            LastAltitudeMultiplier = 1.0;
            altitudeSamples.Clear();

            // Get the correct itinerary for the selected vehicle type
            var itinerary = CurrentItinerary;
            if (itinerary == null)
            {
                throw new InvalidOperationException($"Cannot start a race without an itinerary for the selected vehicle/layout. Vehicle={VehicleType}, Layout={RaceLayout}.");
            }

            // Ensure GPS manager uses the correct itinerary and body
            gpsManager.SetItinerary(itinerary, false);
            // The raced itinerary sets the count too: a race built from another's variants has none yet.
            CheckpointCount = CheckpointsRemaining = itinerary.Waypoints.Count - 1;

            // Set default max height for SLF training races
            if (VehicleType == VehicleType.SLF && MaxHeightMeters <= 0)
            {
                // Applied only when no limit has been set, so an explicit limit is kept.
                MaxHeightMeters = 150.0; // Default 150m height limit for training
            }

            // State must be GoToStart before RestartTrip so the next status update follows the
            // waiting-at-start path.
            State = RaceState.GoToStart;
            gpsManager.FireRaceGotoStart();
            gpsManager.RestartTrip();
        }

        /// <summary>
        /// Only an active race fires the abort event. Altitude samples are cleared in every case.
        /// </summary>
        public void StopRace()
        {
            if (IsRacing)
            {
                if (string.IsNullOrEmpty(musicTrack) == false && "None" != musicTrack)
                {
                    gpsManager.PauseAudio();
                }
                State = RaceState.Aborted;
                gpsManager.FireRaceAborted();
            }
            waitAtStart?.Cancel();
            waitAtStart = null;
            // Clear altitude buffer on race end/abort to free memory
            altitudeSamples.Clear();
        }


        /// <summary>
        /// Thresholds are exclusive upper bounds. An average of 120 m gives 2.0, 250 m gives 0.5
        /// and 600 m gives 0.1.
        /// </summary>
        private double CalculateAltitudeMultiplier(double avgAltitude, VehicleType vehicleType)
        {
            // SLF vehicle mode: no altitude multiplier (training races, height limit constraint)
            if (vehicleType == VehicleType.SLF)
                return 1.0;

            // SV (Space Vehicle) mode: aggressive altitude rewards to encourage surface hopping
            if (avgAltitude < 50)
                return 3.00;      // 3x at extreme low altitude
            if (avgAltitude < 150)
                return 2.00;      // 2x at very low altitude
            if (avgAltitude < 250)
                return 1.00;      // 1x at normal altitude (baseline)
            if (avgAltitude < 500)
                return 0.50;      // 0.5x at high altitude
            return 0.10;          // 0.1x at very high altitude
        }

        /// <summary>
        /// Seconds left times 10 × (level + 1), truncated, and zero once overdue. For example, 12.7
        /// s left at level 1 gives 254.
        /// </summary>
        private int CalculateBasePoints(double timeRemaining, double timeLimit)
        {
            // Time-Base: timeRemaining seconds (0 if over)
            double remaining = Math.Max(0, timeRemaining);

            // Difficulty multiplier: 0=Harmless(10), 1=Adept(20), 2=Hostile(30), 3=Deadly(40)
            double difficultyMultiplier = 10 * (1 + (int)Level);

            int basePoints = (int)(remaining * difficultyMultiplier);

            return basePoints;
        }

        /// <summary>
        /// Averages only the samples taken since the last checkpoint. With no samples the average
        /// is 0, which for SV earns the 3x band. For example, 254 base points at a 2.0 multiplier
        /// adds 508.
        /// </summary>
        private void CalculateCheckpointScore(double timeRemaining)
        {
            // Calculate average altitude from collected samples this segment
            double avgAltitude = 0;
            if (altitudeSamples.Count > 0)
            {
                avgAltitude = altitudeSamples.Average(s => s.altitude);
            }

            CurrentSegmentAverageAltitude = avgAltitude;

            // Base points computed from Remaing time (with bonus sec taken into consideration)
            double addSec = CalcExtraSeconds();
            int basePoints = CalculateBasePoints(timeRemaining, addSec);

            // Apply altitude multiplier
            LastAltitudeMultiplier = CalculateAltitudeMultiplier(avgAltitude, VehicleType);
            int finalPoints = (int)(basePoints * LastAltitudeMultiplier);

            LastCheckpointScore = finalPoints;
            TotalScore += finalPoints;

            // Clear altitude samples for the next segment
            altitudeSamples.Clear();
        }

        /// <summary>
        /// Returns whether a checkpoint crossing was processed. It is always false outside Racing
        /// or when the SLF height limit ends the run.
        /// </summary>
        internal bool UpdateRaceStatus(bool isAtCheckpoint, UpdateReceivedEventArgs movement, double distanceThreshold)
        {
            switch (State)
            {
                case RaceState.GoToStart:
                    bool atStart = movement.DistanceToNextWaypoint < distanceThreshold;

                    // Cancel wait task if player leaves start or starts moving again
                    if (waitAtStart != null && (!atStart || gpsManager.AverageSpeed > StartMovementSpeedThreshold))
                    {
                        waitAtStart.Cancel();
                        waitAtStart = null;
                    }

                    // The null check ensures only one wait runs at a time.
                    if ((isAtCheckpoint || atStart) && atStart && gpsManager.AverageSpeed <= StartMovementSpeedThreshold && waitAtStart == null)
                    {
                        waitAtStart = new CancellationTokenSource();
                        CancellationToken token = waitAtStart.Token;

                        gpsManager.FireRaceReadyToStart();

                        // Wait 10 seconds at start position before countdown
                        Task.Run(async () =>
                        {
                            // The delay does not watch the token, so a cancel is seen only after
                            // the full 10 s.
                            await Task.Delay(10000);
                            if (!token.IsCancellationRequested)
                            {
                                StartRaceCountdown(token);
                            }
                        }, token);
                    }

                    isAtCheckpoint = false; // Skip checkpoint processing in this state
                    break;

                case RaceState.Starting:
                    // Countdown is running - check for cancellation
                    var distToStartWayPoint = gpsManager.FirstWaypoint;
                    var dist = gpsManager.CalculateDistance(distToStartWayPoint);
                    if (gpsManager.AverageSpeed > StartMovementSpeedThreshold || dist > distanceThreshold)
                    {
                        // Player moved away - abort countdown and restart
                        StartRace();
                    }
                    isAtCheckpoint = false; // Skip checkpoint processing during countdown
                    break;

                case RaceState.Racing:
                    // Collect altitude sample for the current segment
                    if (movement != null)
                    {
                        var pos = movement.CurrentPosition;
                        if (!pos.IsUnknown)
                        {
                            // One sample per status update, so the average weights each update
                            // equally, not each second.
                            altitudeSamples.Add((DateTime.UtcNow, pos.Altitude));
                        }
                    }

                    // Check height limit for SLF training races
                    if (VehicleType == VehicleType.SLF && MaxHeightMeters > 0 && movement != null)
                    {
                        var heightPos = movement.CurrentPosition;
                        if (!heightPos.IsUnknown)
                        {
                            double currentAltitude = heightPos.Altitude;
                            if (currentAltitude > MaxHeightMeters)
                            {
                                // Exceeded height limit - fail the run
                                StopRace();
                                return false;
                            }
                        }
                    }

                    if (isAtCheckpoint)
                    {
                        totalTime = DateTime.UtcNow - startTime;
                        CheckpointsRemaining--;

                        // Read before scoring. No next waypoint means this crossing finishes the
                        // race.
                        bool lastCheckpoint = gpsManager.NextWaypoint.IsUnknown;

                        // Calculate points BEFORE advancing checkpoint
                        var timeRemaining = TimeRemaining.TotalSeconds;
                        CalculateCheckpointScore(timeRemaining);

                        // Record checkpoint crossing for future analysis
                        var passedWaypoint = gpsManager.Waypoint;
                        // Waypoint 0 is the start, so the first crossing gets index 1. With 5
                        // waypoints, the first crossing leaves 3 remaining and 5 - 3 - 1 = 1.
                        int checkpointIndex = CurrentItinerary.Waypoints.Count - CheckpointsRemaining - 1;
                        var record = new CheckpointCrossingRecord
                        {
                            Waypoint = passedWaypoint,
                            Timestamp = DateTime.UtcNow,
                            DistanceMeters = movement.DistanceToNextWaypoint,
                            CheckpointIndex = checkpointIndex,
                            ElapsedTime = totalTime,
                            PointsEarned = LastCheckpointScore,
                            AverageAltitude = CurrentSegmentAverageAltitude,
                            AltitudeMultiplier = LastAltitudeMultiplier
                        };
                        CheckpointHistory.Add(record);

                        // Safety check: Verify we're processing checkpoints sequentially
                        if (checkpointIndex != CheckpointHistory.Count - 1)
                        {
                            Trace.TraceWarning($"Checkpoint order violation: expected index {CheckpointHistory.Count - 1}, got {checkpointIndex}");
                        }

                        if (lastCheckpoint)
                        {
                            // Stop music then play a sound.
                            if (string.IsNullOrEmpty(musicTrack) == false && "None" != musicTrack)
                            {
                                gpsManager.StopAudio();
                            }
                            State = RaceState.Finished;
                            gpsManager.FireRaceFinish();
                            Task.Run(() => PlaySound(_finish));
                        }
                        else
                        {
                            // Clear altitude buffer on checkpoint to free memory
                            altitudeSamples.Clear();
                            gpsManager.FireRaceCheckpoint();
                            Task.Run(() => PlaySound(_checkpoint));
                        }
                    }

                    // Only Outrun ends on an expired timer. Other modes keep racing and simply
                    // score zero base points once overdue.
                    if (Mode == RaceMode.Outrun && State == RaceState.Racing)
                    {
                        // In outrun mode, the game ends if the timer runs out
                        if (TimeRemaining.Ticks <= 0)
                        {
                            GameOver();
                        }
                    }
                    break;

                case RaceState.Finished:
                    break;
            }

            return isAtCheckpoint;
        }

        /// <summary>
        /// Extends the current deadline using the distance to the next waypoint at the time of the
        /// call.
        /// </summary>
        public void AddExtraSeconds()
        {
            checkpointTime = checkpointTime.AddSeconds(CalcExtraSeconds());
        }

        /// <summary>
        /// Ends the race as Finished without updating totalTime, and plays the game-over sound in
        /// the background.
        /// </summary>
        public void GameOver()
        {
            if (string.IsNullOrEmpty(musicTrack) == false && "None" != musicTrack)
            {
                gpsManager.StopAudio();
            }
            gpsManager.FireRaceLost();
            State = RaceState.Finished;
            Task.Run(() => PlaySound(_gameover));
        }

        /// <summary>
        /// After a random 0–2 s pause, counts 3, 2, 1, 0. Each PlaySound blocks until its clip
        /// ends, which paces the count. The race starts at 0, before the high tone plays.
        /// </summary>
        private void StartRaceCountdown(CancellationToken token)
        {
            // Stop the music before the countdown starts.
            if (string.IsNullOrEmpty(musicTrack) == false && "None" != musicTrack)
            {
                gpsManager.StopAudio();
            }
            State = RaceState.Starting;
            gpsManager.FireRaceStartCountdown();

            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(new Random().NextDouble() * 2));  // Add some randomness in begin count

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // 3-2-1-Go
                for (int count = 3; count >= 0; count--)
                {
                    if (State != RaceState.Starting || token.IsCancellationRequested)
                    {
                        return;
                    }

                    gpsManager.FireRaceCountdownProgress(count);

                    if (count == 0)
                    {
                        if (State == RaceState.Starting)
                        {
                            gpsManager.SelectNextWaypoint(true);

                            startTime = DateTime.UtcNow;
                            // The first deadline is 15 s plus the distance-based extra seconds,
                            // for example 15 + 30 = 45 s at level 0 for a short first leg.
                            checkpointTime = startTime.AddSeconds(15 + CalcExtraSeconds());
                            State = RaceState.Racing;
                            gpsManager.FireRaceStarted();
                            // The predicate keeps the music tied to the Racing state.
                            gpsManager.PlayMusic(musicTrack, () => State == RaceState.Racing);
                        }
                    }

                    PlaySound(count > 0 ? _semaphoreLow : _semaphoreHigh);
                }
            }, token);
        }

        /// <summary>
        /// Extra seconds are the distance to the next waypoint divided by the expected speed, never
        /// less than 30 − 5 × level. The expected speed is 40 / (1 + e^(−level/0.6 − 4.3)), about
        /// 39.5 m/s at level 0 and near 40 at level 3. So 2000 m at level 0 gives about 50.7 s.
        /// With no update yet, the distance is 0 and the minimum applies.
        /// </summary>
        private double CalcExtraSeconds()
        {
            var movement = gpsManager.LastUpdate;
            double dist = movement?.DistanceToNextWaypoint ?? 0;

            int level = ((int)Level);
            // Sigmoid speed estimation
            double expectedAvgSpeed = 40 / (1 + Math.Pow(Math.E, -1 * ((level / .6)) - 4.3));
            Trace.TraceInformation($"Expected Avg Speed = {expectedAvgSpeed}");

            // Calculate raw extra time
            double extraTimeSeconds = dist / expectedAvgSpeed;
            // Calculate minimum guaranteed time
            double minGuaranteedTimeSeconds = 30 - (level * 5);
            Trace.TraceInformation($"Additional time = {extraTimeSeconds}, Min time = {minGuaranteedTimeSeconds}");
            // Apply minimum time guarantee and return
            return Math.Max(minGuaranteedTimeSeconds, extraTimeSeconds);
        }

        /// <summary>
        /// Effects use the music volume.
        /// </summary>
        protected virtual float Volume => gpsManager.MusicVolume;

        // Plays effects at the same volume level as the music.
        protected void PlaySound(byte[] sound)
        {
            int deviceNumber = -1; // default/preferred output device

            // Query a "safe" output device number first
            if (gpsManager?.ConcreteScreenManager?.AudioDeviceManager is { } dm)
            {
                try
                {
                    deviceNumber = dm.GetSafeDeviceNumber();
                }
                catch (Exception e)
                {
                    Trace.TraceInformation(e.ToString());
                }
            }
            if (gpsManager?.ConcreteScreenManager?.AudioDeviceManager is not { } audioDeviceManager)
            {
                return;
            }
            using (var playbackStopped = new AutoResetEvent(false))
            {
                using (var ms = new MemoryStream(sound))
                {
                    using (var reader = new Mp3FileReader(ms))
                    {
                        // Mp3FileReader produces 16-bit PCM, which VolumeWaveProvider16 needs.
                        var wp = new VolumeWaveProvider16(reader);
                        wp.Volume = Volume;

                        IWavePlayer waveOut = null;
                        try
                        {
                            // Prefer the user-selected output device, or the default
                            waveOut = audioDeviceManager.CreatePreferredOrDefaultOutput();

                            // play and wait for the audio to end
                            waveOut.Init(wp);
                            waveOut.PlaybackStopped += (s, e) =>
                            {
                                playbackStopped.Set();
                            };
                            waveOut.Play();
                            // For example, a 1.5 s clip waits at most 3 s even if PlaybackStopped
                            // never fires.
                            playbackStopped.WaitOne(reader.TotalTime.Multiply(2)); // sanity cap at 2x the sample length
                        }
                        finally
                        {
                            // Stop and Dispose failures are swallowed so a failing device never
                            // throws into the race logic.
                            try { waveOut?.Stop(); } catch { }
                            try { waveOut?.Dispose(); } catch { }
                        }
                    }
                }
            }
        }

        internal void PlayTimeWarningSound() => Task.Run(() => PlaySound(_timeWarning));

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the start-wait token source is held across calls. Audio objects are disposed after
        /// each playback.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                waitAtStart?.Dispose();
            }
        }
    }
}
