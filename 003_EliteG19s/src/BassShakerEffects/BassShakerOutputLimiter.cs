/*
 * Wraps a float sample source and limits every block it reads in place, so output stays under a
 * safety ceiling clamped to 0.05..1. Mono samples over the ceiling are each scaled down to it. For
 * two or more channels, the first two samples of each frame are split into mid and side, and the
 * mid is compressed harder as the signal turns directional. The frame is then limited with
 * headroom reserved for the side and scaled uniformly if it is still over. If that limiting
 * creates or flips the quiet channel of a nearly one-sided input, the frame is instead scaled
 * uniformly from its input.
 */
using System;
using NAudio.Wave;

namespace EliteG19s.BassShakerEffects;

/// <summary>
/// Per-channel peak levels; IsMono and IsStereo both read false for any channel count other than 1
/// or 2.
/// </summary>
internal readonly struct BassShakerOutputLevelSnapshot
{
    internal BassShakerOutputLevelSnapshot(int channelCount, float monoPeak, float leftPeak, float rightPeak)
    {
        ChannelCount = channelCount;
        MonoPeak = monoPeak;
        LeftPeak = leftPeak;
        RightPeak = rightPeak;
    }

    internal int ChannelCount { get; }
    internal bool IsMono => ChannelCount == 1;
    internal bool IsStereo => ChannelCount == 2;
    internal float MonoPeak { get; }
    internal float LeftPeak { get; }
    internal float RightPeak { get; }
}

internal sealed class BassShakerOutputLimiter : ISampleProvider
{
    private const float MinimumCeiling = 0.05f;
    internal const float DefaultSafetyCeiling = 0.96f;
    /// <summary>
    /// Side magnitude, as a fraction of the ceiling, at which side influence reaches its full value
    /// of 1.
    /// </summary>
    private const float DirectionalSideActivation = 0.18f;
    /// <summary>
    /// Mid levels, as fractions of the ceiling, above which compression starts; directional
    /// activity blends from the centered value toward the lower directional one.
    /// </summary>
    private const float MidCompressionThresholdCentered = 0.82f;
    private const float MidCompressionThresholdDirectional = 0.64f;
    private const float MidCompressionBaseReduction = 0.18f;
    private const float MidCompressionExtraReduction = 0.24f;
    private const float DirectionalReserveBase = 0.16f;
    private const float DirectionalReserveExtra = 0.18f;
    private const float NearHardPanRatio = 0.25f;

    private readonly ISampleProvider source;
    private readonly float safetyCeiling;
    /// <summary>
    /// Volatile so a reader on another thread sees the latest diagnostics reference; it starts as
    /// Inactive.
    /// </summary>
    private volatile BassShakerOutputMixDiagnostics currentDiagnostics = BassShakerOutputMixDiagnostics.Inactive;

    public BassShakerOutputLimiter(ISampleProvider source, float safetyCeiling = DefaultSafetyCeiling)
    {
        this.source = source ?? throw new ArgumentNullException(nameof(source));
        // Out-of-range ceilings are pulled into 0.05..1 rather than rejected.
        this.safetyCeiling = Math.Clamp(safetyCeiling, MinimumCeiling, 1f);
    }

    public WaveFormat WaveFormat => source.WaveFormat;

    public BassShakerOutputMixDiagnostics CurrentDiagnostics => currentDiagnostics;

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));


    public int Read(Span<float> buffer)
    {
        // The count from the source is returned unchanged, and only that many samples are
        // processed; a null wave format is treated as one channel.
        int samples = source.Read(buffer);
        int channels = Math.Max(1, WaveFormat?.Channels ?? 1);
        if (samples <= 0)
        {
            return samples;
        }

        if (channels == 1)
        {
            ProcessMono(buffer.Slice(0, samples));
            return samples;
        }

        ProcessStereo(buffer.Slice(0, samples), channels);
        return samples;
    }

    internal static BassShakerStereoMixFrame ProcessStereoFrame(float left, float right, float safetyCeiling)
    {
        // Clamped again because this static method can be called directly with any ceiling.
        float ceiling = Math.Clamp(safetyCeiling, MinimumCeiling, 1f);
        float inputMid = (left + right) * 0.5f;
        float mid = (left + right) * 0.5f;
        float side = (left - right) * 0.5f;
        float midMagnitude = Math.Abs(mid);
        float sideMagnitude = Math.Abs(side);
        float totalMagnitude = midMagnitude + sideMagnitude;
        // Share of level carried by the side, from 0 when centered to 1 when the channels are
        // equal and opposite; near-silent frames count as 0.
        float directionality = totalMagnitude > 0.0001f ? sideMagnitude / totalMagnitude : 0f;

        float sideInfluence = Math.Clamp(sideMagnitude / Math.Max(ceiling * DirectionalSideActivation, 0.0001f), 0f, 1f);
        // A strong side signal counts as at least half active even when the mid dominates.
        float directionalActivity = Math.Max(directionality, sideInfluence * 0.5f);
        float midScale = 1f;
        if (directionalActivity > 0f && midMagnitude > 0f)
        {
            // Example with left 1, right 0.8 and ceiling 0.96: mid 0.9, side 0.1, activity about
            // 0.289, threshold about 0.737, overshoot about 0.221 and reduction about 0.249, so
            // midScale is about 0.945 and the output is about 0.95 and 0.75, under the ceiling
            // with no limiting.
            float threshold = Lerp(MidCompressionThresholdCentered, MidCompressionThresholdDirectional, directionalActivity) * ceiling;
            if (midMagnitude > threshold)
            {
                float overshoot = Math.Clamp((midMagnitude - threshold) / Math.Max(threshold, 0.0001f), 0f, 1f);
                float reduction = MidCompressionBaseReduction + MidCompressionExtraReduction * directionalActivity;
                midScale = 1f - overshoot * reduction;
                mid *= midScale;
                midMagnitude = Math.Abs(mid);
            }
        }

        float limiterScale = 1f;
        bool ceilingApplied = false;
        float requiredLevel = midMagnitude + sideMagnitude;
        if (requiredLevel > ceiling)
        {
            // Reserve headroom for the directional side channel before limiting the mid.
            float sideReserve = Math.Min(sideMagnitude, ceiling * (DirectionalReserveBase + DirectionalReserveExtra * directionalActivity));
            // The side keeps up to its reserve, and the mid is cut to whatever remains of the
            // ceiling.
            float midAllowance = Math.Max(0f, ceiling - sideReserve);
            if (midMagnitude > midAllowance && midMagnitude > 0f)
            {
                float reservationScale = midAllowance / midMagnitude;
                limiterScale = Math.Min(limiterScale, reservationScale);
                mid *= reservationScale;
                midMagnitude = Math.Abs(mid);
                ceilingApplied = true;
            }

            requiredLevel = midMagnitude + sideMagnitude;
            if (requiredLevel > ceiling && requiredLevel > 0f)
            {
                // Example with left 1, right 0 and ceiling 0.96: mid and side are both 0.5, the
                // reservation leaves the mid untouched, and the sum 1.0 is scaled by 0.96, giving
                // 0.96 and 0.
                float uniformScale = ceiling / requiredLevel;
                limiterScale = Math.Min(limiterScale, uniformScale);
                mid *= uniformScale;
                side *= uniformScale;
                ceilingApplied = true;
            }
        }

        float limitedLeft = mid + side;
        float limitedRight = mid - side;
        // Mid/side limiting on a nearly one-sided frame can create or flip the sign of the quiet
        // channel; in that case both inputs are scaled by one factor instead.
        if (ShouldPreserveOneSidedInvariant(left, right, limitedLeft, limitedRight, ceilingApplied))
        {
            return CreateUniformStereoFrame(left, right, ceiling, ceilingApplied, inputMid);
        }

        return new BassShakerStereoMixFrame(limitedLeft, limitedRight, midScale, limiterScale, ceilingApplied);
    }

    private void ProcessMono(Span<float> buffer)
    {
        float peak = 0f;
        float minLimiterScale = 1f;
        int ceilingHitCount = 0;

        for (int i = 0; i < buffer.Length; i++)
        {
            float sample = buffer[i];
            float magnitude = Math.Abs(sample);
            // Each sample is scaled only when it is over the ceiling, so quieter samples pass
            // unchanged.
            if (magnitude > safetyCeiling && magnitude > 0f)
            {
                float scale = safetyCeiling / magnitude;
                sample *= scale;
                minLimiterScale = Math.Min(minLimiterScale, scale);
                ceilingHitCount++;
            }

            buffer[i] = sample;
            peak = Math.Max(peak, Math.Abs(sample));
        }

    }

    private void ProcessStereo(Span<float> buffer, int channels)
    {
        float peakLeft = 0f;
        float peakRight = 0f;
        float peakMid = 0f;
        float peakSide = 0f;
        float midScaleTotal = 0f;
        float minLimiterScale = 1f;
        int ceilingHitCount = 0;
        int frames = 0;

        // Only the first two channels of each frame are limited, and any extra channels are left
        // as read; a trailing lone sample is skipped by the i + 1 check.
        for (int i = 0; i + 1 < buffer.Length; i += channels)
        {
            int leftIndex = i;
            int rightIndex = i + 1;
            float inputLeft = buffer[leftIndex];
            float inputRight = buffer[rightIndex];
            BassShakerStereoMixFrame frame = ProcessStereoFrame(inputLeft, inputRight, safetyCeiling);

            buffer[leftIndex] = frame.Left;
            buffer[rightIndex] = frame.Right;

            peakLeft = Math.Max(peakLeft, Math.Abs(frame.Left));
            peakRight = Math.Max(peakRight, Math.Abs(frame.Right));
            peakMid = Math.Max(peakMid, Math.Abs((frame.Left + frame.Right) * 0.5f));
            peakSide = Math.Max(peakSide, Math.Abs((frame.Left - frame.Right) * 0.5f));
            midScaleTotal += frame.MidScale;
            minLimiterScale = Math.Min(minLimiterScale, frame.LimiterScale);
            if (frame.CeilingApplied)
            {
                ceilingHitCount++;
            }
            frames++;
        }

    }

    [System.Diagnostics.Conditional("DEBUGx")]
    private void UpdateDiagnostics(
        bool isRunning,
        float peakLeft,
        float peakRight,
        float peakMid,
        float peakSide,
        float averageMidScale,
        float minLimiterScale,
        int ceilingHitCount)
    {
        currentDiagnostics = new BassShakerOutputMixDiagnostics(
            isRunning,
            peakLeft,
            peakRight,
            peakMid,
            peakSide,
            averageMidScale,
            minLimiterScale,
            ceilingHitCount);
    }

    private static float Lerp(float start, float end, float amount)
    {
        // The amount is clamped, so results stay between start and end.
        return start + (end - start) * Math.Clamp(amount, 0f, 1f);
    }

    private static bool ShouldPreserveOneSidedInvariant(
        float inputLeft,
        float inputRight,
        float outputLeft,
        float outputRight,
        bool ceilingApplied)
    {
        if (!ceilingApplied)
        {
            return false;
        }

        float inputLeftMagnitude = Math.Abs(inputLeft);
        float inputRightMagnitude = Math.Abs(inputRight);
        float inputPeak = Math.Max(inputLeftMagnitude, inputRightMagnitude);
        if (inputPeak <= 0.0001f)
        {
            return false;
        }

        // Inputs with opposite signs are not one-sided, so they keep the mid/side result.
        if (Math.Sign(inputLeft) != 0 && Math.Sign(inputRight) != 0 && Math.Sign(inputLeft) != Math.Sign(inputRight))
        {
            return false;
        }

        float inputQuietMagnitude = Math.Min(inputLeftMagnitude, inputRightMagnitude);
        float quietRatio = inputQuietMagnitude / inputPeak;
        // Only frames whose quiet channel is at most a quarter of the loud one count as near
        // hard-panned.
        if (quietRatio > NearHardPanRatio)
        {
            return false;
        }

        bool leftDominant = inputLeftMagnitude >= inputRightMagnitude;
        float quietInput = leftDominant ? inputRight : inputLeft;
        float quietOutput = leftDominant ? outputRight : outputLeft;
        // A silent quiet input must stay silent, and any output above the noise floor triggers the
        // uniform fallback.
        if (Math.Abs(quietInput) <= 0.0001f)
        {
            return Math.Abs(quietOutput) > 0.0001f;
        }

        return Math.Sign(quietInput) != Math.Sign(quietOutput);
    }

    private static BassShakerStereoMixFrame CreateUniformStereoFrame(
        float inputLeft,
        float inputRight,
        float ceiling,
        bool ceilingApplied,
        float inputMid)
    {
        float peak = Math.Max(Math.Abs(inputLeft), Math.Abs(inputRight));
        if (peak <= 0.0001f)
        {
            return new BassShakerStereoMixFrame(inputLeft, inputRight, 1f, 1f, ceilingApplied);
        }

        // Example: left 1.2, right 0.1 and ceiling 0.96 give a scale of 0.8, an output of 0.96 and
        // 0.08, and a reported midScale of 0.8.
        float uniformScale = Math.Min(1f, ceiling / peak);
        float left = inputLeft * uniformScale;
        float right = inputRight * uniformScale;
        float midAfter = (left + right) * 0.5f;
        float midScale = Math.Abs(inputMid) > 0.0001f ? Math.Abs(midAfter) / Math.Abs(inputMid) : 1f;

        return new BassShakerStereoMixFrame(left, right, midScale, uniformScale, ceilingApplied || uniformScale < 1f);
    }
}
