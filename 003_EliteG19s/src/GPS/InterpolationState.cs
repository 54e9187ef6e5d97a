namespace EliteG19s.GPS;

/// <summary>Smoothed motion of the last verified sample and the heading predicted for now.</summary>
public readonly record struct InterpolationState(double VerifiedVelocityMs, double VerifiedHeadingRad, double VerifiedTurnRateRadPerSec, double PredictedHeadingRad);
