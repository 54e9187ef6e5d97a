/*
 * Holds one computed orbital snapshot: the UTC time, mean, eccentric and true anomalies with their
 * effective variants, orbital elements, and relative and absolute positions. The internal
 * constructor limits creation to this assembly. The type only stores these values and exposes a
 * few aliases and a finiteness check.
 */
using System;

namespace EliteG19s.Orreries;

public readonly struct OrreryOrbitalState
{
	internal OrreryOrbitalState(
		DateTime utc,
		double meanAnomaly,
		double eccentricAnomaly,
		double trueAnomaly,
		double effectiveMeanAnomaly,
		double effectiveEccentricAnomaly,
		double? semiMajorAxisAu,
		double? semiMajorAxisLightSeconds,
		double eccentricity,
		double argumentOfPeriapsis,
		double inclination,
		double ascendingNode,
		OrreryPosition relativePosition,
		OrreryPosition absolutePosition)
	{
		Utc = utc;
		MeanAnomaly = meanAnomaly;
		EccentricAnomaly = eccentricAnomaly;
		TrueAnomaly = trueAnomaly;
		EffectiveMeanAnomaly = effectiveMeanAnomaly;
		EffectiveEccentricAnomaly = effectiveEccentricAnomaly;
		SemiMajorAxisAu = semiMajorAxisAu;
		SemiMajorAxisLightSeconds = semiMajorAxisLightSeconds;
		Eccentricity = eccentricity;
		ArgumentOfPeriapsis = argumentOfPeriapsis;
		Inclination = inclination;
		AscendingNode = ascendingNode;
		RelativePosition = relativePosition;
		AbsolutePosition = absolutePosition;
	}

	public DateTime Utc { get; }

	/// <summary>
	/// UtcTime and TimestampUtc return the same value as Utc.
	/// </summary>
	public DateTime UtcTime => Utc;

	public DateTime TimestampUtc => Utc;

	public double MeanAnomaly { get; }

	public double EccentricAnomaly { get; }

	public double TrueAnomaly { get; }

	public double EffectiveMeanAnomaly { get; }

	public double EffectiveEccentricAnomaly { get; }

	public double? SemiMajorAxisAu { get; }

	public double? SemiMajorAxisLightSeconds { get; }

	/// <summary>
	/// True only when the light-seconds axis is set; the AU axis is not checked.
	/// </summary>
	public bool HasSemiMajorAxis => SemiMajorAxisLightSeconds.HasValue;

	public double Eccentricity { get; }

	public double ArgumentOfPeriapsis { get; }

	public double Inclination { get; }

	public double AscendingNode { get; }

	public OrreryPosition RelativePosition { get; }

	public OrreryPosition AbsolutePosition { get; }

	/// <summary>
	/// Same value as AbsolutePosition.
	/// </summary>
	public OrreryPosition Position => AbsolutePosition;

	/// <summary>
	/// Null semi-major axes count as finite. Every other number and both positions must be finite,
	/// so one NaN or infinity anywhere makes this false.
	/// </summary>
	public bool IsFinite =>
		double.IsFinite(MeanAnomaly) &&
		double.IsFinite(EccentricAnomaly) &&
		double.IsFinite(TrueAnomaly) &&
		double.IsFinite(EffectiveMeanAnomaly) &&
		double.IsFinite(EffectiveEccentricAnomaly) &&
		(!SemiMajorAxisAu.HasValue || double.IsFinite(SemiMajorAxisAu.Value)) &&
		(!SemiMajorAxisLightSeconds.HasValue || double.IsFinite(SemiMajorAxisLightSeconds.Value)) &&
		double.IsFinite(Eccentricity) &&
		double.IsFinite(ArgumentOfPeriapsis) &&
		double.IsFinite(Inclination) &&
		double.IsFinite(AscendingNode) &&
		RelativePosition.IsFinite &&
		AbsolutePosition.IsFinite;
}
