// Stand-in for the native Windows renderer (Direct2D bitmaps): the pixels live in a 32bpp premultiplied System.Drawing.Bitmap.

namespace SharpDX.Direct2D1
{
    public abstract class Image : Resource { }

    public class Bitmap : Image
    {
        private readonly bool ownsSurface = true;
        internal Bitmap(System.Drawing.Bitmap surface, bool ownsSurface = true) { Surface = surface; this.ownsSurface = ownsSurface; }

        public Bitmap(RenderTarget renderTarget, Size2 size, BitmapProperties bitmapProperties)
            : this(Gdi.NewSurface(size.Width, size.Height))
        {
            Factory = renderTarget?.Factory;
            rgba = bitmapProperties?.PixelFormat.Format == DXGI.Format.R8G8B8A8_UNorm;
        }

        private readonly bool rgba;

        public Bitmap(RenderTarget renderTarget, Size2 size, DataStream dataStream, int pitch, BitmapProperties bitmapProperties)
            : this(renderTarget, size, bitmapProperties) { CopyFromMemory(dataStream.DataPointer, pitch); }

        internal System.Drawing.Bitmap Surface { get; }

        public Size2F Size => new(Surface.Width, Surface.Height);

        /// <summary>Premultiplied pixels in the bitmap's format (B8G8R8A8 or R8G8B8A8), pitch bytes per row.</summary>
        public void CopyFromMemory(IntPtr pointer, int pitch) =>
            Gdi.CopyRows(Surface, new System.Drawing.Rectangle(0, 0, Surface.Width, Surface.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb, pointer, pitch, true, rgba);

        public void CopyFromMemory(byte[] memory, int pitch) =>
            Gdi.CopyRows(Surface, new System.Drawing.Rectangle(0, 0, Surface.Width, Surface.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb, memory, pitch, true, rgba);

        public static Bitmap FromWicBitmap(RenderTarget renderTarget, WIC.BitmapSource wicBitmapSource)
        {
            var image = wicBitmapSource.Image;
            var copy = Gdi.NewSurface(image.Width, image.Height);
            lock (image)
                using (var g = System.Drawing.Graphics.FromImage(copy))
                {
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(image, 0, 0, image.Width, image.Height);
                }
            return new Bitmap(copy) { Factory = renderTarget?.Factory };
        }

        protected override void Dispose(bool disposing) { if (disposing && ownsSurface) Surface.Dispose(); }
    }

    /// <summary>A bitmap over a DXGI surface (the VR texture); never reached here, as no Direct3D device is made.</summary>
    public class Bitmap1 : Bitmap
    {
        public Bitmap1(DeviceContext deviceContext, DXGI.Surface surface, BitmapProperties1 bitmapProperties)
            : base(Gdi.NewSurface(1, 1)) { }
    }
}
