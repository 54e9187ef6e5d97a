/*
 * Describes an overlay's placement in 3D space: an enabled flag, width in meters, position and
 * rotation vectors, and opacity, with helpers to clamp opacity and to copy a transform.
 */
using SharpDX.Mathematics.Interop;

namespace EliteG19s.Options
{
    public class OverlayTransform
    {
        /// <summary>
        /// Minimum opacity a user may select, so the overlay can never be made
        /// completely transparent.
        /// </summary>
        public const float MinimumSafeOpacity = 0.1f;

        public static float ClampOpacity(float opacity)
        {
            // Keeps the value between 0.1 and 1.0, so for example 0 becomes 0.1, 0.5 stays 0.5 and
            // 1.5 becomes 1.0.
            return System.Math.Clamp(opacity, MinimumSafeOpacity, 1.0f);
        }

        public static OverlayTransform CreateCopy(OverlayTransform source)
        {
            // A null source gives a new transform with every default rather than throwing.
            if (source == null)
            {
                return new OverlayTransform();
            }
            // RawVector3 is a struct, so Position and Rotation are copied by value and later
            // changes to the copy never reach the source.
            return new OverlayTransform
            {
                IsEnabled = source.IsEnabled,
                WidthMeters = source.WidthMeters,
                Position = source.Position,
                Rotation = source.Rotation,
                Opacity = source.Opacity
            };
        }

        public bool IsEnabled { get; set; } = true;
        public float WidthMeters { get; set; } = 1.5f;
        public RawVector3 Position { get; set; } = new RawVector3(1.0f, 1.0f, -2.0f);
        public RawVector3 Rotation { get; set; } = new RawVector3(0f, 0f, 0f);
        public float Opacity { get; set; } = 1.0f;
    }
}
