/*
 * Carries a finished race's result to handlers: score, time, checkpoint counts, mode, optional
 * time left, and a success flag that defaults to true.
 */
using System;

namespace EliteG19s.GPS {
    public class RaceFinishEventArgs : EventArgs {
        public int FinalScore { get; set; } = 0;
        public TimeSpan TotalTime { get; set; }
        public int CheckpointsCompleted { get; set; } = 0;
        public int CheckpointsRemaining { get; set; } = 0;
        public int TotalCheckpoints { get; set; } = 0;
        public RaceMode Mode { get; set; }
        public TimeSpan? TimeRemaining { get; set; }
        public bool WasSuccessful { get; set; } = true;
    }
}
