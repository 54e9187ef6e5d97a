using System;
using System.Collections.Generic;
using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.Orreries;

/// <summary>
/// Framing maths: finds the camera distance at which bodies (and, for full-system framing, their orbits) fit
/// inside the viewport minus its margin. The projection matches MeThreeD.Camera: 60 degree vertical field of view,
/// and normalized coordinates are scaled by the full width/height, so the visible half-extent is tan(30)/2 of depth
/// vertically and the pixel scale is the same on both axes.
/// </summary>
internal static class OrreryViewportCalculator
{
    internal const float MinimumCameraDistance = 0.25f;
    internal const float MaximumCameraDistance = 499f;
    internal const float DefaultCameraDistance = 10f;
    private const float NearPlane = 0.1f;
    private const int OrbitSamples = 24;
    private static readonly float TanHalfFieldOfView = (float)Math.Tan(Math.PI / 6d);

    /// <summary>Unit offset from the target to the camera: 30 degrees above the orbital plane.</summary>
    internal static readonly Vector3 DefaultCameraDirectionVector = new(0f, 0.5f, 0.8660254f);

    internal static OrreryViewport SanitizeViewport(float width, float height, float margin)
    {
        width = FiniteValueHelper.IsFinitePositive(width) ? width : 1f;
        height = FiniteValueHelper.IsFinitePositive(height) ? height : 1f;
        margin = FiniteValueHelper.IsFinite(margin) && margin > 0f ? Math.Min(margin, Math.Min(width, height) * 0.45f) : 0f;
        return new OrreryViewport(width, height, margin);
    }

    /// <summary>
    /// A pose looking at <paramref name="target"/> from <paramref name="position"/> with the distance clamped; a
    /// degenerate offset takes <paramref name="currentDirection"/> (else the default direction).
    /// </summary>
    internal static OrreryCameraPose SanitizeCameraInput(Vector3 position, Vector3 target,
        float minimumDistance = MinimumCameraDistance, float maximumDistance = MaximumCameraDistance, Vector3? currentDirection = null)
    {
        if (!FiniteValueHelper.IsFinite(target)) target = Vector3.Zero;
        Vector3 offset = FiniteValueHelper.IsFinite(position) ? position - target : Vector3.Zero;
        float distance = offset.Length();
        Vector3 direction = FiniteValueHelper.IsFinitePositive(distance) && distance >= 0.0001f
            ? offset / distance
            : NormalizeOrDefault(currentDirection ?? DefaultCameraDirectionVector);
        if (!FiniteValueHelper.IsFinite(distance) || distance < 0.0001f) distance = DefaultCameraDistance;
        distance = Math.Max(minimumDistance, Math.Min(maximumDistance, distance));
        return new OrreryCameraPose(target + direction * distance, target, distance);
    }

    internal static OrreryCameraPose EnforceMinimumCameraDistance(OrreryCameraPose pose, float minimumDistance)
    {
        if (!pose.IsFinite || !FiniteValueHelper.IsFinite(minimumDistance) || pose.Distance >= minimumDistance) return pose;
        Vector3 direction = NormalizeOrDefault(pose.Position - pose.Target);
        float distance = Math.Min(MaximumCameraDistance, minimumDistance);
        return new OrreryCameraPose(pose.Target + direction * distance, pose.Target, distance);
    }

    /// <summary>A pose at which the body's diameter takes <paramref name="diameterFraction"/> of the viewport's smaller side.</summary>
    internal static OrreryCameraPose CalculateProjectedDiameterPose(OrreryDrawBody body, OrreryViewport viewport, Vector3 target,
        Vector3 cameraDirection, DateTime bodyTimeUtc, float diameterFraction)
    {
        Vector3 direction = NormalizeOrDefault(cameraDirection);
        if (!FiniteValueHelper.IsFinite(target)) target = Vector3.Zero;
        float radius = body?.VisualRadius ?? 0f;
        float pixels = Math.Min(viewport.Width, viewport.Height) * diameterFraction;
        float distance = FiniteValueHelper.IsFinitePositive(radius) && FiniteValueHelper.IsFinitePositive(pixels)
            ? 2f * radius * viewport.Height / (TanHalfFieldOfView * pixels)
            : DefaultCameraDistance;
        if (body != null)
        {
            Vector3 position = body.CalculatePositionAt(bodyTimeUtc);
            if (FiniteValueHelper.IsFinite(position)) distance += Vector3.Dot(position - target, direction);
        }
        distance = Clamp(distance);
        return new OrreryCameraPose(target + direction * distance, target, distance);
    }

    internal static OrreryBodySelection ResolveFramingBodies(OrreryDrawBody root, OrreryDrawBody focalBody) =>
        OrreryDrawTraversal.SelectNeighborhood(root, focalBody);

    internal static OrreryBodySelection ResolveFocalSubtreeFramingBodies(OrreryDrawBody root, OrreryDrawBody focalBody) =>
        OrreryDrawTraversal.SelectFocalSubtreeNeighborhood(root, focalBody);

    /// <summary>The main star of the selection, else its first star; null without a star.</summary>
    internal static OrreryDrawBody ResolvePrimaryStar(OrreryBodySelection selection)
    {
        IReadOnlyList<OrreryDrawBody> bodies = selection?.Bodies;
        if (bodies == null) return null;
        OrreryDrawBody firstStar = null;
        foreach (OrreryDrawBody body in bodies)
        {
            if (body?.Body == null || !body.Body.IsStar) continue;
            if (body.Body.IsMainStar) return body;
            firstStar ??= body;
        }
        return firstStar;
    }

    /// <summary>Box around the selected bodies at their current positions.</summary>
    internal static OrreryBounds CalculateBounds(OrreryBodySelection selection)
    {
        List<(Vector3 Point, float Radius)> points = new();
        if (selection?.Bodies != null)
            foreach (OrreryDrawBody body in selection.Bodies)
                if (body?.Mesh != null) AddPoint(points, body.Position, body.VisualRadius);
        return BoundsOf(points);
    }

    internal static OrreryFramingResult CalculateFraming(OrreryFramingRequest request)
    {
        OrreryViewport viewport = request.Viewport;
        IReadOnlyList<OrreryDrawBody> fitBodies = request.Selection?.Bodies ?? Array.Empty<OrreryDrawBody>();
        bool includeOrbits = request.Preset == OrreryFramingPreset.FullSystem && !request.UseCompactTargetFit;
        List<(Vector3 Point, float Radius)> points = new();
        Dictionary<OrreryDrawBody, Vector3> positions = new();
        foreach (OrreryDrawBody body in fitBodies)
        {
            if (body?.Mesh == null) continue;
            Vector3 position = body.CalculatePositionAt(request.BodyTimeUtc);
            positions[body] = position;
            AddPoint(points, position, body.VisualRadius);
        }
        if (includeOrbits)
            foreach (OrreryDrawBody body in fitBodies)
                if (body?.Parent != null && body.DistanceVector != Vector3.Zero)
                    AddOrbitPoints(points, body, positions.TryGetValue(body.Parent, out Vector3 p) ? p : body.Parent.CalculatePositionAt(request.BodyTimeUtc));
        foreach (Vector3 constraint in request.PointConstraints) AddPoint(points, constraint, 0f);

        OrreryBounds bounds = BoundsOf(points);
        Vector3 target = ResolveTarget(request, positions, bounds);
        Vector3 direction = NormalizeOrDefault(request.CameraDirection ?? DefaultCameraDirectionVector);
        OrreryViewportFitMode fitMode = points.Count == 0 ? OrreryViewportFitMode.ConservativeSphere
            : request.Target.HasValue ? OrreryViewportFitMode.TightProjectedBoundsAtTarget : OrreryViewportFitMode.TightProjectedBounds;
        float distance = points.Count == 0 ? DefaultCameraDistance : FitDistance(points, viewport, target, direction, Vector3.UnitY);
        OrreryCameraPose camera = new(target + direction * distance, target, distance);
        return new OrreryFramingResult(request, viewport, bounds, fitBodies, fitMode, includeOrbits, target, direction, camera);
    }

    /// <summary>Smallest factor (at least 1) by which the pose's distance must grow so the body's whole orbit fits.</summary>
    internal static float CalculateMinimumOrbitFitDistanceFactor(OrreryDrawBody body, OrreryViewport viewport, OrreryCameraPose pose,
        float maximumFactor, Vector3 cameraRotation)
    {
        if (body?.Parent == null || !pose.IsFinite || !FiniteValueHelper.IsFinitePositive(pose.Distance)) return 1f;
        List<(Vector3 Point, float Radius)> points = new();
        AddOrbitPoints(points, body, body.Parent.Position);
        if (points.Count == 0) return 1f;
        float distance = FitDistance(points, viewport, pose.Target, NormalizeOrDefault(pose.Position - pose.Target), UpVector(cameraRotation));
        float factor = distance / pose.Distance;
        return FiniteValueHelper.IsFinite(factor) ? Math.Max(1f, factor) : 1f;
    }

    /// <summary>
    /// Largest distance factor at which the primary star still projects with a radius of at least
    /// <paramref name="minimumProjectedRadius"/> pixels (never beyond the maximum camera distance).
    /// </summary>
    internal static float CalculateMaximumSafeWideningFactorForStarFloor(OrreryDrawBody primaryStar, DateTime bodyTimeUtc,
        OrreryViewport viewport, OrreryCameraPose pose, float minimumProjectedRadius, Vector3 cameraRotation)
    {
        if (!pose.IsFinite || !FiniteValueHelper.IsFinitePositive(pose.Distance)) return 1f;
        float limit = MaximumCameraDistance / pose.Distance;
        float radius = primaryStar?.VisualRadius ?? 0f;
        if (primaryStar == null || !FiniteValueHelper.IsFinitePositive(radius) || !FiniteValueHelper.IsFinitePositive(minimumProjectedRadius)) return limit;
        Vector3 position = primaryStar.CalculatePositionAt(bodyTimeUtc);
        Vector3 direction = NormalizeOrDefault(pose.Position - pose.Target);
        float along = FiniteValueHelper.IsFinite(position) ? Vector3.Dot(position - pose.Target, direction) : 0f;
        float maximumDepth = radius * viewport.Height / (TanHalfFieldOfView * minimumProjectedRadius);
        float factor = (maximumDepth + along) / pose.Distance;
        return FiniteValueHelper.IsFinite(factor) ? Math.Max(0f, Math.Min(limit, factor)) : limit;
    }

    /// <summary>
    /// Direction that views the focus body's local orbit plane (its children's orbits, else its own) from the same
    /// elevation the default direction has over the system plane.
    /// </summary>
    internal static Vector3 SelectOrbitPlaneAwareCameraDirection(OrreryBounds bounds, IReadOnlyList<OrreryDrawBody> selectedBodies,
        IReadOnlyList<OrreryDrawBody> allBodies, OrreryDrawBody focusBody, DateTime bodyTimeUtc, float width, float height, float margin,
        Vector3 focus, bool focalSubtree)
    {
        OrreryDrawBody orbiter = focusBody?.Children?.Find(c => c?.DistanceVector != Vector3.Zero) ?? focusBody;
        if (orbiter == null || orbiter.Parent == null || orbiter.DistanceVector == Vector3.Zero) return DefaultCameraDirectionVector;
        Vector3 normal = Vector3.TransformNormal(Vector3.UnitY, orbiter.RotationMatrix);
        if (!FiniteValueHelper.IsFinite(normal) || normal.LengthSquared() < 1e-8f) return DefaultCameraDirectionVector;
        normal.Normalize();
        if (normal.Y < 0f) normal = -normal;
        Vector3 inPlane = DefaultCameraDirectionVector - normal * Vector3.Dot(DefaultCameraDirectionVector, normal);
        if (inPlane.LengthSquared() < 1e-8f) inPlane = Vector3.Cross(normal, Vector3.UnitX);
        inPlane.Normalize();
        float elevation = (float)Math.Asin(DefaultCameraDirectionVector.Y);
        Vector3 direction = inPlane * (float)Math.Cos(elevation) + normal * (float)Math.Sin(elevation);
        return NormalizeOrDefault(direction);
    }

    /// <summary>
    /// Closed-form fit: for each point (with radius) the camera depth must leave it inside the viewport minus the
    /// margin on both axes and in front of the near plane.
    /// </summary>
    private static float FitDistance(List<(Vector3 Point, float Radius)> points, OrreryViewport viewport, Vector3 target, Vector3 direction, Vector3 up)
    {
        Vector3 right = Vector3.Cross(up, direction);
        if (right.LengthSquared() < 1e-8f) right = Vector3.Cross(Vector3.UnitZ, direction);
        right.Normalize();
        Vector3 cameraUp = Vector3.Normalize(Vector3.Cross(direction, right));
        float height = Math.Max(1f, viewport.Height);
        float halfWidth = Math.Max(viewport.Width / 2f - viewport.Margin, viewport.Width / 4f);
        float halfHeight = Math.Max(viewport.Height / 2f - viewport.Margin, viewport.Height / 4f);
        float perUnitX = height / (TanHalfFieldOfView * halfWidth);
        float perUnitY = height / (TanHalfFieldOfView * halfHeight);
        float distance = MinimumCameraDistance;
        foreach ((Vector3 point, float radius) in points)
        {
            Vector3 offset = point - target;
            float along = Vector3.Dot(offset, direction);
            float needed = Math.Max(radius + NearPlane,
                Math.Max((Math.Abs(Vector3.Dot(offset, right)) + radius) * perUnitX, (Math.Abs(Vector3.Dot(offset, cameraUp)) + radius) * perUnitY));
            distance = Math.Max(distance, along + needed);
        }
        return Clamp(distance);
    }

    private static Vector3 ResolveTarget(OrreryFramingRequest request, Dictionary<OrreryDrawBody, Vector3> positions, OrreryBounds bounds)
    {
        if (request.Target is Vector3 explicitTarget && FiniteValueHelper.IsFinite(explicitTarget)) return explicitTarget;
        OrreryBodySelection selection = request.Selection;
        if (selection != null && selection.IsNeighborhood && selection.FocalBody != null && positions.TryGetValue(selection.FocalBody, out Vector3 focal))
            return focal;
        if (request.Preset == OrreryFramingPreset.FullSystem && ResolvePrimaryStar(selection) is { } star && positions.TryGetValue(star, out Vector3 starPosition))
            return starPosition;
        return bounds.IsFinite ? bounds.Center : Vector3.Zero;
    }

    private static void AddOrbitPoints(List<(Vector3 Point, float Radius)> points, OrreryDrawBody body, Vector3 parentPosition)
    {
        Matrix transform = body.RotationMatrix * Matrix.Translation(parentPosition);
        for (int i = 0; i < OrbitSamples; i++)
        {
            double angle = 2d * Math.PI * i / OrbitSamples;
            Vector3 local = new Vector3(body.DistanceVector.X * (float)Math.Cos(angle), 0f, body.DistanceVector.Z * (float)Math.Sin(angle)) + body.FocalPoint;
            AddPoint(points, Vector3.TransformCoordinate(local, transform), body.VisualRadius);
        }
    }

    private static void AddPoint(List<(Vector3 Point, float Radius)> points, Vector3 point, float radius)
    {
        if (FiniteValueHelper.IsFinite(point)) points.Add((point, FiniteValueHelper.IsFinite(radius) && radius > 0f ? radius : 0f));
    }

    private static OrreryBounds BoundsOf(List<(Vector3 Point, float Radius)> points)
    {
        if (points.Count == 0) return new OrreryBounds(Vector3.Zero, Vector3.Zero);
        Vector3 minimum = new(float.MaxValue), maximum = new(float.MinValue);
        foreach ((Vector3 point, float radius) in points)
        {
            minimum = Vector3.Min(minimum, point - new Vector3(radius));
            maximum = Vector3.Max(maximum, point + new Vector3(radius));
        }
        return new OrreryBounds(minimum, maximum);
    }

    private static Vector3 UpVector(Vector3 rotation)
    {
        Vector3 up = Vector3.TransformCoordinate(Vector3.UnitY, Matrix.RotationYawPitchRoll(rotation.Y, rotation.X, rotation.Z));
        return FiniteValueHelper.IsFinite(up) && up.LengthSquared() > 1e-6f ? up : Vector3.UnitY;
    }

    private static Vector3 NormalizeOrDefault(Vector3 value)
    {
        float length = value.Length();
        return FiniteValueHelper.IsFinitePositive(length) && length >= 0.0001f ? value / length : DefaultCameraDirectionVector;
    }

    private static float Clamp(float distance) =>
        FiniteValueHelper.IsFinite(distance) ? Math.Max(MinimumCameraDistance, Math.Min(MaximumCameraDistance, distance)) : DefaultCameraDistance;
}
