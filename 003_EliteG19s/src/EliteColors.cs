/*
 * Named colours as SharpDX Vector4 values whose components are on a 0–255 scale rather than 0–1,
 * with the fourth component set to 255 in every entry.
 */
using SharpDX;

namespace EliteG19s;

public static class EliteColors
{
    public static readonly Vector4 Orange = new(255, 127, 0, 255);
    public static readonly Vector4 DarkOrange = new(179, 77, 0, 255);
    public static readonly Vector4 Yellow = new(255, 176, 0, 255);
    public static readonly Vector4 Red = new(196, 6, 6, 255);
    public static readonly Vector4 DarkRed = new(102, 5, 8, 255);
    public static readonly Vector4 Black = new(0, 0, 0, 255);
    public static readonly Vector4 White = new(255, 255, 255, 255);
    public static readonly Vector4 Blue = new(0, 127, 225, 255);
    public static readonly Vector4 LightBlue = new(113, 191, 251, 255);
    public static readonly Vector4 Green = new(2, 158, 76, 255);

    /// <summary>
    /// These two near-black tones sit apart from the named palette above and are kept for
    /// background fills.
    /// </summary>
    public static readonly Vector4 Background = new(10, 8, 9, 255);
    public static readonly Vector4 BackgroundHighlight = new(29, 16, 14, 255);
}
