/*
 * Computes a magnification factor so the system's anchor star projects to about 5 pixels across.
 * CalculateScale finds the anchor with ResolveAnchor and projects it with OrreryFrameProjection
 * for the given viewport and camera. It then returns 5 divided by the projected diameter, clamped
 * to the range 1 to 8. Any non-star anchor, invalid viewport, non-finite pose or unusable
 * projection gives the neutral scale of 1.
 */
using System;
using System.Collections.Generic;
using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.Orreries;

internal static class OrreryBodyScalePolicy
{
    internal const float TargetProjectedDiameterPixels = 5f;
    internal const float MinimumScale = 1f;
    internal const float MaximumScale = 8f;

    internal static float CalculateScale(
        OrreryDrawBody root,
        float viewportWidth,
        float viewportHeight,
        OrreryCameraPose cameraPose,
        Vector3 cameraRotation = default)
    {
        // The anchor must be a star; a system with no star in its tree always gets scale 1.
        OrreryDrawBody anchor = ResolveAnchor(root);
        if (anchor?.Body == null ||
            !anchor.Body.IsStar ||
            !FiniteValueHelper.IsFinitePositive(viewportWidth) ||
            !FiniteValueHelper.IsFinitePositive(viewportHeight) ||
            !cameraPose.IsFinite)
        {
            return MinimumScale;
        }

        OrreryFrameProjection projection = new(
            viewportWidth,
            viewportHeight,
            cameraPose,
            cameraRotation,
            2000f);
        if (!projection.IsFinite)
        {
            return MinimumScale;
        }

        projection.ProjectBody(anchor, out float screenX, out float screenY, out float screenRadius, out float normalizedDepth);
        // Normalized depth outside 0 to 1, or a radius that is not positive, means the star cannot
        // be measured on screen, so no magnification is applied.
        if (!FiniteValueHelper.IsFinite(screenX) ||
            !FiniteValueHelper.IsFinite(screenY) ||
            !FiniteValueHelper.IsFinite(screenRadius) ||
            screenRadius <= 0f ||
            !FiniteValueHelper.IsFinite(normalizedDepth) ||
            normalizedDepth < 0f ||
            normalizedDepth > 1f)
        {
            return MinimumScale;
        }

        float projectedDiameter = screenRadius * 2f;
        if (!FiniteValueHelper.IsFinite(projectedDiameter) || projectedDiameter <= 0f)
        {
            return MinimumScale;
        }

        // For a radius of 0.5 the diameter is 1, giving 5. A radius of 0.25 gives 10, which is
        // clamped to 8. A radius of 4 gives 0.625, which falls back to 1, so large stars are never
        // shrunk.
        float requiredScale = TargetProjectedDiameterPixels / projectedDiameter;
        if (!FiniteValueHelper.IsFinite(requiredScale) || requiredScale <= MinimumScale)
        {
            return MinimumScale;
        }

        return Math.Min(requiredScale, MaximumScale);
    }

    /// <summary>
    /// Checks in order of preference and returns the first match: the first main star in
    /// parent-before-child order, then the root if it is a star, then the first star anywhere in
    /// that order. Returns null when the tree has no star.
    /// </summary>
    internal static OrreryDrawBody ResolveAnchor(OrreryDrawBody root)
    {
        if (root == null)
        {
            return null;
        }

        List<OrreryDrawBody> traversal = OrreryDrawTraversal.FlattenParentBeforeChild(root);
        for (int index = 0; index < traversal.Count; index++)
        {
            OrreryDrawBody candidate = traversal[index];
            // IsMainStar alone is not enough; the candidate must also report IsStar.
            if (candidate?.Body?.IsMainStar == true && candidate.Body.IsStar)
            {
                return candidate;
            }
        }

        if (root.Body?.IsStar == true)
        {
            return root;
        }

        for (int index = 0; index < traversal.Count; index++)
        {
            OrreryDrawBody candidate = traversal[index];
            if (candidate?.Body?.IsStar == true)
            {
                return candidate;
            }
        }

        return null;
    }
}
