using System.Diagnostics;

namespace EliteG19s.GPS;

/// <summary>
/// Dead reckoning between status samples: speed, heading and turn rate are smoothed exponentially with their time
/// constants, and the position is carried forward along the turning heading for the time since the last sample
/// (measured on this machine's clock, at most <see cref="MaximumExtrapolationSeconds"/>). A sample the
/// <see cref="TeleportDetector"/> flags restarts the motion from itself.
/// </summary>
public class InterpolationEngine
{
    internal const double MaximumExtrapolationSeconds = 1.5;
    internal const double StoppedAfterSeconds = 1.0;
    private readonly double headingTau;
    private readonly ExponentialSmoother<double> velocitySmoother, turnRateSmoother;
    private readonly TeleportDetector teleportDetector = new();
    private readonly object sync = new();
    private Position verifiedPosition = Position.UNKNOWN;
    private DateTime receivedUtc;
    private double radiusMeters, velocity, heading, turnRate;
    private bool hasState;

    public InterpolationEngine(double velocityTau, double headingTau, double turnRateTau)
    {
        velocitySmoother = new ExponentialSmoother<double>(velocityTau);
        this.headingTau = headingTau;
        turnRateSmoother = new ExponentialSmoother<double>(turnRateTau);
    }

    public InterpolationState CurrentState
    {
        get
        {
            lock (sync)
                return new InterpolationState(velocity, heading, turnRate, NormalizeAngle(heading + turnRate * ElapsedSeconds()));
        }
    }

    public void UpdateVerifiedPosition(Position position, double rawSpeed, double headingRad, double rawTurnRate, DateTime timestamp,
        double radiusMeters, Position previousPosition, DateTime previousTimestamp)
    {
        lock (sync)
        {
            double dt = (timestamp - previousTimestamp).TotalSeconds;
            this.radiusMeters = radiusMeters > 0 ? radiusMeters : 1_000_000;
            var teleport = hasState ? teleportDetector.DetectTeleport(previousPosition, position, Math.Max(0, rawSpeed), this.radiusMeters, dt) : default;
            if (teleport.IsTeleported)
            {
                Trace.TraceInformation($"GPS: {teleport.Reason} of {teleport.SpikeMagnitude:F0} {(teleport.Reason == "Position jump" ? "m" : "m/s")}, motion restarts at {position}");
                Reset();
                rawSpeed = rawTurnRate = 0;
            }
            if (!hasState || dt > 0)
            {
                // A reset smoother takes the first value as is.
                velocity = velocitySmoother.Update(Math.Max(0, rawSpeed), dt);
                turnRate = turnRateSmoother.Update(rawTurnRate, dt);
            }
            heading = hasState && dt > 0 ? NormalizeAngle(heading + Alpha(dt, headingTau) * WrapDelta(headingRad - heading)) : headingRad;
            teleportDetector.UpdateBaseline(position, velocity);
            verifiedPosition = position;
            receivedUtc = DateTime.UtcNow;
            hasState = true;
        }
    }

    /// <summary>The position expected now plus <paramref name="secondsAhead"/>; UNKNOWN without a sample.</summary>
    public Position InterpolatePosition(double secondsAhead)
    {
        lock (sync)
        {
            if (!hasState || verifiedPosition.IsUnknown) return Position.UNKNOWN;
            double dt = Math.Min(MaximumExtrapolationSeconds, Math.Max(0, ElapsedSeconds() + secondsAhead));
            double travelHeading = NormalizeAngle(heading + turnRate * dt / 2);
            Position moved = GPSUtil.CalculateDestinationPosition(radiusMeters, verifiedPosition, travelHeading, velocity * dt);
            double finalHeading = GPSUtil.RadiansToDegrees(NormalizeAngle(heading + turnRate * dt));
            return new Position(verifiedPosition.Name, moved.Latitude, moved.Longitude, verifiedPosition.Altitude, finalHeading, verifiedPosition.RadiusMeters);
        }
    }

    /// <summary>True in an SRV or on foot once no sample has come for <see cref="StoppedAfterSeconds"/>: the game stops writing positions of an idle vehicle.</summary>
    public bool ShouldAssumeStopped(bool isSrvOrOnFoot)
    {
        lock (sync)
            return isSrvOrOnFoot && hasState && ElapsedSeconds() > StoppedAfterSeconds;
    }

    public void Reset()
    {
        lock (sync)
        {
            hasState = false;
            verifiedPosition = Position.UNKNOWN;
            velocity = heading = turnRate = 0;
            velocitySmoother.Reset();
            turnRateSmoother.Reset();
            teleportDetector.Reset();
        }
    }

    private double ElapsedSeconds() => hasState ? Math.Max(0, (DateTime.UtcNow - receivedUtc).TotalSeconds) : 0;

    private static double Alpha(double dt, double tau) => tau <= 0 ? 1 : 1 - Math.Exp(-dt / tau);

    private static double WrapDelta(double delta)
    {
        while (delta > Math.PI) delta -= 2 * Math.PI;
        while (delta < -Math.PI) delta += 2 * Math.PI;
        return delta;
    }

    private static double NormalizeAngle(double angle)
    {
        angle %= 2 * Math.PI;
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }
}
