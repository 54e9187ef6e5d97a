using System;
using System.Numerics;

namespace EliteG19s.OpenXR;

/// <summary>
/// Helpers for converting between OpenXR transform representations
/// </summary>
internal static class OpenXRTransformHelpers
{
    /// <summary>
    /// Creates a rotation that faces the specified direction with the given up vector
    /// </summary>
    /// <param name="forward">The direction to face (does not need to be normalized)</param>
    /// <param name="up">The up direction (does not need to be normalized)</param>
    /// <returns>A normalized quaternion representing the rotation</returns>
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        // This is compared with squared lengths, so the cutoff is a length of about 3.2e-5.
        const float EPSILON = 1e-9f; // Use squared epsilon for length checks

        // Validate input vectors aren't zero length
        if (forward.LengthSquared() < EPSILON) return Quaternion.Identity;

        // Forward is unit before the cross product, so the length of right equals the sine of the
        // angle between up and forward.
        forward = Vector3.Normalize(forward);

        // Handle degenerate or zero-length 'up'
        var currentUp = up;
        // A zero-length up falls back to world Y.
        if (currentUp.LengthSquared() < EPSILON) currentUp = Vector3.UnitY; // Default up

        currentUp = Vector3.Normalize(currentUp);

        // Calculate right vector: Cross(Up, Forward)
        var right = Vector3.Cross(currentUp, forward);

        // Handle case where world up is parallel to forward (e.g., looking straight up or down)
        if (right.LengthSquared() < EPSILON)
        {
            // Try +Y as a fallback up vector
            right = Vector3.Cross(Vector3.UnitY, forward); // Alternative world up
            // Reached only when forward lies along ±Y, where Cross(UnitY, forward) is zero as
            // well. Forward is unit, so UnitX cannot also be parallel.
            if (right.LengthSquared() < EPSILON) // Still degenerate? Use X axis
            {
                right = Vector3.Cross(Vector3.UnitX, forward); // Alternative axis
            }
        }
        // With right and forward unit and perpendicular, newUp comes out unit length without
        // normalizing. Each basis vector fills one matrix row, so local +Z maps onto forward.
        right = Vector3.Normalize(right);

        // Calculate the recalculated Up vector: Cross(Forward, Right)
        var newUp = Vector3.Cross(forward, right);
        // 'newUp' represents the third basis vector in the matrix, the 'up' direction relative to the new 'forward'.

        // Create the rotation matrix
        // Column 0 = Right vector (local X)
        // Column 1 = newUp vector (local Y)
        // Column 2 = Forward vector (local Z)
        // Ensure the resulting basis matrix is orthogonal.
        var matrix = new Matrix4x4(
            right.X, right.Y, right.Z, 0, // Right vector (local X)
            newUp.X, newUp.Y, newUp.Z, 0, // RecalculatedUp vector (local Y)
            forward.X, forward.Y, forward.Z, 0, // Forward vector (local Z)
            0, 0, 0, 1 // No translation
        );

        // Convert the rotation matrix to a quaternion
        Quaternion quaternion = Quaternion.CreateFromRotationMatrix(matrix);

        // Renormalizing removes rounding left by the matrix conversion.
        return Quaternion.Normalize(quaternion);
    }

    /// <summary>
    /// Calculates the relative pose delta between base and current controller states
    /// </summary>
    /// <param name="basePosition">The base controller position</param>
    /// <param name="baseRotation">The base controller rotation</param>
    /// <param name="currentPosition">The current controller position</param>
    /// <param name="currentRotation">The current controller rotation</param>
    /// <returns>A tuple containing the position delta and rotation delta</returns>
    public static (Vector3 positionDelta, Quaternion rotationDelta) CalculatePoseDelta(
        Vector3 basePosition,
        Quaternion baseRotation,
        Vector3 currentPosition,
        Quaternion currentRotation)
    {
        // Position delta: When anchored to parent transform (controller),
        // we need real-world position delta
        // Position is in meters in physical space
        Vector3 positionDelta = currentPosition - basePosition;

        // Ensure rotations are normalized before calculating the delta
        Quaternion normalizedBaseRotation = NormalizeOrIdentity(baseRotation);
        // A zero quaternion becomes identity instead of producing NaN.
        Quaternion normalizedCurrentRotation = NormalizeOrIdentity(currentRotation);

        // base * rotationDelta gives back current, so the delta is expressed in the base
        // controller's own frame.
        Quaternion invertedBaseRotation = Quaternion.Inverse(normalizedBaseRotation);

        // Rotation delta: The difference between current and base rotation
        Quaternion rotationDelta = Quaternion.Normalize(invertedBaseRotation * normalizedCurrentRotation);

        // The position delta stays in the input frame and is not rotated into the base frame.
        return (positionDelta, rotationDelta);
    }

    /// <summary>
    /// Calculates the new overlay rotation to face the point the controller is pointing at
    /// </summary>
    /// <param name="overlayPosition">The current position of the overlay in world space</param>
    /// <param name="targetPosition">The position that the overlay should face (where the controller is pointing)</param>
    /// <param name="yawOffset">Yaw adjustment in radians</param>
    /// <param name="pitchOffset">Pitch adjustment in radians</param>
    /// <param name="rollOffset">Roll adjustment in radians</param>
    /// <returns>A quaternion representing the new overlay orientation</returns>
    public static Quaternion CalculateOverlayRotation(
        Vector3 overlayPosition,
        Vector3 targetPosition,
        float yawOffset,
        float pitchOffset,
        float rollOffset)
    {
        // Compute direction from overlay to target
        Vector3 worldDir = targetPosition - overlayPosition;
        // A target closer than about 3.2e-5 gives identity, and the offsets are ignored too.
        if (worldDir.LengthSquared() < 1e-9f)
        {
            // Degenerate case: no direction to aim at
            return Quaternion.Identity;
        }

        worldDir = Vector3.Normalize(worldDir);

        // Base rotation so the overlay's +Z axis points at the target
        Quaternion baseRot = LookRotation(worldDir, Vector3.UnitY);

        // Build offset rotation using Euler angles (yaw=Y, pitch=X, roll=Z)
        Quaternion offsetRot = CreateFromYawPitchRoll(yawOffset, pitchOffset, rollOffset);

        // Combine in world space (base first, then offset)
        Quaternion finalRot = baseRot * offsetRot;

        // Vector3.Transform applies the right-hand factor first, so the offsets turn the panel
        // about its own axes before baseRot aims it at the target.
        return Quaternion.Normalize(finalRot);
    }

    /// <summary>
    /// Calculates the overlay rotation facing the target, with a relative rotation applied after the offsets
    /// </summary>
    /// <param name="overlayPosition">The current position of the overlay in world space</param>
    /// <param name="targetPosition">The position that the overlay should face</param>
    /// <param name="yawOffset">Yaw adjustment in radians</param>
    /// <param name="pitchOffset">Pitch adjustment in radians</param>
    /// <param name="rollOffset">Roll adjustment in radians</param>
    /// <param name="relativeRotation">Additional rotation applied last</param>
    /// <returns>A quaternion representing the new overlay orientation</returns>
    public static Quaternion CalculateOverlayRotation(
        Vector3 overlayPosition,
        Vector3 targetPosition,
        float yawOffset,
        float pitchOffset,
        float rollOffset,
        Quaternion relativeRotation)
    {
        // Compute direction from overlay to target
        Vector3 worldDir = targetPosition - overlayPosition;
        if (worldDir.LengthSquared() < 1e-9f)
        {
            // Degenerate case: no direction to aim at
            return Quaternion.Identity;
        }

        Quaternion baseRot = LookRotation(Vector3.Normalize(worldDir), Vector3.UnitY);
        Quaternion offsetRot = CreateFromYawPitchRoll(yawOffset, pitchOffset, rollOffset);

        // relativeRotation is the rightmost factor, so it acts first in the panel's own frame,
        // beneath the offsets and the facing. A zero quaternion counts as identity.
        return Quaternion.Normalize(baseRot * offsetRot * NormalizeOrIdentity(relativeRotation));
    }

    /// <summary>
    /// Converts spherical coordinates to a Cartesian position
    /// </summary>
    /// <param name="radius">Distance from origin</param>
    /// <param name="azimuthRad">Horizontal angle in radians (around Y axis)</param>
    /// <param name="elevationRad">Vertical angle in radians (from horizon)</param>
    /// <returns>The equivalent Cartesian position vector</returns>
    public static Vector3 SphericalToCartesian(float radius, float azimuthRad, float elevationRad)
    {
        // Convert spherical to cartesian coordinates
        float y = radius * MathF.Sin(elevationRad);
        var horizontalDist = radius * MathF.Cos(elevationRad);
        float x = horizontalDist * MathF.Sin(azimuthRad);
        // Azimuth 0 with elevation 0 points along +Z, and azimuth π/2 points along +X. For
        // example, radius 2, azimuth π/2 and elevation 0 give (2, 0, 0).
        float z = horizontalDist * MathF.Cos(azimuthRad);

        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Converts a Cartesian position to spherical coordinates relative to origin
    /// </summary>
    /// <param name="position">The position vector to convert</param>
    /// <returns>Tuple containing (radius, azimuthRad, elevationRad)</returns>
    public static (float r, float theta, float phi) CartesianToSpherical(Vector3 position)
    {
        float radius = position.Length();

        // Handle edge case where position is at origin
        if (radius < 0.000001f)
            return (0f, 0f, 0f);

        // Calculate elevation (angle from horizon)
        // asin requires input in range [-1, 1], so we clamp to be safe
        var elevation = MathF.Asin(Math.Clamp(position.Y / radius, -1f, 1f));

        // Calculate azimuth (angle around Y axis)
        // atan2 gives us angle from -π to π
        var azimuth = MathF.Atan2(position.X, position.Z);

        // Azimuth is in [-π, π] and elevation in [-π/2, π/2]. For example, (2, 0, 0) gives back
        // (2, π/2, 0). Positions within 1e-6 of the origin return all zeros.
        return (radius, azimuth, elevation);
    }

    /// <summary>
    /// Calculates a new overlay position by applying movement deltas to spherical position
    /// </summary>
    /// <param name="startRadius">Starting spherical radius</param>
    /// <param name="startAzimuth">Starting spherical azimuth in radians</param>
    /// <param name="startElevation">Starting spherical elevation in radians</param>
    /// <param name="deltaRadius">Change to apply to radius</param>
    /// <param name="deltaAzimuth">Change to apply to azimuth in radians</param>
    /// <param name="deltaElevation">Change to apply to elevation in radians</param>
    /// <returns>The new overlay position in Cartesian coordinates</returns>
    public static Vector3 CalculateNewOverlayPosition(
        float startRadius,
        float startAzimuth,
        float startElevation,
        float deltaRadius,
        float deltaAzimuth,
        float deltaElevation,
        float minRadius = 0.2f,
        float maxRadius = 10f)
    {
        // Apply deltas with bounds checking
        var newRadius = Math.Clamp(startRadius + deltaRadius, minRadius, maxRadius);
        // Math.Clamp throws if minRadius exceeds maxRadius. Azimuth is left unwrapped because sine
        // and cosine give the same point for any multiple of 2π. Elevation is not clamped, so
        // going past π/2 carries the point over the top.
        var newAzimuth = startAzimuth + deltaAzimuth;

        // Allow full 360-degree rotation without wrapping (humans do turn in total rotation)

        float newElevation = startElevation + deltaElevation;

        // Convert back to cartesian
        return SphericalToCartesian(newRadius, newAzimuth, newElevation);
    }

    /// <summary>
    /// Gets the forward vector (positive Z axis) from a quaternion rotation
    /// </summary>
    public static Vector3 Forward(Quaternion q)
    {
        // A zero quaternion yields the plain world axis.
        return Vector3.Transform(Vector3.UnitZ, NormalizeOrIdentity(q));
    }

    /// <summary>
    /// Gets the up vector (positive Y axis) from a quaternion rotation
    /// </summary>
    public static Vector3 Up(Quaternion q)
    {
        return Vector3.Transform(Vector3.UnitY, NormalizeOrIdentity(q));
    }

    /// <summary>
    /// Gets the right vector (positive X axis) from a quaternion rotation
    /// </summary>
    public static Vector3 Right(Quaternion q)
    {
        return Vector3.Transform(Vector3.UnitX, NormalizeOrIdentity(q));
    }

    /// <summary>
    /// Creates a quaternion that rotates from one direction to another
    /// </summary>
    public static Quaternion RotationBetweenVectors(Vector3 from, Vector3 to)
    {
        Vector3 fromNorm = Vector3.Normalize(from);
        Vector3 toNorm = Vector3.Normalize(to);

        // Opposite vectors make both cross and 1 + dot vanish, leaving nothing to normalize. That
        // case is built instead as a 180° turn about a perpendicular axis.
        float dot = Vector3.Dot(fromNorm, toNorm);

        // If the vectors are nearly opposite
        if (dot < -0.999999f)
        {
            // Find a perpendicular axis to rotate around
            var axis = Vector3.Cross(Vector3.UnitX, fromNorm);
            // The cross product with UnitX is zero when from lies along X, so UnitY is used
            // instead.
            if (axis.LengthSquared() < 0.000001f)
                axis = Vector3.Cross(Vector3.UnitY, fromNorm);

            axis = Vector3.Normalize(axis);
            return Quaternion.CreateFromAxisAngle(axis, MathF.PI);
        }

        Vector3 cross = Vector3.Cross(fromNorm, toNorm);
        // With θ the angle between the vectors, |cross| = sin θ and 1 + dot = 2cos²(θ/2).
        // Normalizing therefore leaves (axis·sin(θ/2), cos(θ/2)). For example, X to Y gives (0, 0,
        // 0.707, 0.707), a 90° turn about Z.
        var quat = new Quaternion(cross.X, cross.Y, cross.Z, 1.0f + dot);
        return Quaternion.Normalize(quat);
    }

    /// <summary>
    /// Converts a quaternion to euler angles (in radians)
    /// </summary>
    public static void ToEulerAngles(Quaternion q, out float yaw, out float pitch, out float roll)
    {
        // Convert to rotation matrix for easier euler angle extraction
        Matrix4x4 matrix = Matrix4x4.CreateFromQuaternion(NormalizeOrIdentity(q));

        // Extract euler angles using common conventions
        pitch = MathF.Asin(Math.Clamp(-matrix.M32, -1f, 1f));

        // |M32| above 0.9999 means pitch is within about 0.8° of ±90°, where yaw and roll turn
        // about the same axis. Roll is fixed at 0 and the whole turn goes into yaw.
        if (MathF.Abs(matrix.M32) > 0.9999f)
        {
            // Gimbal lock case
            yaw = MathF.Atan2(-matrix.M13, matrix.M11);
            roll = 0;
        }
        else
        {
            yaw = MathF.Atan2(matrix.M31, matrix.M33);
            roll = MathF.Atan2(matrix.M12, matrix.M22);
        }
    }

    /// <summary>
    /// Creates a quaternion from euler angles (in radians)
    /// </summary>
    public static Quaternion CreateFromYawPitchRoll(float yaw, float pitch, float roll)
    {
        // System.Numerics applies yaw about Y, pitch about X and roll about Z, all in radians.
        return Quaternion.CreateFromYawPitchRoll(yaw, pitch, roll);
    }

    /// <summary>
    /// Determines where a ray intersects a plane defined by a point and normal
    /// </summary>
    /// <param name="rayOrigin">The starting point of the ray</param>
    /// <param name="rayDirection">The direction of the ray (doesn't need to be normalized)</param>
    /// <param name="planePoint">Any point on the plane</param>
    /// <param name="planeNormal">The normal vector of the plane (doesn't need to be normalized)</param>
    /// <param name="intersection">The intersection point (if one exists)</param>
    /// <returns>True if intersection exists, false if ray is parallel to plane or intersection is behind the ray</returns>
    public static bool TryIntersectRayWithPlane(
        Vector3 rayOrigin,
        Vector3 rayDirection,
        Vector3 planePoint,
        Vector3 planeNormal,
        out Vector3 intersection,
        bool requireForwardHit = true)
    {
        // Callers get a zero vector whenever the method returns false.
        intersection = default;

        // Normalize inputs
        Vector3 normalizedDirection = rayDirection.LengthSquared() < 1e-9f
            ? Vector3.Zero
            : Vector3.Normalize(rayDirection);
        Vector3 normalizedNormal = planeNormal.LengthSquared() < 1e-9f
            ? Vector3.Zero
            : Vector3.Normalize(planeNormal);

        // A zero-length direction or normal has no usable intersection.
        if (normalizedDirection == Vector3.Zero || normalizedNormal == Vector3.Zero)
            return false;

        // Calculate denominator - if zero, ray is parallel to plane
        var denominator = Vector3.Dot(normalizedDirection, normalizedNormal);
        // Directions within about 1e-6 of parallel to the plane are treated as missing it.
        if (Math.Abs(denominator) < 0.000001f)
            return false;

        // Calculate parameter t for ray equation
        var t = Vector3.Dot(planePoint - rayOrigin, normalizedNormal) / denominator;

        // Check if intersection is behind the ray origin
        if (requireForwardHit && t < 0)
            return false;

        // Calculate intersection point
        intersection = rayOrigin + normalizedDirection * t;
        // The direction is unit, so t is the distance along the ray. For example, origin at zero,
        // direction (0,0,5), and a plane through (0,0,2) with normal (0,0,1) give t = 2 and a hit
        // at (0,0,2). With requireForwardHit false, a negative t yields a point behind the origin.
        return true;
    }

    /// <summary>
    /// Solves for an overlay pose whose carrier panel intersects the fixed
    /// controller ray directly in front of the overlay center.
    /// </summary>
    internal static bool TrySolveAnchoredOrbitPose(
        Vector3 controllerPosition,
        Quaternion controllerRotation,
        Vector3 controllerLocalRay,
        Vector3 targetPosition,
        float overlayRadius,
        Vector3 anchorLocalFromVisibleCenter,
        Quaternion relativeRotation,
        Vector3 centerGuess,
        out Vector3 overlayCenter,
        out Quaternion overlayRotation)
    {
        // Outputs are set first so a false return leaves the guess and identity.
        overlayCenter = centerGuess;
        overlayRotation = Quaternion.Identity;

        // A zero radius or zero-length ray has no solution.
        if (overlayRadius < 1e-6f || controllerLocalRay.LengthSquared() < 1e-9f)
            return false;

        Quaternion normalizedControllerRotation = NormalizeOrIdentity(controllerRotation);

        Vector3 controllerDirection = Vector3.Transform(
            Vector3.Normalize(controllerLocalRay),
            normalizedControllerRotation);
        if (controllerDirection.LengthSquared() < 1e-9f)
            return false;
        controllerDirection = Vector3.Normalize(controllerDirection);

        // For a rigidly anchored ray, x_controller - b intersecting the sphere requires:
        //   |b - t|^2 = R^2 + |v|^2
        // along that line. Choosing the nearest forward distance places the
        // invisible carrier panel directly between the controller and center,
        // which makes the actual visible border intercept the carrier ray.
        float sphereRadiusSquared =
            (overlayRadius * overlayRadius) + anchorLocalFromVisibleCenter.LengthSquared();
        Vector3 originOffset = controllerPosition - targetPosition;
        // The point controllerPosition + s * controllerDirection lies at squared distance
        // sphereRadiusSquared from the target when s² + B·s + C = 0. The s² coefficient is 1
        // because the direction is unit length.
        float quadraticB = 2f * Vector3.Dot(originOffset, controllerDirection);
        float quadraticC = Vector3.Dot(originOffset, originOffset) - sphereRadiusSquared;
        // Example: controller at the origin aiming +Z, target at (0,0,3), radius 1 and zero anchor
        // offset give B = -6 and C = 8. The discriminant is 4 and the roots are 2 and 4, so the
        // anchor lands at (0,0,2).
        float discriminant = quadraticB * quadraticB - 4f * quadraticC;

        Vector3 anchorWorldPosition;
        if (discriminant < 0f)
        {
            // The ray never reaches the required forward radius, for example in
            // side/debug views. Keep the ray tangent to the sphere so the orbit
            // pose remains continuous instead of undefined.
            float tangentDistance = -quadraticB * 0.5f;
            // -B/2 is the point on the ray line closest to the target. It is then pushed outward
            // onto the sphere of the required radius.
            Vector3 tangentPoint = controllerPosition + controllerDirection * tangentDistance;
            Vector3 tangentDirection = tangentPoint - targetPosition;
            if (tangentDirection.LengthSquared() < 1e-9f)
            {
                // When the closest point sits on the target, the fallback order is the guessed
                // center's direction, then back toward the controller.
                tangentDirection = centerGuess - targetPosition;
                if (tangentDirection.LengthSquared() < 1e-9f)
                    tangentDirection = -controllerDirection;
            }

            anchorWorldPosition = targetPosition +
                                  Vector3.Normalize(tangentDirection) *
                                  MathF.Sqrt(sphereRadiusSquared);
        }
        else
        {
            float sqrtDiscriminant = MathF.Sqrt(discriminant);
            float nearDistance = (-quadraticB - sqrtDiscriminant) * 0.5f;
            float farDistance = (-quadraticB + sqrtDiscriminant) * 0.5f;

            // Pick the closest point still in front when possible. Fall back to
            // the farther intersection for unusual setups behind both points.
            float selectedDistance = float.MaxValue;
            // Roots satisfy near <= far, so the smallest non-negative one wins. When both are
            // negative the larger is taken and then clamped to 0, which puts the anchor on the
            // controller itself.
            if (nearDistance >= 0f)
                selectedDistance = nearDistance;
            if (farDistance >= 0f && farDistance < selectedDistance)
                selectedDistance = farDistance;
            if (selectedDistance == float.MaxValue)
                selectedDistance = Math.Max(nearDistance, farDistance);
            if (selectedDistance < 0f)
                selectedDistance = 0f;

            anchorWorldPosition =
                controllerPosition +
                controllerDirection * selectedDistance;
        }

        // A guess on the target gives no direction, so the search starts overlayRadius along +Z
        // instead.
        Vector3 centerDirection = centerGuess;
        if ((centerDirection - targetPosition).LengthSquared() < 1e-9f)
            centerDirection = targetPosition + Vector3.UnitZ * overlayRadius;

        // Rotation changes the rigid panel offset. Iterate the anchor constraint
        // a few times so yaw/pitch do not drift off the controller ray.
        const int Iterations = 4;
        // The pass count is fixed, with no convergence test. Each pass re-aims from the current
        // center, applies the rotated anchor offset again and projects the result back onto the
        // orbit sphere.
        for (int i = 0; i < Iterations; i++)
        {
            // The rotation is aimed from the center estimate rather than the anchor, so each pass
            // uses the previous pass's center.
            Quaternion candidateRotation = CalculateOverlayRotation(
                centerDirection,
                targetPosition,
                0f,
                0f,
                0f,
                relativeRotation);

            Vector3 offsetFromCenter = Vector3.Transform(
                anchorLocalFromVisibleCenter,
                candidateRotation);
            // Keep the panel center on the actual intercepted projection ray
            // through the carrier point. Applying the full anchor-to-center
            // delta can drift off that ray whenever yaw/pitch changes.
            Vector3 candidateCenter = anchorWorldPosition - offsetFromCenter;
            Vector3 newDirection = candidateCenter - targetPosition;
            // A candidate on the target has no direction, so the previous center is kept for this
            // pass.
            if (newDirection.LengthSquared() < 1e-9f)
                continue;

            // After any pass that is not skipped, the center sits exactly overlayRadius from the
            // target.
            centerDirection = targetPosition +
                              Vector3.Normalize(newDirection) * overlayRadius;
        }

        overlayCenter = centerDirection;
        // Recomputed from the final center so the returned rotation matches the returned position
        // rather than the last candidate.
        overlayRotation = CalculateOverlayRotation(
            overlayCenter,
            targetPosition,
            0f,
            0f,
            0f,
            relativeRotation);
        // Every input that passes the first checks returns true, including the tangent fallback.
        return true;
    }

    /// <summary>
    /// Normalizes an angle to be within the range [-PI, PI]
    /// </summary>
    /// <param name="angleRadians">The angle to wrap</param>
    /// <returns>The wrapped angle</returns>
    public static float WrapAngle(float angleRadians)
    {
        // Wrap angle to [-PI, PI]
        while (angleRadians > MathF.PI)
            angleRadians -= 2f * MathF.PI;
        // Both ends stay inclusive, so exactly π or -π is returned unchanged. For example, 4
        // becomes 4 - 2π ≈ -2.283.
        while (angleRadians < -MathF.PI)
            angleRadians += 2f * MathF.PI;
        return angleRadians;
    }

    /// <summary>
    /// Quaternions shorter than about 3.2e-5 count as zero and become identity, which avoids NaN
    /// from normalizing them.
    /// </summary>
    private static Quaternion NormalizeOrIdentity(Quaternion q)
    {
        return q.LengthSquared() < 1e-9f ? Quaternion.Identity : Quaternion.Normalize(q);
    }
}
