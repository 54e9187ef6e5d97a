/*
 * Turns a BGRA pixel buffer into pure black or white in place, using the quantizer's per-pixel
 * dark test with each pixel's coordinates, and makes every pixel opaque.
 */
using System;
using Calbelia;

namespace EliteG19s
{
    internal static class DebugCalbeliaMonoPreviewPolicy
    {
        internal static void QuantizeBgraInPlace(byte[] pixels, int width, int height)
        {
            if (pixels == null || width <= 0 || height <= 0)
            {
                return;
            }

            // Clamps both loops to the buffer. For example, width 4 and height 3 with a 40-byte
            // buffer give maxX 4 and maxY 40/16 = 2 rows.
            int maxX = Math.Min(width, pixels.Length / 4);
            int maxY = Math.Min(height, pixels.Length / (width * 4));
            for (int y = 0; y < maxY; y++)
            {
                int rowStart = y * width * 4;
                for (int x = 0; x < maxX; x++)
                {
                    int index = rowStart + (x * 4);
                    // Passes x and y so the dark decision can depend on position as well as color.
                    bool dark = CalbeliaMonoFrameQuantizer.IsDarkPixel(
                        pixels[index],
                        pixels[index + 1],
                        pixels[index + 2],
                        x,
                        y);
                    byte value = dark ? (byte)0 : (byte)255;
                    pixels[index] = value;
                    pixels[index + 1] = value;
                    pixels[index + 2] = value;
                    pixels[index + 3] = 255;
                }
            }
        }

    }
}
