/*
 * Scores how much consecutive frames differ. Each frame is shrunk to a fixed small size, converted
 * to an 8-bit gray buffer and compared pixel by pixel with the previous frame's buffer, the only
 * state kept between calls. ProcessFrame must be fed frames in order, and its first call only
 * primes that state and returns 0.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace EliteG19s
{
    // Simple frame difference motion detector.
    // ProcessFrame returns a value 0..1 proportional to average pixel difference between frames.
    internal class MotionDetector
    {
        private byte[] prevGray;
        /// <summary>
        /// The two-argument constructor replaces these only with positive values.
        /// </summary>
        private int w = 160; // downscale for performance
        private int h = 120;

        public MotionDetector() { }

        public MotionDetector(int width, int height)
        {
            if (width > 0) w = width;
            if (height > 0) h = height;
        }

        public float ProcessFrame(Bitmap frame)
        {
            if (frame == null) return 0f;

            using (var resized = Resize(frame, w, h))
            {
                var cur = ToGrayscale(resized);
                // w and h are fixed per instance, so every gray buffer is w*h long and indexing
                // prevGray by cur's indices stays in range.
                if (prevGray == null)
                {
                    prevGray = cur;
                    return 0f;
                }

                // Example: at 160x120 there are 19200 pixels; if each changes by 51 the sum is
                // 979200, and 979200 / (19200 * 255) gives 0.2.
                long sum = 0;
                for (int i = 0; i < cur.Length; i++)
                {
                    int d = Math.Abs(cur[i] - prevGray[i]);
                    sum += d;
                }

                // store current as prev
                prevGray = cur;

                // normalize: max diff per pixel 255 -> normalized metric
                double metric = sum / (cur.Length * 255.0);
                return (float)metric;
            }
        }

        private static Bitmap Resize(Bitmap src, int width, int height)
        {
            // Drawing into a new 24bpp bitmap also fixes the pixel format, so ToGrayscale can
            // assume three bytes per pixel in blue, green, red order.
            var dst = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(dst))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                g.DrawImage(src, 0, 0, width, height);
            }
            return dst;
        }

        private static byte[] ToGrayscale(Bitmap bmp)
        {
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            var bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // Rows are padded to a multiple of four bytes, so the stride can exceed width*3
                // and pixel offsets below use it.
                int stride = Math.Abs(bd.Stride);
                int bytes = stride * bmp.Height;
                var buffer = new byte[bytes];
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, buffer, 0, bytes);

                var gray = new byte[bmp.Width * bmp.Height];
                for (int y = 0; y < bmp.Height; y++)
                {
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        int idx = y * stride + x * 3;
                        byte b = buffer[idx + 0];
                        byte g = buffer[idx + 1];
                        byte r = buffer[idx + 2];
                        // luminance
                        gray[y * bmp.Width + x] = (byte)(0.3 * r + 0.59 * g + 0.11 * b);
                    }
                }

                return gray;
            }
            finally { bmp.UnlockBits(bd); }
        }
    }
}
