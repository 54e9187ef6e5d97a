/*
 * Records how a flight-plan leg was resolved to a route segment, computes normalized per-segment
 * timing for enroute legs, and validates elapsed-time samples of a leg.
 * FlightRouteSegmentTiming.Create splits the [0,1] span of a leg across its waypoint-to-waypoint
 * segments. The split is weighted by physical distance when every segment has a usable length, and
 * is even otherwise. TrySelect or TrySelectZeroDuration then map progress onto a segment index and
 * local fraction. FlightRouteSegmentResolution holds such a result with leg, body and waypoint
 * summaries and renders it as one semicolon-separated key=value log line, while
 * FlightRouteLegSample checks elapsed time, duration and fraction against each other at
 * construction.
 */
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

public sealed class FlightRouteSegmentResolution
{
	/// <summary>
	/// The constructor is internal, so results are built only inside the assembly; it throws on a
	/// null identity, a negative legSequence or a legId that fails RequireIdentity.
	/// </summary>
	internal FlightRouteSegmentResolution(
		PlanScenarioIdentity identity,
		FlightRouteFamily routeFamily,
		FlightRouteSegmentResolutionReason reason,
		FlightRouteSegmentKind? resultKind,
		int legSequence,
		string legId,
		FlightPlanLegKind legKind,
		FlightPlanPhase phase,
		bool isAggregateDurationKnown,
		TimeSpan? plannedDuration,
		double? selectionFraction,
		IEnumerable<FlightPlanWaypoint> waypoints,
		NavigationBodyIdentity? fromBodyIdentity,
		NavigationBodyIdentity? toBodyIdentity,
		bool segmentTimingAvailable,
		bool usesPhysicalLengths,
		int? segmentIndex,
		double? localFraction,
		string anchorWaypointId,
		FlightPlanWaypointRole? anchorWaypointRole,
		NavigationBodyIdentity? anchorBodyIdentity)
	{
		Identity = identity ?? throw new ArgumentNullException(nameof(identity));
		if (legSequence < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(legSequence));
		}

		LegId = FlightRouteContractValidation.RequireIdentity(legId, nameof(legId));
		RouteFamily = routeFamily;
		Reason = reason;
		ResultKind = resultKind;
		LegSequence = legSequence;
		LegKind = legKind;
		Phase = phase;
		IsAggregateDurationKnown = isAggregateDurationKnown;
		PlannedDuration = plannedDuration;
		SelectionFraction = selectionFraction;
		FromBodyIdentity = fromBodyIdentity;
		ToBodyIdentity = toBodyIdentity;
		// A pair is reported only when both ends are present and known; a null or unknown body on
		// either side makes it false.
		HasBodyPair = fromBodyIdentity is { IsKnown: true } && toBodyIdentity is { IsKnown: true };
		SegmentTimingAvailable = segmentTimingAvailable;
		UsesPhysicalLengths = usesPhysicalLengths;
		SegmentIndex = segmentIndex;
		LocalFraction = localFraction;
		AnchorWaypointId = FlightRouteContractValidation.Normalize(anchorWaypointId);
		AnchorWaypointRole = anchorWaypointRole;
		AnchorBodyIdentity = anchorBodyIdentity;
		// Derived from the result kind rather than passed in separately, so it cannot disagree
		// with ResultKind.
		StationaryAnchorCreated = resultKind == FlightRouteSegmentKind.StationaryAnchor;

		// A null argument counts as zero waypoints, and the sequence is enumerated once into an
		// array that all the summaries below read.
		var retainedWaypoints = (waypoints ?? Enumerable.Empty<FlightPlanWaypoint>()).ToArray();
		WaypointCount = retainedWaypoints.Length;
		// WaypointCount includes null entries but roles skip them, so three waypoints with one
		// null give a count of 3 and two roles.
		WaypointRoles = new System.Collections.ObjectModel.ReadOnlyCollection<FlightPlanWaypointRole>(retainedWaypoints.Where(waypoint => waypoint is not null).Select(waypoint => waypoint.Role).ToArray());
		WaypointPositionCount = retainedWaypoints.Count(waypoint => waypoint?.Position is not null);
		WaypointAuthoritativePositionCount = retainedWaypoints.Count(waypoint => waypoint?.HasAuthoritativePosition == true);
		// Quality flags of every non-null waypoint are OR-combined starting from None, so the
		// result carries each flag that any waypoint has.
		WaypointQuality = retainedWaypoints.Aggregate(NavigationDataQuality.None, (quality, waypoint) => quality | (waypoint?.Quality ?? NavigationDataQuality.None));
	}

	public PlanScenarioIdentity Identity { get; }

	public string PlanId => Identity.PlanId;

	public string ScenarioSignature => Identity.ScenarioSignature;

	public FlightRouteFamily RouteFamily { get; }

	public FlightRouteSegmentResolutionReason Reason { get; }

	public FlightRouteSegmentKind? ResultKind { get; }

	public int LegSequence { get; }

	public string LegId { get; }

	public FlightPlanLegKind LegKind { get; }

	public FlightPlanPhase Phase { get; }

	public bool IsAggregateDurationKnown { get; }

	public TimeSpan? PlannedDuration { get; }

	public double? SelectionFraction { get; }

	public int WaypointCount { get; }

	public IReadOnlyList<FlightPlanWaypointRole> WaypointRoles { get; }

	public int WaypointPositionCount { get; }

	public int WaypointAuthoritativePositionCount { get; }

	public NavigationDataQuality WaypointQuality { get; }

	public NavigationBodyIdentity? FromBodyIdentity { get; }

	public NavigationBodyIdentity? ToBodyIdentity { get; }

	public bool HasBodyPair { get; }

	public bool SegmentTimingAvailable { get; }

	public bool UsesPhysicalLengths { get; }

	public int? SegmentIndex { get; }

	public double? LocalFraction { get; }

	public string AnchorWaypointId { get; }

	public FlightPlanWaypointRole? AnchorWaypointRole { get; }

	public NavigationBodyIdentity? AnchorBodyIdentity { get; }

	public bool StationaryAnchorCreated { get; }

	/// <summary>
	/// Fields are emitted in a fixed order, absent values print as "-", and numbers use invariant
	/// culture so the line reads the same on any locale.
	/// </summary>
	public string FormatForLog()
	{
		string[] fields =
		[
			$"reason={Reason}",
			$"result={ResultKind?.ToString() ?? "-"}",
			$"family={RouteFamily}",
			$"leg={LegSequence.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
			$"legId={FormatText(LegId)}",
			$"legKind={LegKind}",
			$"phase={Phase}",
			$"aggregateDurationKnown={FormatBool(IsAggregateDurationKnown)}",
			$"plannedDuration={FormatDuration(PlannedDuration)}",
			$"selectionFraction={FormatDouble(SelectionFraction)}",
			$"waypoints={WaypointCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
			$"roles={FormatRoles(WaypointRoles)}",
			$"positions={WaypointPositionCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{WaypointCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
			$"authoritativePositions={WaypointAuthoritativePositionCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{WaypointCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
			$"quality={WaypointQuality}",
			$"fromBody={FormatBody(FromBodyIdentity)}",
			$"toBody={FormatBody(ToBodyIdentity)}",
			$"hasBodyPair={FormatBool(HasBodyPair)}",
			$"segmentTiming={FormatBool(SegmentTimingAvailable)}",
			$"physicalLengths={FormatBool(UsesPhysicalLengths)}",
			$"segmentIndex={FormatInt(SegmentIndex)}",
			$"localFraction={FormatDouble(LocalFraction)}",
			$"anchor={FormatText(AnchorWaypointId)}/{AnchorWaypointRole?.ToString() ?? "-"}/{FormatBody(AnchorBodyIdentity)}",
			$"stationaryAnchorCreated={FormatBool(StationaryAnchorCreated)}"
		];
		return string.Join(";", fields);
	}

	public override string ToString() => FormatForLog();

	private static string FormatBool(bool value) => value ? "true" : "false";

	private static string FormatInt(int? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-";

	/// <summary>
	/// Four decimals, e.g. two thirds prints as "0.6667".
	/// </summary>
	private static string FormatDouble(double? value) => value?.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) ?? "-";

	/// <summary>
	/// Seconds with three decimals, e.g. a 90-second duration prints as "90.000s".
	/// </summary>
	private static string FormatDuration(TimeSpan? value) => value is null
		? "-"
		: value.Value.TotalSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "s";

	private static string FormatRoles(IReadOnlyList<FlightPlanWaypointRole> roles)
		=> roles.Count == 0 ? "-" : string.Join(",", roles);

	/// <summary>
	/// Unknown or absent bodies print "-"; known ones print Id64, BodyId and name joined by
	/// slashes, each part "-" when missing.
	/// </summary>
	private static string FormatBody(NavigationBodyIdentity? identity)
	{
		if (identity is not { } value || !value.IsKnown)
		{
			return "-";
		}

		return string.Join('/',
			value.Id64?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",
			value.BodyId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",
			FormatText(value.Name));
	}

	/// <summary>
	/// Semicolons and equals signs become underscores and line breaks become spaces, so free text
	/// cannot break the key=value structure of the log line.
	/// </summary>
	private static string FormatText(string? value) => string.IsNullOrWhiteSpace(value)
		? "-"
		: value.Replace(';', '_').Replace('=', '_').Replace('\r', ' ').Replace('\n', ' ').Trim();
}

/// <summary>
/// Immutable normalized timing metadata for the two legacy enroute transit shapes.
/// Waypoint count is invariant: N waypoints retain N-1 semantic segments.
/// </summary>
public sealed class FlightRouteSegmentTiming
{
	/// <summary>
	/// Create builds fresh arrays on each call, and they are exposed only through read-only
	/// wrappers.
	/// </summary>
	private FlightRouteSegmentTiming(double[] starts, double[] ends, bool usesPhysicalLengths)
	{
		Starts = Array.AsReadOnly(starts);
		Ends = Array.AsReadOnly(ends);
		UsesPhysicalLengths = usesPhysicalLengths;
	}

	/// <summary>
	/// Shared instance with zero segments, returned for any input that cannot be timed; selection
	/// on it returns false.
	/// </summary>
	public static FlightRouteSegmentTiming Empty { get; } = new([], [], false);

	public IReadOnlyList<double> Starts { get; }

	public IReadOnlyList<double> Ends { get; }

	public bool UsesPhysicalLengths { get; }

	public int SegmentCount => Starts.Count;

	/// <summary>
	/// Only enroute-phase legs of kind InterBodyTransit or Enroute get timing; every other leg
	/// yields Empty.
	/// </summary>
	public static FlightRouteSegmentTiming Create(FlightPlanLeg leg)
	{
		if (leg is null)
		{
			throw new ArgumentNullException(nameof(leg));
		}

		if (leg.Phase != FlightPlanPhase.Enroute ||
			leg.Kind is not (FlightPlanLegKind.InterBodyTransit or FlightPlanLegKind.Enroute))
		{
			return Empty;
		}

		return Create(leg.Waypoints);
	}

	/// <summary>
	/// Fewer than two waypoints or any null entry yields Empty rather than an exception.
	/// </summary>
	public static FlightRouteSegmentTiming Create(IReadOnlyList<FlightPlanWaypoint>? waypoints)
	{
		if (waypoints is null || waypoints.Count < 2)
		{
			return Empty;
		}

		for (var index = 0; index < waypoints.Count; index++)
		{
			if (waypoints[index] is null)
			{
				return Empty;
			}
		}

		var segmentCount = waypoints.Count - 1;
		var planetocentricLengths = new double[segmentCount];
		var canUsePhysicalLengths = true;
		double totalLength = 0;
		// Stops at the first segment whose end points lack a position, give a non-finite or
		// negative distance, or overflow the running total; one bad segment disables distance
		// weighting for the whole leg.
		for (var index = 0; index < segmentCount; index++)
		{
			var start = waypoints[index];
			var end = waypoints[index + 1];
			if (start.Position is null || end.Position is null)
			{
				canUsePhysicalLengths = false;
				break;
			}

			var length = start.Position.Value.DistanceTo(end.Position.Value);
			if (!double.IsFinite(length) || length < 0)
			{
				canUsePhysicalLengths = false;
				break;
			}

			planetocentricLengths[index] = length;
			totalLength += length;
			if (!double.IsFinite(totalLength))
			{
				canUsePhysicalLengths = false;
				break;
			}
		}

		// Also covers waypoints that all share one position, where the total length is zero; the
		// leg then falls back to equal shares, e.g. 4 waypoints give each of the 3 segments 1/3.
		if (!canUsePhysicalLengths || totalLength <= 0 || !double.IsFinite(totalLength))
		{
			canUsePhysicalLengths = false;
			totalLength = 0;
		}

		var starts = new double[segmentCount];
		var ends = new double[segmentCount];
		double elapsedFraction = 0;
		// Starts are the running sum of shares. Example: segment lengths 3 and 1 give a total of
		// 4, starts [0, 0.75] and ends [0.75, 1].
		for (var index = 0; index < segmentCount; index++)
		{
			starts[index] = elapsedFraction;
			var increment = canUsePhysicalLengths
				? planetocentricLengths[index] / totalLength
				: 1d / segmentCount;
			if (!double.IsFinite(increment) || increment < 0)
			{
				return Empty;
			}

			elapsedFraction += increment;
			// The last end is pinned to exactly 1 so rounding in the running sum cannot leave a
			// gap before full progress; a zero-length segment gets an end equal to its start.
			ends[index] = index == segmentCount - 1 ? 1 : ClampFraction(elapsedFraction);
		}

		return new(starts, ends, canUsePhysicalLengths);
	}

	/// <summary>
	/// Finds the normalized wall-clock segment. Zero-duration gates are skipped deterministically.
	/// </summary>
	public bool TrySelect(double normalizedFraction, out int segmentIndex, out double localFraction)
	{
		segmentIndex = 0;
		localFraction = 0;
		if (SegmentCount == 0)
		{
			return false;
		}

		// Non-finite or non-positive input clamps to 0, and values at or above 1 select the end of
		// the last segment.
		var fraction = ClampFraction(normalizedFraction);
		if (fraction >= 1)
		{
			segmentIndex = SegmentCount - 1;
			localFraction = 1;
			return true;
		}

		// The first segment whose end lies strictly beyond the fraction wins, skipping zero-span
		// segments. With starts [0, 0.75] and ends [0.75, 1], 0.5 gives segment 0 at local 0.6667,
		// and 0.75 gives segment 1 at local 0.
		for (var index = 0; index < SegmentCount; index++)
		{
			var start = Starts[index];
			var end = Ends[index];
			if (end <= start || fraction >= end)
			{
				continue;
			}

			segmentIndex = index;
			localFraction = ClampFraction((fraction - start) / (end - start));
			return true;
		}

		// Reached only when no positive-span segment ends beyond the fraction, e.g. with trailing
		// zero-length segments; progress is then reported as complete on the last segment.
		segmentIndex = SegmentCount - 1;
		localFraction = 1;
		return true;
	}

	/// <summary>
	/// Picks the first segment with a positive span at local fraction 0; if every segment has zero
	/// span it still returns true with segment 0, and it returns false only for Empty timing.
	/// </summary>
	public bool TrySelectZeroDuration(out int segmentIndex, out double localFraction)
	{
		segmentIndex = 0;
		localFraction = 0;
		if (SegmentCount == 0)
		{
			return false;
		}

		for (var index = 0; index < SegmentCount; index++)
		{
			if (Ends[index] <= Starts[index])
			{
				continue;
			}

			segmentIndex = index;
			return true;
		}

		return true;
	}

	/// <summary>
	/// NaN and both infinities map to 0, so callers get a value in [0, 1] for any input.
	/// </summary>
	private static double ClampFraction(double value)
	{
		if (!double.IsFinite(value) || value <= 0)
		{
			return 0;
		}

		return value >= 1 ? 1 : value;
	}
}


public sealed class FlightRouteLegSample
{
	/// <summary>
	/// Throws on a null identity, a negative sequence, an invalid leg id or phase, negative elapsed
	/// time, or elapsed time beyond a known duration.
	/// </summary>
	public FlightRouteLegSample(
		PlanScenarioIdentity identity,
		int sequence,
		string legId,
		FlightPhase phase,
		TimeSpan elapsed,
		TimeSpan? duration,
		double? fraction)
	{
		Identity = identity ?? throw new ArgumentNullException(nameof(identity));
		if (sequence < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(sequence));
		}

		LegId = FlightRouteContractValidation.RequireIdentity(legId, nameof(legId));
		FlightRouteContractValidation.RequireDefined(phase, nameof(phase));
		FlightRouteContractValidation.RequireNonNegative(elapsed, nameof(elapsed));
		// With a known duration, elapsed must fall in [0, duration]; e.g. 30 seconds into a
		// 20-second leg throws.
		if (duration is { } knownDuration)
		{
			FlightRouteContractValidation.RequireNonNegative(knownDuration, nameof(duration));
			if (elapsed > knownDuration)
			{
				throw new ArgumentOutOfRangeException(nameof(elapsed));
			}
		}
		else
		{
			// An unknown duration pins the sample to its start, with no fraction and zero elapsed
			// time, so a sample without a duration carries no progress.
			if (fraction is not null)
			{
				throw new ArgumentException("A leg with unknown duration cannot expose a fraction.", nameof(fraction));
			}

			if (elapsed != TimeSpan.Zero)
			{
				throw new ArgumentException("A leg with unknown duration must remain at zero elapsed time.", nameof(elapsed));
			}
		}

		Sequence = sequence;
		Phase = phase;
		Elapsed = elapsed;
		Duration = duration;
		Fraction = FlightRouteContractValidation.RequireFraction(fraction, nameof(fraction));
	}

	public PlanScenarioIdentity Identity { get; }

	public string PlanId => Identity.PlanId;

	public string ScenarioSignature => Identity.ScenarioSignature;

	public int Sequence { get; }

	/// <summary>
	/// Same value as Sequence, under the name FlightRouteSegmentResolution uses.
	/// </summary>
	public int LegSequence => Sequence;

	public string LegId { get; }

	public FlightPhase Phase { get; }

	public TimeSpan Elapsed { get; }

	public TimeSpan? Duration { get; }

	public double? Fraction { get; }
}
