using System;

namespace EliteG19s.GPS
{
    /// <summary>
    /// Configuration settings for GPS interpolation and position tracking
    /// </summary>
    public class GPSInterpolationSettings
    {
        /// <summary>
        /// Velocity smoothing time constant in seconds. Higher values = more smoothing. 
        /// Range: 0.1-1.0s. Default: 0.5s
        /// </summary>
        public double VelocitySmoothTimeConstantSeconds { get; set; } = 0.5;

        /// <summary>
        /// Heading smoothing time constant in seconds. Higher values = smoother turn angles.
        /// Range: 0.05-0.5s. Default: 0.3s
        /// </summary>
        public double HeadingSmoothTimeConstantSeconds { get; set; } = 0.3;

        /// <summary>
        /// Turn rate smoothing time constant in seconds
        /// Range: 0.05-0.5s. Default: 0.2s
        /// </summary>
        public double TurnRateSmoothTimeConstantSeconds { get; set; } = 0.2;

        /// <summary>
        /// Speed spike threshold for teleportation detection in m/s (50+ m/s per tick)
        /// Default: 50 m/s
        /// </summary>
        public double TeleportSpeedSpikeThresholdMs { get; set; } = 50.0;

        /// <summary>
        /// Distance jump threshold for teleportation detection in meters
        /// Default: 50,000 m (50 km)
        /// </summary>
        public double TeleportDistanceJumpThresholdMeters { get; set; } = 50000.0;

        /// <summary>
        /// Checkpoint detection radius buffer factor. 
        /// Checkpoint zone = waypoint radius * this factor.
        /// Range: 1.0-1.5. Default: 1.05 (5% buffer)
        /// </summary>
        public double CheckpointRadiusBufferFactor { get; set; } = 1.05;

        /// <summary>
        /// Maximum heading turn rate in radians per second.
        /// Larger heading changes per tick are capped to this rate.
        /// Range: 0.1-6.28 rad/s (±6° to ±360° per second).  Default: 1.047 (60°/s)
        /// </summary>
        public double MaxTurnRateRadPerSec { get; set; } = 1.047;

        /// <summary>
        /// Creates GPSInterpolationSettings with default values
        /// </summary>
        public GPSInterpolationSettings() { }

        /// <summary>
        /// Creates GPSInterpolationSettings with custom smoothing values
        /// </summary>
        public GPSInterpolationSettings(double velocitySmoothTimeConstantSeconds, 
            double headingSmoothTimeConstantSeconds,
            double turnRateSmoothTimeConstantSeconds)
        {
            VelocitySmoothTimeConstantSeconds = velocitySmoothTimeConstantSeconds;
            HeadingSmoothTimeConstantSeconds = headingSmoothTimeConstantSeconds;
            TurnRateSmoothTimeConstantSeconds = turnRateSmoothTimeConstantSeconds;
        }

        /// <summary>
        /// Validates all settings are within acceptable ranges
        /// </summary>
        public void Validate()
        {
            // Accepts up to 5 s, wider than the ranges in the property comments; zero is rejected
            // because the smoother throws on it.
            if (VelocitySmoothTimeConstantSeconds <= 0 || VelocitySmoothTimeConstantSeconds > 5.0)
                throw new ArgumentOutOfRangeException(nameof(VelocitySmoothTimeConstantSeconds), 
                    "Must be between 0 and 5 seconds");

            if (HeadingSmoothTimeConstantSeconds <= 0 || HeadingSmoothTimeConstantSeconds > 5.0)
                throw new ArgumentOutOfRangeException(nameof(HeadingSmoothTimeConstantSeconds), 
                    "Must be between 0 and 5 seconds");

            if (TurnRateSmoothTimeConstantSeconds <= 0 || TurnRateSmoothTimeConstantSeconds > 5.0)
                throw new ArgumentOutOfRangeException(nameof(TurnRateSmoothTimeConstantSeconds), 
                    "Must be between 0 and 5 seconds");

            // The bound is inclusive, so 10 and 500 m/s both pass.
            if (TeleportSpeedSpikeThresholdMs < 10 || TeleportSpeedSpikeThresholdMs > 500)
                throw new ArgumentOutOfRangeException(nameof(TeleportSpeedSpikeThresholdMs), 
                    "Must be between 10 and 500 m/s");

            if (TeleportDistanceJumpThresholdMeters < 1000 || TeleportDistanceJumpThresholdMeters > 1_000_000)
                throw new ArgumentOutOfRangeException(nameof(TeleportDistanceJumpThresholdMeters), 
                    "Must be between 1,000 and 1,000,000 meters");

            // The upper limit is 2.0 although the property comment gives 1.5; values below 1.0
            // would otherwise be silently raised by the validator's constructor.
            if (CheckpointRadiusBufferFactor < 1.0 || CheckpointRadiusBufferFactor > 2.0)
                throw new ArgumentOutOfRangeException(nameof(CheckpointRadiusBufferFactor), 
                    "Must be between 1.0 and 2.0");

            // 6.28 is just under 2π, so a full turn per second is the highest rate allowed.
            if (MaxTurnRateRadPerSec < 0.1 || MaxTurnRateRadPerSec > 6.28)
                throw new ArgumentOutOfRangeException(nameof(MaxTurnRateRadPerSec),
                    "Must be between 0.1 and 6.28 rad/s (±6°/s to ±360°/s)");
        }
    }
}
