/*
 * Generates a synthetic NAudio sample stream that previews the bass shaker. In one mode it is a
 * steady sine per channel at a chosen test frequency. In the other modes the sine is shaped by a
 * pattern envelope, and its frequency sits at a fixed position between each channel's configured
 * minimum and maximum. Each Read pulls fresh settings from the provider delegate, derives a gain
 * for the pattern, and fills interleaved mono or stereo frames, muting the channel that Target
 * does not select. Phase, frame and noise state persist between reads, so the waveform stays
 * continuous across buffers. Target and tone frequencies go through Volatile so another thread can
 * change them while reads run.
 */
using System;
using System.Threading;
using NAudio.Wave;

namespace EliteG19s.BassShakerEffects;

/// <summary>
/// As an ISampleProvider, every Read fills the whole requested buffer and returns its length, so
/// the stream never signals an end.
/// </summary>
internal sealed class BassShakerTestPreview : ISampleProvider
{
    private const double TwoPi = 2.0 * Math.PI;
    /// <summary>
    /// SetFrequencies clamps tone frequencies into this range, inclusive at both ends.
    /// </summary>
    internal const int MinimumTestToneFrequencyHz = 20;
    internal const int MaximumTestToneFrequencyHz = 200;
    /// <summary>
    /// Used as the tone frequency when a non-finite value is given. It is also reused as the
    /// divisor for the burst release length in GetBurstNoiseEnvelope.
    /// </summary>
    internal const int DefaultTestToneFrequencyHz = 40;

    private readonly Func<BassShakerTestPreviewSettings> settingsProvider;
    /// <summary>
    /// Phase accumulators for the pattern modes, in radians and kept in [0, 2π).
    /// </summary>
    private double leftPhase;
    private double rightPhase;
    /// <summary>
    /// The FrequencyTone mode keeps its own phases, apart from the pattern-mode phases.
    /// </summary>
    private double leftTonePhase;
    private double rightTonePhase;
    /// <summary>
    /// Counts frames written in the pattern modes only; ReadFrequencyTone never advances it. All
    /// pattern envelopes derive their time from it.
    /// </summary>
    private long frameIndex;
    /// <summary>
    /// Held as an int rather than the enum so it can be used with Volatile.Read and Volatile.Write.
    /// </summary>
    private int target = (int)BassShakerTestPreviewTarget.Left;
    /// <summary>
    /// State of the xorshift noise generator. It must be non-zero, because xorshift maps zero to
    /// zero forever.
    /// </summary>
    private uint noiseState = 0x9E3779B9;
    /// <summary>
    /// The current burst amplitude. GetBurstNoiseEnvelope refreshes it at texture-switch points
    /// inside a burst.
    /// </summary>
    private float noiseTexture = 0.75f;
    private int leftToneFrequencyHz = DefaultTestToneFrequencyHz;
    private int rightToneFrequencyHz = DefaultTestToneFrequencyHz;

    /// <summary>
    /// Rejects formats other than mono or stereo and non-positive sample rates. The pattern check
    /// accepts any value numerically between RemapRumble and FrequencyTone. Target is assigned
    /// through its validating setter, so an invalid target throws here too.
    /// </summary>
    public BassShakerTestPreview(
        WaveFormat waveFormat,
        BassShakerTestPreviewPattern pattern,
        BassShakerTestPreviewTarget target,
        Func<BassShakerTestPreviewSettings> settingsProvider)
    {
        WaveFormat = waveFormat ?? throw new ArgumentNullException(nameof(waveFormat));
        if (waveFormat.Channels is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(waveFormat), "Only mono and stereo output are supported.");
        }

        if (waveFormat.SampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(waveFormat), "The sample rate must be positive.");
        }

        if (pattern is < BassShakerTestPreviewPattern.RemapRumble or > BassShakerTestPreviewPattern.FrequencyTone)
        {
            throw new ArgumentOutOfRangeException(nameof(pattern));
        }

        Pattern = pattern;
        this.settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
        Target = target;
    }

    public WaveFormat WaveFormat { get; }

    public BassShakerTestPreviewPattern Pattern { get; }

    /// <summary>
    /// Each value is normalized on its own: 57.5 becomes 58, NaN becomes 40, and 500 becomes 200.
    /// The new values take effect at the next FrequencyTone read, which snapshots both once per
    /// buffer.
    /// </summary>
    public void SetFrequencies(float leftFrequencyHz, float rightFrequencyHz)
    {
        Volatile.Write(ref leftToneFrequencyHz, NormalizeTestToneFrequency(leftFrequencyHz));
        Volatile.Write(ref rightToneFrequencyHz, NormalizeTestToneFrequency(rightFrequencyHz));
    }

    /// <summary>
    /// The setter accepts only Left, Both or Right. Readers capture it once per buffer, so a change
    /// lands on a buffer boundary.
    /// </summary>
    public BassShakerTestPreviewTarget Target
    {
        get => (BassShakerTestPreviewTarget)Volatile.Read(ref target);
        set
        {
            if (value != BassShakerTestPreviewTarget.Left
                && value != BassShakerTestPreviewTarget.Both
                && value != BassShakerTestPreviewTarget.Right)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            Volatile.Write(ref target, (int)value);
        }
    }

    /// <summary>
    /// AsSpan throws if offset and count fall outside the array.
    /// </summary>
    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));


    /// <summary>
    /// Settings, gain and target are captured once, so a whole buffer uses consistent values and
    /// the frequency changes only between buffers.
    /// </summary>
    public int Read(Span<float> buffer)
    {
        var settings = settingsProvider();
        var gain = GetGain(settings);
        var currentTarget = Target;
        if (Pattern == BassShakerTestPreviewPattern.FrequencyTone)
        {
            return ReadFrequencyTone(buffer, gain, currentTarget);
        }

        // Example: with a left minimum of 30 Hz, a maximum of 80 Hz and RemapRumble at 0.18, the
        // left frequency is 30 + 50 × 0.18 = 39 Hz. The phase step is then 2π × 39 / SampleRate.
        var position = GetFrequencyPosition();
        var leftPhaseStep = TwoPi * GetFrequency(settings.MinimumFrequencies.Left, settings.MaximumFrequencies.Left, position) / WaveFormat.SampleRate;
        var rightPhaseStep = TwoPi * GetFrequency(settings.MinimumFrequencies.Right, settings.MaximumFrequencies.Right, position) / WaveFormat.SampleRate;

        // The loop advances one frame per pass by stepping index by the channel count.
        for (var index = 0; index < buffer.Length; index += WaveFormat.Channels)
        {
            // The envelope is computed once per frame and shared by both channels so they swell
            // together. For RemapBurstNoise this call can also advance the noise generator.
            var patternEnvelope = GetPatternEnvelope();
            var left = GetNextSample(gain, patternEnvelope, leftPhaseStep, ref leftPhase);
            // Mono writes only the left signal and ignores Target.
            if (WaveFormat.Channels == 1)
            {
                buffer[index] = left;
                frameIndex++;
                continue;
            }

            // The right sample and its phase advance even when the right channel is muted, so
            // unmuting it resumes the same continuous wave.
            var right = GetNextSample(gain, patternEnvelope, rightPhaseStep, ref rightPhase);
            // Target Right silences the left channel, Target Left silences the right, and Both
            // passes both channels.
            buffer[index] = currentTarget == BassShakerTestPreviewTarget.Right ? 0 : left;
            // Guards a stereo buffer whose length is odd, where the last frame has no right slot.
            if (index + 1 < buffer.Length)
            {
                buffer[index + 1] = currentTarget == BassShakerTestPreviewTarget.Left ? 0 : right;
            }

            frameIndex++;
        }

        return buffer.Length;
    }

    /// <summary>
    /// Plays plain sines at the last SetFrequencies values with constant gain and no envelope.
    /// Example: 40 Hz at 48000 Hz gives a step of about 0.00524 rad per frame.
    /// </summary>
    private int ReadFrequencyTone(Span<float> buffer, float gain, BassShakerTestPreviewTarget currentTarget)
    {
        var leftFrequencyHz = Volatile.Read(ref leftToneFrequencyHz);
        var rightFrequencyHz = Volatile.Read(ref rightToneFrequencyHz);
        var leftPhaseStep = TwoPi * leftFrequencyHz / WaveFormat.SampleRate;
        var rightPhaseStep = TwoPi * rightFrequencyHz / WaveFormat.SampleRate;

        for (var index = 0; index < buffer.Length; index += WaveFormat.Channels)
        {
            var left = (float)Math.Sin(leftTonePhase) * gain;
            leftTonePhase = AdvancePhase(leftTonePhase, leftPhaseStep);
            if (WaveFormat.Channels == 1)
            {
                buffer[index] = left;
                continue;
            }

            var right = (float)Math.Sin(rightTonePhase) * gain;
            rightTonePhase = AdvancePhase(rightTonePhase, rightPhaseStep);
            buffer[index] = currentTarget == BassShakerTestPreviewTarget.Right ? 0 : left;
            if (index + 1 < buffer.Length)
            {
                buffer[index + 1] = currentTarget == BassShakerTestPreviewTarget.Left ? 0 : right;
            }
        }

        return buffer.Length;
    }

    /// <summary>
    /// Wraps the phase back below 2π so it never grows without bound over long playback. Modulo
    /// still gives the right result if one step exceeds 2π.
    /// </summary>
    private static double AdvancePhase(double phase, double phaseStep)
    {
        phase += phaseStep;
        return phase >= TwoPi ? phase % TwoPi : phase;
    }

    private static int NormalizeTestToneFrequency(float frequencyHz)
    {
        // NaN and infinities fall back to the default tone rather than being clamped.
        if (!float.IsFinite(frequencyHz))
        {
            return DefaultTestToneFrequencyHz;
        }

        var clamped = Math.Clamp(frequencyHz, MinimumTestToneFrequencyHz, MaximumTestToneFrequencyHz);
        return (int)Math.Round(clamped, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Returns the sample at the current phase and then advances it, so the very first sample of a
    /// channel is sin(0) = 0.
    /// </summary>
    private float GetNextSample(float gain, float envelope, double phaseStep, ref double channelPhase)
    {
        var sample = (float)Math.Sin(channelPhase) * envelope * gain;
        channelPhase += phaseStep;
        if (channelPhase >= TwoPi)
        {
            channelPhase %= TwoPi;
        }

        return sample;
    }

    /// <summary>
    /// Time in seconds comes from frameIndex. The acceleration patterns swell once per second
    /// between 0.2 and 1.0. SupercruiseThrottle ramps linearly from 0.2 to 1.0 over four seconds
    /// and then jumps back; at 48000 Hz, frame 96000 is halfway, giving 0.6. Any other pattern
    /// gives 0.
    /// </summary>
    private float GetPatternEnvelope()
    {
        var timeSeconds = frameIndex / (double)WaveFormat.SampleRate;
        return Pattern switch
        {
            BassShakerTestPreviewPattern.RemapRumble => 1,
            BassShakerTestPreviewPattern.RemapBurstNoise => GetBurstNoiseEnvelope(),
            BassShakerTestPreviewPattern.ShipAcceleration or BassShakerTestPreviewPattern.FighterAcceleration or BassShakerTestPreviewPattern.VesselAcceleration =>
                0.20f + 0.80f * (0.5f + 0.5f * (float)Math.Sin(TwoPi * timeSeconds)),
            BassShakerTestPreviewPattern.SrvDriveHeave => GetSrvDriveEnvelope(timeSeconds),
            BassShakerTestPreviewPattern.SupercruiseThrottle =>
                0.20f + 0.80f * (float)((frameIndex % Math.Max(1L, WaveFormat.SampleRate * 4L)) / (double)Math.Max(1L, WaveFormat.SampleRate * 4L)),
            _ => 0,
        };
    }

    /// <summary>
    /// A 2 Hz heave between 0 and 1 plus a bump that decays linearly over the first 18% of each
    /// second. The result ranges from 0.15 to 1.0. Example at t = 0: heave 0.5 and bump 1 give 0.15
    /// + 0.275 + 0.30 = 0.725.
    /// </summary>
    private float GetSrvDriveEnvelope(double timeSeconds)
    {
        var secondPhase = (frameIndex % WaveFormat.SampleRate) / (double)WaveFormat.SampleRate;
        var heave = 0.5f + 0.5f * (float)Math.Sin(TwoPi * 2.0 * timeSeconds);
        var bump = secondPhase < 0.18 ? 1f - (float)(secondPhase / 0.18) : 0f;
        return 0.15f + 0.55f * heave + 0.30f * bump;
    }

    /// <summary>
    /// Bursts repeat every half second and last a fifth of a second, with silence between them. The
    /// edges use a 10 ms linear attack and a release of SampleRate/40 frames. Example at 48000 Hz:
    /// period 24000, duration 9600, attack 480, release 1200. Frame 9000 of a burst gives a release
    /// of 600/1200 = 0.5.
    /// </summary>
    private float GetBurstNoiseEnvelope()
    {
        var sampleRate = WaveFormat.SampleRate;
        // Math.Max keeps every frame count at least 1, so the modulo below never divides by zero
        // at tiny sample rates.
        var burstPeriodFrames = Math.Max(1, sampleRate / 2L);
        var burstDurationFrames = Math.Max(1, sampleRate / 5L);
        var frameWithinBurst = (int)(frameIndex % burstPeriodFrames);
        if (frameWithinBurst >= burstDurationFrames)
        {
            return 0;
        }

        var textureSwitchFrames = Math.Max(1, sampleRate / 50L);
        if (frameIndex % textureSwitchFrames == 0)
        {
            // Picks a new burst level between 0.55 and 1.0 every fiftieth of a second while inside
            // a burst.
            noiseTexture = 0.55f + 0.45f * NextNoiseUnit();
        }

        var edgeAttack = Math.Min(1f, frameWithinBurst / (float)Math.Max(1, sampleRate / 100));
        var edgeRelease = Math.Min(1f, (burstDurationFrames - frameWithinBurst) / (float)Math.Max(1, sampleRate / DefaultTestToneFrequencyHz));
        return noiseTexture * Math.Min(edgeAttack, edgeRelease);
    }

    /// <summary>
    /// Standard 32-bit xorshift with shifts of 13, 17 and 5. It updates the shared state on each
    /// call.
    /// </summary>
    private uint NextNoiseValue()
    {
        var value = noiseState;
        value ^= value << 13;
        value ^= value >> 17;
        value ^= value << 5;
        noiseState = value;
        return value;
    }

    private float NextNoiseUnit()
    {
        // Keeps the low 24 bits and scales them so the result lies in [0, 1].
        return (NextNoiseValue() & 0x00FFFFFF) / 16777215f;
    }

    /// <summary>
    /// A non-finite or non-positive MaxGain gives 0, which silences the preview. For the remap
    /// patterns the factor is 0.1 × (4 + multiplier), capped at 1: a multiplier of 2 gives 0.6 ×
    /// maxGain, and 6 or more gives full maxGain. The telemetry patterns scale by a multiplier
    /// between 0 and 3, so they can exceed maxGain. Example for SrvDriveHeave: maxGain 1 with both
    /// multipliers at 1 gives 0.30.
    /// </summary>
    private float GetGain(BassShakerTestPreviewSettings settings)
    {
        var maxGain = NormalizeFinite(settings.MaxGain, 0);
        if (maxGain <= 0)
        {
            return 0;
        }

        return Pattern switch
        {
            BassShakerTestPreviewPattern.RemapRumble or BassShakerTestPreviewPattern.RemapBurstNoise =>
                MathF.Min(maxGain, maxGain * Math.Clamp(0.1f * (4f + NormalizeNonNegative(settings.BassRemapRumbleMultiplier)), 0f, 1f)),
            BassShakerTestPreviewPattern.FrequencyTone => maxGain,
            BassShakerTestPreviewPattern.ShipAcceleration or BassShakerTestPreviewPattern.FighterAcceleration or BassShakerTestPreviewPattern.VesselAcceleration =>
                maxGain * NormalizeTelemetryGain(settings.TelemetryGainMultiplier) * 0.60f,
            BassShakerTestPreviewPattern.SrvDriveHeave =>
                maxGain * NormalizeTelemetryGain(settings.TelemetryGainMultiplier) * NormalizeSurgeSensitivity(settings.SrvSurgeSensitivityMultiplier) * 0.30f,
            BassShakerTestPreviewPattern.SupercruiseThrottle =>
                maxGain * NormalizeTelemetryGain(settings.TelemetryGainMultiplier) * 0.22f,
            _ => 0,
        };
    }

    /// <summary>
    /// Sets where each pattern sits between the configured minimum (0) and maximum (1) frequency.
    /// These positions are fixed and not taken from settings.
    /// </summary>
    private float GetFrequencyPosition()
    {
        return Pattern switch
        {
            BassShakerTestPreviewPattern.RemapRumble => 0.18f,
            BassShakerTestPreviewPattern.RemapBurstNoise => 0.62f,
            BassShakerTestPreviewPattern.ShipAcceleration or BassShakerTestPreviewPattern.FighterAcceleration or BassShakerTestPreviewPattern.VesselAcceleration => 0.35f,
            BassShakerTestPreviewPattern.SrvDriveHeave => 0.50f,
            BassShakerTestPreviewPattern.SupercruiseThrottle => 0.82f,
            _ => 0,
        };
    }

    /// <summary>
    /// The minimum is clamped to [0, Nyquist] and the maximum to [minimum, Nyquist], so a maximum
    /// below the minimum collapses to a constant minimum frequency. Non-finite inputs fall back to
    /// 35 Hz and 65 Hz, and negative inputs become 0.
    /// </summary>
    private double GetFrequency(float minimumFrequency, float maximumFrequency, float position)
    {
        var nyquist = WaveFormat.SampleRate / 2f;
        var minimum = Math.Clamp(NormalizeFinite(minimumFrequency, 35f), 0f, nyquist);
        var maximum = Math.Clamp(NormalizeFinite(maximumFrequency, 65f), minimum, nyquist);
        return minimum + (maximum - minimum) * position;
    }

    private static float NormalizeFinite(float value, float fallback)
    {
        // Negative finite values become 0, and only non-finite values use the fallback.
        return float.IsFinite(value) ? MathF.Max(0, value) : fallback;
    }

    private static float NormalizeNonNegative(float value)
    {
        return float.IsFinite(value) ? MathF.Max(0, value) : 0;
    }

    private static float NormalizeTelemetryGain(float value)
    {
        // Non-finite values mean a neutral factor of 1; otherwise the value is limited to 0–3.
        return float.IsFinite(value) ? Math.Clamp(value, 0f, 3f) : 1f;
    }

    private static float NormalizeSurgeSensitivity(float value)
    {
        // Unlike the telemetry gain, this has a floor of 0.25, so it can reduce the SRV preview
        // but not silence it.
        return float.IsFinite(value) ? Math.Clamp(value, 0.25f, 3f) : 1f;
    }
}
