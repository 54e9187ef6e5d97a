namespace EliteG19s
{
    /// <summary>
    /// A colour as hue, saturation and luminosity on the 0-240 scale of the Windows colour dialog, converting to
    /// and from System.Drawing.Color. Values set outside the scale are clamped.
    /// </summary>
    public class HSLColor
    {
        private const double Scale = 240.0;
        private double hue, saturation, luminosity;
        private readonly int alpha;

        public HSLColor(System.Drawing.Color color)
        {
            hue = color.GetHue() / 360.0;
            saturation = color.GetSaturation();
            luminosity = color.GetBrightness();
            alpha = color.A;
        }

        public double Hue { get => hue * Scale; set => hue = Clamp(value); }
        public double Saturation { get => saturation * Scale; set => saturation = Clamp(value); }
        public double Luminosity { get => luminosity * Scale; set => luminosity = Clamp(value); }

        private static double Clamp(double value) => Math.Max(0, Math.Min(1, value / Scale));

        public static implicit operator HSLColor(System.Drawing.Color color) => new(color);

        public static implicit operator System.Drawing.Color(HSLColor hsl)
        {
            double q = hsl.luminosity < 0.5 ? hsl.luminosity * (1 + hsl.saturation) : hsl.luminosity + hsl.saturation - hsl.luminosity * hsl.saturation;
            double p = 2 * hsl.luminosity - q;
            int Channel(double t)
            {
                t = t < 0 ? t + 1 : t > 1 ? t - 1 : t;
                double v = t < 1 / 6.0 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6 : p;
                return (int)Math.Round(v * 255);
            }
            return System.Drawing.Color.FromArgb(hsl.alpha, Channel(hsl.hue + 1 / 3.0), Channel(hsl.hue), Channel(hsl.hue - 1 / 3.0));
        }
    }
}
