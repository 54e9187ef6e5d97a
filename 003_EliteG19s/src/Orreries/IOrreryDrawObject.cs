/*
 * Contracts for orrery drawing. Draw objects pair an OrreryBody with a position, expose
 * Initialize, Update(ticks) and Draw(camera, ticks), and are disposable. A graphics provider
 * supplies the render target, size, colours and brush and bitmap factories. Marker visuals add a
 * settable parent body, position and highlight state.
 */
using EliteG19s.MonoScreens;
using MeThreeD;
using SharpDX;
using SharpDX.Direct2D1;
using SpaceTrafficControl.Navigation;
using System;

namespace EliteG19s.Orreries;

/// <summary>
/// The values combine as flags: ShowInformation | CurrentPosition is 3, and None (0) means neither
/// is set.
/// </summary>
[Flags]
public enum HighlightTypes
{
    None = 0,
    ShowInformation = 1,
    CurrentPosition = 2
}

public interface IOrreryDrawObject : IDisposable
{
    OrreryBody Body { get; }
    Vector3 Position { get; }

    void Initialize();
    void Update(long ticks);
    void Draw(Camera camera, long ticks);
}

public interface IOrreryGraphicsProvider
{
    float MaxAlpha { get; }
    int Width { get; }
    int Height { get; }
    EliteG19s.Display Display { get; }
    RenderTarget RenderTarget { get; }
    bool IsDisplayAvailable { get; }

    Vector4 OrbitLineColor { get; }
    float OrbitLineLength { get; }
    float RingStepSize { get; }

    SolidColorBrush CreateSolidColorBrush(Color baseColor, int brightnessDelta);
    SolidColorBrush CreateSolidColorBrush(Color color);
    RadialGradientBrushWithStops CreateRadialGradientBrush(Color baseColor, int brightnessDelta);
    Color GetColor(Color baseColor, int brightnessDelta);
    Bitmap ConvertBitmap(System.Drawing.Bitmap bitmap);
}

public interface IOrreryMarkerVisual : IOrreryDrawObject
{
    OrreryDrawBody? Parent { get; set; }
    void SetPosition(Vector3 position);
    bool IsHighlighted { get; set; }
}
