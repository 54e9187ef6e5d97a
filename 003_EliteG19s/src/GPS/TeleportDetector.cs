namespace EliteG19s.GPS;

/// <summary>
/// Detects teleportation events in telemetry based on:
/// - Position jumps (>50 km)
/// - Velocity anomalies
/// </summary>
public class TeleportDetector
{
    // Detection thresholds
    private const double SPEED_SPIKE_THRESHOLD_MS = 50.0;      // 50 m/s = 180 km/h
    private const double POSITION_JUMP_THRESHOLD_M = 50000.0;  // 50 km jump = definitely teleport

    // State tracking
    private Position lastVerifiedPosition;
    /// <summary>
    /// Zero means no velocity baseline, which disables the velocity-spike check.
    /// </summary>
    private double lastVerifiedVelocity;

    public struct TeleportDetectionResult
    {
        public bool IsTeleported { get; set; }
        public string Reason { get; set; }           // "Position jump", "Velocity spike", etc.
        public double SpikeMagnitude { get; set; }   // How much it spiked
    }

    public TeleportDetector()
    {
        Reset();
    }

    /// <summary>
    /// Main detection method - checks if a position update indicates teleportation
    /// </summary>
    public TeleportDetectionResult DetectTeleport(
        Position previousVerifiedPos,
        Position currentPosition,
        double currentVelocity,
        double bodyRadiusMeters,
        double dt)
    {
        // 1. CHECK: Position Jump (>50 km in one update)
        if (!previousVerifiedPos.IsUnknown && !currentPosition.IsUnknown)
        {
            // Ground distance on a sphere of bodyRadiusMeters. The check uses the
            // previousVerifiedPos argument, not the stored lastVerifiedPosition, and runs only
            // when both positions are known.
            double positionJump = GreatCircleCalculator.Distance2D(
                previousVerifiedPos,
                currentPosition,
                bodyRadiusMeters);

            // Tested before velocity, so a sample failing both is reported as "Position jump".
            if (positionJump > POSITION_JUMP_THRESHOLD_M)
            {
                return new TeleportDetectionResult
                {
                    IsTeleported = true,
                    Reason = "Position jump",
                    SpikeMagnitude = positionJump
                };
            }
        }

        // 2. CHECK: Velocity Spike (impossible velocity jump)
        if (lastVerifiedVelocity > 0 && dt > 0)
        {
            // Compared with the stored baseline, not an argument; dt only gates the check. The
            // effective limit is the smaller of 50 m/s and twice the baseline. Example: a 20 m/s
            // baseline flags any change above 40 m/s, and a 100 m/s baseline flags above 50 m/s.
            double velocityDelta = Math.Abs(currentVelocity - lastVerifiedVelocity);

            // If velocity changed drastically, it's suspicious
            if (velocityDelta > SPEED_SPIKE_THRESHOLD_MS ||
                (velocityDelta > 2 * lastVerifiedVelocity))
            {
                return new TeleportDetectionResult
                {
                    IsTeleported = true,
                    Reason = "Velocity spike",
                    SpikeMagnitude = velocityDelta
                };
            }
        }

        return new TeleportDetectionResult { IsTeleported = false, Reason = string.Empty, SpikeMagnitude = 0 };
    }

    /// <summary>
    /// Update the baseline after a position is verified as legitimate
    /// </summary>
    public void UpdateBaseline(Position verifiedPosition, double verifiedVelocity)
    {
        // DetectTeleport never moves the baseline, so the caller must call this after accepting a
        // sample.
        lastVerifiedPosition = verifiedPosition;
        lastVerifiedVelocity = verifiedVelocity;
    }

    /// <summary>
    /// Reset internal state
    /// </summary>
    public void Reset()
    {
        lastVerifiedPosition = Position.UNKNOWN;
        // Velocity checks stay off until the next UpdateBaseline with a positive velocity.
        lastVerifiedVelocity = 0;
    }

    public Position LastVerifiedPosition => lastVerifiedPosition;
    public double LastVerifiedVelocity => lastVerifiedVelocity;
}
