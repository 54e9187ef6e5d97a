// Stand-in for the native Windows renderer (Direct2D effects): the colour matrix effect applied with a System.Drawing ColorMatrix.
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct2D1.Effects
{
    public abstract class Effect : Resource
    {
        protected Image input;
        public void SetInput(int index, Image input, bool invalidate) => this.input = input;
        internal abstract void Draw(DeviceContext context, InterpolationMode interpolationMode);
    }

    public class ColorMatrix : Effect
    {
        public ColorMatrix(DeviceContext context) { Factory = context.Factory; }

        public RawMatrix5x4 Matrix { get; set; } = new() { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

        // Direct2D multiplies the straight (unpremultiplied) colour row [r g b a 1] by the 5x4 matrix, as GDI+ does.
        internal override void Draw(DeviceContext context, InterpolationMode interpolationMode)
        {
            if (input is not Bitmap bitmap) return;
            var m = Matrix;
            var cm = new System.Drawing.Imaging.ColorMatrix(new[]
            {
                new[] { m.M11, m.M12, m.M13, m.M14, 0f }, new[] { m.M21, m.M22, m.M23, m.M24, 0f },
                new[] { m.M31, m.M32, m.M33, m.M34, 0f }, new[] { m.M41, m.M42, m.M43, m.M44, 0f },
                new[] { m.M51, m.M52, m.M53, m.M54, 1f },
            });
            var size = new System.Drawing.RectangleF(0, 0, bitmap.Surface.Width, bitmap.Surface.Height);
            context.DrawSurface(bitmap.Surface, size, size, 1f, cm,
                interpolationMode == InterpolationMode.NearestNeighbor ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.Bilinear);
        }
    }
}
