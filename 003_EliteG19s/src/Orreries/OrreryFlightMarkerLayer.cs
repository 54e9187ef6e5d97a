/*
 * Keeps one long-lived visual per marker key and syncs it with each new list of projected markers.
 * Rebuild reuses a key's existing visual by updating its parent, position and highlight. It
 * creates a visual through the factory for a new key and disposes visuals whose key is absent from
 * the latest list. Switching to a different root disposes every visual first, so none carry over
 * between roots. When attachToRoot is set, visuals are also added to and removed from the root's
 * AdditionalDrawObjects, and AppendDrawObjects lets a caller collect them either way.
 */
using System;
using System.Collections.Generic;
using SharpDX;
using EliteG19s.Utilities;

namespace EliteG19s.Orreries;

internal sealed class OrreryFlightMarkerLayer : IDisposable
{
    private readonly Func<OrreryFlightMarker, IOrreryMarkerVisual> visualFactory;
    private readonly Dictionary<OrreryFlightMarkerKey, IOrreryMarkerVisual> visuals = new();
    /// <summary>
    /// These scratch collections are reused by Rebuild and cleared at the start of each use.
    /// </summary>
    private readonly HashSet<OrreryFlightMarkerKey> retainedKeys = new();
    private readonly List<OrreryFlightMarkerKey> staleKeys = new();
    private readonly bool attachToRoot;
    private OrreryDrawBody? root;
    private bool disposed;

    internal OrreryFlightMarkerLayer(
        Func<OrreryFlightMarker, IOrreryMarkerVisual> visualFactory,
        bool attachToRoot = true)
    {
        this.visualFactory = visualFactory ?? throw new ArgumentNullException(nameof(visualFactory));
        this.attachToRoot = attachToRoot;
    }

    internal int Count => visuals.Count;

    internal void Rebuild(OrreryDrawBody? nextRoot, IReadOnlyList<OrreryFlightMarker> projectedMarkers)
    {
        EnsureNotDisposed();
        if (projectedMarkers == null) throw new ArgumentNullException(nameof(projectedMarkers));
        // A new root reference detaches and disposes all current visuals before the switch, so
        // none keeps the old root as its parent.
        if (!ReferenceEquals(root, nextRoot))
        {
            ClearAttachedVisuals();
            root = nextRoot;
        }

        // A missing root or draw list empties the layer and forgets the root, and Rebuild then
        // returns with no visuals.
        if (root == null || root.AdditionalDrawObjects == null)
        {
            Clear();
            return;
        }

        retainedKeys.Clear();
        for (var i = 0; i < projectedMarkers.Count; i++)
        {
            var marker = projectedMarkers[i];
            // Null markers, non-finite positions and repeated keys are skipped; with duplicates
            // the first marker for a key wins because HashSet.Add returns false afterwards.
            if (marker == null ||
                !FiniteValueHelper.IsFinite(marker.Position) ||
                !retainedKeys.Add(marker.Key))
            {
                continue;
            }

            if (!visuals.TryGetValue(marker.Key, out var visual))
            {
                visual = visualFactory(marker) ??
                    throw new InvalidOperationException("The flight marker factory returned null.");
                // If any setup step throws, the new visual is disposed before the exception is
                // rethrown.
                try
                {
                    visual.Parent = root;
                    visual.SetPosition(marker.Position);
                    // Only SpeakingFlight markers are highlighted.
                    visual.IsHighlighted = marker.MarkerKind == OrreryFlightMarkerKind.SpeakingFlight;
                    visuals.Add(marker.Key, visual);
                    if (attachToRoot)
                    {
                        root.AdditionalDrawObjects.Add(visual);
                    }
                }
                catch
                {
                    visual.Dispose();
                    throw;
                }
            }
            else
            {
                visual.Parent = root;
                visual.SetPosition(marker.Position);
                visual.IsHighlighted = marker.MarkerKind == OrreryFlightMarkerKind.SpeakingFlight;
                // The visual is re-added if it was removed from the root's list, without adding a
                // duplicate.
                if (attachToRoot && root.AdditionalDrawObjects.IndexOf(visual) < 0)
                {
                    root.AdditionalDrawObjects.Add(visual);
                }
            }
        }

        // Stale keys are gathered first because removing entries from visuals while enumerating
        // its Keys would throw.
        staleKeys.Clear();
        foreach (var key in visuals.Keys)
        {
            if (!retainedKeys.Contains(key))
            {
                staleKeys.Add(key);
            }
        }

        for (var i = 0; i < staleKeys.Count; i++)
        {
            var key = staleKeys[i];
            var visual = visuals[key];
            if (attachToRoot)
            {
                root.AdditionalDrawObjects.Remove(visual);
            }
            visuals.Remove(key);
            visual.Dispose();
        }
    }

    internal void AppendDrawObjects(List<IOrreryDrawObject> destination)
    {
        EnsureNotDisposed();
        if (destination == null) throw new ArgumentNullException(nameof(destination));
        // The order follows dictionary enumeration, not marker order.
        foreach (var visual in visuals.Values)
        {
            destination.Add(visual);
        }
    }

    internal void Clear()
    {
        EnsureNotDisposed();
        ClearAttachedVisuals();
        root = null;
    }

    public void Dispose()
    {
        // Repeat calls do nothing, unlike Clear and Rebuild, which throw once disposed.
        if (disposed)
        {
            return;
        }

        ClearAttachedVisuals();
        root = null;
        disposed = true;
    }

    private void ClearAttachedVisuals()
    {
        // Removal from the root happens only when attached, but every visual is disposed either
        // way.
        if (attachToRoot && root?.AdditionalDrawObjects != null)
        {
            foreach (var visual in visuals.Values)
            {
                root.AdditionalDrawObjects.Remove(visual);
            }
        }

        foreach (var visual in visuals.Values)
        {
            visual.Dispose();
        }

        visuals.Clear();
    }

    private void EnsureNotDisposed()
    {
        if (disposed) throw new ObjectDisposedException(nameof(OrreryFlightMarkerLayer));
    }
}

internal readonly struct OrreryCanonicalSmallProjection
{
    internal OrreryCanonicalSmallProjection(
        Vector3 position,
        Vector3 hostCenter,
        float hostVisualRadius)
    {
        Position = position;
        HostCenter = hostCenter;
        HostVisualRadius = hostVisualRadius;
    }

    internal Vector3 Position { get; }
    internal Vector3 HostCenter { get; }
    internal float HostVisualRadius { get; }
}

/// <summary>
/// Presentation-renderer-neutral Orrery-local route segment shared by marker projection,
/// placeholder drawing, and runtime association evidence.
/// </summary>
internal readonly record struct OrreryFlightRouteSegment(
    Vector3 Start,
    Vector3 End,
    string? FlightInstanceId,
    string? PlanId)
{
    /// <summary>
    /// Both endpoints must be finite; the id strings are not checked.
    /// </summary>
    internal bool HasFiniteEndpoints =>
        FiniteValueHelper.IsFinite(Start) &&
        FiniteValueHelper.IsFinite(End);
}
