/*
 * Two enums for the scope plugin: the drawing mode, Waveform or Lissajous, and a beat type, with
 * Mixed as a fourth value beside the three drum kinds.
 */
using AudioStreamer;
using EliteG19s.MonoScreens;
using EliteG19s.Options;
using NAudio.Dsp;
using SharpDX;
using SharpDX.Direct2D1;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

using Brush = SharpDX.Direct2D1.Brush;
using Color = SharpDX.Color;

namespace EliteG19s.Screens.AudioVisualizations;

public enum ScopeMode
{
    Waveform = 0,
    Lissajous = 1
}

public enum BeatType
{
    KickDrum = 0,
    SnareDrum = 1,
    BassDrop = 2,
    Mixed = 3
}
