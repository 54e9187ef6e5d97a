/*
 * Contract for a pluggable, disposable audio visualization. It is set up by Initialize, fed FFT
 * arrays, drawn at a position each tick, activated with options and later deactivated. It also
 * receives buttons, mouse clicks, moves and wheel events, and each of these handlers returns a
 * bool.
 */
using EliteG19s.Options;
using Calbelia;
using SharpDX;
using System;
using System.Windows.Forms;

namespace EliteG19s.Screens.AudioVisualizations;

public interface IAudioVisualizationPlugin : IDisposable
{
    bool IsDrawFooter { get; }

    void Initialize();
    void UpdateMetadata();
    void OnFftValueUpdated(float[] fftValues);
    void UpdateFrequencyIndexes();
    void Draw(Vector2 vector, long ticks);
    void OnActivated(AudioVisualizationScreenOptions options);
    void OnDeactivated();
    bool OnButton(CalbeliaButtons button);
    object GetOptions();
    bool HandleMouseClick(int x, int y);
    bool HandleMouseMove(int x, int y, MouseButtons buttons);
    bool HandleMouseWheel(int delta, int x, int y, Keys modifiers);
}
