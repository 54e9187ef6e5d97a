// Stand-in for the native Windows renderer (Direct2D): enums and value types the program passes around.
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct2D1
{
    public enum AntialiasMode { PerPrimitive = 0, Aliased = 1 }
    public enum TextAntialiasMode { Default = 0, Cleartype = 1, Grayscale = 2, Aliased = 3 }
    public enum BitmapInterpolationMode { NearestNeighbor = 0, Linear = 1 }
    public enum InterpolationMode { NearestNeighbor = 0, Linear = 1 }
    [Flags] public enum DrawTextOptions { None = 0, NoSnap = 1, Clip = 2 }
    public enum FigureBegin { Filled = 0, Hollow = 1 }
    public enum FigureEnd { Open = 0, Closed = 1 }
    public enum CompatibleRenderTargetOptions { None = 0, GdiCompatible = 1 }
    public enum AlphaMode { Unknown = 0, Premultiplied = 1, Straight = 2, Ignore = 3 }
    public enum RenderTargetType { Default = 0, Software = 1, Hardware = 2 }
    [Flags] public enum RenderTargetUsage { None = 0, ForceBitmapRemoting = 1, GdiCompatible = 2 }
    public enum FeatureLevel { Level_DEFAULT = 0, Level_9 = 0x9100, Level_10 = 0xa000 }
    [Flags] public enum PresentOptions { None = 0, RetainContents = 1, Immediately = 2 }
    [Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4, GdiCompatible = 8 }
    public enum DeviceContextOptions { None = 0 }
    public enum FactoryType { SingleThreaded = 0, MultiThreaded = 1 }
    public enum DashStyle { Solid = 0, Dash = 1, Dot = 2, DashDot = 3, DashDotDot = 4, Custom = 5 }
    public enum ArcSize { Small = 0, Large = 1 }
    public enum SweepDirection { CounterClockwise = 0, Clockwise = 1 }

    public struct PixelFormat
    {
        public PixelFormat(DXGI.Format format, AlphaMode alphaMode) { Format = format; AlphaMode = alphaMode; }
        public DXGI.Format Format;
        public AlphaMode AlphaMode;
    }

    public class BitmapProperties
    {
        public BitmapProperties() { }
        public BitmapProperties(PixelFormat pixelFormat) { PixelFormat = pixelFormat; }
        public PixelFormat PixelFormat;
        public float DpiX = 96, DpiY = 96;
    }

    public class BitmapProperties1 : BitmapProperties
    {
        public BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions) : base(pixelFormat)
        { DpiX = dpiX; DpiY = dpiY; BitmapOptions = bitmapOptions; }
        public BitmapOptions BitmapOptions;
    }

    public struct RenderTargetProperties
    {
        public RenderTargetProperties(PixelFormat pixelFormat) : this(RenderTargetType.Default, pixelFormat, 0, 0, RenderTargetUsage.None, FeatureLevel.Level_DEFAULT) { }
        public RenderTargetProperties(RenderTargetType type, PixelFormat pixelFormat, float dpiX, float dpiY, RenderTargetUsage usage, FeatureLevel minLevel)
        { Type = type; PixelFormat = pixelFormat; DpiX = dpiX; DpiY = dpiY; Usage = usage; MinLevel = minLevel; }
        public RenderTargetType Type;
        public PixelFormat PixelFormat;
        public float DpiX, DpiY;
        public RenderTargetUsage Usage;
        public FeatureLevel MinLevel;
    }

    public struct HwndRenderTargetProperties
    {
        public IntPtr Hwnd;
        public Size2 PixelSize;
        public PresentOptions PresentOptions;
    }

    public struct BrushProperties
    {
        public float Opacity;
        public RawMatrix3x2 Transform;
    }

    public struct Ellipse
    {
        public Ellipse(RawVector2 center, float radiusX, float radiusY) { Point = center; RadiusX = radiusX; RadiusY = radiusY; }
        public RawVector2 Point;
        public float RadiusX, RadiusY;
    }

    public struct RoundedRectangle
    {
        public RawRectangleF Rect;
        public float RadiusX, RadiusY;
    }

    public struct BezierSegment
    {
        public RawVector2 Point1, Point2, Point3;
    }

    public struct ArcSegment
    {
        public RawVector2 Point;
        public Size2F Size;
        public float RotationAngle;
        public SweepDirection SweepDirection;
        public ArcSize ArcSize;
    }

    public struct GradientStop
    {
        public float Position;
        public RawColor4 Color;
    }

    public struct RadialGradientBrushProperties
    {
        public RawVector2 Center;
        public float RadiusX, RadiusY;
    }

    public struct StrokeStyleProperties
    {
        public DashStyle DashStyle;
    }
}
