// Stand-in for the native Windows renderer (WIC imaging): bitmaps, decoding, format conversion and PNG encoding
// over System.Drawing; every image is kept as a 32bpp premultiplied System.Drawing.Bitmap.
using System.Drawing.Imaging;
using SharpDX.Mathematics.Interop;

namespace SharpDX.WIC
{
    public enum BitmapCreateCacheOption { NoCache = 0, CacheOnDemand = 1, CacheOnLoad = 2 }
    public enum DecodeOptions { CacheOnDemand = 0, CacheOnLoad = 1 }

    public static class PixelFormat
    {
        public static readonly Guid Format32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
        public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
        public static readonly Guid Format32bppPRGBA = new("3cc4a650-a527-4d37-a916-3142c7ebedba");
    }

    public class ImagingFactory : StandInObject { }

    public class BitmapSource : StandInObject
    {
        private System.Drawing.Bitmap image;
        internal BitmapSource() { }
        internal BitmapSource(System.Drawing.Bitmap image, Guid format) { this.image = image; PixelFormat = format; }

        internal virtual System.Drawing.Bitmap Image => image;
        public Guid PixelFormat { get; protected set; }
        public Size2 Size => new(Image.Width, Image.Height);

        public void CopyPixels(byte[] buffer, int stride) => CopyPixels(new RawRectangle(0, 0, Image.Width, Image.Height), buffer, stride);

        // Premultiplied formats read as such, others straight; the RGBA formats get red and blue swapped.
        public void CopyPixels(RawRectangle rectangle, byte[] buffer, int stride)
        {
            var area = System.Drawing.Rectangle.FromLTRB(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
            bool straight = PixelFormat == WIC.PixelFormat.Format32bppBGRA;
            Gdi.CopyRows(Image, area, straight ? System.Drawing.Imaging.PixelFormat.Format32bppArgb : System.Drawing.Imaging.PixelFormat.Format32bppPArgb, buffer, stride, false);
            if (PixelFormat == WIC.PixelFormat.Format32bppPRGBA)
                for (int y = 0; y < area.Height; y++)
                    for (int x = 0, o = y * stride; x < area.Width; x++, o += 4)
                        (buffer[o], buffer[o + 2]) = (buffer[o + 2], buffer[o]);
        }

        protected override void Dispose(bool disposing) { if (disposing) image?.Dispose(); }
    }

    public class Bitmap : BitmapSource
    {
        public Bitmap(ImagingFactory factory, int width, int height, Guid pixelFormat, BitmapCreateCacheOption option)
            : base(Gdi.NewSurface(width, height), pixelFormat) { }
    }

    public class BitmapFrameDecode : BitmapSource
    {
        internal BitmapFrameDecode(System.Drawing.Bitmap image) : base(image, WIC.PixelFormat.Format32bppBGRA) { }
    }

    /// <summary>Decodes PNG, JPEG and the other formats System.Drawing reads; one frame.</summary>
    public class BitmapDecoder : StandInObject
    {
        private readonly System.Drawing.Bitmap image;

        public BitmapDecoder(ImagingFactory factory, Stream stream, DecodeOptions options)
        {
            using var decoded = new System.Drawing.Bitmap(stream);
            image = Gdi.NewSurface(decoded.Width, decoded.Height);
            using var g = System.Drawing.Graphics.FromImage(image);
            g.DrawImage(decoded, 0, 0, decoded.Width, decoded.Height);
        }

        public BitmapFrameDecode GetFrame(int index) => new((System.Drawing.Bitmap)image.Clone());

        protected override void Dispose(bool disposing) { if (disposing) image.Dispose(); }
    }

    public class FormatConverter : BitmapSource
    {
        private BitmapSource source;
        public FormatConverter(ImagingFactory factory) { }

        public void Initialize(BitmapSource source, Guid destinationFormat)
        {
            this.source = source;
            PixelFormat = destinationFormat;
        }

        internal override System.Drawing.Bitmap Image => source.Image;
    }

    public class WICStream : StandInObject
    {
        public WICStream(ImagingFactory factory, Stream stream) { Stream = stream; }
        internal Stream Stream { get; }
    }

    public class BitmapEncoder : StandInObject
    {
        private readonly WICStream stream;
        private readonly ImageFormat format;
        internal System.Drawing.Bitmap Frame;

        protected BitmapEncoder(WICStream stream, ImageFormat format) { this.stream = stream; this.format = format; }

        public void Commit() => Frame?.Save(stream.Stream, format);

        protected override void Dispose(bool disposing) { if (disposing) Frame?.Dispose(); }
    }

    public class PngBitmapEncoder : BitmapEncoder
    {
        public PngBitmapEncoder(ImagingFactory factory, WICStream stream) : base(stream, ImageFormat.Png) { }
    }

    public class BitmapFrameEncode : StandInObject
    {
        private readonly BitmapEncoder encoder;
        private int width, height;
        private System.Drawing.Bitmap frame;

        public BitmapFrameEncode(BitmapEncoder encoder) { this.encoder = encoder; }
        public void Initialize() { }
        public void SetSize(int width, int height) { this.width = width; this.height = height; }
        public void SetPixelFormat(ref Guid pixelFormat) { }

        public void WriteSource(BitmapSource source)
        {
            frame = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = System.Drawing.Graphics.FromImage(frame);
            lock (source.Image) g.DrawImage(source.Image, 0, 0, source.Image.Width, source.Image.Height);
        }

        public void Commit() => encoder.Frame = frame;

        protected override void Dispose(bool disposing) { if (disposing && encoder.Frame != frame) frame?.Dispose(); }
    }
}
