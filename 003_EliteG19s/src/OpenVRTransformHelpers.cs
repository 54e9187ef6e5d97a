/*
 * Converts between OpenVR 3x4 pose matrices and SharpDX vectors, quaternions and matrices, and
 * builds the positions and orientations used to place an overlay. Pose matrices hold rotation in
 * m0–m2, m4–m6 and m8–m10 and translation in m3, m7 and m11. FromPositionAndQuaternion and
 * QuaternionFromHmdMatrix read and write that same layout, so they mirror each other. Controller
 * motion becomes a position difference plus a relative rotation, which ToEulerAngles turns into
 * yaw, pitch and roll. Overlay placement works in spherical coordinates (radius, azimuth,
 * elevation), and overlay rotation is a look-at toward a target combined with radian offsets.
 */
using System;
using SharpDX;
using Valve.VR;

namespace EliteG19s
{
    /// <summary>
    /// Helper functions for converting between OpenVR HmdMatrix34_t and SharpDX math types.
    /// </summary>
    public static class OpenVRTransformHelpers
    {
        public static HmdMatrix34_t FromPositionAndQuaternion(Vector3 position, Quaternion q)
        {
            // Normalizing first keeps the 3x3 block a pure rotation even if q has drifted from
            // unit length.
            q.Normalize();
            // Each SharpDX matrix row fills one OpenVR row, and the position is appended as that
            // row's fourth element.
            Matrix m = Matrix.RotationQuaternion(q);
            return new HmdMatrix34_t
            {
                m0 = m.M11,
                m1 = m.M12,
                m2 = m.M13,
                m3 = position.X,
                m4 = m.M21,
                m5 = m.M22,
                m6 = m.M23,
                m7 = position.Y,
                m8 = m.M31,
                m9 = m.M32,
                m10 = m.M33,
                m11 = position.Z
            };
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            // A near-zero forward has no direction, so identity is returned instead of normalizing
            // a zero vector.
            if (forward.LengthSquared() < 1e-9f)
            {
                return Quaternion.Identity;
            }

            forward.Normalize();
            Vector3 safeUp = up;
            // A zero up vector falls back to world Y.
            if (safeUp.LengthSquared() < 1e-9f)
            {
                safeUp = Vector3.UnitY;
            }
            safeUp.Normalize();

            // up × forward is zero when the two are parallel; the fallbacks try world Y, then
            // world X, which cannot both be parallel to a unit forward.
            Vector3 right = Vector3.Cross(safeUp, forward);
            if (right.LengthSquared() < 1e-9f)
            {
                // Up is parallel to forward -> pick alternate up
                right = Vector3.Cross(Vector3.UnitY, forward);
                if (right.LengthSquared() < 1e-9f)
                {
                    right = Vector3.Cross(Vector3.UnitX, forward);
                }
            }
            right.Normalize();

            // Recomputing up from forward and right makes the three axes orthonormal even when the
            // supplied up was tilted.
            Vector3 adjustedUp = Vector3.Cross(forward, right);

            // The basis vectors go into columns: right in the first, up in the second and forward
            // in the third.
            Matrix m = new Matrix
            {
                M11 = right.X,
                M12 = adjustedUp.X,
                M13 = forward.X,
                M14 = 0f,
                M21 = right.Y,
                M22 = adjustedUp.Y,
                M23 = forward.Y,
                M24 = 0f,
                M31 = right.Z,
                M32 = adjustedUp.Z,
                M33 = forward.Z,
                M34 = 0f,
                M41 = 0f,
                M42 = 0f,
                M43 = 0f,
                M44 = 1f
            };

            Quaternion result = Quaternion.RotationMatrix(m);
            result.Normalize();
            return result;
        }

        public static Quaternion QuaternionFromHmdMatrix(HmdMatrix34_t m)
        {
            // Only the rotation block is read; the translation elements are ignored, and the
            // fourth row and column take identity values.
            Matrix mat = new Matrix
            {
                M11 = m.m0,
                M12 = m.m1,
                M13 = m.m2,
                M14 = 0f,
                M21 = m.m4,
                M22 = m.m5,
                M23 = m.m6,
                M24 = 0f,
                M31 = m.m8,
                M32 = m.m9,
                M33 = m.m10,
                M34 = 0f,
                M41 = 0f,
                M42 = 0f,
                M43 = 0f,
                M44 = 1f
            };
            Quaternion q = Quaternion.RotationMatrix(mat);
            q.Normalize();
            return q;
        }

        public static void GetPoseParameters(HmdMatrix34_t pose, out Vector3 position, out float yaw, out float pitch, out float roll)
        {
            // Position is read from the translation column of the pose.
            position = new Vector3(pose.m3, pose.m7, pose.m11);
            
            Quaternion q = QuaternionFromHmdMatrix(pose);
            ToEulerAngles(q, out yaw, out pitch, out roll);
        }

        public static void CalculateControllerDelta(HmdMatrix34_t basePose, HmdMatrix34_t currentPose, out Vector3 deltaPos, out float deltaYaw, out float deltaPitch, out float deltaRoll)
        {
            // Position delta - simple subtraction
            Vector3 basePos = new Vector3(basePose.m3, basePose.m7, basePose.m11);
            Vector3 currentPos = new Vector3(currentPose.m3, currentPose.m7, currentPose.m11);
            // This difference is in tracking space and is not rotated into the base pose's frame.
            deltaPos = currentPos - basePos;

            // Orientation delta
            // We want the rotation that transforms base orientation to current orientation
            // deltaQ = q_base^-1 * q_current
            Quaternion qBase = QuaternionFromHmdMatrix(basePose);
            Quaternion qCurrent = QuaternionFromHmdMatrix(currentPose);
            
            // For a unit quaternion, the inverse equals the conjugate, so this undoes the base
            // orientation.
            qBase.Invert(); // q_base^-1
            Quaternion qDelta = qBase * qCurrent;

            ToEulerAngles(qDelta, out deltaYaw, out deltaPitch, out deltaRoll);
        }

        public static Quaternion CalculateOverlayRotation(Vector3 position, Vector3 target, float yawOffset, float pitchOffset, float rollOffset)
        {
            Vector3 direction = target - position;
            if (direction.LengthSquared() < 1e-9f)
            {
                return Quaternion.Identity;
            }
            Vector3 normalizedDirection = Vector3.Normalize(direction);

            // Create look rotation using a stable reference frame to avoid flipping at poles
            Quaternion lookRot = LookRotation(normalizedDirection, Vector3.UnitY);

            // Apply yaw/pitch/roll offsets
            Quaternion offsetQ = Quaternion.RotationYawPitchRoll(yawOffset, pitchOffset, rollOffset);

            // Offsets are radians in SharpDX yaw-pitch-roll form; the product is renormalized to
            // remove rounding drift.
            Quaternion result = offsetQ * lookRot;
            result.Normalize();
            return result;
        }

        public static void ToEulerAngles(Quaternion q, out float yaw, out float pitch, out float roll)
        {
            Matrix m = Matrix.RotationQuaternion(q);
            // pitch = asin(-M32)
            float m23 = m.M32;
            // The clamp keeps asin's argument within [-1, 1] when rounding pushes the element
            // slightly past it.
            pitch = (float)Math.Asin(Math.Max(-1.0f, Math.Min(1.0f, -m23)));

            const float epsilon = 0.9999f;
            // 0.9999 means pitch within about 0.8 degrees of straight up or down, where yaw and
            // roll share an axis; roll is pinned to 0 and yaw comes from the first row.
            if (Math.Abs(m23) > epsilon)
            {
                // Gimbal lock; compute yaw from M13, M11
                yaw = (float)Math.Atan2(-m.M13, m.M11);
                roll = 0f;
            }
            else
            {
                yaw = (float)Math.Atan2(m.M31, m.M33);
                roll = (float)Math.Atan2(m.M12, m.M22);
            }
        }

        public static Vector3 ToSpherical(Vector3 cartesian)
        {
            float r = cartesian.Length();
            // Points within 1e-6 of the origin give a zero vector, which avoids dividing by r.
            if (r < 1e-6f) return Vector3.Zero;

            // Elevation comes from Y's share of the radius, and azimuth is measured from +Z toward
            // +X. Example: (1, 0, 1) gives r ≈ 1.414, azimuth π/4 and elevation 0.
            float theta = (float)Math.Asin(Math.Max(-1.0f, Math.Min(1.0f, cartesian.Y / r)));
            float phi = (float)Math.Atan2(cartesian.X, cartesian.Z);
            // Components are ordered (radius, azimuth, elevation), the order FromSpherical reads
            // them in.
            return new Vector3(r, phi, theta);
        }

        public static Vector3 FromSpherical(Vector3 spherical)
        {
            float radius = spherical.X;
            float azimuth = spherical.Y;
            float elevation = spherical.Z;

            // Radius 1.414, azimuth π/4 and elevation 0 give back (1, 0, 1), undoing ToSpherical's
            // example.
            float y = radius * (float)Math.Sin(elevation);
            float r_xy = radius * (float)Math.Cos(elevation);

            float x = r_xy * (float)Math.Sin(azimuth);
            float z = r_xy * (float)Math.Cos(azimuth);

            return new Vector3(x, y, z);
        }

        public static Vector3 CalculateNewOverlayPosition(Vector3 startSphericalPos, Vector3 deltaSphericalPos, float minRadius = 0.2f, float maxRadius = 10.0f)
        {
            // Apply delta to spherical coordinates in base space
            float newRadius = startSphericalPos.X + deltaSphericalPos.X;
            // Angles are added without wrapping, so an elevation past ±π/2 carries over the pole
            // through sin and cos.
            float newAzimuth = startSphericalPos.Y + deltaSphericalPos.Y;
            float newElevation = startSphericalPos.Z + deltaSphericalPos.Z;

            // Clamp radius for safety
            if (newRadius < minRadius) newRadius = minRadius;
            // A start radius of 1 with a delta of -1 is raised to the 0.2 default minimum.
            if (newRadius > maxRadius) newRadius = maxRadius;

            return FromSpherical(new Vector3(newRadius, newAzimuth, newElevation));
        }

        public static Quaternion CalculateNewOverlayRotation(Vector3 overlayPos, Vector3 targetPos, float yawOffset, float pitchOffset, float rollOffset, Quaternion relativeRotation)
        {
            Vector3 direction = targetPos - overlayPos;
            if (direction.LengthSquared() < 1e-9f)
            {
                return Quaternion.Identity;
            }

            // Base rotation to point at target
            Quaternion lookRot = LookRotation(Vector3.Normalize(direction), Vector3.UnitY);
            
            // Apply offset and relative rotation
            Quaternion offsetQ = Quaternion.RotationYawPitchRoll(yawOffset, pitchOffset, rollOffset);
            // Same look-at as CalculateOverlayRotation, with relativeRotation as an extra final
            // factor.
            Quaternion result = offsetQ * lookRot * relativeRotation;
            result.Normalize();
            return result;
        }

        public static Quaternion RotationBetweenVectors(Vector3 a, Vector3 b)
        {
            Vector3 u = a; u.Normalize();
            Vector3 v = b; v.Normalize();
            float dot = Vector3.Dot(u, v);
            // Near-opposite vectors make the cross product vanish, so a 180° turn about a
            // perpendicular axis is returned; if u lies along X, Y supplies the axis.
            if (dot < -0.999999f)
            {
                // Opposite vectors, any orthogonal axis
                Vector3 axis = Vector3.Cross(Vector3.UnitX, u);
                if (axis.LengthSquared() < 1e-6f)
                    axis = Vector3.Cross(Vector3.UnitY, u);
                axis.Normalize();
                return Quaternion.RotationAxis(axis, (float)Math.PI);
            }
            Vector3 cross = Vector3.Cross(u, v);
            // Half-angle form: (u×v, 1+dot) normalized rotates u onto v. For u = X and v = Y it
            // gives (0, 0, 1, 1), a 90° turn about Z.
            var q = new Quaternion(cross.X, cross.Y, cross.Z, 1f + dot);
            q.Normalize();
            return q;
        }
    }
}
