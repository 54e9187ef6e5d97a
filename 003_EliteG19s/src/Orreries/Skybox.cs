using System;
using System.Collections.Generic;
using System.Drawing;

namespace EliteG19s.Orreries
{
    /// <summary>
    /// Background sky for an orrery: faint stars and a hazy galactic band, drawn per display size
    /// and seeded by the system, so each system keeps the same sky. Cached per display until cleared.
    /// </summary>
    public static class Skybox
    {
        private static readonly Dictionary<Display, (long Seed, Bitmap Image)> Cache = new();

        public static Bitmap GetSkybox(Display display, OrrerySystem system)
        {
            long seed = system?.StarSystem?.Id64 ?? (system?.StarSystem?.Name ?? string.Empty).GetHashCode();
            lock (Cache)
            {
                if (Cache.TryGetValue(display, out var cached) && cached.Seed == seed)
                {
                    return cached.Image;
                }

                var image = Draw(Math.Max(1, display?.Width ?? 320), Math.Max(1, display?.Height ?? 240), new Random(unchecked((int)(seed ^ (seed >> 32)))));
                if (cached.Image != null)
                {
                    cached.Image.Dispose();
                }
                Cache[display] = (seed, image);
                return image;
            }
        }

        public static void ClearCache(Display display)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(display, out var cached))
                {
                    cached.Image?.Dispose();
                    Cache.Remove(display);
                }
            }
        }

        private static Bitmap Draw(int width, int height, Random random)
        {
            var bitmap = new Bitmap(width, height);
            using var g = Graphics.FromImage(bitmap);
            g.Clear(Color.Black);

            // A tilted band of haze crossing the sky.
            float tilt = (float)(random.NextDouble() * 60 - 30);
            g.TranslateTransform(width / 2f, height / 2f);
            g.RotateTransform(tilt);
            for (int i = 0; i < 120; i++)
            {
                float x = (float)((random.NextDouble() - 0.5) * width * 1.6);
                float y = (float)(NextGaussian(random) * height * 0.12);
                float r = (float)(random.NextDouble() * height * 0.15 + 4);
                using var haze = new SolidBrush(Color.FromArgb(6, 150, 140, 170));
                g.FillEllipse(haze, x - r, y - r, 2 * r, 2 * r);
            }
            g.ResetTransform();

            int stars = width * height / 250;
            for (int i = 0; i < stars; i++)
            {
                int brightness = (int)(40 + Math.Pow(random.NextDouble(), 3) * 215);
                using var star = new SolidBrush(Color.FromArgb(brightness, brightness, Math.Min(255, brightness + 20)));
                float size = random.NextDouble() < 0.03 ? 2f : 1f;
                g.FillRectangle(star, (float)(random.NextDouble() * width), (float)(random.NextDouble() * height), size, size);
            }
            return bitmap;
        }

        private static double NextGaussian(Random random) =>
            Math.Sqrt(-2.0 * Math.Log(1.0 - random.NextDouble())) * Math.Sin(2.0 * Math.PI * random.NextDouble());
    }
}
