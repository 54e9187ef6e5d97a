/*
 * Each double form divides t by d and maps the result through a curve, so that t = 0 gives b and t
 * = d gives b + c. Each float form widens its arguments to double and rounds the result back. None
 * of them clamps t, so values outside 0..d extrapolate the curve. A d of 0 divides by zero and
 * yields NaN or infinity.
 */
namespace EliteG19s.Utilities
{
    /// <summary>
    /// Tweens over time: t is the elapsed time, b the start value, c the change and d the duration
    /// (t and d in the same unit). Each has a float and a double form.
    /// </summary>
    public static class EasingFunctions
    {
        public static double LinearTween(double t, double b, double c, double d) => c * t / d + b;
        public static float LinearTween(float t, float b, float c, float d) => (float)LinearTween((double)t, b, c, d);

        public static double EaseInQuad(double t, double b, double c, double d) { t /= d; return c * t * t + b; }
        public static float EaseInQuad(float t, float b, float c, float d) => (float)EaseInQuad((double)t, b, c, d);

        public static double EaseOutQuad(double t, double b, double c, double d) { t /= d; return -c * t * (t - 2) + b; }
        public static float EaseOutQuad(float t, float b, float c, float d) => (float)EaseOutQuad((double)t, b, c, d);

        public static double EaseInOutQuad(double t, double b, double c, double d)
        {
            // Halving d makes t run 0..2: the first half accelerates up to b + c/2, the second
            // decelerates to b + c. With b = 0, c = 10 and d = 4, t = 2 gives 5 and t = 3 gives
            // 8.75.
            t /= d / 2;
            if (t < 1) return c / 2 * t * t + b;
            t--;
            return -c / 2 * (t * (t - 2) - 1) + b;
        }
        public static float EaseInOutQuad(float t, float b, float c, float d) => (float)EaseInOutQuad((double)t, b, c, d);

        public static double EaseInCubic(double t, double b, double c, double d) { t /= d; return c * t * t * t + b; }
        public static float EaseInCubic(float t, float b, float c, float d) => (float)EaseInCubic((double)t, b, c, d);

        /// <summary>
        /// Shifting t to run -1..0 mirrors the cubic ease-in, so the motion starts fast and stops
        /// gently.
        /// </summary>
        public static double EaseOutCubic(double t, double b, double c, double d) { t = t / d - 1; return c * (t * t * t + 1) + b; }
        public static float EaseOutCubic(float t, float b, float c, float d) => (float)EaseOutCubic((double)t, b, c, d);

        public static double EaseOutQuart(double t, double b, double c, double d) { t = t / d - 1; return -c * (t * t * t * t - 1) + b; }
        public static float EaseOutQuart(float t, float b, float c, float d) => (float)EaseOutQuart((double)t, b, c, d);

        public static double EaseInOutQuart(double t, double b, double c, double d)
        {
            // As in EaseInOutQuad, t spans 0..2; the second half shifts t to -2..0 before the
            // mirrored quartic.
            t /= d / 2;
            if (t < 1) return c / 2 * t * t * t * t + b;
            t -= 2;
            return -c / 2 * (t * t * t * t - 2) + b;
        }
        public static float EaseInOutQuart(float t, float b, float c, float d) => (float)EaseInOutQuart((double)t, b, c, d);

        public static double EaseInSine(double t, double b, double c, double d) => -c * Math.Cos(t / d * (Math.PI / 2)) + c + b;
        public static float EaseInSine(float t, float b, float c, float d) => (float)EaseInSine((double)t, b, c, d);

        public static double EaseOutSine(double t, double b, double c, double d) => c * Math.Sin(t / d * (Math.PI / 2)) + b;
        public static float EaseOutSine(float t, float b, float c, float d) => (float)EaseOutSine((double)t, b, c, d);

        /// <summary>
        /// The exponential only approaches 1 − 2^−10 of c at t = d, so t ≥ d returns b + c exactly.
        /// </summary>
        public static double EaseOutExpo(double t, double b, double c, double d) => t >= d ? b + c : c * (1 - Math.Pow(2, -10 * t / d)) + b;
        public static float EaseOutExpo(float t, float b, float c, float d) => (float)EaseOutExpo((double)t, b, c, d);

        /// <summary>Overshoots the target a little and settles back.</summary>
        public static double EaseOutBack(double t, double b, double c, double d)
        {
            // s sets the overshoot: with this value the curve peaks about 10 percent of c beyond
            // the target, near 42 percent of the way back from the end.
            const double s = 1.70158;
            t = t / d - 1;
            return c * (t * t * ((s + 1) * t + s) + 1) + b;
        }
        public static float EaseOutBack(float t, float b, float c, float d) => (float)EaseOutBack((double)t, b, c, d);

        /// <summary>Reaches the target and bounces on it with shrinking hops.</summary>
        public static double EaseOutBounce(double t, double b, double c, double d)
        {
            t /= d;
            // 7.5625 is 2.75 squared, so the first parabola reaches exactly b + c at t = 1/2.75.
            if (t < 1 / 2.75) return c * (7.5625 * t * t) + b;
            // Each later hop is a parabola centred in its own segment and raised to 0.75, 0.9375
            // and then 0.984375 of c, so the rebounds shrink; at t = d the last one ends exactly
            // on b + c.
            if (t < 2 / 2.75) { t -= 1.5 / 2.75; return c * (7.5625 * t * t + 0.75) + b; }
            if (t < 2.5 / 2.75) { t -= 2.25 / 2.75; return c * (7.5625 * t * t + 0.9375) + b; }
            t -= 2.625 / 2.75;
            return c * (7.5625 * t * t + 0.984375) + b;
        }
        public static float EaseOutBounce(float t, float b, float c, float d) => (float)EaseOutBounce((double)t, b, c, d);
    }
}
