/*
 * Holds the Pulsar visualization's single option, a flag that turns its dual-beam mode on or off.
 */
using NAudio.Wave;
using System.Collections.Concurrent;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.DXGI;
using EliteG19s.Fonts;
using EliteG19s.Screens.Buttons;
using St = System.Threading;

namespace EliteG19s.Screens.AudioVisualizations
{
    public class PulsarOptions
    {
        public bool DualBeamMode { get; set; }
    }
}
