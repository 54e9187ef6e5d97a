/*
 * Maps orrery world positions and bodies to pixel coordinates on a frame of a given size. The
 * constructor clamps the frame size and passes the camera through
 * OrreryViewportCalculator.SanitizeCameraInput. It then builds a right-handed look-at view whose
 * up vector is rotated by yaw, pitch and roll, adds a 60-degree perspective, and keeps the product
 * as one matrix. IsFinite records whether all sixteen elements of that matrix are finite. Every
 * projection method runs through that matrix, and whenever the matrix or a result is not finite it
 * sets all outputs to NaN, so callers test for NaN.
 */
using System;
using System.Runtime.CompilerServices;
using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.Orreries
{
    internal readonly struct OrreryFrameProjection
    {
        /// <summary>
        /// View times projection, built once in the constructor so each projection is a single
        /// transform.
        /// </summary>
        private readonly Matrix transform;
        private readonly float halfWidth;
        private readonly float halfHeight;

        /// <summary>
        /// Same as the full constructor, with no camera rotation and a far plane of 500.
        /// </summary>
        internal OrreryFrameProjection(float width, float height, OrreryCameraPose camera)
            : this(width, height, camera, Vector3.Zero, 500f) { }

        internal OrreryFrameProjection(float width, float height, OrreryCameraPose camera, Vector3 cameraRotation, float farPlane = 500f)
        {
            Width = SanitizeDimension(width);
            Height = SanitizeDimension(height);
            halfWidth = Width / 2f;
            halfHeight = Height / 2f;
            OrreryCameraPose safeCamera = OrreryViewportCalculator.SanitizeCameraInput(camera.Position, camera.Target, 0.25f, 499f, null);
            Matrix rotation = Matrix.RotationYawPitchRoll(cameraRotation.Y, cameraRotation.X, cameraRotation.Z);
            Vector3 upDirection = Vector3.TransformCoordinate(Vector3.UnitY, rotation);
            // A rotation that yields a NaN up vector or a near-zero one (length squared under
            // 1e-6) falls back to plain Y-up, so LookAtRH still gets a usable axis.
            if (!FiniteValueHelper.IsFinite(upDirection) || upDirection.LengthSquared() < 1e-6f) { upDirection = Vector3.UnitY; }
            Matrix view = Matrix.LookAtRH(safeCamera.Position, safeCamera.Target, upDirection);
            // The aspect is Width / Height, and both are at least 1. A far plane that is not
            // finite, or not beyond the 0.1 near plane, reverts to 500.
            Matrix projection = Matrix.PerspectiveFovRH(MathUtil.DegreesToRadians(60f), Width / Height, 0.1f,
                FiniteValueHelper.IsFinite(farPlane) && farPlane > 0.1f ? farPlane : 500f);
            // SharpDX multiplies row vectors, so the view is applied before the projection.
            transform = view * projection;
            IsFinite = IsFiniteMatrix(transform);
        }

        internal float Width { get; }
        internal float Height { get; }
        internal bool IsFinite { get; }

        internal void ProjectBody(OrreryDrawBody body, out float centerX, out float centerY, out float visibleRadius, out float depth)
        {
            // A null body or mesh still reaches ProjectBodyAt, which returns all NaN for it.
            ProjectBodyAt(body, body?.Mesh?.Position ?? Vector3.Zero, out centerX, out centerY, out visibleRadius, out depth);
        }

        internal void ProjectBodyAt(OrreryDrawBody body, Vector3 position, out float centerX, out float centerY, out float visibleRadius, out float depth)
        {
            if (!IsFinite || body?.Mesh == null)
            {
                centerX = centerY = visibleRadius = depth = float.NaN;
                return;
            }

            float radius = body.VisualRadius;
            // A negative or non-finite radius becomes 0, so the body projects as a point with a
            // visibleRadius of 0.
            if (!FiniteValueHelper.IsFinite(radius) || radius < 0f) { radius = 0f; }
            // The mesh rotation is applied first, then the move to position, then view and
            // projection, so the radius offsets below follow the body's own axes.
            Matrix local = body.Mesh.Rotation * Matrix.Translation(position) * transform;
            Vector3 projectedCenter = Vector3.TransformCoordinate(Vector3.Zero, local);
            // Offsetting along each rotated local axis and keeping the largest projected distance
            // gives the widest on-screen extent. A single axis could point almost straight at the
            // camera and shrink to nearly nothing.
            Vector3 projectedX = Vector3.TransformCoordinate(new Vector3(radius, 0f, 0f), local);
            Vector3 projectedY = Vector3.TransformCoordinate(new Vector3(0f, radius, 0f), local);
            Vector3 projectedZ = Vector3.TransformCoordinate(new Vector3(0f, 0f, radius), local);
            // Projected X and Y are scaled by the full size and shifted by half of it, with Y
            // negated because screen rows grow downward. For a 320 by 240 frame, a projected
            // (0.25, 0.25) lands at x = 80 + 160 = 240 and y = -60 + 120 = 60.
            centerX = projectedCenter.X * Width + halfWidth;
            centerY = -projectedCenter.Y * Height + halfHeight;
            depth = projectedCenter.Z;
            float dx = DistanceInPixels(projectedCenter, projectedX, Width, Height);
            float dy = DistanceInPixels(projectedCenter, projectedY, Width, Height);
            float dz = DistanceInPixels(projectedCenter, projectedZ, Width, Height);
            visibleRadius = Math.Max(dx, Math.Max(dy, dz));
            // Any non-finite output, such as one from TransformCoordinate dividing by a zero w,
            // turns all four outputs into NaN together.
            if (!FiniteValueHelper.IsFinite(centerX) || !FiniteValueHelper.IsFinite(centerY)
                || !FiniteValueHelper.IsFinite(depth) || !FiniteValueHelper.IsFinite(visibleRadius))
            {
                centerX = centerY = visibleRadius = depth = float.NaN;
            }
        }

        internal void ProjectPoint(Vector3 position, out float screenX, out float screenY, out float depth)
        {
            // Uses the same screen mapping as ProjectBodyAt, for a bare world point with no mesh
            // rotation or radius.
            if (!IsFinite) { screenX = screenY = depth = float.NaN; return; }
            Vector3 projected = Vector3.TransformCoordinate(position, transform);
            screenX = projected.X * Width + halfWidth;
            screenY = -projected.Y * Height + halfHeight;
            depth = projected.Z;
            if (!FiniteValueHelper.IsFinite(screenX) || !FiniteValueHelper.IsFinite(screenY) || !FiniteValueHelper.IsFinite(depth))
            {
                screenX = screenY = depth = float.NaN;
            }
        }

        private static float DistanceInPixels(Vector3 center, Vector3 point, float width, float height)
        {
            // Differences are scaled by the frame size, as in the screen mapping, and the length
            // is taken in double. Deltas of 0.01 and 0.02 on a 320 by 240 frame give 3.2 and 4.8
            // pixels, about 5.77 in all.
            float dx = (point.X - center.X) * width;
            float dy = -(point.Y - center.Y) * height;
            float result = (float)Math.Sqrt((double)dx * dx + (double)dy * dy);
            return !FiniteValueHelper.IsFinite(result) ? float.NaN : Math.Abs(result);
        }

        private static float SanitizeDimension(float value)
        {
            // A NaN, infinite, zero or negative size becomes 1, and sizes are capped at 100000, so
            // the aspect ratio and the halves stay finite.
            if (!FiniteValueHelper.IsFinite(value) || value <= 0f) { return 1f; }
            return Math.Min(value, 100000f);
        }

        /// <summary>
        /// IsFinite is true only when all sixteen elements are finite.
        /// </summary>
        private static bool IsFiniteMatrix(Matrix value) =>
            FiniteValueHelper.IsFinite(value.M11) && FiniteValueHelper.IsFinite(value.M12)
            && FiniteValueHelper.IsFinite(value.M13) && FiniteValueHelper.IsFinite(value.M14)
            && FiniteValueHelper.IsFinite(value.M21) && FiniteValueHelper.IsFinite(value.M22)
            && FiniteValueHelper.IsFinite(value.M23) && FiniteValueHelper.IsFinite(value.M24)
            && FiniteValueHelper.IsFinite(value.M31) && FiniteValueHelper.IsFinite(value.M32)
            && FiniteValueHelper.IsFinite(value.M33) && FiniteValueHelper.IsFinite(value.M34)
            && FiniteValueHelper.IsFinite(value.M41) && FiniteValueHelper.IsFinite(value.M42)
            && FiniteValueHelper.IsFinite(value.M43) && FiniteValueHelper.IsFinite(value.M44);
    }
}
