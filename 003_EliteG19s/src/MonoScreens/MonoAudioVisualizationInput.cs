/*
 * Enums for the mono audio visualization: the action an input maps to, with Unhandled as zero, the
 * route for a mode switch, and the drawing mode.
 */
using Calbelia;
using Microsoft.Win32;
using DrawingBitmap = System.Drawing.Bitmap;

namespace EliteG19s.MonoScreens;

internal enum MonoAudioVisualizationInputAction
{
    Unhandled = 0,
    PreviousTrack = 1,
    NextTrack = 2,
    TogglePause = 3,
    OpenMenu = 4
}

internal enum MonoAudioVisualizationModeSwitchRoute
{
    Menu = 0
}

internal enum MonoAudioVisualizationMode
{
    Equalizer = 0,
    PhosphorWaveform = 1
}
