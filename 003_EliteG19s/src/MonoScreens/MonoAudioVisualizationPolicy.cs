/*
 * Holds the constants and pure helpers for the audio visualization screen: the two supported modes
 * and the order they cycle in, the mapping from device buttons to playback actions, and the layout
 * rectangles. The layout helpers build on each other. Content bounds trim a strip from the bottom
 * of the display, the title takes the top of that, the visualization area fills the rest below a
 * gap, and waveform lanes split the visualization area. Every rectangle is clamped to non-negative
 * sizes, so a tiny or negative display size never yields a negative width or height.
 */
using System.Collections.Generic;
using SharpDX;

namespace EliteG19s.MonoScreens;

internal static class MonoAudioVisualizationPolicy
{
    /// <summary>
    /// Ordered list exposed through Modes; it holds the same two modes that IsSupportedMode
    /// accepts.
    /// </summary>
    private static readonly IReadOnlyList<MonoAudioVisualizationMode> modes =
    [
        MonoAudioVisualizationMode.Equalizer,
        MonoAudioVisualizationMode.PhosphorWaveform
    ];

    internal static readonly MonoAudioVisualizationMode DefaultMode =
        MonoAudioVisualizationMode.Equalizer;

    internal static readonly MonoAudioVisualizationModeSwitchRoute ModeSwitchRoute =
        MonoAudioVisualizationModeSwitchRoute.Menu;

    internal const float TitleHeight = 11f;
    internal const float VisualizationGap = 1f;
    internal const float WaveformLaneGap = 0f;
    internal const int WaveformLaneCount = 1;
    internal const int TraceColumnCount = 160;
    internal const int WaveformSampleCapacity = 512;
    /// <summary>
    /// Multiplier applied to phosphor persistence levels on each prepared frame; at 0.86 a level of
    /// 1 falls to about 0.22 after ten frames.
    /// </summary>
    internal const float WaveformPersistenceDecay = 0.86f;
    /// <summary>
    /// Magnitudes and levels at or below this value count as silence, so they are neither stamped
    /// nor drawn.
    /// </summary>
    internal const float WaveformSilenceThreshold = 0.001f;

    internal static IReadOnlyList<MonoAudioVisualizationMode> Modes => modes;

    internal static bool IsSupportedMode(MonoAudioVisualizationMode mode)
    {
        return mode is MonoAudioVisualizationMode.Equalizer or MonoAudioVisualizationMode.PhosphorWaveform;
    }

    /// <summary>
    /// Toggles between the two modes; any other value falls back to DefaultMode.
    /// </summary>
    internal static MonoAudioVisualizationMode NextMode(MonoAudioVisualizationMode mode)
    {
        return mode switch
        {
            MonoAudioVisualizationMode.Equalizer => MonoAudioVisualizationMode.PhosphorWaveform,
            MonoAudioVisualizationMode.PhosphorWaveform => MonoAudioVisualizationMode.Equalizer,
            _ => DefaultMode
        };
    }

    /// <summary>
    /// Buttons other than Up, Down, Select and Back map to Unhandled.
    /// </summary>
    internal static MonoAudioVisualizationInputAction GetInputAction(Calbelia.CalbeliaButtons button)
    {
        return button switch
        {
            Calbelia.CalbeliaButtons.Up => MonoAudioVisualizationInputAction.PreviousTrack,
            Calbelia.CalbeliaButtons.Down => MonoAudioVisualizationInputAction.NextTrack,
            Calbelia.CalbeliaButtons.Select => MonoAudioVisualizationInputAction.TogglePause,
            Calbelia.CalbeliaButtons.Back => MonoAudioVisualizationInputAction.OpenMenu,
            _ => MonoAudioVisualizationInputAction.Unhandled
        };
    }

    /// <summary>
    /// Reserves 4 units at the bottom of the display; for example, 160x43 gives a 160x39 content
    /// rectangle at the origin.
    /// </summary>
    internal static RectangleF GetContentBounds(float displayWidth, float displayHeight)
    {
        float width = System.Math.Max(0f, displayWidth);
        float height = System.Math.Max(0f, displayHeight);

        return new RectangleF(
            0f,
            0f,
            width,
            System.Math.Max(0f, height - 4f));
    }

    internal static RectangleF GetTitleBounds(float displayWidth, float displayHeight)
    {
        RectangleF content = GetContentBounds(displayWidth, displayHeight);
        return new RectangleF(
            content.Left,
            content.Top,
            content.Width,
            System.Math.Min(TitleHeight, content.Height));
    }

    internal static RectangleF GetVisualizationBounds(float displayWidth, float displayHeight)
    {
        RectangleF content = GetContentBounds(displayWidth, displayHeight);
        RectangleF title = GetTitleBounds(displayWidth, displayHeight);
        // Example: on a 160x43 display the title is 11 high, so the visualization starts at 12 and
        // is 27 high. On a display shorter than the title, the top clamps to the content bottom
        // and the height becomes zero.
        float top = System.Math.Min(content.Bottom, title.Bottom + VisualizationGap);

        return new RectangleF(
            content.Left,
            top,
            content.Width,
            System.Math.Max(0f, content.Bottom - top));
    }

    /// <summary>
    /// With one lane and no gap, lane 0 is the whole visualization area, and any other index
    /// throws.
    /// </summary>
    internal static RectangleF GetWaveformLaneBounds(float displayWidth, float displayHeight, int laneIndex)
    {
        if (laneIndex < 0 || laneIndex >= WaveformLaneCount)
        {
            throw new System.ArgumentOutOfRangeException(nameof(laneIndex));
        }

        RectangleF visualization = GetVisualizationBounds(displayWidth, displayHeight);
        float gap = System.Math.Min(WaveformLaneGap, visualization.Height);
        float laneHeight = System.Math.Max(0f, (visualization.Height - gap) / WaveformLaneCount);
        float top = visualization.Top + laneIndex * (laneHeight + gap);
        return new RectangleF(visualization.Left, top, visualization.Width, laneHeight);
    }
}
