using System;
using System.Collections.Generic;

namespace EliteG19s.GPS
{
    /// <summary>
    /// Event args for checkpoint crossing event
    /// </summary>
    public class CheckpointCrossingEventArgs : EventArgs
    {
        public Position Waypoint { get; set; }
        public double Distance { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Validates checkpoint crossings by tracking distance to nearest checkpoint
    /// </summary>
    public class CheckpointValidator
    {
        private const int DistanceHistorySize = 3;
        private const double MinRadiusBufferFactor = 1.0;

        private readonly Queue<double> distanceHistory = new Queue<double>(DistanceHistorySize);
        private double lastDistanceToCheckpoint = double.MaxValue;
        private bool wasOutsideThreshold = true;
        private readonly double radiusBufferFactor;

        /// <summary>
        /// Event fired when a checkpoint is crossed
        /// </summary>
        public event EventHandler<CheckpointCrossingEventArgs> CheckpointCrossing;

        /// <summary>
        /// Creates a new CheckpointValidator instance
        /// </summary>
        /// <param name="radiusBufferFactor">Multiplier for waypoint radius (default 1.05 = 5% buffer zone)</param>
        public CheckpointValidator(double radiusBufferFactor = 1.05)
        {
            // Factors below 1.0 are raised to 1.0, so the zone is never smaller than the
            // checkpoint radius; 1.05 on a 100 m radius gives a 105 m zone.
            this.radiusBufferFactor = Math.Max(radiusBufferFactor, MinRadiusBufferFactor);
        }

        /// <summary>
        /// Validates if the player has crossed a checkpoint
        /// </summary>
        /// <param name="currentPosition">The player's current position</param>
        /// <param name="nextCheckpoint">The target checkpoint position</param>
        /// <param name="bodyRadiusMeters">The radius of the celestial body in meters</param>
        public void ValidatePosition(Position currentPosition, Position nextCheckpoint, double bodyRadiusMeters)
        {
            // An unknown position on either side skips the reading entirely, leaving the
            // inside/outside state and last distance as they were.
            if (nextCheckpoint.IsUnknown || currentPosition.IsUnknown)
                return;

            // Calculate current distance to checkpoint
            double currentDistance = GreatCircleCalculator.Distance3D(currentPosition, nextCheckpoint, bodyRadiusMeters);

            // Checkpoint zone is the checkpoint radius scaled by the buffer factor
            double checkpointZoneMeters = nextCheckpoint.RadiusMeters * radiusBufferFactor;

            // Track distance history
            distanceHistory.Enqueue(currentDistance);
            // Keeps at most the three latest distances; the history is only filled and cleared
            // here, and no crossing decision reads it.
            if (distanceHistory.Count > DistanceHistorySize)
                distanceHistory.Dequeue();

            // Check for checkpoint crossing: crossing into the checkpoint zone
            bool isWithinThreshold = currentDistance < checkpointZoneMeters;

            // Fire crossing event when transitioning from outside to inside checkpoint zone
            if (wasOutsideThreshold && isWithinThreshold)
            {
                // Fires only on the outside-to-inside edge, so staying inside the zone over many
                // readings raises one event, not one per reading.
                CheckpointCrossing?.Invoke(this, new CheckpointCrossingEventArgs
                {
                    Waypoint = nextCheckpoint,
                    Distance = currentDistance,
                    Timestamp = DateTime.UtcNow
                });
            }

            lastDistanceToCheckpoint = currentDistance;
            // The state carries over between calls even if the caller passes a different
            // checkpoint, so callers should Reset when the target changes or a new target already
            // in range will not fire.
            wasOutsideThreshold = !isWithinThreshold;
        }

        /// <summary>
        /// Gets the last calculated distance to checkpoint
        /// </summary>
        public double LastDistance => lastDistanceToCheckpoint;

        /// <summary>
        /// Gets whether the last position is inside the checkpoint threshold
        /// </summary>
        public bool IsInside => !wasOutsideThreshold;

        /// <summary>
        /// Resets the validator state
        /// </summary>
        public void Reset()
        {
            // MaxValue with outside state means the first reading inside any zone counts as a
            // crossing.
            lastDistanceToCheckpoint = double.MaxValue;
            wasOutsideThreshold = true;
            distanceHistory.Clear();
        }
    }
}
