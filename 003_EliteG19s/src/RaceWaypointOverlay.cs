using System;
using System.Diagnostics;
using EliteG19s.GPS;
using EliteG19s.Options;
using EliteMotionTelemetry;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using Valve.VR;

namespace EliteG19s;

/// <summary>
/// SteamVR overlay that shows the next race waypoint as a pin on a circle of <see cref="RaceOverlayOptions.CircleRadius"/>
/// metres around the head, in the direction of the waypoint relative to the vehicle heading. The pin is drawn with
/// Direct2D into a D3D11 texture of the SteamVR display's device; it grows as the waypoint gets nearer than
/// MaxDistance and turns red while the race presentation reports a warning. Without the OpenVR runtime
/// <see cref="Initialize"/> returns false.
/// </summary>
internal sealed class RaceWaypointOverlay : IDisposable
{
    private const int TextureSize = 256;
    private const float MinimumWidthMeters = 0.15f, MaximumWidthMeters = 0.45f;
    private readonly SharpDX.Direct3D11.Device? device;
    private readonly RaceOverlayOptions options;
    private readonly RawColor4 iconColor;
    private Texture2D? texture;
    private SharpDX.Direct2D1.Factory? factory;
    private RenderTarget? renderTarget;
    private ulong handle;
    private bool warning, disposed;

    public RaceWaypointOverlay(SharpDX.Direct3D11.Device? device, RaceOverlayOptions options)
    {
        this.device = device;
        this.options = options ?? new RaceOverlayOptions();
        try { iconColor = Display.ParseHexColor(this.options.IconColor); }
        catch (Exception) { iconColor = SharpDXExtensions.ToSharpDXColor(EliteColors.Orange); }
    }

    public bool IsVisible { get; private set; }

    public bool Initialize()
    {
        CVROverlay? overlay = OpenVR.Overlay;
        if (disposed || overlay == null || device == null)
            return false;
        try
        {
            EVROverlayError error = overlay.CreateOverlay("EliteG19s.RaceWaypoint", "EliteG19s race waypoint", ref handle);
            if (error != EVROverlayError.None)
            {
                Trace.TraceWarning("[RaceWaypoint] CreateOverlay failed: " + overlay.GetOverlayErrorNameFromEnum(error));
                handle = 0;
                return false;
            }
            texture = new Texture2D(device, new Texture2DDescription
            {
                Width = TextureSize, Height = TextureSize, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
            });
            factory = new SharpDX.Direct2D1.Factory();
            using (Surface surface = texture.QueryInterface<Surface>())
                renderTarget = new RenderTarget(factory, surface, new RenderTargetProperties(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied)));
            DrawMarker();
            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[RaceWaypoint] Overlay setup failed: " + ex.Message);
            ReleaseResources();
            return false;
        }
    }

    public void Show()
    {
        if (disposed || handle == 0) return;
        OpenVR.Overlay?.ShowOverlay(handle);
        IsVisible = true;
    }

    public void Hide()
    {
        if (handle != 0) OpenVR.Overlay?.HideOverlay(handle);
        IsVisible = false;
    }

    public void UpdatePresentation(RacePresentationModel? presentation)
    {
        bool nowWarning = presentation != null && (presentation.IsTimerCritical || presentation.Urgency >= RacePresentationUrgency.Warning);
        if (nowWarning == warning) return;
        warning = nowWarning;
        DrawMarker();
    }

    /// <summary>Places the pin around <paramref name="head"/> at the waypoint's bearing relative to the heading (radians), facing the head; the attitude is not needed in VR.</summary>
    public void UpdatePosition(double heading, double bearing, double distance, Vector3 head, MotionAttitude? attitude)
    {
        CVROverlay? overlay = OpenVR.Overlay;
        if (disposed || handle == 0 || overlay == null || double.IsNaN(bearing) || double.IsNaN(heading)) return;
        float angle = (float)(bearing - heading);
        float radius = options.CircleRadius > 0 ? options.CircleRadius : 2f;
        Vector3 position = head + new Vector3((float)Math.Sin(angle), 0f, -(float)Math.Cos(angle)) * radius;
        Quaternion rotation = OpenVRTransformHelpers.LookRotation(head - position, Vector3.UnitY);
        HmdMatrix34_t matrix = OpenVRTransformHelpers.FromPositionAndQuaternion(position, rotation);
        float span = Math.Max(1f, options.MaxDistance - options.MinDistance);
        float nearness = 1f - MathUtil.Clamp(((float)distance - options.MinDistance) / span, 0f, 1f);
        overlay.SetOverlayWidthInMeters(handle, MathUtil.Lerp(MinimumWidthMeters, MaximumWidthMeters, nearness));
        overlay.SetOverlayTransformAbsolute(handle, ETrackingUniverseOrigin.TrackingUniverseStanding, ref matrix);
    }

    private void DrawMarker()
    {
        CVROverlay? overlay = OpenVR.Overlay;
        if (renderTarget == null || texture == null || overlay == null) return;
        float c = TextureSize / 2f;
        renderTarget.BeginDraw();
        try
        {
            renderTarget.Clear(new RawColor4(0, 0, 0, 0));
            using var fill = new SolidColorBrush(renderTarget, warning ? SharpDXExtensions.ToSharpDXColor(EliteColors.Red) : iconColor);
            using var inner = new SolidColorBrush(renderTarget, new RawColor4(1, 1, 1, 1));
            using (var path = new PathGeometry(factory))
            {
                using (GeometrySink sink = path.Open())
                {
                    sink.BeginFigure(new RawVector2(c, c + 90), FigureBegin.Filled);
                    sink.AddLine(new RawVector2(c - 45, c - 10));
                    sink.AddArc(new ArcSegment { Point = new RawVector2(c + 45, c - 10), Size = new Size2F(55, 55), SweepDirection = SweepDirection.Clockwise, ArcSize = ArcSize.Large });
                    sink.EndFigure(FigureEnd.Closed);
                    sink.Close();
                }
                renderTarget.FillGeometry(path, fill);
            }
            renderTarget.FillEllipse(new Ellipse(new RawVector2(c, c - 30), 18, 18), inner);
        }
        finally
        {
            renderTarget.EndDraw();
        }
        var vrTexture = new Texture_t { handle = texture.NativePointer, eType = ETextureType.DirectX, eColorSpace = EColorSpace.Auto };
        overlay.SetOverlayTexture(handle, ref vrTexture);
    }

    private void ReleaseResources()
    {
        renderTarget?.Dispose();
        renderTarget = null;
        factory?.Dispose();
        factory = null;
        texture?.Dispose();
        texture = null;
        if (handle != 0) OpenVR.Overlay?.DestroyOverlay(handle);
        handle = 0;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        IsVisible = false;
        ReleaseResources();
    }
}
