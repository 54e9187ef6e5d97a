/*
 * Drives one bass-shaker sine oscillator from SRV motion telemetry while started. Start launches a
 * background loop that every 50 ms pulls a telemetry snapshot, turns it into a target gain and
 * frequency position in GetTarget, and eases the oscillator toward that target in
 * ApplyDriveTarget. The target adds up three parts: surge in either direction, sustained positive
 * heave, and a short burst when heave jumps sharply between samples. The heave fields are written
 * from the loop task, and from Start before the loop begins. The oscillator is removed from the
 * mixer in a finally block when the loop ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;

namespace EliteG19s.BassShakerEffects
{
    internal sealed class SRVAccelerationEffect : BassShakerEffectBase
    {
        /// <summary>
        /// Per-tick smoothing: each 50 ms tick moves gain 45% toward a rising target or 40% toward
        /// a falling one, and moves frequency 18% toward its target. Gains below 0.002 count as
        /// silence.
        /// </summary>
        private const int UpdateIntervalMs = 50;
        private const float AttackBlend = 0.45f;
        private const float ReleaseBlend = 0.40f;
        private const float FrequencyBlend = 0.18f;
        private const float SilenceThreshold = 0.002f;
        /// <summary>
        /// Surge and heave gains share a budget of 92% of context.MaxGain, scaled by the telemetry
        /// multiplier. A surge of ±7 reaches full scale before the sensitivity multiplier is
        /// applied.
        /// </summary>
        private const float TelemetryPeakGainFraction = 0.92f;
        private const float SRVSurgeScale = 7f;
        /// <summary>
        /// Heave above 0.2 starts the sustain layer, which reaches 35% of the budget at heave 1.2.
        /// A jump of at least 0.8 between consecutive samples adds a spike worth 45% of MaxGain for
        /// 175 ms.
        /// </summary>
        private const float PositiveHeaveNoiseFloor = 0.2f;
        private const float PositiveHeaveSustainFullScale = 1.2f;
        private const float PositiveHeaveSustainGainFraction = 0.35f;
        private const float PositiveHeaveSpikeThreshold = 0.8f;
        private const float PositiveHeaveSpikeGainFraction = 0.45f;
        private const float PositiveHeaveSpikeFrequencyPosition = 0.22f;
        private static readonly TimeSpan FreshTelemetryWindow = TimeSpan.FromMilliseconds(175);
        private static readonly TimeSpan PositiveHeaveSpikeWindow = TimeSpan.FromMilliseconds(175);
        /// <summary>
        /// A base position of 0.12 plus a span of 0.18 keeps surge-driven positions between 0.12
        /// and 0.30 of the shaker's frequency range.
        /// </summary>
        private static readonly DriveProfile MainDrive = new DriveProfile(
            registrationName: "srvAccelerationDrive",
            baseFrequencyPosition: 0.12f,
            frequencySpan: 0.18f,
            leftChannelScale: 1f,
            rightChannelScale: 1f);

        private readonly Func<BassShakerTelemetrySnapshot> telemetrySnapshotProvider;
        /// <summary>
        /// Previous heave sample and its timestamp, used by UpdatePositiveHeaveSpike to measure the
        /// change in heave. Cleared whenever telemetry becomes unusable.
        /// </summary>
        private float lastHeave;
        private DateTime lastMotionTimestamp;
        /// <summary>
        /// UTC time until which the spike gain stays on; the default value means no spike is
        /// pending.
        /// </summary>
        private DateTime positiveHeaveSpikeUntilUtc;
        private bool hasLastHeaveSample;

        public SRVAccelerationEffect(IBassShakerContext context, Func<BassShakerTelemetrySnapshot> telemetrySnapshotProvider)
            : base(context)
        {
            this.telemetrySnapshotProvider = telemetrySnapshotProvider;
        }

        public void Start()
        {
            // Returns without starting a second loop when the context is disabled or IsActive is
            // true.
            if (!context.IsEnabled || IsActive)
            {
                return;
            }

            // Clears heave history so the first sample of this run is not compared against one
            // from an earlier run.
            ResetTelemetryState();
            cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                DriveLayer driveLayer = null;
                try
                {
                    var format = context.ShakerFormat;
                    // Falls back to 44100 Hz stereo when the context has no shaker format.
                    int sampleRate = format?.SampleRate ?? 44100;
                    int channels = format?.Channels ?? 2;

                    driveLayer = CreateDriveLayer(MainDrive, sampleRate, channels);

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // A missing provider yields a default snapshot, which GetTarget treats as
                        // silent.
                        var snapshot = telemetrySnapshotProvider?.Invoke() ?? default;
                        var target = GetTarget(snapshot);
                        ApplyDriveTarget(driveLayer, target);
                        // Cancellation during the delay throws OperationCanceledException, which
                        // ends the loop through the catch below.
                        await Task.Delay(UpdateIntervalMs, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Normal when the effect is stopped.
                }
                finally
                {
                    // Runs on cancellation and on any other exception, so the oscillator never
                    // stays in the mixer after the loop exits.
                    CleanupDriveLayer(driveLayer);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Creates the oscillator silent at the profile's rest frequencies, so joining the mixer
        /// adds no sound until the first ApplyDriveTarget raises the gain.
        /// </summary>
        private DriveLayer CreateDriveLayer(DriveProfile profile, int sampleRate, int channels)
        {
            var generator = new BassShakerOscillator(sampleRate, channels)
            {
                Type = SignalGeneratorType.Sin
            };

            var restFrequencies = context.GetFrequenciesInRange(profile.BaseFrequencyPosition);
            generator.SetFrequencies(restFrequencies.Left, restFrequencies.Right);
            generator.SetGain(0f);

            // Stereo output gets the profile's per-channel scales; mono output drives its single
            // channel at full scale.
            if (channels > 1)
            {
                generator.SetChannelGains(profile.LeftChannelScale, profile.RightChannelScale);
            }
            else
            {
                generator.SetChannelGain(0, 1f);
            }

            context.AddMixerInput(generator);
            context.RegisterGenerator(generator, profile.RegistrationName);

            return new DriveLayer(generator, restFrequencies);
        }

        /// <summary>
        /// Zeroes the gain before removing and unregistering, so the generator is silent at the
        /// moment it leaves the mixer.
        /// </summary>
        private void CleanupDriveLayer(DriveLayer driveLayer)
        {
            if (driveLayer?.Generator == null)
            {
                return;
            }

            driveLayer.Generator.SetGain(0f);
            context.RemoveMixerInput(driveLayer.Generator);
            context.UnregisterGenerator(driveLayer.Generator);
        }

        private void ApplyDriveTarget(DriveLayer driveLayer, SRVAccelerationTarget target)
        {
            if (driveLayer == null)
            {
                return;
            }

            // One-pole smoothing. From 0 toward a target of 0.46, the first tick gives 0.207 and
            // the second 0.321; falling targets use 0.40 instead of 0.45.
            float blend = target.Gain > driveLayer.CurrentGain ? AttackBlend : ReleaseBlend;
            driveLayer.CurrentGain += (target.Gain - driveLayer.CurrentGain) * blend;
            // Exponential decay never reaches zero exactly, so once the target is silent and the
            // gain is under 0.002 it snaps to 0.
            if (target.Gain <= 0f && driveLayer.CurrentGain < SilenceThreshold)
            {
                driveLayer.CurrentGain = 0f;
            }

            // A silent target glides the frequency back to rest rather than holding the last
            // driven pitch. The position of a zero-gain target is never used.
            var desiredFrequencies = driveLayer.RestFrequencies;
            if (target.Gain > 0f)
            {
                desiredFrequencies = context.GetFrequenciesInRange(target.FrequencyPosition);
            }

            var currentFrequencies = driveLayer.CurrentFrequencies;
            driveLayer.CurrentFrequencies = new BassShakerFrequencyPair(
                currentFrequencies.Left + ((desiredFrequencies.Left - currentFrequencies.Left) * FrequencyBlend),
                currentFrequencies.Right + ((desiredFrequencies.Right - currentFrequencies.Right) * FrequencyBlend));

            driveLayer.Generator.SetFrequencies(driveLayer.CurrentFrequencies.Left, driveLayer.CurrentFrequencies.Right);
            // The smoothed gain goes through context.CompensateGain before reaching the
            // oscillator, so CurrentGain stays in uncompensated units.
            driveLayer.Generator.SetGain(context.CompensateGain(driveLayer.CurrentGain));
            context.MarkGeneratorUpdated(driveLayer.Generator);
        }

        private SRVAccelerationTarget GetTarget(BassShakerTelemetrySnapshot snapshot)
        {
            // Disabled or stopped telemetry, a non-SRV vehicle, or motion data that is missing,
            // timestamped in the future, or older than 175 ms all give silence. Each of these also
            // clears heave history, so a stale sample cannot trigger a spike later.
            if (!snapshot.IsTelemetryEnabled || !snapshot.IsTelemetryRunning || !snapshot.MotionData.HasValue)
            {
                ResetTelemetryState();
                return SRVAccelerationTarget.Silent;
            }

            if (!IsSrvSnapshot(snapshot))
            {
                ResetTelemetryState();
                return SRVAccelerationTarget.Silent;
            }

            var motionData = snapshot.MotionData.Value;
            var telemetryAge = DateTime.UtcNow - motionData.Timestamp;
            if (telemetryAge < TimeSpan.Zero || telemetryAge > FreshTelemetryWindow)
            {
                ResetTelemetryState();
                return SRVAccelerationTarget.Silent;
            }

            float telemetryGainMultiplier = GetTelemetryGainMultiplier(snapshot);
            float surgeSensitivityMultiplier = GetSurgeSensitivityMultiplier(snapshot);
            // Example: surge 3.5 with sensitivity 1 gives 3.5 / 7 = 0.5. With MaxGain 1 and
            // multiplier 1 the budget is 0.92, so surgeGain is 0.46 and the position is 0.12 + 0.5
            // × 0.18 = 0.21.
            float surgeMagnitude = Clamp(motionData.Surge * surgeSensitivityMultiplier / SRVSurgeScale, -1f, 1f);
            float peakGainBudget = GetPeakGainBudget(telemetryGainMultiplier);
            // Only the magnitude is used, so negative surge drives the shaker the same way as
            // positive surge.
            float absoluteSurge = Math.Abs(surgeMagnitude);
            float surgeGain = absoluteSurge <= SilenceThreshold
                ? 0f
                : Clamp01(absoluteSurge) * peakGainBudget;
            float surgeFrequencyPosition = Clamp01(MainDrive.BaseFrequencyPosition + (absoluteSurge * MainDrive.FrequencySpan));

            float positiveHeaveSustainGain = GetPositiveHeaveSustainGain(motionData.Heave, peakGainBudget);
            // Called on every fresh SRV sample, even when the other gains are zero, so the heave
            // history always holds the latest sample.
            float positiveHeaveSpikeGain = UpdatePositiveHeaveSpike(motionData, telemetryGainMultiplier);
            // The parts are added before clamping. Surge at 0.46 plus a spike at 0.45 gives 0.91,
            // which fits a budget of 0.92; anything above the budget is capped.
            float gain = ClampToPeakBudget(peakGainBudget, surgeGain, positiveHeaveSustainGain, positiveHeaveSpikeGain);
            // Unlike the gate failures above, this path keeps the heave history.
            if (gain <= 0f)
            {
                return SRVAccelerationTarget.Silent;
            }

            // Surge is weighted at its own position, while both heave parts are placed at position
            // 0.22.
            float frequencyPosition = GetWeightedFrequencyPosition(
                surgeGain,
                surgeFrequencyPosition,
                positiveHeaveSustainGain,
                PositiveHeaveSpikeFrequencyPosition,
                positiveHeaveSpikeGain,
                PositiveHeaveSpikeFrequencyPosition);

            return new SRVAccelerationTarget(gain, frequencyPosition);
        }

        private static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        private static float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// An explicit Srv class counts; an Unknown class falls back to the IsSrv flag.
        /// </summary>
        private static bool IsSrvSnapshot(BassShakerTelemetrySnapshot snapshot)
        {
            return snapshot.VehicleClass == BassShakerTelemetryVehicleClass.Srv
                || (snapshot.VehicleClass == BassShakerTelemetryVehicleClass.Unknown && snapshot.IsSrv);
        }

        /// <summary>
        /// An Unknown vehicle class ignores the snapshot's multiplier and uses 1. Otherwise the
        /// multiplier is clamped to 0–3, so a value of 0 silences the effect.
        /// </summary>
        private static float GetTelemetryGainMultiplier(BassShakerTelemetrySnapshot snapshot)
        {
            if (snapshot.VehicleClass == BassShakerTelemetryVehicleClass.Unknown)
            {
                return 1f;
            }

            return Clamp(snapshot.TelemetryGainMultiplier, 0f, 3f);
        }

        /// <summary>
        /// Same rule for surge sensitivity, but clamped to 0.25–3 so surge never loses all
        /// response.
        /// </summary>
        private static float GetSurgeSensitivityMultiplier(BassShakerTelemetrySnapshot snapshot)
        {
            if (snapshot.VehicleClass == BassShakerTelemetryVehicleClass.Unknown)
            {
                return 1f;
            }

            return Clamp(snapshot.SrvSurgeSensitivityMultiplier, 0.25f, 3f);
        }

        /// <summary>
        /// A negative MaxGain is treated as 0, which makes every derived gain zero.
        /// </summary>
        private float GetPeakGainBudget(float telemetryGainMultiplier)
        {
            return Math.Max(0f, context.MaxGain) * TelemetryPeakGainFraction * telemetryGainMultiplier;
        }

        /// <summary>
        /// Negative parts count as zero, and the sum is capped at the budget.
        /// </summary>
        private static float ClampToPeakBudget(float peakGainBudget, float surgeGain, float positiveHeaveSustainGain, float positiveHeaveSpikeGain)
        {
            float aggregateGain = Math.Max(0f, surgeGain)
                + Math.Max(0f, positiveHeaveSustainGain)
                + Math.Max(0f, positiveHeaveSpikeGain);

            return Clamp(aggregateGain, 0f, peakGainBudget);
        }

        /// <summary>
        /// Returns a gain-weighted average of the positions, or the base position 0.12 when no gain
        /// is positive. Example: surge 0.46 at 0.21 and sustain 0.161 at 0.22 give (0.0966 +
        /// 0.0354) / 0.621 ≈ 0.213.
        /// </summary>
        private static float GetWeightedFrequencyPosition(
            float surgeGain,
            float surgeFrequencyPosition,
            float positiveHeaveSustainGain,
            float positiveHeaveSustainFrequencyPosition,
            float positiveHeaveSpikeGain,
            float positiveHeaveSpikeFrequencyPosition)
        {
            float totalGain = Math.Max(0f, surgeGain)
                + Math.Max(0f, positiveHeaveSustainGain)
                + Math.Max(0f, positiveHeaveSpikeGain);
            if (totalGain <= 0f)
            {
                return MainDrive.BaseFrequencyPosition;
            }

            float weightedPosition = (Math.Max(0f, surgeGain) * surgeFrequencyPosition)
                + (Math.Max(0f, positiveHeaveSustainGain) * positiveHeaveSustainFrequencyPosition)
                + (Math.Max(0f, positiveHeaveSpikeGain) * positiveHeaveSpikeFrequencyPosition);

            return Clamp01(weightedPosition / totalGain);
        }

        /// <summary>
        /// Builds a label from which of the three gains are positive, checking the three-way
        /// combination first. With none positive it returns "surge-drive".
        /// </summary>
        private static string DetermineSourceKey(float surgeGain, float positiveHeaveSustainGain, float positiveHeaveSpikeGain)
        {
            bool hasSurge = surgeGain > 0f;
            bool hasSustain = positiveHeaveSustainGain > 0f;
            bool hasSpike = positiveHeaveSpikeGain > 0f;

            if (hasSurge && hasSustain && hasSpike) return "surge-sustain-spike";
            if (hasSurge && hasSustain) return "surge-sustain";
            if (hasSurge && hasSpike) return "surge-spike";
            if (hasSustain && hasSpike) return "sustain-spike";
            if (hasSustain) return "positive-heave-sustain";
            if (hasSpike) return "positive-heave-spike";
            return "surge-drive";
        }

        /// <summary>
        /// Example: heave 0.7 with budget 0.92 normalizes to (0.7 − 0.2) / 1.0 = 0.5 and gives 0.5
        /// × 0.92 × 0.35 = 0.161. Heave of 1.2 or more gives the full 0.322.
        /// </summary>
        private static float GetPositiveHeaveSustainGain(float heave, float peakGainBudget)
        {
            if (heave <= PositiveHeaveNoiseFloor || peakGainBudget <= 0f)
            {
                return 0f;
            }

            float normalizedHeave = Clamp01((heave - PositiveHeaveNoiseFloor) / (PositiveHeaveSustainFullScale - PositiveHeaveNoiseFloor));
            return normalizedHeave * (peakGainBudget * PositiveHeaveSustainGainFraction);
        }

        /// <summary>
        /// A previous sample only counts if it is strictly older and no more than 175 ms older;
        /// otherwise the delta is 0. Example: heave 0.1 then 1.0 within 175 ms gives a delta of
        /// 0.9, which, with heave above 0.2, opens a 175 ms spike window.
        /// </summary>
        private float UpdatePositiveHeaveSpike(EliteMotionTelemetry.MotionData motionData, float telemetryGainMultiplier)
        {
            var activePreviousSample = hasLastHeaveSample
                && motionData.Timestamp > lastMotionTimestamp
                && (motionData.Timestamp - lastMotionTimestamp) <= FreshTelemetryWindow;
            float heaveDelta = activePreviousSample ? motionData.Heave - lastHeave : 0f;

            bool familiarPositiveHeave = motionData.Heave > PositiveHeaveNoiseFloor;
            bool familiarHeaveSpike = heaveDelta >= PositiveHeaveSpikeThreshold;
            bool triggerSpike = familiarPositiveHeave && familiarHeaveSpike;
            if (triggerSpike)
            {
                // Each new trigger restarts the window from now, so repeated jumps keep it open.
                positiveHeaveSpikeUntilUtc = DateTime.UtcNow + PositiveHeaveSpikeWindow;
            }

            lastHeave = motionData.Heave;
            lastMotionTimestamp = motionData.Timestamp;
            hasLastHeaveSample = true;

            // Spike gain scales with MaxGain rather than the 92% budget, and stays on for the
            // whole window even after heave falls.
            return DateTime.UtcNow <= positiveHeaveSpikeUntilUtc
                ? Math.Max(0f, context.MaxGain) * PositiveHeaveSpikeGainFraction * telemetryGainMultiplier
                : 0f;
        }

        /// <summary>
        /// The default DateTime lies far in the past, so the spike check fails until the next
        /// trigger.
        /// </summary>
        private void ResetTelemetryState()
        {
            lastHeave = 0f;
            lastMotionTimestamp = default;
            positiveHeaveSpikeUntilUtc = default;
            hasLastHeaveSample = false;
        }

        /// <summary>
        /// Per-run oscillator state owned by the loop task. CurrentFrequencies starts at rest, so
        /// the first glide begins there.
        /// </summary>
        private sealed class DriveLayer
        {
            public DriveLayer(BassShakerOscillator generator, BassShakerFrequencyPair restFrequencies)
            {
                Generator = generator;
                RestFrequencies = restFrequencies;
                CurrentFrequencies = restFrequencies;
            }

            public BassShakerOscillator Generator { get; }
            public BassShakerFrequencyPair RestFrequencies { get; }
            public float CurrentGain { get; set; }
            public BassShakerFrequencyPair CurrentFrequencies { get; set; }
        }

        /// <summary>
        /// Silent is the default value, with gain 0 and position 0.
        /// </summary>
        private readonly struct SRVAccelerationTarget
        {
            public SRVAccelerationTarget(float gain, float frequencyPosition)
            {
                Gain = gain;
                FrequencyPosition = frequencyPosition;
            }

            public float Gain { get; }
            public float FrequencyPosition { get; }

            public static SRVAccelerationTarget Silent => default;
        }

        private readonly struct DriveProfile
        {
            public DriveProfile(string registrationName, float baseFrequencyPosition, float frequencySpan, float leftChannelScale, float rightChannelScale)
            {
                RegistrationName = registrationName;
                BaseFrequencyPosition = baseFrequencyPosition;
                FrequencySpan = frequencySpan;
                LeftChannelScale = leftChannelScale;
                RightChannelScale = rightChannelScale;
            }

            public string RegistrationName { get; }
            public float BaseFrequencyPosition { get; }
            public float FrequencySpan { get; }
            public float LeftChannelScale { get; }
            public float RightChannelScale { get; }
        }
    }
}
