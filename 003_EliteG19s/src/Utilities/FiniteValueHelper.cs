using SharpDX;

namespace EliteG19s.Utilities
{
    /// <summary>
    /// Shared helpers for guarding render paths against NaN/Infinity.
    /// NaN and Infinity both corrupt D2D/DXGI transforms and aspect math, so
    /// every disc/ring/scanner/layout geometry path should funnel its inputs
    /// through one of these predicates and early-return when they fail.
    /// </summary>
    internal static class FiniteValueHelper
    {
        /// <summary>
        /// Rejects NaN and both infinities. Very large finite values and subnormals still pass.
        /// </summary>
        internal static bool IsFinite(float value)
        {
            return float.IsFinite(value);
        }

        internal static bool IsFinite(double value)
        {
            return double.IsFinite(value);
        }

        internal static bool IsFinite(this Vector2 value)
        {
            return IsFinite(value.X) && IsFinite(value.Y);
        }

        internal static bool IsFinite(this Vector3 value)
        {
            return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
        }

        internal static bool IsFinite(Vector4 value)
        {
            return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z) && IsFinite(value.W);
        }

        /// <summary>
        /// Zero fails this check, so a value that passes can be used as a divisor.
        /// </summary>
        internal static bool IsFinitePositive(this float value)
        {
            return IsFinite(value) && value > 0f;
        }

        internal static bool IsFinitePositive(double value)
        {
            return IsFinite(value) && value > 0d;
        }

        /// <summary>
        /// Zero passes here, unlike IsFinitePositive. Negative zero also passes, because -0d &gt;=
        /// 0d is true.
        /// </summary>
        internal static bool IsFiniteNonNegative(double value)
        {
            return IsFinite(value) && value >= 0d;
        }
    }
}
