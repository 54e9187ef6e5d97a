/*
 * Turns ship telemetry into a continuous rumble made of six oscillator layers. Start launches a
 * loop that, every 50 ms, reads a snapshot from the provider and turns it into one overall gain
 * plus one magnitude per direction using GetTargets. ApplyThrusterTarget then gives each layer a
 * share of that gain in proportion to its weighted magnitude, and eases the layer's gain and pitch
 * toward their targets. When a gate in GetTargets fails (telemetry off or not running, suppressed
 * travel state, no motion data, SRV, stale or too weak data), all targets are zero, so the layers
 * fade out instead of cutting off. The oscillators stay in the mixer until the token is cancelled;
 * then the finally block silences and removes them and resets the diagnostics.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave.SampleProviders;
using EliteMotionTelemetry;

namespace EliteG19s.BassShakerEffects
{
    /// <summary>
    /// A continuous ship-telemetry haptic layer. Surge, sway and heave acceleration drive six
    /// thruster layers whose gain and pitch follow the strength of each direction.
    /// </summary>
    internal sealed class ShipAccelerationEffect : BassShakerEffectBase
    {
        /// <summary>
        /// Immutable result of one GetTargets call. The public constructor sets SilentReason to
        /// None. The private one, reached through SilentWith, zeroes every value and records why
        /// the output is silent. Silent returns default, so its reason is the enum's default value.
        /// </summary>
        private readonly struct ShipAccelerationTargets
        {
            public ShipAccelerationTargets(float totalGain, float totalContribution, float rear, float forward, float left, float right, float bottom, float top)
            {
                SilentReason = ShipAccelerationSilentReason.None;
                TotalGain = totalGain;
                TotalContribution = totalContribution;
                Rear = rear;
                Forward = forward;
                Left = left;
                Right = right;
                Bottom = bottom;
                Top = top;
            }

            private ShipAccelerationTargets(ShipAccelerationSilentReason silentReason)
            {
                SilentReason = silentReason;
                TotalGain = 0f;
                TotalContribution = 0f;
                Rear = 0f;
                Forward = 0f;
                Left = 0f;
                Right = 0f;
                Bottom = 0f;
                Top = 0f;
            }

            public ShipAccelerationSilentReason SilentReason { get; }
            public float TotalGain { get; }
            public float TotalContribution { get; }
            public float Rear { get; }
            public float Forward { get; }
            public float Left { get; }
            public float Right { get; }
            public float Bottom { get; }
            public float Top { get; }

            public static ShipAccelerationTargets SilentWith(ShipAccelerationSilentReason reason)
            {
                return new ShipAccelerationTargets(reason);
            }

            public static ShipAccelerationTargets Silent => default;
        }

        /// <summary>
        /// Fixed tuning for one layer. BaseFrequencyPosition is the position passed to
        /// GetFrequenciesInRange at rest, and FrequencySpan is how far that position rises at full
        /// magnitude; for the rear layer this runs from 0.02 to 0.22. The channel scales apply only
        /// to multi-channel output.
        /// </summary>
        private readonly struct ThrusterProfile
        {
            public ThrusterProfile(
                string registrationName,
                float baseFrequencyPosition,
                float frequencySpan,
                float leftChannelScale,
                float rightChannelScale,
                SignalGeneratorType waveformType = SignalGeneratorType.Sin)
            {
                RegistrationName = registrationName;
                BaseFrequencyPosition = baseFrequencyPosition;
                FrequencySpan = frequencySpan;
                LeftChannelScale = leftChannelScale;
                RightChannelScale = rightChannelScale;
                WaveformType = waveformType;
            }

            public string RegistrationName { get; }
            public float BaseFrequencyPosition { get; }
            public float FrequencySpan { get; }
            public float LeftChannelScale { get; }
            public float RightChannelScale { get; }
            public SignalGeneratorType WaveformType { get; }
        }

        /// <summary>
        /// Holds the per-axis divisors and weights, the gain boost, and the exponent that
        /// GetTargets applies to the strongest axis.
        /// </summary>
        private readonly struct TelemetryNormalizationProfile
        {
            public TelemetryNormalizationProfile(float surgeScale, float swayScale, float heaveScale, float surgeWeight, float swayWeight, float heaveWeight, float gainBoost, float peakResponseGamma)
            {
                SurgeScale = surgeScale;
                SwayScale = swayScale;
                HeaveScale = heaveScale;
                SurgeWeight = surgeWeight;
                SwayWeight = swayWeight;
                HeaveWeight = heaveWeight;
                GainBoost = gainBoost;
                PeakResponseGamma = peakResponseGamma;
            }

            public float SurgeScale { get; }
            public float SwayScale { get; }
            public float HeaveScale { get; }
            public float SurgeWeight { get; }
            public float SwayWeight { get; }
            public float HeaveWeight { get; }
            public float GainBoost { get; }
            public float PeakResponseGamma { get; }
        }

        /// <summary>
        /// Mutable per-layer state used only by the loop task. It holds the oscillator, its
        /// profile, the rest frequencies captured at creation, and the smoothed gain and
        /// frequencies carried from one tick to the next. A new layer starts at its rest
        /// frequencies with zero gain.
        /// </summary>
        private sealed class ThrusterLayer
        {
            public ThrusterLayer(BassShakerOscillator generator, ThrusterProfile profile, BassShakerFrequencyPair restFrequencies)
            {
                Generator = generator;
                Profile = profile;
                RestFrequencies = restFrequencies;
                CurrentFrequencies = restFrequencies;
            }

            public BassShakerOscillator Generator { get; }
            public ThrusterProfile Profile { get; }
            public BassShakerFrequencyPair RestFrequencies { get; }
            public float CurrentGain { get; set; }
            public BassShakerFrequencyPair CurrentFrequencies { get; set; }
        }

        /// <summary>
        /// Length of one loop tick. The blend factors below are applied once per tick, so changing
        /// this changes how fast gain and pitch settle.
        /// </summary>
        private const int UpdateIntervalMs = 50;
        /// <summary>
        /// Fraction of the remaining distance covered in each tick: 45% for rising gain, 40% for
        /// falling gain and 18% for frequency. Rising from 0 toward 0.735, the gain is 0.331 after
        /// one tick and 0.513 after two.
        /// </summary>
        private const float AttackBlend = 0.45f;
        private const float ReleaseBlend = 0.40f;
        private const float FrequencyBlend = 0.18f;
        /// <summary>
        /// Used in two places: a releasing layer whose gain falls below this snaps to zero, and
        /// GetTargets treats a total contribution at or below this as silence.
        /// </summary>
        private const float SilenceThreshold = 0.002f;
        /// <summary>
        /// Both factors multiply MaxGain in GetTargets. With a telemetry multiplier of 1, a
        /// full-strength axis therefore reaches 1.21 times MaxGain before CompensateGain.
        /// </summary>
        internal const float TelemetryPeakGainFraction = 1.10f;
        internal const float ShipGainBoost = 1.10f;
        /// <summary>
        /// Side layers are hard panned: the active channel is doubled and the other is muted.
        /// </summary>
        private const float HardPanActiveChannelScale = 2.00f;
        private const float HardPanInactiveChannelScale = 0.00f;
        /// <summary>
        /// Motion samples older than 175 ms, or dated in the future, count as stale and silence the
        /// effect.
        /// </summary>
        private static readonly TimeSpan FreshTelemetryWindow = TimeSpan.FromMilliseconds(175);
        /// <summary>
        /// Scales of 1 mean raw surge, sway and heave are clamped straight to -1..1. The weights
        /// 0.40/0.40/0.20 decide how the total gain is shared when several axes act at once. A
        /// gamma below 1 lifts weak input, so a peak of 0.5 becomes about 0.61.
        /// </summary>
        private static readonly TelemetryNormalizationProfile ShipProfile = new TelemetryNormalizationProfile(
            surgeScale: 1f,
            swayScale: 1f,
            heaveScale: 1f,
            surgeWeight: 0.40f,
            swayWeight: 0.40f,
            heaveWeight: 0.20f,
            gainBoost: ShipGainBoost,
            peakResponseGamma: 0.72f);

        /// <summary>
        /// Pitch positions rise from rear to top; the left and right layers share one position and
        /// differ only in panning.
        /// </summary>
        private static readonly ThrusterProfile RearThrusters = new ThrusterProfile(
            registrationName: "shipAccelerationRearThrusters",
            baseFrequencyPosition: 0.02f,
            frequencySpan: 0.20f,
            leftChannelScale: 1.00f,
            rightChannelScale: 1.00f,
            waveformType: SignalGeneratorType.Sin);

        private static readonly ThrusterProfile ForwardThrusters = new ThrusterProfile(
            registrationName: "shipAccelerationForwardThrusters",
            baseFrequencyPosition: 0.14f,
            frequencySpan: 0.18f,
            leftChannelScale: 1.00f,
            rightChannelScale: 1.00f,
            waveformType: SignalGeneratorType.Sin);

        private static readonly ThrusterProfile LeftThrusters = new ThrusterProfile(
            registrationName: "shipAccelerationLeftThrusters",
            baseFrequencyPosition: 0.32f,
            frequencySpan: 0.16f,
            leftChannelScale: HardPanActiveChannelScale,
            rightChannelScale: HardPanInactiveChannelScale,
            waveformType: SignalGeneratorType.Sin);

        private static readonly ThrusterProfile RightThrusters = new ThrusterProfile(
            registrationName: "shipAccelerationRightThrusters",
            baseFrequencyPosition: 0.32f,
            frequencySpan: 0.16f,
            leftChannelScale: HardPanInactiveChannelScale,
            rightChannelScale: HardPanActiveChannelScale,
            waveformType: SignalGeneratorType.Sin);

        private static readonly ThrusterProfile BottomThrusters = new ThrusterProfile(
            registrationName: "shipAccelerationBottomThrusters",
            baseFrequencyPosition: 0.50f,
            frequencySpan: 0.16f,
            leftChannelScale: 1.00f,
            rightChannelScale: 1.00f,
            waveformType: SignalGeneratorType.Sin);

        private static readonly ThrusterProfile TopThrusters = new ThrusterProfile(
            registrationName: "shipAccelerationTopThrusters",
            baseFrequencyPosition: 0.62f,
            frequencySpan: 0.16f,
            leftChannelScale: 1.00f,
            rightChannelScale: 1.00f,
            waveformType: SignalGeneratorType.Sin);

        /// <summary>
        /// May be null, in which case the loop works from the default snapshot.
        /// </summary>
        private readonly Func<BassShakerTelemetrySnapshot> telemetrySnapshotProvider;
        /// <summary>
        /// Volatile, so a reader on another thread gets the latest reference the loop wrote; reset
        /// to Empty when the loop ends.
        /// </summary>
        private volatile ShipAccelerationDiagnostics _currentDiagnostics = ShipAccelerationDiagnostics.Empty;

        public ShipAccelerationEffect(IBassShakerContext context, Func<BassShakerTelemetrySnapshot> telemetrySnapshotProvider)
            : base(context)
        {
            this.telemetrySnapshotProvider = telemetrySnapshotProvider;
        }

        public ShipAccelerationDiagnostics CurrentDiagnostics => _currentDiagnostics;

        /// <summary>
        /// Keep the ship-acceleration effect running so the generators stay alive in the mixer.
        /// Gains are produced from recent ship telemetry and update every 50 ms.
        /// </summary>
        public void Start()
        {
            // Unlike the one-shot effects, this does not call Stop; it simply returns when the
            // effect is disabled or IsActive is true.
            if (!context.IsEnabled || IsActive)
            {
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            effectTask = Task.Run(async () =>
            {
                // Declared outside the try block so the finally block can release whichever layers
                // were created before a cancel or failure.
                ThrusterLayer rearThruster = null;
                ThrusterLayer forwardThruster = null;
                ThrusterLayer leftThruster = null;
                ThrusterLayer rightThruster = null;
                ThrusterLayer bottomThruster = null;
                ThrusterLayer topThruster = null;

                try
                {
                    var format = context.ShakerFormat;
                    int sampleRate = format?.SampleRate ?? 44100;
                    int channels = format?.Channels ?? 2;

                    // Each layer joins the mixer at zero gain as it is created. Only
                    // OperationCanceledException is caught below, so any other exception faults
                    // the task once the finally block has released the layers.
                    rearThruster = CreateThrusterLayer(RearThrusters, sampleRate, channels);
                    forwardThruster = CreateThrusterLayer(ForwardThrusters, sampleRate, channels);
                    leftThruster = CreateThrusterLayer(LeftThrusters, sampleRate, channels);
                    rightThruster = CreateThrusterLayer(RightThrusters, sampleRate, channels);
                    bottomThruster = CreateThrusterLayer(BottomThrusters, sampleRate, channels);
                    topThruster = CreateThrusterLayer(TopThrusters, sampleRate, channels);

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Read once per tick, so all six layers in a tick are driven from the same
                        // targets.
                        var telemetrySnapshot = telemetrySnapshotProvider?.Invoke() ?? default;
                        var targets = GetTargets(telemetrySnapshot);

                        // Each layer is given its own axis weight, so when the targets are not
                        // silent the six target gains add up to TotalGain.
                        ApplyThrusterTarget(rearThruster, targets.TotalGain, targets.TotalContribution, targets.Rear, ShipProfile.SurgeWeight);
                        ApplyThrusterTarget(forwardThruster, targets.TotalGain, targets.TotalContribution, targets.Forward, ShipProfile.SurgeWeight);
                        ApplyThrusterTarget(leftThruster, targets.TotalGain, targets.TotalContribution, targets.Left, ShipProfile.SwayWeight);
                        ApplyThrusterTarget(rightThruster, targets.TotalGain, targets.TotalContribution, targets.Right, ShipProfile.SwayWeight);
                        ApplyThrusterTarget(bottomThruster, targets.TotalGain, targets.TotalContribution, targets.Bottom, ShipProfile.HeaveWeight);
                        ApplyThrusterTarget(topThruster, targets.TotalGain, targets.TotalContribution, targets.Top, ShipProfile.HeaveWeight);

                        // A cancel during this delay throws OperationCanceledException, which
                        // leaves the loop through the catch below.
                        await Task.Delay(UpdateIntervalMs, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Requested shutdown.
                }
                finally
                {
                    CleanupThrusterLayer(rearThruster);
                    CleanupThrusterLayer(forwardThruster);
                    CleanupThrusterLayer(leftThruster);
                    CleanupThrusterLayer(rightThruster);
                    CleanupThrusterLayer(bottomThruster);
                    CleanupThrusterLayer(topThruster);
                    _currentDiagnostics = ShipAccelerationDiagnostics.Empty;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Builds one oscillator at the profile's rest frequency with zero gain. On multi-channel
        /// output it applies the profile's channel scales; mono output uses gain 1 on channel 0 and
        /// ignores the panning. The oscillator is then added to the mixer and registered under the
        /// profile's name.
        /// </summary>
        private ThrusterLayer CreateThrusterLayer(ThrusterProfile profile, int sampleRate, int channels)
        {
            var generator = new BassShakerOscillator(sampleRate, channels)
            {
                Type = profile.WaveformType
            };

            var restFrequencies = context.GetFrequenciesInRange(profile.BaseFrequencyPosition);
            generator.SetFrequencies(restFrequencies.Left, restFrequencies.Right);
            generator.SetGain(0f);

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
            return new ThrusterLayer(generator, profile, restFrequencies);
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled only in builds
        /// that define the DEBUGx symbol; in other builds the diagnostics keep their last assigned
        /// value.
        /// </summary>
        [Conditional("DEBUGx")]
        private void UpdateDiagnostics(
            ShipAccelerationTargets targets,
            ThrusterLayer rearThruster,
            ThrusterLayer forwardThruster,
            ThrusterLayer leftThruster,
            ThrusterLayer rightThruster,
            ThrusterLayer bottomThruster,
            ThrusterLayer topThruster)
        {
            _currentDiagnostics = new ShipAccelerationDiagnostics
            {
                SilentReason = targets.SilentReason,
                TotalGain = targets.TotalGain,
                TotalContribution = targets.TotalContribution,
                Rear = targets.Rear,
                Forward = targets.Forward,
                Left = targets.Left,
                Right = targets.Right,
                Bottom = targets.Bottom,
                Top = targets.Top,
                RearThruster = SnapshotLayer(rearThruster),
                ForwardThruster = SnapshotLayer(forwardThruster),
                LeftThruster = SnapshotLayer(leftThruster),
                RightThruster = SnapshotLayer(rightThruster),
                BottomThruster = SnapshotLayer(bottomThruster),
                TopThruster = SnapshotLayer(topThruster)
            };
        }

        /// <summary>
        /// Tolerates null so the finally block can pass layers that were never created.
        /// </summary>
        private void CleanupThrusterLayer(ThrusterLayer thrusterLayer)
        {
            if (thrusterLayer?.Generator == null)
            {
                return;
            }

            thrusterLayer.Generator.SetGain(0f);
            context.RemoveMixerInput(thrusterLayer.Generator);
            context.UnregisterGenerator(thrusterLayer.Generator);
        }

        /// <summary>
        /// Gives this layer its share of the tick's total gain, in proportion to its weighted
        /// magnitude. Example: with only surge at 0.5 and MaxGain 1, TotalGain is about 0.735 and
        /// TotalContribution is 0.2. The layer with magnitude 0.5 and weight 0.40 then gets 0.735 ×
        /// 0.2 / 0.2, the whole 0.735, and every other layer gets zero.
        /// </summary>
        private void ApplyThrusterTarget(ThrusterLayer thrusterLayer, float totalGain, float totalContribution, float normalizedMagnitude, float axisWeight)
        {
            if (thrusterLayer == null)
            {
                return;
            }

            float targetGain = 0f;
            if (totalGain > 0f && totalContribution > 0f && normalizedMagnitude > 0f)
            {
                float weightedAxisMagnitude = normalizedMagnitude * axisWeight;
                targetGain = totalGain * (weightedAxisMagnitude / totalContribution);
            }

            var restFrequencies = thrusterLayer.RestFrequencies;
            // While the layer is active, pitch rises with magnitude: at magnitude 0.5 the rear
            // layer aims for position 0.02 + 0.5 × 0.20 = 0.12. With no target it aims at the rest
            // frequencies, so pitch drifts back.
            if (targetGain > 0f)
            {
                float focusedFrequencyPosition = Clamp01(thrusterLayer.Profile.BaseFrequencyPosition + (normalizedMagnitude * thrusterLayer.Profile.FrequencySpan));
                restFrequencies = context.GetFrequenciesInRange(focusedFrequencyPosition);
            }

            float gainBlend = targetGain > thrusterLayer.CurrentGain ? AttackBlend : ReleaseBlend;
            thrusterLayer.CurrentGain += (targetGain - thrusterLayer.CurrentGain) * gainBlend;

            // Without this snap, release would only approach zero step by step. Falling from 0.735
            // by 40% of the remainder per tick, the gain crosses 0.002 after 12 ticks, about 600
            // ms.
            if (targetGain <= 0f && thrusterLayer.CurrentGain < SilenceThreshold)
            {
                thrusterLayer.CurrentGain = 0f;
            }

            // Each channel's frequency moves 18% of the way per tick, so pitch lags behind gain
            // and stays smooth even when the target jumps.
            var currentFrequencies = thrusterLayer.CurrentFrequencies;
            thrusterLayer.CurrentFrequencies = new BassShakerFrequencyPair(
                currentFrequencies.Left + ((restFrequencies.Left - currentFrequencies.Left) * FrequencyBlend),
                currentFrequencies.Right + ((restFrequencies.Right - currentFrequencies.Right) * FrequencyBlend));

            thrusterLayer.Generator.SetFrequencies(thrusterLayer.CurrentFrequencies.Left, thrusterLayer.CurrentFrequencies.Right);
            // CompensateGain is applied only on output; CurrentGain stays uncompensated, so the
            // smoothing works on the raw values.
            thrusterLayer.Generator.SetGain(context.CompensateGain(thrusterLayer.CurrentGain));
            context.MarkGeneratorUpdated(thrusterLayer.Generator);
        }

        private static ThrusterLayerSnapshot SnapshotLayer(ThrusterLayer layer)
        {
            if (layer == null)
            {
                return default;
            }

            // SmoothedFrequency reports only the left channel.
            return new ThrusterLayerSnapshot
            {
                SmoothedGain = layer.CurrentGain,
                SmoothedFrequency = layer.CurrentFrequencies.Left,
                LeftChannelScale = layer.Profile.LeftChannelScale,
                RightChannelScale = layer.Profile.RightChannelScale
            };
        }

        /// <summary>
        /// Gates are checked in a fixed order and the first one that fails names the silent reason,
        /// so disabled telemetry reports TelemetryDisabled even when its data is also stale.
        /// </summary>
        private ShipAccelerationTargets GetTargets(BassShakerTelemetrySnapshot snapshot)
        {
            if (!snapshot.IsTelemetryEnabled)
            {
                return ShipAccelerationTargets.SilentWith(ShipAccelerationSilentReason.TelemetryDisabled);
            }

            if (!snapshot.IsTelemetryRunning)
            {
                return ShipAccelerationTargets.SilentWith(ShipAccelerationSilentReason.TelemetryNotRunning);
            }

            if (snapshot.SuppressShipTelemetryEffects)
                return ShipAccelerationTargets.SilentWith(ShipAccelerationSilentReason.TravelStateSuppressed);

            if (!snapshot.MotionData.HasValue)
            {
                return ShipAccelerationTargets.SilentWith(ShipAccelerationSilentReason.NoMotionData);
            }

            // An SRV is recognised from VehicleClass, and from IsSrv only when the class is
            // Unknown.
            if (IsSrvSnapshot(snapshot))
            {
                return ShipAccelerationTargets.SilentWith(ShipAccelerationSilentReason.SrvGated);
            }

            var motionData = snapshot.MotionData.Value;
            var ageOfData = DateTime.UtcNow - motionData.Timestamp;
            if (ageOfData < TimeSpan.Zero || ageOfData > FreshTelemetryWindow)
            {
                return ShipAccelerationTargets.SilentWith(ShipAccelerationSilentReason.StaleData);
            }

            // Clamping happens before the split, so each direction's magnitude lies in 0..1 and at
            // most one direction per axis is nonzero.
            float normalizedSurge = Clamp(motionData.Surge / ShipProfile.SurgeScale, -1f, 1f);
            float normalizedSway = Clamp(motionData.Sway / ShipProfile.SwayScale, -1f, 1f);
            float normalizedHeave = Clamp(motionData.Heave / ShipProfile.HeaveScale, -1f, 1f);

            float forwardMagnitude = Math.Max(0f, normalizedSurge);
            float rearMagnitude = Math.Max(0f, -normalizedSurge);
            float rightMagnitude = Math.Max(0f, normalizedSway);
            float leftMagnitude = Math.Max(0f, -normalizedSway);
            float topMagnitude = Math.Max(0f, normalizedHeave);
            float bottomMagnitude = Math.Max(0f, -normalizedHeave);

            float surgePeak = forwardMagnitude + rearMagnitude;
            float swayPeak = rightMagnitude + leftMagnitude;
            float heavePeak = topMagnitude + bottomMagnitude;
            // Only the strongest axis sets the gain: surge 0.5 with sway 0.3 gives strongestAxis
            // 0.5, not 0.8. The power of 0.72 then turns 0.5 into about 0.61. A negative MaxGain
            // counts as zero.
            float strongestAxis = Math.Max(surgePeak, Math.Max(swayPeak, heavePeak));
            float emphasizedPeak = (float)Math.Pow(strongestAxis, ShipProfile.PeakResponseGamma);
            float totalGain = Clamp01(emphasizedPeak)
                              * ShipProfile.GainBoost
                              * (Math.Max(0f, context.MaxGain) * TelemetryPeakGainFraction)
                              * GetTelemetryGainMultiplier(snapshot);

            // This weighted sum is what ApplyThrusterTarget divides by. For surge 0.5 and sway 0.3
            // it is 0.2 + 0.12 = 0.32, so the surge layer takes 62.5% of the gain and the sway
            // layer 37.5%.
            float totalContribution =
                (surgePeak * ShipProfile.SurgeWeight)
                + (swayPeak * ShipProfile.SwayWeight)
                + (heavePeak * ShipProfile.HeaveWeight);

            // A heave of 0.01 on its own gives a contribution of exactly 0.002 and stays silent. A
            // MaxGain or telemetry multiplier of zero also ends up here.
            if (totalGain <= 0f || totalContribution <= SilenceThreshold)
            {
                return ShipAccelerationTargets.SilentWith(ShipAccelerationSilentReason.BelowThreshold);
            }

            // The arguments map by position onto (rear, forward, left, right, bottom, top). So
            // positive surge feeds Rear and negative surge feeds Forward; positive sway feeds Left
            // and negative sway Right; positive heave feeds Bottom and negative heave Top.
            return new ShipAccelerationTargets(
                totalGain,
                totalContribution,
                forwardMagnitude,
                rearMagnitude,
                rightMagnitude,
                leftMagnitude,
                topMagnitude,
                bottomMagnitude);
        }

        private static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        private static float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        private static bool IsSrvSnapshot(BassShakerTelemetrySnapshot snapshot)
        {
            return snapshot.VehicleClass == BassShakerTelemetryVehicleClass.Srv
                   || (snapshot.VehicleClass == BassShakerTelemetryVehicleClass.Unknown && snapshot.IsSrv);
        }

        /// <summary>
        /// For an Unknown vehicle class the snapshot's multiplier is ignored and 1 is used.
        /// Otherwise the multiplier is limited to 0..3, and a value of 0 silences the effect
        /// through the BelowThreshold gate.
        /// </summary>
        private static float GetTelemetryGainMultiplier(BassShakerTelemetrySnapshot snapshot)
        {
            if (snapshot.VehicleClass == BassShakerTelemetryVehicleClass.Unknown)
                return 1f;

            return Clamp(snapshot.TelemetryGainMultiplier, 0f, 3f);
        }
    }
}
