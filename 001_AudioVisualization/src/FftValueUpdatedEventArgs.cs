using System;

namespace AudioVisualization;

/// <summary>
/// One published spectrum: FftValues is the average of the channel spectra, the per-channel values and the band
/// summaries come with it.
/// </summary>
public class FftValueUpdatedEventArgs : EventArgs
{
    public FftValueUpdatedEventArgs(float[] fftValues, bool isStreamChanged)
    {
        FftValues = fftValues;
        IsStreamChanged = isStreamChanged;
    }

    public float[] FftValues { get; }

    /// <summary>True for the first spectrum after capture moved to another stream or device.</summary>
    public bool IsStreamChanged { get; }

    /// <summary>The spectrum with all channels collapsed into one, indexed by GetFrequencyIndex.</summary>
    public float[] CollapsedFftValues => FftValues;

    public float[][] ChannelFftValues { get; init; } = Array.Empty<float[]>();

    public float[][] ChannelCoarseBandAmplitudes { get; init; } = Array.Empty<float[]>();

    public float[] ChannelMidHighAverages { get; init; } = Array.Empty<float>();

    public float[] CoarseBandAmplitudes { get; init; } = Array.Empty<float>();

    public float MidHighAverage { get; init; }
}
