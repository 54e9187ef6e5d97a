/*
 * Produces a rumble whose strength and pitch follow ship speed in supercruise. Start runs a 50 ms
 * background loop that reads a telemetry snapshot, maps it to a target in GetTarget, and eases one
 * sine oscillator toward it in ApplyTarget. Cancellation ends the loop, and a finally block
 * removes the oscillator. GetTarget keeps no state between ticks, so any failed gate simply
 * returns a silent target. Speed goes through a base-10 logarithm, so each tenfold rise in speed
 * adds the same amount to gain and pitch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;

namespace EliteG19s.BassShakerEffects
{
    /// <summary>
    /// Adds a rumble that follows the ship's speed while in Supercruise.
    /// </summary>
    internal sealed class SupercruiseThrottleEffect : BassShakerEffectBase
    {
        /// <summary>
        /// Each tick moves gain 45% toward a rising target or 40% toward a falling one, and moves
        /// frequency 18% toward its target.
        /// </summary>
        private const int UpdateIntervalMs = 50;
        private const float AttackBlend = 0.45f;
        private const float ReleaseBlend = 0.40f;
        private const float FrequencyBlend = 0.18f;
        private const float SilenceThreshold = 0.002f;
        /// <summary>
        /// Full scale is reached when log10(1 + speed) reaches 12.
        /// </summary>
        private const float SpeedLogarithm = 12f;
        /// <summary>
        /// Positions run from 0.12 at low speed up to 0.34 at full scale.
        /// </summary>
        private const float FrequencyStartPosition = 0.12f;
        private const float FrequencySpan = 0.22f;
        /// <summary>
        /// Peak gain as a fraction of MaxGain.
        /// </summary>
        internal const float PeakGainFraction = 0.22f;
        private static readonly TimeSpan FreshTelemetryWindow = TimeSpan.FromMilliseconds(175);

        private readonly Func<BassShakerTelemetrySnapshot> telemetrySnapshotProvider;

        public SupercruiseThrottleEffect(IBassShakerContext context, Func<BassShakerTelemetrySnapshot> telemetrySnapshotProvider)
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

            cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                RumbleLayer rumbleLayer = null;
                try
                {
                    var format = context.ShakerFormat;
                    // Falls back to 44100 Hz stereo when there is no shaker format.
                    int sampleRate = format?.SampleRate ?? 44100;
                    int channels = format?.Channels ?? 2;

                    rumbleLayer = CreateRumbleLayer(sampleRate, channels);

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // A missing provider gives a default snapshot, which fails the first gate
                        // in GetTarget.
                        var snapshot = telemetrySnapshotProvider?.Invoke() ?? default;
                        var target = GetTarget(snapshot);
                        ApplyTarget(rumbleLayer, target);
                        // Cancellation during this delay throws, ending the loop through the catch
                        // below.
                        await Task.Delay(UpdateIntervalMs, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Normal when the effect is stopped.
                }
                finally
                {
                    // Runs on cancellation and on any other exception, so the oscillator does not
                    // remain in the mixer.
                    CleanupRumbleLayer(rumbleLayer);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Converts a speed to a 0–1 normalized magnitude on a logarithmic curve.
        /// Zero, negative or invalid speeds stay silent and all values are
        /// clamped to the 0–1 range.
        /// </summary>
        internal static float NormalizeSpeed(float speed)
        {
            if (float.IsNaN(speed) || float.IsInfinity(speed) || speed <= 0f)
            {
                return 0f;
            }

            // Example: speed 999 gives log10(1000) / 12 = 3 / 12 = 0.25. Speeds of about 10^12 and
            // above clamp to 1.
            float normalized = (float)(Math.Log10(1d + speed) / SpeedLogarithm);
            return Clamp01(normalized);
        }

        /// <summary>
        /// The oscillator starts silent at the rest position 0.12, with both channels at full
        /// scale.
        /// </summary>
        private RumbleLayer CreateRumbleLayer(int sampleRate, int channels)
        {
            var generator = new BassShakerOscillator(sampleRate, channels)
            {
                Type = SignalGeneratorType.Sin
            };

            var restFrequencies = context.GetFrequenciesInRange(FrequencyStartPosition);
            generator.SetFrequencies(restFrequencies.Left, restFrequencies.Right);
            generator.SetGain(0f);

            if (channels > 1)
            {
                generator.SetChannelGains(1f, 1f);
            }
            else
            {
                generator.SetChannelGain(0, 1f);
            }

            context.AddMixerInput(generator);
            context.RegisterGenerator(generator, "supercruiseThrottleRumble");

            return new RumbleLayer(generator, restFrequencies);
        }

        private void CleanupRumbleLayer(RumbleLayer rumbleLayer)
        {
            if (rumbleLayer?.Generator == null)
            {
                return;
            }

            // Zeroes the gain before removing the generator from the mixer and the registry.
            rumbleLayer.Generator.SetGain(0f);
            context.RemoveMixerInput(rumbleLayer.Generator);
            context.UnregisterGenerator(rumbleLayer.Generator);
        }

        private void ApplyTarget(RumbleLayer rumbleLayer, SupercruiseThrottleTarget target)
        {
            if (rumbleLayer == null)
            {
                return;
            }

            // From 0 toward a target of 0.055, the first tick gives about 0.025.
            float blend = target.Gain > rumbleLayer.CurrentGain ? AttackBlend : ReleaseBlend;
            rumbleLayer.CurrentGain += (target.Gain - rumbleLayer.CurrentGain) * blend;
            // Snaps to 0 once the target is silent and the decaying gain is under 0.002, since the
            // decay alone never reaches zero.
            if (target.Gain <= 0f && rumbleLayer.CurrentGain < SilenceThreshold)
            {
                rumbleLayer.CurrentGain = 0f;
            }

            // A silent target glides the pitch back toward rest; the position of a zero-gain
            // target is never used.
            var desiredFrequencies = rumbleLayer.RestFrequencies;
            if (target.Gain > 0f)
            {
                desiredFrequencies = context.GetFrequenciesInRange(target.FrequencyPosition);
            }

            var currentFrequencies = rumbleLayer.CurrentFrequencies;
            rumbleLayer.CurrentFrequencies = new BassShakerFrequencyPair(
                currentFrequencies.Left + ((desiredFrequencies.Left - currentFrequencies.Left) * FrequencyBlend),
                currentFrequencies.Right + ((desiredFrequencies.Right - currentFrequencies.Right) * FrequencyBlend));

            rumbleLayer.Generator.SetFrequencies(rumbleLayer.CurrentFrequencies.Left, rumbleLayer.CurrentFrequencies.Right);
            // CurrentGain stays in uncompensated units; only the value sent to the oscillator
            // passes through CompensateGain.
            rumbleLayer.Generator.SetGain(context.CompensateGain(rumbleLayer.CurrentGain));
            context.MarkGeneratorUpdated(rumbleLayer.Generator);
        }

        private SupercruiseThrottleTarget GetTarget(BassShakerTelemetrySnapshot snapshot)
        {
            // Each failed gate returns default, which is a target with gain 0.
            if (!snapshot.IsTelemetryEnabled || !snapshot.IsTelemetryRunning)
            {
                return default;
            }

            // Only in supercruise, never in witchspace.
            if (!snapshot.IsInSuperCruise || snapshot.IsInWitchspace)
            {
                return default;
            }

            // Ships, fighters and unknown vehicles pass unless IsSrv is set.
            if (!IsMainShipSnapshot(snapshot) || !snapshot.MotionData.HasValue)
            {
                return default;
            }

            var motionData = snapshot.MotionData.Value;
            var telemetryAge = DateTime.UtcNow - motionData.Timestamp;
            // Timestamps in the future or older than 175 ms count as stale.
            if (telemetryAge < TimeSpan.Zero || telemetryAge > FreshTelemetryWindow)
            {
                return default;
            }

            float normalizedSpeed = NormalizeSpeed(motionData.Speed);
            if (normalizedSpeed <= 0f)
            {
                return default;
            }

            // Example: MaxGain 1, multiplier 1 and speed 999 give a gain of 0.25 × 0.22 = 0.055
            // and a position of 0.12 + 0.25 × 0.22 = 0.175.
            float peakGainBudget = Math.Max(0f, context.MaxGain) * PeakGainFraction;
            float gain = normalizedSpeed * peakGainBudget * GetTelemetryGainMultiplier(snapshot);
            // Catches a zero or negative MaxGain and a multiplier clamped to 0.
            if (gain <= 0f)
            {
                return default;
            }

            float frequencyPosition = Clamp01(FrequencyStartPosition + (normalizedSpeed * FrequencySpan));
            return new SupercruiseThrottleTarget(gain, frequencyPosition);
        }

        private static bool IsMainShipSnapshot(BassShakerTelemetrySnapshot snapshot)
        {
            // The IsSrv flag overrides the vehicle class.
            if (snapshot.IsSrv)
            {
                return false;
            }

            return snapshot.VehicleClass == BassShakerTelemetryVehicleClass.MainShip
                || snapshot.VehicleClass == BassShakerTelemetryVehicleClass.ShipLaunchedFighter
                || snapshot.VehicleClass == BassShakerTelemetryVehicleClass.Unknown;
        }

        /// <summary>
        /// An Unknown class uses 1; otherwise the snapshot's multiplier is clamped to 0–3.
        /// </summary>
        private static float GetTelemetryGainMultiplier(BassShakerTelemetrySnapshot snapshot)
        {
            if (snapshot.VehicleClass == BassShakerTelemetryVehicleClass.Unknown)
            {
                return 1f;
            }

            return Clamp(snapshot.TelemetryGainMultiplier, 0f, 3f);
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
        /// Per-run oscillator state owned by the loop task. CurrentFrequencies starts at rest, so
        /// the first glide begins there.
        /// </summary>
        private sealed class RumbleLayer
        {
            public RumbleLayer(BassShakerOscillator generator, BassShakerFrequencyPair restFrequencies)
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

        private readonly struct SupercruiseThrottleTarget
        {
            public SupercruiseThrottleTarget(float gain, float frequencyPosition)
            {
                Gain = gain;
                FrequencyPosition = frequencyPosition;
            }

            public float Gain { get; }
            public float FrequencyPosition { get; }
        }
    }
}
