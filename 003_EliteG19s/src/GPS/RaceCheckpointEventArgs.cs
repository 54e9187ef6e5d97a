/*
 * Payload for a checkpoint event: checkpoint index and counts, race mode, optional time left,
 * points earned, running total, and the segment's average altitude and multiplier.
 */
using System;

namespace EliteG19s.GPS
{
    public class RaceCheckpointEventArgs : EventArgs
    {
        public int CheckpointIndex { get; set; }
        public int CheckpointsCompleted { get; set; }
        public int CheckpointsRemaining { get; set; }
        public int TotalCheckpoints { get; set; }
        public RaceMode Mode { get; set; }
        public TimeSpan? TimeRemaining { get; set; }

        // Score and altitude data
        public int PointsEarned { get; set; }
        public int TotalScore { get; set; }
        public double AverageAltitude { get; set; }
        public double AltitudeMultiplier { get; set; }
    }
}
