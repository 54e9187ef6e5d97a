/*
 * Turns a stream of raw audio buffers into an oscilloscope-style trace with a fading afterglow,
 * drawn on a Direct2D render target. Audio callbacks append 32-bit float frames into a 512-entry
 * ring buffer, keeping the louder channel of each frame. On each prepared frame, whether from
 * AdvanceFrame or Draw, the afterglow decays, the ring buffer is resampled into 160 trace columns
 * if new samples arrived, and the previous trace is stamped into the afterglow. All state sits
 * behind one lock so audio and render callers can run concurrently. Nothing is appended or
 * prepared unless the renderer is active, enabled and not disposed.
 */
using System;
using NAudio.Wave;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace EliteG19s.MonoScreens;

internal sealed class MonoPhosphorWaveformRenderer : IDisposable
{
    private readonly object _lock = new();
    /// <summary>
    /// Ring buffer of recent samples: writeIndex is the next slot to write, and sampleCount is how
    /// many slots hold data, up to the buffer length.
    /// </summary>
    private readonly float[] samples = new float[MonoAudioVisualizationPolicy.WaveformSampleCapacity];
    private readonly float[] trace = new float[MonoAudioVisualizationPolicy.TraceColumnCount];
    /// <summary>
    /// Afterglow for each column, holding the last sample stamped there and its fading brightness
    /// level; the levels drive both drawing and HasRenderablePersistence.
    /// </summary>
    private readonly float[] persistenceSamples = new float[MonoAudioVisualizationPolicy.TraceColumnCount];
    private readonly float[] persistenceLevels = new float[MonoAudioVisualizationPolicy.TraceColumnCount];
    private int writeIndex;
    private int sampleCount;
    /// <summary>
    /// sampleSequence counts every appended frame, and renderedSampleSequence holds that count at
    /// the last resample, so a difference between them means new audio has arrived.
    /// </summary>
    private long sampleSequence;
    private long renderedSampleSequence;
    private bool active;
    private bool enabled;
    /// <summary>
    /// True while trace holds a resample that has not yet been retired into the afterglow.
    /// </summary>
    private bool traceReady;
    private bool disposedValue;

    internal bool IsActive
    {
        get
        {
            lock (_lock)
            {
                return active;
            }
        }
    }

    internal bool IsEnabled
    {
        get
        {
            lock (_lock)
            {
                return enabled;
            }
        }
    }

    internal int SampleCount
    {
        get
        {
            lock (_lock)
            {
                return sampleCount;
            }
        }
    }

    internal bool HasFreshTrace
    {
        get
        {
            lock (_lock)
            {
                return traceReady;
            }
        }
    }

    /// <summary>
    /// True while any afterglow column is still above the silence threshold.
    /// </summary>
    internal bool HasRenderablePersistence
    {
        get
        {
            lock (_lock)
            {
                for (int column = 0; column < persistenceLevels.Length; column++)
                {
                    if (persistenceLevels[column] > MonoAudioVisualizationPolicy.WaveformSilenceThreshold)
                        return true;
                }
                return false;
            }
        }
    }

    internal void Activate()
    {
        lock (_lock)
        {
            if (disposedValue)
                return;

            ClearStateCore();
            active = true;
        }
    }

    internal void Deactivate()
    {
        lock (_lock)
        {
            active = false;
            ClearStateCore();
        }
    }

    internal void SetEnabled(bool value)
    {
        lock (_lock)
        {
            if (disposedValue)
                return;

            // Setting the value it already has returns early, so the trace is not wiped.
            if (enabled == value)
                return;

            enabled = value;
            // A mode switch starts from a clean trace.
            ClearStateCore();
        }
    }

    internal void AppendAudio(WaveFormat format, ReadOnlySpan<byte> buffer)
    {
        if (format is null || buffer.IsEmpty)
            return;

        int channels = format.Channels;
        int blockAlign = format.BlockAlign;
        // Frames must split evenly into channels; stereo float has a BlockAlign of 8, giving 4
        // bytes per sample.
        if (channels <= 0 || blockAlign <= 0 || blockAlign % channels != 0)
            return;

        int bytesPerSample = blockAlign / channels;
        // Only 32-bit float samples are read; other encodings are ignored.
        if (bytesPerSample != sizeof(float))
            return;

        // A trailing partial frame is dropped.
        int frameCount = buffer.Length / blockAlign;
        if (frameCount <= 0)
            return;

        lock (_lock)
        {
            // A queued stream callback may finish after this surface ended or
            // was replaced. Do not let it make inactive visualization ready.
            if (disposedValue || !active || !enabled)
                return;

            for (int frame = 0; frame < frameCount; frame++)
            {
                int offset = frame * blockAlign;
                // Only the first two channels are read, and the second starts bytesPerSample after
                // the start of the frame.
                float left = NormalizeSample(BitConverter.ToSingle(buffer.Slice(offset, sizeof(float))));
                float right = channels > 1
                    ? NormalizeSample(BitConverter.ToSingle(
                        buffer.Slice(offset + bytesPerSample, sizeof(float))))
                    : left;

                // Keep the stronger channel rather than a mixdown of both.
                samples[writeIndex] = SelectVisualizationSample(left, right);

                // Once the ring is full it overwrites its oldest slot, and sampleCount stays at
                // 512.
                writeIndex = (writeIndex + 1) % samples.Length;
                sampleCount = Math.Min(sampleCount + 1, samples.Length);
                sampleSequence++;
            }
        }
    }

    internal void AdvanceFrame()
    {
        lock (_lock)
        {
            if (disposedValue || !active || !enabled)
                return;

            PrepareFrameCore();
        }
    }

    internal void CopyCurrentTrace(float[] target)
    {
        // The target must hold at least 160 values, and the copy is taken under the lock so it
        // reflects one consistent frame.
        if (target is null || target.Length < MonoAudioVisualizationPolicy.TraceColumnCount)
            throw new ArgumentException("The trace target is too small.", nameof(target));

        lock (_lock)
        {
            Array.Copy(trace, target, trace.Length);
        }
    }

    internal void CopyPersistenceLevels(float[] target)
    {
        if (target is null || target.Length < MonoAudioVisualizationPolicy.TraceColumnCount)
            throw new ArgumentException("The persistence target is too small.", nameof(target));

        lock (_lock)
        {
            Array.Copy(persistenceLevels, target, persistenceLevels.Length);
        }
    }

    internal void Draw(
        RenderTarget renderTarget,
        RectangleF lane,
        Brush currentBrush,
        Brush? persistenceBrush)
    {
        if (renderTarget is null || currentBrush is null)
            return;

        lock (_lock)
        {
            if (disposedValue || !active || !enabled)
                return;

            // Draw prepares a frame itself, so each Draw call decays and resamples exactly as
            // AdvanceFrame does.
            PrepareFrameCore();
            Brush wakeBrush = persistenceBrush ?? currentBrush;
            // The afterglow is drawn first so the current trace lands on top; without a
            // persistenceBrush it uses the current brush.
            DrawTrace(
                renderTarget,
                lane,
                persistenceSamples,
                persistenceLevels,
                wakeBrush);
            if (traceReady)
                DrawTrace(renderTarget, lane, trace, null, currentBrush);
        }
    }

    /// <summary>
    /// Maps column 0 to 159 across the lane width minus one, and maps the sample to y around the
    /// lane's centre line at 45% of the height per unit. For a 160x27 lane at top 12, sample 1.0
    /// lands at 25.5 - 12.15 = 13.35. The result is kept half a unit inside the lane edges.
    /// </summary>
    internal static Vector2 GetTracePoint(RectangleF laneBounds, int column, float sample)
    {
        if (column < 0 || column >= MonoAudioVisualizationPolicy.TraceColumnCount)
            throw new ArgumentOutOfRangeException(nameof(column));

        sample = NormalizeSample(sample);
        float usableWidth = Math.Max(0f, laneBounds.Width - 1f);
        // Dividing by the last column index, 159, puts the final column one unit left of the
        // lane's right edge.
        float x = laneBounds.Left + (usableWidth * column) / 159f;
        float baseline = laneBounds.Top + (laneBounds.Height / 2f);
        float halfAmplitude = Math.Max(0f, laneBounds.Height * 0.45f);
        float y = baseline - (sample * halfAmplitude);
        float top = laneBounds.Top;
        float bottom = laneBounds.Bottom;
        if (laneBounds.Height > 1f)
        {
            top += 0.5f;
            bottom -= 0.5f;
        }
        return new Vector2(x, Math.Max(top, Math.Min(bottom, y)));
    }

    private void PrepareFrameCore()
    {
        DecayPersistence(persistenceLevels);

        // When there is no new audio since the last resample, or none at all, the pending trace is
        // retired into the afterglow once at the decay factor and then marked stale, so it is not
        // drawn again.
        if (sampleSequence == renderedSampleSequence || sampleCount == 0)
        {
            if (traceReady)
            {
                for (int column = 0; column < trace.Length; column++)
                    PreserveTrace(
                        column,
                        trace,
                        persistenceSamples,
                        persistenceLevels,
                        MonoAudioVisualizationPolicy.WaveformPersistenceDecay);
            }
            // A frozen waveform must not be stamped repeatedly as new phosphor
            // while audio is paused between sample bursts.
            traceReady = false;
            return;
        }

        // Preserve the previous trace before newer samples replace it.
        for (int column = 0; column < trace.Length; column++)
        {
            if (traceReady)
            {
                PreserveTrace(
                    column, trace, persistenceSamples, persistenceLevels, 1f);
            }
        }

        // firstSample can be negative, and the modulo result is shifted back into range below;
        // writeIndex 10 with 512 samples gives -502, which maps to slot 10, the oldest.
        int firstSample = writeIndex - sampleCount;
        for (int column = 0; column < trace.Length; column++)
        {
            // Columns spread evenly over the stored samples: with 512 samples, column c reads
            // relative index c*511/159, so column 159 reads the newest sample; with a single
            // sample every column reads it.
            int relativeIndex = sampleCount <= 1
                ? 0
                : (column * (sampleCount - 1)) / (trace.Length - 1);
            int sourceIndex = (firstSample + relativeIndex) % samples.Length;
            if (sourceIndex < 0)
                sourceIndex += samples.Length;
            trace[column] = samples[sourceIndex];
            // When no trace was pending, each new column is stamped into the afterglow at full
            // level straight away.
            if (!traceReady)
                PreserveTrace(
                    column, trace, persistenceSamples, persistenceLevels, 1f);
        }
        renderedSampleSequence = sampleSequence;
        traceReady = true;
    }

    private static void PreserveTrace(
        int column,
        float[] trace,
        float[] persistenceSamples,
        float[] persistenceLevels,
        float levelMultiplier)
    {
        // A stamp raises a column's level only when it is louder, but the stored sample is
        // replaced by any stamp above silence.
        float magnitude = Math.Abs(trace[column]) * levelMultiplier;
        if (magnitude <= MonoAudioVisualizationPolicy.WaveformSilenceThreshold)
            return;
        persistenceSamples[column] = trace[column];
        persistenceLevels[column] = Math.Max(
            persistenceLevels[column],
            magnitude);
    }

    private static void DecayPersistence(float[] levels)
    {
        for (int column = 0; column < levels.Length; column++)
        {
            float next = levels[column] * MonoAudioVisualizationPolicy.WaveformPersistenceDecay;
            // Levels that decay to the threshold or below snap to zero, so
            // HasRenderablePersistence can become false.
            levels[column] = next <= MonoAudioVisualizationPolicy.WaveformSilenceThreshold ? 0f : next;
        }
    }

    private static void DrawTrace(
        RenderTarget renderTarget,
        RectangleF laneBounds,
        float[] samples,
        float[]? levels,
        Brush brush)
    {
        if (brush is null)
            return;

        // Draws 159 segments between neighbouring columns and skips a segment when both ends are
        // at or below silence. The afterglow pass judges by level, and the live pass judges by
        // sample magnitude.
        for (int column = 1; column < MonoAudioVisualizationPolicy.TraceColumnCount; column++)
        {
            float left = levels is null ? Math.Abs(samples[column - 1]) : levels[column - 1];
            float right = levels is null ? Math.Abs(samples[column]) : levels[column];
            if (Math.Max(left, right) <= MonoAudioVisualizationPolicy.WaveformSilenceThreshold)
                continue;
            renderTarget.DrawLine(
                (RawVector2)GetTracePoint(laneBounds, column - 1, samples[column - 1]),
                (RawVector2)GetTracePoint(laneBounds, column, samples[column]),
                brush,
                1f);
        }
    }

    /// <summary>
    /// Clamps the sample to the range -1 to 1 and turns NaN or infinity into 0.
    /// </summary>
    private static float NormalizeSample(float sample)
    {
        return float.IsFinite(sample)
            ? Math.Max(-1f, Math.Min(1f, sample))
            : 0f;
    }

    private static float SelectVisualizationSample(float left, float right)
    {
        // Preserve the true peak of either channel.
        return Math.Abs(left) >= Math.Abs(right) ? left : right;
    }

    private void ClearStateCore()
    {
        Array.Clear(samples, 0, samples.Length);
        Array.Clear(trace, 0, trace.Length);
        Array.Clear(persistenceSamples, 0, persistenceSamples.Length);
        Array.Clear(persistenceLevels, 0, persistenceLevels.Length);
        writeIndex = 0;
        sampleCount = 0;
        sampleSequence = 0;
        renderedSampleSequence = 0;
        traceReady = false;
    }

    /// <summary>
    /// Sets disposedValue under the lock so that later calls to Activate, SetEnabled, AppendAudio,
    /// AdvanceFrame and Draw return early.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_lock)
            {
                disposedValue = true;
                active = false;
                enabled = false;
                ClearStateCore();
            }
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
