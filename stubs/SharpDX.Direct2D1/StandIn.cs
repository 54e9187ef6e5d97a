// Stand-in for the native Windows renderer (Direct2D, DirectWrite, WIC, DXGI, Direct3D11): a managed
// object in place of a native COM interface, plus the System.Drawing (GDI+) conversions the stand-in uses.
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SharpDX.Mathematics.Interop;

namespace SharpDX
{
    public abstract class StandInObject : DisposeBase
    {
        public IntPtr NativePointer => IntPtr.Zero;

        // The stand-in has no other interfaces behind an object than the ones its class gives.
        public T QueryInterface<T>() where T : class => this as T ?? (T)QueryOther(typeof(T));

        protected virtual object QueryOther(Type type) => throw new SharpDXException(Result.NoInterface);

        protected override void Dispose(bool disposing) { }
    }

    internal static class Gdi
    {
        // libgdiplus is not safe when called from several threads at once (its text goes through one shared font map),
        // and the program measures and draws text from its render and worker threads: the stand-in's text calls take this.
        public static readonly object Sync = new();

        public static System.Drawing.Color ToColor(RawColor4 c, float opacity = 1f) => System.Drawing.Color.FromArgb(
            Byte(c.A * opacity), Byte(c.R), Byte(c.G), Byte(c.B));

        static int Byte(float v) => (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);

        public static System.Drawing.RectangleF ToRect(RawRectangleF r) => System.Drawing.RectangleF.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);

        public static System.Drawing.PointF ToPoint(RawVector2 v) => new(v.X, v.Y);

        public static System.Drawing.Drawing2D.Matrix ToMatrix(RawMatrix3x2 m) => new(m.M11, m.M12, m.M21, m.M22, m.M31, m.M32);

        public static System.Drawing.Bitmap NewSurface(int width, int height) =>
            new(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppPArgb);

        // Copies rows of 32-bit pixels between memory and a bitmap; toBitmap picks the direction, swapRB
        // turns RGBA memory into the bitmap's BGRA order and back.
        public static void CopyRows(System.Drawing.Bitmap bitmap, System.Drawing.Rectangle area, PixelFormat format, IntPtr memory, int pitch, bool toBitmap, bool swapRB = false)
        {
            lock (bitmap)
            {
                var data = bitmap.LockBits(area, toBitmap ? ImageLockMode.WriteOnly : ImageLockMode.ReadOnly, format);
                try
                {
                    var row = new byte[area.Width * 4];
                    for (int y = 0; y < area.Height; y++)
                    {
                        IntPtr src = toBitmap ? memory + y * pitch : data.Scan0 + y * data.Stride;
                        IntPtr dst = toBitmap ? data.Scan0 + y * data.Stride : memory + y * pitch;
                        Marshal.Copy(src, row, 0, row.Length);
                        if (swapRB)
                            for (int i = 0; i < row.Length; i += 4) (row[i], row[i + 2]) = (row[i + 2], row[i]);
                        Marshal.Copy(row, 0, dst, row.Length);
                    }
                }
                finally { bitmap.UnlockBits(data); }
            }
        }

        public static void CopyRows(System.Drawing.Bitmap bitmap, System.Drawing.Rectangle area, PixelFormat format, byte[] memory, int pitch, bool toBitmap, bool swapRB = false)
        {
            var handle = GCHandle.Alloc(memory, GCHandleType.Pinned);
            try { CopyRows(bitmap, area, format, handle.AddrOfPinnedObject(), pitch, toBitmap, swapRB); }
            finally { handle.Free(); }
        }
    }
}
