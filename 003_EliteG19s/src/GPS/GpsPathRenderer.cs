/*
 * Draws a recorded surface track, the player's position and heading, and map markers onto the
 * display's Direct2D render target, and finds which marker a click lands on. UpdateViewport runs
 * the zoom logic first: an eased animation, zooming out to fit the path as it grows, zooming in
 * near the waypoint, and saving the width to zoomState. It then builds the GpsPathViewport that
 * all later projection uses. Render and TryHitTest rebuild that viewport whenever the bounds,
 * origin or center differ from the stored one. The path is densified by PathReconstructor and
 * cached, then projected, simplified by Douglas–Peucker, clipped by Cohen–Sutherland and drawn in
 * opacity bands. Icon glyph resources belong to one render target and are rebuilt when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EliteG19s.Fonts;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.GPS
{
    /// <summary>
    /// Holds mutable zoom, viewport and cache state with no locking, so each instance serves one
    /// map view and its calls are expected in sequence.
    /// </summary>
    internal sealed class GpsPathRenderer : IDisposable
    {
        /// <summary>
        /// ZoomIn and ZoomOut clamp to this range, and CreateViewport never builds a viewport
        /// narrower than the minimum.
        /// </summary>
        internal const float MinMapWidthMeters = 200;
        internal const float MaxMapWidthMeters = 50000;
        /// <summary>
        /// Trail points up to this many from the newest are drawn fully opaque; older points fade
        /// until the end count, beyond which they are not drawn at all.
        /// </summary>
        internal const int TrailOpacityFadeStartPoints = 10000;
        internal const int TrailOpacityFadeEndPoints = 20000;
        /// <summary>
        /// The fading part of the trail is drawn in chunks of this many points, with one opacity
        /// per chunk rather than per segment.
        /// </summary>
        private const int TrailOpacityFadeBandSize = 500;
        private const long ZoomAnimationDuration = TimeSpan.TicksPerSecond; // 1s

        /// <summary>
        /// Auto-zoom only ever targets these widths, while manual zoom halves or doubles the
        /// current width and can land between them, for example 200 doubled to 400.
        /// </summary>
        private static readonly float[] ZoomLevels = { 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000 };

        private readonly Display display;
        /// <summary>
        /// Filled by EnsureResources for the current render target; DrawIcon skips any glyph and
        /// size pair that is missing here.
        /// </summary>
        private readonly Dictionary<(FontAwesome icon, FontSize size), DisplayText> icons = new();
        private readonly GpsPathZoomState zoomState;
        private bool restoredZoom;
        /// <summary>
        /// When set, both auto-zoom paths in UpdateZoom are disabled until ResetZoom clears it.
        /// </summary>
        private bool userHasManuallyZoomed;
        private float mapWidthMeters = MinMapWidthMeters;
        /// <summary>
        /// Null means no zoom animation is running; otherwise it holds the width the animation
        /// started from.
        /// </summary>
        private float? animatingFromZoom;
        private float animatingToZoom;
        private long animationStartTicks;
        /// <summary>
        /// -1 means no path has been seen since construction or the last reset, so the next
        /// non-empty path counts as a change.
        /// </summary>
        private int lastPathCount = -1;
        /// <summary>
        /// The last viewport built by UpdateViewport; drawing and hit-testing project through it,
        /// so it must be refreshed before they run.
        /// </summary>
        private GpsPathViewport viewport;
        /// <summary>
        /// The render target that the icons in the dictionary were created for, compared by
        /// reference to detect a new target.
        /// </summary>
        private RenderTarget resourceRenderTarget;
        private bool disposed;

        // Cached enriched path to avoid recomputation every frame.
        private IReadOnlyList<Position> cachedEnrichedPath;
        /// <summary>
        /// Cache key for cachedEnrichedPath: the point count, first and last timestamps and body
        /// radius. The -1 and MinValue sentinels keep the first lookup from matching.
        /// </summary>
        private int cachedPathCount = -1;
        private long cachedFirstTimestamp = long.MinValue;
        private long cachedLastTimestamp = long.MinValue;
        private double cachedBodyRadiusMeters = -1;

        /// <summary>
        /// Starts from whatever width the zoom state holds and remembers whether that width was
        /// restored, so the first UpdateZoom can keep it.
        /// </summary>
        internal GpsPathRenderer(Display display, GpsPathZoomState zoomState = null)
        {
            this.display = display;
            this.zoomState = zoomState ?? new GpsPathZoomState();
            mapWidthMeters = this.zoomState.MapWidthMeters;
            restoredZoom = this.zoomState.HasStoredZoom;
        }

        internal float MapWidthMeters => mapWidthMeters;

        internal GpsPathViewport CurrentViewport => viewport;

        /// <summary>
        /// Returns the origin position for viewport calculations.
        /// Uses the interpolated position if available (smoother rendering), otherwise falls back to the telemetry position.
        /// </summary>
        internal static Position GetViewportOrigin(GpsPathSnapshot snapshot)
        {
            // A null snapshot yields an unknown origin rather than throwing.
            if (snapshot == null)
            {
                return Position.UNKNOWN;
            }

            return snapshot.InterpolatedPosition.IsUnknown ? snapshot.CurrentPosition : snapshot.InterpolatedPosition;
        }

        /// <summary>
        /// Resolves the viewport origin, using the explicit origin override if provided and valid,
        /// otherwise falling back to the snapshot's interpolated or telemetry position.
        /// </summary>
        internal static Position ResolveViewportOrigin(GpsPathSnapshot snapshot, Position? originOverride)
        {
            // An override that is missing or unknown is ignored, so callers can pass
            // Position.UNKNOWN to mean "no override".
            if (!originOverride.HasValue || originOverride.Value.IsUnknown)
            {
                return GetViewportOrigin(snapshot);
            }

            return originOverride.Value;
        }

        /// <summary>
        /// Appends the interpolated position to the end of the path if it differs from the last path point.
        /// Used to extend the polyline from the last reconstructed path point to the smoothed player position.
        /// </summary>
        internal static IReadOnlyList<Position> AppendInterpolatedPosition(
            IReadOnlyList<Position> path,
            Position interpolatedPosition)
        {
            // Returns the input list itself when nothing needs adding, and a null path becomes an
            // empty array.
            if (path == null || path.Count == 0 || interpolatedPosition.IsUnknown)
            {
                return path ?? Array.Empty<Position>();
            }

            // Avoid duplicate if the path already ends exactly at the interpolated position.
            if (path[path.Count - 1].Equals(interpolatedPosition))
            {
                return path;
            }

            // Builds a new array instead of adding to the input, so the cached enriched path is
            // never changed; a 3-point path plus the interpolated position gives 4 points.
            var result = new Position[path.Count + 1];
            for (int i = 0; i < path.Count; i++)
            {
                result[i] = path[i];
            }
            result[path.Count] = interpolatedPosition;
            return result;
        }

        /// <summary>
        /// Halves the width down to the minimum, for example 1000 to 500, 250, then 200. It cancels
        /// any animation and marks the zoom as manual, which stops auto-zoom.
        /// </summary>
        internal void ZoomIn()
        {
            userHasManuallyZoomed = true;
            animatingFromZoom = null;
            mapWidthMeters = Math.Max(MinMapWidthMeters, mapWidthMeters / 2);
            zoomState.Store(mapWidthMeters);
        }

        /// <summary>
        /// Doubles the width up to the maximum, for example 40000 becomes 50000. Like ZoomIn, it
        /// cancels animation and disables auto-zoom.
        /// </summary>
        internal void ZoomOut()
        {
            userHasManuallyZoomed = true;
            animatingFromZoom = null;
            mapWidthMeters = Math.Min(MaxMapWidthMeters, mapWidthMeters * 2);
            zoomState.Store(mapWidthMeters);
        }

        /// <summary>
        /// Returns to the initial zoom state. Setting lastPathCount to -1 makes the next non-empty
        /// path count as growth, so grow-to-fit runs again.
        /// </summary>
        internal void ResetZoom()
        {
            userHasManuallyZoomed = false;
            animatingFromZoom = null;
            mapWidthMeters = MinMapWidthMeters;
            lastPathCount = -1;
            restoredZoom = false;
            zoomState.Reset();
        }

        /// <summary>
        /// This is the only entry point that advances zoom; ticks is the clock the animation
        /// progress is measured against. A null snapshot is treated as empty, which resets zoom.
        /// </summary>
        internal GpsPathViewport UpdateViewport(GpsPathSnapshot snapshot, RectangleF bounds, long ticks,
            Vector2? centerOverride = null, Position? originOverride = null)
        {
            snapshot ??= GpsPathSnapshot.Empty;
            UpdateZoom(snapshot, ticks);
            viewport = CreateViewport(
                ResolveViewportOrigin(snapshot, originOverride),
                snapshot.BodyRadiusMeters,
                bounds,
                mapWidthMeters,
                centerOverride);
            return viewport;
        }

        /// <summary>
        /// Refreshes a stale viewport, makes sure the icons exist for the current target, then
        /// draws the path before the markers so the markers sit on top.
        /// </summary>
        internal void Render(GpsPathSnapshot snapshot, GpsPathRenderOptions options, Vector2? centerOverride = null,
            Position? originOverride = null)
        {
            if (disposed || snapshot == null || options == null)
            {
                return;
            }

            var renderTarget = display?.RenderTarget;
            if (renderTarget == null || renderTarget.IsDisposed)
            {
                return;
            }

            // The refresh passes 0 as ticks, so any running animation has negative progress and
            // UpdateZoom jumps straight to the target width.
            if (!viewport.Bounds.Equals(options.Bounds) ||
                !viewport.Origin.Equals(ResolveViewportOrigin(snapshot, originOverride)) ||
                centerOverride.HasValue && !viewport.Center.Equals(centerOverride.Value))
            {
                UpdateViewport(snapshot, options.Bounds, 0, centerOverride, originOverride);
            }

            // Resources are ensured before the usability check, so icons are ready on the first
            // frame the viewport becomes usable.
            EnsureResources(renderTarget);
            if (!viewport.IsUsable)
            {
                return;
            }

            if (options.DrawPath)
            {
                DrawPath(snapshot, options);
            }

            DrawMarkers(snapshot, options);
        }

        /// <summary>
        /// Markers are tested in a fixed priority order (waypoint, touchdown, POIs, organic scans,
        /// named path points) and the first hit wins, even where markers overlap.
        /// </summary>
        internal bool TryHitTest(GpsPathSnapshot snapshot, RectangleF bounds, int x, int y,
            out GpsPathMarkerHit hit, Vector2? centerOverride = null, Position? originOverride = null)
        {
            hit = default;
            if (snapshot == null)
            {
                return false;
            }

            if (!viewport.IsUsable || !viewport.Bounds.Equals(bounds) ||
                !viewport.Origin.Equals(ResolveViewportOrigin(snapshot, originOverride)) ||
                centerOverride.HasValue && !viewport.Center.Equals(centerOverride.Value))
            {
                UpdateViewport(snapshot, bounds, 0, centerOverride, originOverride);
            }

            if (!viewport.IsUsable)
            {
                return false;
            }

            // Hit tests use sensible pixel invariants (>= 4px) for marker radii
            // so players can always click hard-to-see points at high zoom.
            var click = new Vector2(x, y);

            if (TryHit(snapshot.Waypoint, "Waypoint", GpsPathMarkerKind.Waypoint, click, out hit))
            {
                return true;
            }

            // Touchdown is the only marker sized by ship length, so its clickable box can grow
            // with zoom.
            if (!snapshot.TouchdownPosition.IsUnknown &&
                TryHit(snapshot.TouchdownPosition, "Ship Touchdown", GpsPathMarkerKind.Touchdown, click,
                    out hit, snapshot.ShipLengthMeters))
            {
                return true;
            }

            if (snapshot.LocalPois != null)
            {
                foreach (var poi in snapshot.LocalPois)
                {
                    // POIs and scans without a usable name get a generic label so the hit always
                    // has text.
                    var label = string.IsNullOrWhiteSpace(poi.Position.Name) ? "POI" : poi.Position.Name;
                    if (TryHit(poi.Position, label, GpsPathMarkerKind.Poi, click, out hit))
                    {
                        return true;
                    }
                }
            }

            if (snapshot.OrganicScanPositions != null)
            {
                foreach (var position in snapshot.OrganicScanPositions)
                {
                    var label = string.IsNullOrWhiteSpace(position.Name) ? "Organic Scan" : position.Name;
                    if (TryHit(position, label, GpsPathMarkerKind.OrganicScan, click, out hit))
                    {
                        return true;
                    }
                }
            }

            // Only named points of the recorded path can be clicked; unnamed trail points are
            // skipped.
            foreach (var position in snapshot.RecordedPath)
            {
                if (!string.IsNullOrEmpty(position.Name) &&
                    TryHit(position, position.Name, GpsPathMarkerKind.NamedPathPoint, click, out hit))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For example, bounds 400 px wide at a 1000 m map width give 0.4 px per meter. A zero or
        /// negative width gives 0 px per meter. A body radius of zero or less is replaced by
        /// 1,000,000 m.
        /// </summary>
        internal static GpsPathViewport CreateViewport(Position origin, double bodyRadiusMeters, RectangleF bounds,
            float mapWidthMeters, Vector2? centerOverride = null)
        {
            float width = Math.Max(0, bounds.Width);
            float height = Math.Max(0, bounds.Height);
            float mapWidth = Math.Max(MinMapWidthMeters, mapWidthMeters);
            float pixelsPerMeter = width > 0 ? width / mapWidth : 0;
            Vector2 center = centerOverride ?? new Vector2(bounds.Left + width / 2, bounds.Top + height / 2);
            return new GpsPathViewport(bounds, center, pixelsPerMeter, mapWidth,
                bodyRadiusMeters > 0 ? bodyRadiusMeters : 1_000_000d, origin);
        }

        /// <summary>
        /// Inserts points from PathReconstructor between each pair of recorded points, using the
        /// matching timestamps. Each recorded point is kept, so the first and last points stay
        /// unchanged.
        /// </summary>
        internal static IReadOnlyList<Position> EnrichPath(IReadOnlyList<Position> recordedPath,
            IReadOnlyList<long> timestampsMs, double bodyRadiusMeters)
        {
            if (recordedPath == null || recordedPath.Count == 0)
            {
                return Array.Empty<Position>();
            }

            // A single point, or timestamps that do not line up one-to-one with the points, cannot
            // be interpolated, so a plain copy is returned.
            if (recordedPath.Count < 2 || timestampsMs == null || timestampsMs.Count != recordedPath.Count)
            {
                return recordedPath.ToArray();
            }

            var enriched = new List<Position>(recordedPath.Count * 2);
            for (int i = 0; i < recordedPath.Count - 1; i++)
            {
                var current = recordedPath[i];
                var next = recordedPath[i + 1];
                enriched.Add(current);
                var intermediate = PathReconstructor.GetInterpolatedPoints(current, next, timestampsMs[i],
                    timestampsMs[i + 1], bodyRadiusMeters, 100);
                if (intermediate.Count > 0)
                {
                    enriched.AddRange(intermediate);
                }
            }

            enriched.Add(recordedPath[recordedPath.Count - 1]);
            return enriched;
        }

        /// <summary>
        /// Unknown positions are dropped before projection, so they neither draw nor break the
        /// line; the remaining screen points are then simplified.
        /// </summary>
        internal static IReadOnlyList<Vector2> ProjectAndSimplify(IReadOnlyList<Position> path,
            GpsPathViewport viewport, float tolerance)
        {
            if (path == null || path.Count == 0)
            {
                return Array.Empty<Vector2>();
            }

            var projected = new List<Vector2>(path.Count);
            foreach (var position in path)
            {
                if (!position.IsUnknown)
                {
                    projected.Add(viewport.Project(position));
                }
            }

            return SimplifyPath(projected, tolerance);
        }

        /// <summary>
        /// Fewer than three points cannot be simplified and are returned as a copy; a negative
        /// tolerance acts as 0, which keeps every point that is off the line.
        /// </summary>
        internal static IReadOnlyList<Vector2> SimplifyPath(IReadOnlyList<Vector2> points, float tolerance)
        {
            if (points == null || points.Count < 3)
            {
                return points?.ToArray() ?? Array.Empty<Vector2>();
            }

            float epsilon = Math.Max(0, tolerance);

            return SimplifyRange(points, 0, points.Count - 1, epsilon);
        }

        /// <summary>
        /// Cohen–Sutherland clipping. The loop returns true once both ends are inside, and false
        /// once both lie beyond the same edge. Otherwise it moves one outside end to the edge it
        /// crosses. For example, with bounds 0..100, a segment from (50,50) to (150,50) becomes
        /// (50,50) to (100,50).
        /// </summary>
        internal static bool ClipSegment(Vector2 start, Vector2 end, RectangleF bounds, out Vector2 clippedStart,
            out Vector2 clippedEnd)
        {
            clippedStart = start;
            clippedEnd = end;
            int startCode = ComputeOutCode(start, bounds);
            int endCode = ComputeOutCode(end, bounds);
            while (true)
            {
                if ((startCode | endCode) == 0)
                {
                    return true;
                }

                if ((startCode & endCode) != 0)
                {
                    return false;
                }

                // The start point is moved first when both are outside; each pass clears at least
                // one edge bit, so the loop ends.
                int outCode = startCode != 0 ? startCode : endCode;
                float x = 0;
                float y = 0;
                float dy = end.Y - start.Y;
                float dx = end.X - start.X;
                if ((outCode & 8) != 0)
                {
                    y = bounds.Bottom;
                    // When the segment is nearly horizontal, x falls back to start.X instead of
                    // dividing by a near-zero dy; the same guard on dx is used for the left and
                    // right edges.
                    x = Math.Abs(dy) < float.Epsilon ? start.X : start.X + (bounds.Bottom - start.Y) * (end.X - start.X) / dy;
                }
                else if ((outCode & 4) != 0)
                {
                    y = bounds.Top;
                    x = Math.Abs(dy) < float.Epsilon ? start.X : start.X + (bounds.Top - start.Y) * (end.X - start.X) / dy;
                }
                else if ((outCode & 2) != 0)
                {
                    x = bounds.Right;
                    y = Math.Abs(dx) < float.Epsilon ? start.Y : start.Y + (bounds.Right - start.X) * (end.Y - start.Y) / dx;
                }
                else
                {
                    x = bounds.Left;
                    y = Math.Abs(dx) < float.Epsilon ? start.Y : start.Y + (bounds.Left - start.X) * (end.Y - start.Y) / dx;
                }

                // Whichever end was moved gets a new out-code, and the outputs are updated so that
                // a rejection later still leaves them at the last clipped values.
                if (outCode == startCode)
                {
                    clippedStart = new Vector2(x, y);
                    start = clippedStart;
                    startCode = ComputeOutCode(start, bounds);
                }
                else
                {
                    clippedEnd = new Vector2(x, y);
                    end = clippedEnd;
                    endCode = ComputeOutCode(end, bounds);
                }
            }
        }

        /// <summary>
        /// Drops the icons so the next Render rebuilds them on the new target.
        /// </summary>
        internal void OnRenderTargetRecreated()
        {
            DisposeResources();
        }

        /// <summary>
        /// Can be called more than once. After it runs, Render returns early.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            DisposeResources();
            cachedEnrichedPath = null;
        }

        /// <summary>
        /// Order matters: first the animation advances, then an empty path triggers a reset, then
        /// restored zoom, grow-to-fit and approach zoom-in are handled, and the final width is
        /// saved.
        /// </summary>
        private void UpdateZoom(GpsPathSnapshot snapshot, long ticks)
        {
            if (animatingFromZoom.HasValue)
            {
                // A negative progress, such as after a clock reset or the 0 passed by a viewport
                // refresh, ends the animation at once, just like completion.
                float progress = (ticks - animationStartTicks) / (float)ZoomAnimationDuration;
                if (progress >= 1f || progress < 0)
                {
                    mapWidthMeters = animatingToZoom;
                    animatingFromZoom = null;
                }
                else
                {
                    // Quadratic ease-in-out: a progress of 0.25 gives t = 0.125, and 0.75 gives 1
                    // - 0.5²/2 = 0.875.
                    float t = progress < 0.5f ? 2 * progress * progress : 1 - (float)Math.Pow(-2 * progress + 2, 2) / 2;
                    mapWidthMeters = animatingFromZoom.Value + (animatingToZoom - animatingFromZoom.Value) * t;
                }
            }

            int pathCount = snapshot.RecordedPath?.Count ?? 0;
            if (pathCount == 0)
            {
                // Only resets when some state differs from the defaults, so an empty path does not
                // call zoomState.Reset every frame.
                if (lastPathCount != -1 || mapWidthMeters != MinMapWidthMeters || zoomState.HasStoredZoom ||
                    animatingFromZoom.HasValue || userHasManuallyZoomed)
                {
                    ResetZoom();
                }

                return;
            }

            // Any change in count sets this, including a shrink, although grow-to-fit below only
            // ever widens the map.
            bool pathGrew = pathCount != lastPathCount;

            // On the first update after a restored zoom, the count is taken as the baseline and
            // auto-zoom is disabled, so the saved width is kept.
            if (restoredZoom && lastPathCount < 0)
            {
                lastPathCount = pathCount;
                restoredZoom = false;
                userHasManuallyZoomed = true; // Prevent auto-zoom from overriding restored zoom on first update
            }
            else
            {
                // Within-session buffer handling: only grow-to-fit when points are added.
                if (pathGrew && !userHasManuallyZoomed)
                {
                    // Finds the farthest recorded point from the current position, using the body
                    // radius for surface distance.
                    double maxDist = 0;
                    foreach (var p in snapshot.RecordedPath)
                    {
                        double d = GPSUtil.CalculateDistance(snapshot.BodyRadiusMeters, snapshot.CurrentPosition, p);
                        if (d > maxDist)
                        {
                            maxDist = d;
                        }
                    }

                    // Twice the farthest distance plus a 10% margin fits the whole path around the
                    // player. For example, 800 m needs 1760 m and picks the 2000 step; anything
                    // past 50000 uses the last step.
                    float requiredWidth = (float)(maxDist * 2.2);
                    float targetStep = ZoomLevels[ZoomLevels.Length - 1];
                    foreach (float level in ZoomLevels)
                    {
                        if (level >= requiredWidth)
                        {
                            targetStep = level;
                            break;
                        }
                    }

                    // Grow-to-fit only widens the map. It also won't restart an animation that is
                    // already heading to an equal or wider step.
                    if (targetStep > mapWidthMeters && (!animatingFromZoom.HasValue || targetStep > animatingToZoom))
                    {
                        StartZoomAnimation(targetStep, ticks);
                    }
                }

                lastPathCount = pathCount;
            }

            // Auto-zoom in when the player approaches the destination marker.
            // Triggers when the waypoint is within 25% of the current ruler width.
            if (!userHasManuallyZoomed && !animatingFromZoom.HasValue)
            {
                var waypoint = snapshot.Waypoint;
                double distToWaypoint = waypoint.IsUnknown
                    ? double.MaxValue
                    : GPSUtil.CalculateDistance(snapshot.BodyRadiusMeters, snapshot.CurrentPosition,
                        waypoint);
                // An unknown waypoint gives MaxValue and never triggers; a distance of exactly 0
                // is also excluded.
                if (distToWaypoint > 0 && distToWaypoint < mapWidthMeters * 0.25)
                {
                    // Scans from the widest step down and takes the first one below the current
                    // width that still covers three times the distance, so the zoom goes in one
                    // step at a time. At 20000 m width and 1000 m away it picks 10000, then later
                    // 5000, then stops.
                    float requiredWidth = (float)(distToWaypoint * 3);
                    float targetStep = 0;
                    for (int i = ZoomLevels.Length - 1; i >= 0; i--)
                    {
                        if (ZoomLevels[i] >= requiredWidth && ZoomLevels[i] < mapWidthMeters)
                        {
                            targetStep = ZoomLevels[i];
                            break;
                        }
                    }

                    if (targetStep > 0 && targetStep < mapWidthMeters)
                    {
                        StartZoomAnimation(targetStep, ticks);
                    }
                }
            }

            // Saved on every call with a path, including mid-animation widths.
            zoomState.Store(mapWidthMeters);
        }

        /// <summary>
        /// A new target within 1 m of the running target is ignored, so per-frame calls do not
        /// restart the clock. Otherwise the new animation starts from the current, possibly
        /// half-animated width.
        /// </summary>
        private void StartZoomAnimation(float targetStep, long ticks)
        {
            if (animatingFromZoom.HasValue && Math.Abs(animatingToZoom - targetStep) <= 1f)
            {
                return;
            }

            animatingFromZoom = mapWidthMeters;
            animatingToZoom = targetStep;
            animationStartTicks = ticks;
        }

        /// <summary>
        /// Smoothstep fade between the two limits. For example, 15000 points ago gives t = 0.5 and
        /// opacity 0.5, and 12500 gives t = 0.25 and opacity 0.84375.
        /// </summary>
        internal static float CalculatePathOpacity(int pointsAgo)
        {
            if (pointsAgo <= TrailOpacityFadeStartPoints)
            {
                return 1f;
            }

            if (pointsAgo >= TrailOpacityFadeEndPoints)
            {
                return 0f;
            }

            float t = (pointsAgo - TrailOpacityFadeStartPoints) /
                      (float)(TrailOpacityFadeEndPoints - TrailOpacityFadeStartPoints);
            return 1f - (t * t * (3f - 2f * t));
        }

        private void DrawPath(GpsPathSnapshot snapshot, GpsPathRenderOptions options)
        {
            if (snapshot.RecordedPath == null || snapshot.RecordedPath.Count == 0)
            {
                return;
            }

            // The enriched path is cached, and the interpolated position is added afterwards so
            // the cache does not change as the player moves.
            var path = GetEnrichedPath(snapshot);
            var drawablePath = AppendInterpolatedPosition(path, snapshot.InterpolatedPosition);
            if (drawablePath.Count < 2)
            {
                return;
            }

            // Simplification runs on projected points, so this is a pixel distance: at least 0.5,
            // growing with map width, for example 2.5 at 5000 m.
            float tolerance = Math.Max(0.5f, viewport.MapWidthMeters / 2000f);
            // The clip rectangle reaches 16 px past each edge, so segments end beyond the visible
            // area instead of stopping at its border.
            var clip = new RectangleF(
                options.Bounds.Left - 16,
                options.Bounds.Top - 16,
                options.Bounds.Width + 32,
                options.Bounds.Height + 32);
            var pathBrush = display.GetBrush(EliteBrush.LightBlue);
            try
            {
                // Index where the newest opaque stretch begins. For 15001 points it is 5000, so
                // points 0 to 5000 are drawn as fading bands and 5000 to 15000 at full opacity.
                int fullPointsEndInclusive = drawablePath.Count - 1 - TrailOpacityFadeStartPoints;
                if (fullPointsEndInclusive <= 0)
                {
                    DrawPathRange(drawablePath, 0, drawablePath.Count - 1, 1f, tolerance, clip, pathBrush, options.PathStrokeWidth);
                    return;
                }

                // Points older than the fade end are never drawn; with fewer than 20001 points,
                // fading starts at index 0.
                int fadeStartInclusive = Math.Max(0, drawablePath.Count - 1 - TrailOpacityFadeEndPoints);
                for (int bandStart = fadeStartInclusive; bandStart < fullPointsEndInclusive; bandStart += TrailOpacityFadeBandSize)
                {
                    // Each band ends on the next band's start index, so the chunks join without a
                    // gap; its opacity comes from the age of its oldest point.
                    int bandEnd = Math.Min(fullPointsEndInclusive, bandStart + TrailOpacityFadeBandSize);
                    int pointsAgo = drawablePath.Count - 1 - bandStart;
                    DrawPathRange(drawablePath, bandStart, bandEnd, CalculatePathOpacity(pointsAgo), tolerance, clip, pathBrush, options.PathStrokeWidth);
                }

                DrawPathRange(drawablePath, fullPointsEndInclusive, drawablePath.Count - 1, 1f, tolerance, clip, pathBrush, options.PathStrokeWidth);
            }
            finally
            {
                // Restores the brush opacity even if drawing throws, so later draws with this
                // brush are not left dimmed.
                pathBrush.Opacity = 1;
            }
        }

        /// <summary>
        /// Each range is projected and simplified on its own, and segments wholly outside the clip
        /// rectangle are skipped.
        /// </summary>
        private void DrawPathRange(IReadOnlyList<Position> path, int startIndex, int endIndex, float opacity,
            float tolerance, RectangleF clipBounds, Brush pathBrush, float strokeWidth)
        {
            if (endIndex <= startIndex)
            {
                return;
            }

            var points = ProjectAndSimplifyRange(path, viewport, tolerance, startIndex, endIndex);
            if (points.Count < 2)
            {
                return;
            }

            pathBrush.Opacity = opacity;
            for (int i = 0; i < points.Count - 1; i++)
            {
                if (!ClipSegment(points[i], points[i + 1], clipBounds, out var start, out var end))
                {
                    continue;
                }

                display.RenderTarget.DrawLine(start, end, pathBrush, strokeWidth);
            }
        }

        private static IReadOnlyList<Vector2> ProjectAndSimplifyRange(IReadOnlyList<Position> path,
            GpsPathViewport viewport, float tolerance, int startIndex, int endIndex)
        {
            if (path == null || path.Count == 0)
            {
                return Array.Empty<Vector2>();
            }

            // Out-of-range indices are clamped to the path, and an empty result is returned when
            // nothing remains.
            int clampedStart = Math.Max(0, startIndex);
            int clampedEnd = Math.Min(path.Count - 1, endIndex);
            if (clampedEnd < clampedStart)
            {
                return Array.Empty<Vector2>();
            }

            var projected = new List<Vector2>(clampedEnd - clampedStart + 1);
            for (int i = clampedStart; i <= clampedEnd; i++)
            {
                var position = path[i];
                if (!position.IsUnknown)
                {
                    projected.Add(viewport.Project(position));
                }
            }

            return SimplifyPath(projected, tolerance);
        }

        /// <summary>
        /// Draw order sets the stacking: POIs, touchdown, organic scans, player, named path points,
        /// then the waypoint on top.
        /// </summary>
        private void DrawMarkers(GpsPathSnapshot snapshot, GpsPathRenderOptions options)
        {
            if (options.DrawPois)
            {
                foreach (var poi in snapshot.LocalPois ?? Array.Empty<GpsPathPoiSnapshot>())
                {
                    DrawIconMarker(poi.Position, FontAwesome.map_marker, FontSize.Medium, EliteBrush.Yellow);
                }
            }

            if (options.DrawTouchdown && !snapshot.TouchdownPosition.IsUnknown)
            {
                DrawTouchdown(snapshot, options.DrawTouchdownBackground);
            }

            if (options.DrawOrganicScans)
            {
                foreach (var position in snapshot.OrganicScanPositions ?? Array.Empty<Position>())
                {
                    DrawIconMarker(position, FontAwesome.leaf, FontSize.Small, EliteBrush.Green);
                }
            }

            if (options.DrawPlayer)
            {
                // The smoothed position is drawn only within 12 px of the viewport, while the
                // telemetry position below is drawn without a bounds check.
                if (!snapshot.InterpolatedPosition.IsUnknown && viewport.ContainsWithPadding(
                    viewport.Project(snapshot.InterpolatedPosition), 12))
                {
                    var interp = viewport.Project(snapshot.InterpolatedPosition);
                    display.RenderTarget.FillEllipse(new Ellipse(interp, 4, 4),
                        display.GetBrush(EliteBrush.Blue));
                }

                if (!snapshot.CurrentPosition.IsUnknown)
                {
                    var current = viewport.Project(snapshot.CurrentPosition);
                    display.RenderTarget.FillEllipse(new Ellipse(current, 6, 6),
                        display.GetBrush(EliteBrush.Red));

                    // A heading of 0 radians points straight up on screen and angles grow
                    // clockwise; the heading line is 12 px long.
                    var heading = new Vector2(
                        current.X + (float)Math.Sin(snapshot.CurrentHeadingRadians) * 12,
                        current.Y - (float)Math.Cos(snapshot.CurrentHeadingRadians) * 12);
                    display.RenderTarget.DrawLine(current, heading, display.GetBrush(EliteBrush.Red), 2);
                }
            }

            if (options.DrawNamedPathPoints)
            {
                foreach (var position in snapshot.RecordedPath ?? Array.Empty<Position>())
                {
                    if (!string.IsNullOrEmpty(position.Name))
                    {
                        DrawIconMarker(position, FontAwesome.star, FontSize.Small, EliteBrush.LightBlue);
                    }
                }
            }

            if (options.DrawWaypoint && !snapshot.Waypoint.IsUnknown)
            {
                DrawIconMarker(snapshot.Waypoint, FontAwesome.thumb_tack, FontSize.Medium, EliteBrush.Orange);
            }
        }

        private void DrawTouchdown(GpsPathSnapshot snapshot, bool drawBackground)
        {
            var touchdownPosition = snapshot.TouchdownPosition;
            var projected = viewport.Project(touchdownPosition);
            if (!viewport.ContainsWithPadding(projected, 12))
            {
                return;
            }

            // The background diameter is the ship length in pixels, with a 16 px minimum; a
            // missing ship length counts as 0, so it uses 16.
            float markerSize = snapshot.ShipLengthMeters.GetValueOrDefault() * viewport.PixelsPerMeter;
            if (markerSize < 16)
            {
                markerSize = 16;
            }

            if (drawBackground)
            {
                display.RenderTarget.FillEllipse(new Ellipse(projected, markerSize / 2, markerSize / 2),
                    display.GetBrush(EliteBrush.BackgroundHighlight));
            }

            DrawIcon(touchdownPosition, FontAwesome.plane, FontSize.Medium, EliteBrush.Orange, projected);
        }

        private void DrawIconMarker(Position position, FontAwesome icon, FontSize size, EliteBrush brush)
        {
            if (position.IsUnknown)
            {
                return;
            }

            var projected = viewport.Project(position);
            if (!viewport.ContainsWithPadding(projected, 12))
            {
                return;
            }

            // Position.RadiusMeters in pixels is used as the ellipse radius, never below 2 px.
            float bgSize = Math.Max(2, (float)(position.RadiusMeters * viewport.PixelsPerMeter));
            display.RenderTarget.FillEllipse(new Ellipse(projected, bgSize, bgSize),
                display.GetBrush(EliteBrush.BackgroundHighlight));
            DrawIcon(position, icon, size, brush, projected);
        }

        private void DrawIcon(Position position, FontAwesome icon, FontSize size, EliteBrush brush,
            Vector2 screenPosition)
        {
            // Only the five glyph and size pairs built in EnsureResources can draw; any other pair
            // is skipped silently.
            if (!icons.TryGetValue((icon, size), out var text))
            {
                return;
            }

            // Offsets by half the text size so the glyph is centered on the projected point.
            text.Draw(
                new Vector2(screenPosition.X - text.Metrics.Width / 2, screenPosition.Y - text.Metrics.Height / 2),
                display.GetBrush(brush));
        }

        /// <summary>
        /// The box is square and centered on the projected point. Its width is the given meter
        /// width in pixels, else the position's diameter in pixels, and never under 4 px.
        /// </summary>
        private bool TryHit(Position position, string label, GpsPathMarkerKind kind, Vector2 click,
            out GpsPathMarkerHit hit, float? markerWidthMeters = null)
        {
            hit = default;
            if (position.IsUnknown)
            {
                return false;
            }

            var projected = viewport.Project(position);
            // Marker sizes use ShipLength meters times ppm for touchdown, and
            // Position.RadiusMeters times ppm for other markers, clamped to a
            // small minimum so markers stay clickable at any zoom.
            float markerWidth = markerWidthMeters.GetValueOrDefault() * viewport.PixelsPerMeter;
            if (markerWidth < 4)
            {
                markerWidth = Math.Max(4, (float)(position.RadiusMeters * 2 * viewport.PixelsPerMeter));
            }

            if (markerWidth < 4)
            {
                markerWidth = 4;
            }

            var markerBounds = new RectangleF(projected.X - markerWidth / 2, projected.Y - markerWidth / 2,
                markerWidth, markerWidth);
            if (!markerBounds.Contains(click))
            {
                return false;
            }

            hit = new GpsPathMarkerHit(kind, position, label);
            return true;
        }

        /// <summary>
        /// The cache is reused only while the count, first and last timestamps and body radius
        /// (within 0.01 m) are unchanged. A change to a middle point alone would not be picked up.
        /// </summary>
        private IReadOnlyList<Position> GetEnrichedPath(GpsPathSnapshot snapshot)
        {
            int pathCount = snapshot.RecordedPath?.Count ?? 0;
            long firstTs = snapshot.TimestampsMs.Count > 0 ? snapshot.TimestampsMs[0] : long.MinValue;
            long lastTs = snapshot.TimestampsMs.Count > 0 ? snapshot.TimestampsMs[^1] : long.MinValue;

            bool cacheValid = cachedEnrichedPath != null
                              && cachedPathCount == pathCount
                              && cachedFirstTimestamp == firstTs
                              && cachedLastTimestamp == lastTs
                              && Math.Abs(cachedBodyRadiusMeters - snapshot.BodyRadiusMeters) < 0.01;

            if (!cacheValid)
            {
                cachedEnrichedPath =
                    EnrichPath(snapshot.RecordedPath, snapshot.TimestampsMs, snapshot.BodyRadiusMeters);
                cachedPathCount = pathCount;
                cachedFirstTimestamp = firstTs;
                cachedLastTimestamp = lastTs;
                cachedBodyRadiusMeters = snapshot.BodyRadiusMeters;
            }

            return cachedEnrichedPath;
        }

        /// <summary>
        /// Icons are rebuilt when the render target changes by reference or the dictionary is
        /// empty, such as after OnRenderTargetRecreated or before the first render.
        /// </summary>
        private void EnsureResources(RenderTarget renderTarget)
        {
            if (ReferenceEquals(resourceRenderTarget, renderTarget) && icons.Count > 0)
            {
                return;
            }

            DisposeResources();
            resourceRenderTarget = renderTarget;

            icons[(FontAwesome.map_marker, FontSize.Medium)] = display.CreateText(EliteFont.FontAwesome,
                FontSize.Medium, FontAwesome.map_marker.AsString(), float.MaxValue, float.MaxValue);
            icons[(FontAwesome.leaf, FontSize.Small)] = display.CreateText(EliteFont.FontAwesome, FontSize.Small,
                FontAwesome.leaf.AsString(), float.MaxValue, float.MaxValue);
            icons[(FontAwesome.star, FontSize.Small)] = display.CreateText(EliteFont.FontAwesome, FontSize.Small,
                FontAwesome.star.AsString(), float.MaxValue, float.MaxValue);
            icons[(FontAwesome.thumb_tack, FontSize.Medium)] = display.CreateText(EliteFont.FontAwesome,
                FontSize.Medium, FontAwesome.thumb_tack.AsString(), float.MaxValue, float.MaxValue);
            icons[(FontAwesome.plane, FontSize.Medium)] = display.CreateText(EliteFont.FontAwesome,
                FontSize.Medium, FontAwesome.plane.AsString(), float.MaxValue, float.MaxValue);
        }

        /// <summary>
        /// Clearing the target reference as well makes the next EnsureResources rebuild the icons.
        /// </summary>
        private void DisposeResources()
        {
            foreach (var text in icons.Values)
            {
                text?.Dispose();
            }

            icons.Clear();
            resourceRenderTarget = null;
        }

        /// <summary>
        /// Recursive Douglas–Peucker: the point farthest from the start–end chord splits the range
        /// when it lies beyond tolerance. Both halves include the split point, so the right half's
        /// first point is skipped when they are joined.
        /// </summary>
        private static List<Vector2> SimplifyRange(IReadOnlyList<Vector2> points, int start, int end, float tolerance)
        {
            if (end <= start)
            {
                return new List<Vector2> { points[start] };
            }

            if (end == start + 1)
            {
                return new List<Vector2> { points[start], points[end] };
            }

            int splitIndex = -1;
            float maxDist = 0;
            for (int i = start + 1; i < end; i++)
            {
                float dist = PerpendicularDistance(points[i], points[start], points[end]);
                if (dist > maxDist)
                {
                    maxDist = dist;
                    splitIndex = i;
                }
            }

            // A splitIndex of -1 means every interior point lies exactly on the chord, so only the
            // two endpoints are kept.
            if (splitIndex < 0 || maxDist <= tolerance)
            {
                return new List<Vector2> { points[start], points[end] };
            }

            var left = SimplifyRange(points, start, splitIndex, tolerance);
            var right = SimplifyRange(points, splitIndex, end, tolerance);
            left.AddRange(right.Skip(1));
            return left;
        }

        /// <summary>
        /// Measures the distance to the segment rather than the infinite line: t outside 0..1
        /// clamps to the nearer endpoint, and a near-zero-length chord falls back to the distance
        /// from its start.
        /// </summary>
        private static float PerpendicularDistance(Vector2 point, Vector2 lineStart, Vector2 lineEnd)
        {
            float dx = lineEnd.X - lineStart.X;
            float dy = lineEnd.Y - lineStart.Y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 0.0001f)
            {
                return Vector2.Distance(point, lineStart);
            }

            float t = ((point.X - lineStart.X) * dx + (point.Y - lineStart.Y) * dy) / (len * len);
            var projection = t < 0 ? lineStart : t > 1 ? lineEnd : new Vector2(lineStart.X + t * dx, lineStart.Y + t * dy);
            return Vector2.Distance(point, projection);
        }

        /// <summary>
        /// The bits are 1 for left, 2 for right, 4 for above Top and 8 for below Bottom;
        /// ClipSegment's branches test them in the order 8, 4, 2, 1.
        /// </summary>
        private static int ComputeOutCode(Vector2 point, RectangleF bounds)
        {
            int code = 0;
            if (point.X < bounds.Left)
            {
                code |= 1;
            }
            else if (point.X > bounds.Right)
            {
                code |= 2;
            }

            if (point.Y < bounds.Top)
            {
                code |= 4;
            }
            else if (point.Y > bounds.Bottom)
            {
                code |= 8;
            }

            return code;
        }
    }
}
