/*
 * Immutable data carriers for the bass shaker. One struct bundles the telemetry state an effect
 * reads: flags, vehicle class, gain multipliers and an optional motion sample. The other two
 * describe ship acceleration output per thruster direction, for diagnostics. Every member is
 * init-only, so its value is fixed once an object initializer runs.
 */
using EliteG19s.Utilities;
using EliteMotionTelemetry;

namespace EliteG19s.BassShakerEffects
{
    public readonly struct BassShakerTelemetrySnapshot
    {
        public bool IsTelemetryEnabled { get; init; }
        public bool IsTelemetryRunning { get; init; }
        public bool IsInSuperCruise { get; init; }
        public bool IsInWitchspace { get; init; }
        public bool SuppressShipTelemetryEffects { get; init; }
        public BassShakerTelemetryVehicleClass VehicleClass { get; init; }
        public float TelemetryGainMultiplier { get; init; }
        public float SrvSurgeSensitivityMultiplier { get; init; }
        public bool IsSrv { get; init; }
        /// <summary>
        /// Null when no motion sample accompanies the snapshot, so readers must check it before
        /// use.
        /// </summary>
        public MotionData? MotionData { get; init; }
    }

    internal readonly struct ThrusterLayerSnapshot
    {
        public float SmoothedGain { get; init; }
        public float SmoothedFrequency { get; init; }
        public float LeftChannelScale { get; init; }
        public float RightChannelScale { get; init; }
    }

    internal sealed class ShipAccelerationDiagnostics
    {
        /// <summary>
        /// A shared instance with every property at its default value: zero floats, default
        /// thruster layers and the enum's default reason.
        /// </summary>
        public static readonly ShipAccelerationDiagnostics Empty = new();

        public ShipAccelerationSilentReason SilentReason { get; init; }
        public float TotalGain { get; init; }
        public float TotalContribution { get; init; }
        public float Rear { get; init; }
        public float Forward { get; init; }
        public float Left { get; init; }
        public float Right { get; init; }
        public float Bottom { get; init; }
        public float Top { get; init; }
        public ThrusterLayerSnapshot RearThruster { get; init; }
        public ThrusterLayerSnapshot ForwardThruster { get; init; }
        public ThrusterLayerSnapshot LeftThruster { get; init; }
        public ThrusterLayerSnapshot RightThruster { get; init; }
        public ThrusterLayerSnapshot BottomThruster { get; init; }
        public ThrusterLayerSnapshot TopThruster { get; init; }
    }
}
