/*
 * Draws a GPS trail page, provides list scenes for system and station details, and handles paging
 * for the market panel. In the trail scene, GPS and race events call RefreshSnapshots. It captures
 * fresh path and navigation snapshots, swaps them under a lock only when they differ, bumps a
 * version counter and requests a redraw. RenderScene reads those snapshots to draw the map layers,
 * then rebuilds its text objects only when the version has moved past the one last rendered, and
 * draws the info box. The two list scenes turn captured status rows into list presentations using
 * shared layout constants. Market navigation wraps a paginated adapter and turns failed moves or
 * hits into null.
 */
using System;
using System.Linq;
using SharpDX;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using EliteG19s.GPS;
using EliteG19s.Screens.GPS;
using DX2D = SharpDX.Direct2D1;

namespace EliteG19s.Screens.Status
{
    internal sealed class GpsTrailPageScene : EliteG19s.Animations.AnimationScene, ILayoutBoundsAware
    {
        private readonly IGpsPathSnapshotSource gpsSource;
        private readonly IGpsRacePresentationSource raceSource;
        private readonly GpsPathRenderer pathRenderer;
        private readonly Action requestRedraw;
        /// <summary>
        /// Guards pathSnapshot, navigationPresentation and presentationVersion, which
        /// RefreshSnapshots writes from event handlers and the render path reads through the locked
        /// properties.
        /// </summary>
        private readonly object syncRoot = new object();
        private GpsPathSnapshot pathSnapshot;
        private GpsNavigationPresentationSnapshot navigationPresentation;
        /// <summary>
        /// Most recent GPS update arguments, kept so refreshes triggered by waypoint, race or start
        /// events still pass the latest update to the navigation capture; null until the first
        /// UpdateReceived.
        /// </summary>
        private UpdateReceivedEventArgs lastUpdate;
        private RectangleF hostBounds;
        private GpsTrailLayoutMetrics layoutMetrics;
        private bool subscriptionsAttached;
        private bool disposed;
        /// <summary>
        /// Incremented once per accepted snapshot change; starts at 0 and only counts up.
        /// </summary>
        private int presentationVersion;
        /// <summary>
        /// Version the current text objects were built for; -1 never equals a counter that starts
        /// at 0, so setting it forces a rebuild on the next render.
        /// </summary>
        private int renderedPresentationVersion = -1;
        /// <summary>
        /// Target that infoBackgroundBrush was created on, compared by reference to detect that the
        /// display switched targets.
        /// </summary>
        private DX2D.RenderTarget resourceRenderTarget;
        private DX2D.SolidColorBrush infoBackgroundBrush;
        private DisplayText trailStateText;
        private DisplayText waypointText;
        private DisplayText guidanceText;
        private DisplayText etaText;

        internal GpsTrailPageScene(Display display, IGpsPathSnapshotSource gpsSource,
            IGpsRacePresentationSource raceSource, Action requestRedraw = null,
            GpsPathZoomState zoomState = null) : base(display)
        {
            // The GPS source is mandatory, while the race source may be null and is null-checked
            // wherever it is used.
            this.gpsSource = gpsSource ?? throw new ArgumentNullException(nameof(gpsSource));
            this.raceSource = raceSource;
            this.requestRedraw = requestRedraw;
            pathRenderer = new GpsPathRenderer(display, zoomState);
            hostBounds = RectangleF.Empty;
            layoutMetrics = GpsTrailLayoutMetrics.Measure(hostBounds);
            // Captured up front so a render before Start already has data; a null capture is
            // replaced by the empty snapshot so later Equals and Count calls have an object.
            pathSnapshot = gpsSource.CaptureSnapshot() ?? GpsPathSnapshot.Empty;
            // No update has arrived yet, so the capture gets a null update argument.
            navigationPresentation = GpsNavigationPresentationSnapshot.Capture(
                gpsSource,
                raceSource,
                null);
            // The largest possible duration, so elapsed scene time never reaches it in practice.
            Duration = long.MaxValue;
        }

        internal RectangleF HostBounds => hostBounds;

        internal GpsTrailLayoutMetrics LayoutMetrics => layoutMetrics;

        /// <summary>
        /// Read under the lock so a render never sees a reference mid-swap with its navigation
        /// partner.
        /// </summary>
        internal GpsPathSnapshot PathSnapshot
        {
            get
            {
                lock (syncRoot)
                {
                    return pathSnapshot;
                }
            }
        }

        internal GpsNavigationPresentationSnapshot NavigationPresentation
        {
            get
            {
                lock (syncRoot)
                {
                    return navigationPresentation;
                }
            }
        }

        internal int PresentationVersion
        {
            get
            {
                lock (syncRoot)
                {
                    return presentationVersion;
                }
            }
        }

        public override bool RequiresContinuousRedraw => true;

        /// <summary>
        /// Start and OnStart both attach and refresh; the subscriptionsAttached flag makes calling
        /// both harmless, with no duplicate handlers.
        /// </summary>
        public override void Start()
        {
            base.Start();
            AttachSubscriptions();
            RefreshSnapshots(lastUpdate);
        }

        public override void OnStart()
        {
            base.OnStart();
            AttachSubscriptions();
            RefreshSnapshots(lastUpdate);
        }

        /// <summary>
        /// Handlers are removed before the base stops, so no event refreshes a stopped scene.
        /// </summary>
        public override void Stop()
        {
            DetachSubscriptions();
            base.Stop();
        }

        /// <summary>
        /// Remeasures the layout and resets the rendered version, because the narrow/wide decision
        /// picks the font size and text must be rebuilt to match; not done under syncRoot.
        /// </summary>
        internal void SetPanelBounds(RectangleF bounds)
        {
            hostBounds = bounds;
            layoutMetrics = GpsTrailLayoutMetrics.Measure(bounds);
            renderedPresentationVersion = -1;
            RequestRedraw();
        }

        void ILayoutBoundsAware.SetLayoutBounds(RectangleF bounds)
        {
            SetPanelBounds(bounds);
        }

        /// <summary>
        /// Brushes and text belong to the old target, so they are released here;
        /// EnsureRenderResources and EnsureTextResources recreate them on the next render.
        /// </summary>
        internal void OnRenderTargetRecreated()
        {
            pathRenderer.OnRenderTargetRecreated();
            DisposeRenderResources();
            renderedPresentationVersion = -1;
            RequestRedraw();
        }

        /// <summary>
        /// A trail needs at least two recorded points; a null snapshot or path makes the comparison
        /// false, so a count of 0 or 1 or a null path all give "NO TRAIL YET".
        /// </summary>
        internal static string FormatTrailState(GpsPathSnapshot snapshot)
        {
            return snapshot?.RecordedPath?.Count >= 2 ? "GPS TRAIL" : "NO TRAIL YET";
        }

        internal static string FormatWaypoint(GpsNavigationPresentationSnapshot presentation)
        {
            return presentation?.WaypointText ?? "NO TARGET";
        }

        /// <summary>
        /// A negative bearing shows as "---"; otherwise it is zero-padded to three digits, so 7
        /// gives "BRG 007°" after the distance text and two spaces.
        /// </summary>
        internal static string FormatGuidance(GpsNavigationPresentationSnapshot presentation)
        {
            if (presentation == null || presentation.Waypoint.IsUnknown)
            {
                return "NO TARGET";
            }

            string bearing = presentation.BearingDegrees < 0
                ? "---"
                : $"{presentation.BearingDegrees:D3}°";
            return $"{presentation.DistanceText}  BRG {bearing}";
        }

        /// <summary>
        /// Returns an empty string without a target, so DrawInfo's width check still has a text
        /// object to measure.
        /// </summary>
        internal static string FormatEta(GpsNavigationPresentationSnapshot presentation)
        {
            return presentation == null || presentation.Waypoint.IsUnknown
                ? string.Empty
                : $"ETA {presentation.EtaText}";
        }

        /// <summary>
        /// Draws nothing and returns the origin unchanged while there is no live render target.
        /// </summary>
        protected override Vector2 RenderScene(Vector2 origin, long ticksInScene)
        {
            if (Display?.RenderTarget == null || Display.RenderTarget.IsDisposed)
            {
                return origin;
            }

            GpsNavigationPresentationSnapshot currentNavigation = NavigationPresentation;
            // While the race timer is visible, the snapshots are recaptured every frame rather
            // than only on source events, so timer-based presentation keeps changing on screen.
            if (currentNavigation.RacePresentation.TimerVisible)
            {
                RefreshSnapshots(lastUpdate);
            }

            // Both snapshots are read again after the possible refresh so this frame uses the
            // newest pair.
            GpsPathSnapshot currentSnapshot = PathSnapshot;
            currentNavigation = NavigationPresentation;
            RectangleF mapBounds = layoutMetrics.TranslateMap(origin);
            // Drawn in order grid, trail, then scale hint, so each later layer paints over the
            // earlier ones; the viewport from UpdateViewport feeds both overlays.
            if (layoutMetrics.HasMap)
            {
                GpsPathViewport viewport = pathRenderer.UpdateViewport(
                    currentSnapshot,
                    mapBounds,
                    ticksInScene);
                GpsMapOverlayRenderer.RenderGrid(Display, viewport);
                pathRenderer.Render(
                    currentSnapshot,
                    GpsPathRenderOptions.CompactTrail(mapBounds));
                GpsMapOverlayRenderer.RenderScaleHint(Display, viewport);
            }

            // Brush first, because DisposeRenderResources on a target change also clears the text,
            // which then makes EnsureTextResources rebuild.
            EnsureRenderResources();
            EnsureTextResources(currentSnapshot, currentNavigation);
            DrawInfo(origin, currentSnapshot, currentNavigation);
            return origin;
        }

        /// <summary>
        /// The disposed flag makes repeated disposal a no-op and also stops later refreshes and
        /// subscriptions.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                DetachSubscriptions();
                pathRenderer.Dispose();
                DisposeRenderResources();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Idempotent through subscriptionsAttached, and refuses to subscribe once the scene is
        /// disposed.
        /// </summary>
        private void AttachSubscriptions()
        {
            if (subscriptionsAttached || disposed)
            {
                return;
            }

            gpsSource.UpdateReceived += GpsSource_UpdateReceived;
            gpsSource.NewWaypoint += GpsSource_NewWaypoint;
            gpsSource.WaypointReached += GpsSource_WaypointReached;
            if (raceSource != null)
            {
                raceSource.FeedbackRaised += RaceSource_FeedbackRaised;
            }
            subscriptionsAttached = true;
        }

        private void DetachSubscriptions()
        {
            if (!subscriptionsAttached)
            {
                return;
            }

            gpsSource.UpdateReceived -= GpsSource_UpdateReceived;
            gpsSource.NewWaypoint -= GpsSource_NewWaypoint;
            gpsSource.WaypointReached -= GpsSource_WaypointReached;
            if (raceSource != null)
            {
                raceSource.FeedbackRaised -= RaceSource_FeedbackRaised;
            }
            subscriptionsAttached = false;
        }

        /// <summary>
        /// Stores the arguments before refreshing so later event-driven refreshes reuse this
        /// update.
        /// </summary>
        private void GpsSource_UpdateReceived(object sender, UpdateReceivedEventArgs e)
        {
            lastUpdate = e;
            RefreshSnapshots(e);
        }

        /// <summary>
        /// The event arguments are not used; the refresh reuses the last GPS update.
        /// </summary>
        private void GpsSource_NewWaypoint(object sender, NewWaypointEventArgs e)
        {
            RefreshSnapshots(lastUpdate);
        }

        private void GpsSource_WaypointReached(object sender, WaypointReachedEventArgs e)
        {
            RefreshSnapshots(lastUpdate);
        }

        private void RaceSource_FeedbackRaised(object sender, RaceTransientFeedbackEventArgs e)
        {
            RefreshSnapshots(lastUpdate);
        }

        /// <summary>
        /// Captures outside the lock, then compares and swaps under it, so both snapshots and the
        /// version change together. An unchanged pair leaves the version alone and requests no
        /// redraw, and the redraw request happens outside the lock.
        /// </summary>
        private void RefreshSnapshots(UpdateReceivedEventArgs update)
        {
            if (disposed)
            {
                return;
            }

            GpsPathSnapshot nextPathSnapshot = gpsSource.CaptureSnapshot()
                ?? GpsPathSnapshot.Empty;
            GpsNavigationPresentationSnapshot nextNavigation =
                GpsNavigationPresentationSnapshot.Capture(gpsSource, raceSource, update);

            bool changed;
            lock (syncRoot)
            {
                changed = !nextPathSnapshot.Equals(pathSnapshot)
                    || !nextNavigation.Equals(navigationPresentation);
                if (changed)
                {
                    pathSnapshot = nextPathSnapshot;
                    navigationPresentation = nextNavigation;
                    presentationVersion++;
                }
            }

            if (changed)
            {
                RequestRedraw();
            }
        }

        /// <summary>
        /// A callback given to the constructor takes precedence; otherwise the display is asked
        /// directly.
        /// </summary>
        private void RequestRedraw()
        {
            if (requestRedraw != null)
            {
                requestRedraw();
            }
            else
            {
                Display?.RequestRedraw();
            }
        }

        /// <summary>
        /// Keeps the brush while it was made on the same live target; any mismatch disposes all
        /// render resources, text included, and creates a fresh brush.
        /// </summary>
        private void EnsureRenderResources()
        {
            DX2D.RenderTarget currentTarget = Display?.RenderTarget;
            if (currentTarget == null || currentTarget.IsDisposed)
            {
                return;
            }

            if (ReferenceEquals(resourceRenderTarget, currentTarget) &&
                infoBackgroundBrush != null &&
                !infoBackgroundBrush.IsDisposed)
            {
                return;
            }

            DisposeRenderResources();
            resourceRenderTarget = currentTarget;
            infoBackgroundBrush = Display.CreateBrush(
                EliteColors.BackgroundHighlight,
                0.72f);
        }

        /// <summary>
        /// Rebuilds all four texts when the version differs from the rendered one or when the text
        /// was cleared. Narrow layouts use the small font and others the medium one.
        /// </summary>
        private void EnsureTextResources(GpsPathSnapshot snapshot,
            GpsNavigationPresentationSnapshot presentation)
        {
            int currentVersion = PresentationVersion;
            if (renderedPresentationVersion == currentVersion &&
                trailStateText != null)
            {
                return;
            }

            DisposeTextResources();
            FontSize textSize = layoutMetrics.IsNarrow
                ? FontSize.Small
                : FontSize.Medium;
            trailStateText = Display.CreateText(
                EliteFont.Orbitron,
                textSize,
                FormatTrailState(snapshot));
            waypointText = Display.CreateText(
                EliteFont.Orbitron,
                textSize,
                FormatWaypoint(presentation));
            guidanceText = Display.CreateText(
                EliteFont.Telegrama,
                textSize,
                FormatGuidance(presentation));
            etaText = Display.CreateText(
                EliteFont.Telegrama,
                textSize,
                FormatEta(presentation));
            renderedPresentationVersion = currentVersion;
        }

        /// <summary>
        /// Skips drawing when the texts have not been built or the info area has no height.
        /// </summary>
        private void DrawInfo(Vector2 origin, GpsPathSnapshot snapshot,
            GpsNavigationPresentationSnapshot presentation)
        {
            if (trailStateText == null || layoutMetrics.InfoBounds.Height <= 0f)
            {
                return;
            }

            RectangleF infoBounds = layoutMetrics.TranslateInfo(origin);
            Display.RenderTarget.FillRectangle(
                (RawRectangleF)infoBounds,
                infoBackgroundBrush);

            // A two-point trail draws the state line in light blue; fewer points draw it in
            // orange, matching the FormatTrailState wording.
            DX2D.Brush stateBrush = snapshot.RecordedPath.Count >= 2
                ? Display.GetBrush(EliteBrush.LightBlue)
                : Display.GetBrush(EliteBrush.Orange);
            DX2D.Brush metricBrush = Display.GetBrush(EliteBrush.Yellow);
            // Lines start 2 px in from the left and 1 px down, and stack with a 1 px gap; each
            // step stops once the next top reaches the box bottom.
            float left = infoBounds.Left + 2f;
            float top = infoBounds.Top + 1f;
            trailStateText.Draw(
                new Vector2(left, top),
                stateBrush);
            top += trailStateText.Metrics.Height + 1f;
            if (top >= infoBounds.Bottom)
            {
                return;
            }

            // Narrow layouts show only the state and guidance lines.
            if (layoutMetrics.IsNarrow)
            {
                guidanceText.Draw(new Vector2(left, top), metricBrush);
                return;
            }

            waypointText.Draw(new Vector2(left, top), metricBrush);
            top += waypointText.Metrics.Height + 1f;
            if (top >= infoBounds.Bottom)
            {
                return;
            }

            guidanceText.Draw(new Vector2(left, top), metricBrush);
            // ETA shares the guidance row and is right-aligned with a 2 px margin, drawn only if
            // it fits from the left edge. For example, with Right 160, left 2 and width 40, it
            // fits because 42 ≤ 160 and is drawn at x = 118.
            if (etaText.Metrics.Width + left <= infoBounds.Right)
            {
                etaText.Draw(
                    new Vector2(
                        Math.Max(
                            left,
                            infoBounds.Right - etaText.Metrics.Width - 2f),
                        top),
                    metricBrush);
            }
        }

        /// <summary>
        /// Also clears the remembered target, so the next EnsureRenderResources always creates a
        /// fresh brush.
        /// </summary>
        private void DisposeRenderResources()
        {
            DisposeTextResources();
            infoBackgroundBrush?.Dispose();
            infoBackgroundBrush = null;
            resourceRenderTarget = null;
        }

        /// <summary>
        /// Fields are nulled after disposal so the null checks in EnsureTextResources and DrawInfo
        /// see them as gone.
        /// </summary>
        private void DisposeTextResources()
        {
            trailStateText?.Dispose();
            waypointText?.Dispose();
            guidanceText?.Dispose();
            etaText?.Dispose();
            trailStateText = null;
            waypointText = null;
            guidanceText = null;
            etaText = null;
        }
    }

    /// <summary>
    /// Shared spacing constants and the list styles for the system and station cards; the two
    /// styles differ only in the two values after the minimum value width.
    /// </summary>
    internal static class LargeStatusInfoLayout
    {
        internal const float ContentPadding = 10f;
        internal const float IconTextGap = 5f;
        internal const float LabelValueGap = 3f;
        internal const float HeaderSeparatorGap = 3f;
        internal const float SystemRowsTopGap = 4f;
        internal const float StationRowsTopGap = 2f;
        internal const float MinimumValueWidth = 20f;
        internal const float SystemLabelStartOffset = 20f;
        internal const float StationLabelStartOffset = 20f;
        internal const float StationNameWidthPadding = 34f;
        internal const float MinimumStationNameWidth = 40f;
        internal static FontSize HeaderFontSize => FontSize.Medium;
        internal static Fonts.FontAwesome SystemHeaderIcon => Fonts.FontAwesome.info_circle;
        /// <summary>
        /// Delegates to the list scene's baseline helper so status cards align text the same way
        /// list rows do.
        /// </summary>
        internal static float AlignBaseline(
            float anchorY,
            float anchorBaseline,
            float textBaseline)
            => EliteG19s.Animations.ListAnimationScene.AlignBaseline(
                anchorY,
                anchorBaseline,
                textBaseline);
        internal static float GetFirstLineBaseline(DisplayText text)
            => EliteG19s.Animations.ListAnimationScene.GetFirstLineBaseline(text);
        internal static readonly EliteG19s.Animations.ListAnimationStyle SystemStyle =
            new EliteG19s.Animations.ListAnimationStyle(
                FontSize.ExtraSmall,
                FontSize.ExtraSmall,
                FontSize.ExtraSmall,
                ContentPadding,
                SystemLabelStartOffset,
                IconTextGap,
                LabelValueGap,
                MinimumValueWidth,
                13f,
                2f,
                0f,
                0f,
                EliteBrush.Yellow,
                EliteBrush.White);
        internal static readonly EliteG19s.Animations.ListAnimationStyle StationStyle =
            new EliteG19s.Animations.ListAnimationStyle(
                FontSize.ExtraSmall,
                FontSize.ExtraSmall,
                FontSize.ExtraSmall,
                ContentPadding,
                StationLabelStartOffset,
                IconTextGap,
                LabelValueGap,
                MinimumValueWidth,
                10f,
                1f,
                0f,
                0f,
                EliteBrush.Yellow,
                EliteBrush.White);
    }

    /// <summary>
    /// Base constructor arguments are evaluated before the body runs, so ResolveState is called
    /// there to build the rows and again in the body to store the state; with a null state, each
    /// call captures from the status manager.
    /// </summary>
    internal sealed class SystemInfoScene : EliteG19s.Animations.ListAnimationScene
    {
        private readonly LargeStatusScreen.SystemInfoState state;

        public SystemInfoScene(Display display,
            LargeStatusScreen.SystemInfoState state,
            bool rightPanelVisible = true)
            : base(
                display,
                CreatePresentation(ResolveState(display, state)?.Rows),
                LargeStatusScreen.GetMiddleLeftCardWidth(display, rightPanelVisible))
        {
            this.state = ResolveState(display, state);
        }

        internal LargeStatusScreen.SystemInfoState State => state;

        /// <summary>
        /// Content only changes when a new scene is built, so no per-frame redraw is requested.
        /// </summary>
        public override bool RequiresContinuousRedraw => false;

        private static LargeStatusScreen.SystemInfoState ResolveState(
            Display display,
            LargeStatusScreen.SystemInfoState state)
        {
            return state ?? LargeStatusScreen.SystemInfoState.Capture(
                display?.ScreenManager?.StatusManager);
        }

        /// <summary>
        /// Null rows become an empty list; each row's icon, label, value and value-icon data are
        /// copied across with a fixed white brush.
        /// </summary>
        private static EliteG19s.Animations.ListAnimationPresentation CreatePresentation(
            System.Collections.Generic.IReadOnlyList<LargeStatusScreen.SystemInfoRow> rows)
        {
            return EliteG19s.Animations.ListAnimationPresentation.Create(
                (rows ?? Array.Empty<LargeStatusScreen.SystemInfoRow>()).Select(
                    row => new EliteG19s.Animations.ListAnimationRow(
                        row.Icon,
                        row.Label,
                        row.Value,
                        EliteBrush.White,
                        row.ValueIcons,
                        row.ValueIconText,
                        row.ValueIconTooltips,
                        row.ValueIconRemainingCount,
                        row.ValueIconRemainingFormat)),
                LargeStatusInfoLayout.SystemStyle);
        }
    }

    /// <summary>
    /// Follows the same resolve-twice pattern as SystemInfoScene, but lays its rows out with
    /// StationStyle.
    /// </summary>
    internal sealed class StationInfoScene : EliteG19s.Animations.ListAnimationScene
    {
        private readonly LargeStatusScreen.StationInfoState state;

        public StationInfoScene(Display display,
            LargeStatusScreen.StationInfoState state,
            bool rightPanelVisible = true)
            : base(
                display,
                CreatePresentation(ResolveState(display, state)?.Rows),
                LargeStatusScreen.GetMiddleLeftCardWidth(display, rightPanelVisible))
        {
            this.state = ResolveState(display, state);
        }

        internal LargeStatusScreen.StationInfoState State => state;

        public override bool RequiresContinuousRedraw => false;

        private static LargeStatusScreen.StationInfoState ResolveState(
            Display display,
            LargeStatusScreen.StationInfoState state)
        {
            return state ?? LargeStatusScreen.StationInfoState.Capture(
                display?.ScreenManager?.StatusManager);
        }

        /// <summary>
        /// Station rows use the same row type as the system card, so the mapping matches the system
        /// scene apart from the style.
        /// </summary>
        private static EliteG19s.Animations.ListAnimationPresentation CreatePresentation(
            System.Collections.Generic.IReadOnlyList<LargeStatusScreen.SystemInfoRow> rows)
        {
            return EliteG19s.Animations.ListAnimationPresentation.Create(
                (rows ?? Array.Empty<LargeStatusScreen.SystemInfoRow>()).Select(
                    row => new EliteG19s.Animations.ListAnimationRow(
                        row.Icon,
                        row.Label,
                        row.Value,
                        EliteBrush.White,
                        row.ValueIcons,
                        row.ValueIconText,
                        row.ValueIconTooltips,
                        row.ValueIconRemainingCount,
                        row.ValueIconRemainingFormat)),
                LargeStatusInfoLayout.StationStyle);
        }
    }

    /// <summary>
    /// Market paging reuses the right panel's navigation style, so its dots look and hit-test the
    /// same way.
    /// </summary>
    internal static class LargeStatusMarketPanelNavigation
    {
        internal static EliteG19s.Animations.PaginatedNavigationStyle Style { get; } =
            LargeStatusRightPanelNavigation.Style;

        internal static EliteG19s.Animations.IPaginatedNavigation<MarketPage> Adapter { get; } =
            new EliteG19s.Animations.PaginatedNavigation<MarketPage>(Style);

        /// <summary>
        /// Returns null when the adapter reports that no move is possible, for example when it
        /// rejects the direction or the page list.
        /// </summary>
        internal static MarketPage? Move(
            MarketPage? selectedPage,
            System.Collections.Generic.IReadOnlyList<MarketPage> availablePages,
            int direction)
        {
            return Adapter.TryMove(
                    selectedPage,
                    availablePages,
                    direction,
                    out MarketPage page)
                ? page
                : null;
        }

        /// <summary>
        /// Copies each dot's hit region in the order the adapter returns the dots.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<RectangleF> GetDotHitRegions(
            RectangleF panelBounds,
            System.Collections.Generic.IReadOnlyList<MarketPage> availablePages)
        {
            var regions = new System.Collections.Generic.List<RectangleF>();
            var dots = Adapter.GetDots(panelBounds, availablePages);
            for (int i = 0; i < dots.Count; i++)
            {
                regions.Add(dots[i].HitRegion);
            }

            return regions;
        }

        /// <summary>
        /// Returns the page under the point, or null when no dot is hit.
        /// </summary>
        internal static MarketPage? HitTestDot(
            RectangleF panelBounds,
            System.Collections.Generic.IReadOnlyList<MarketPage> availablePages,
            float x,
            float y)
        {
            return Adapter.TryHit(panelBounds, availablePages, x, y, out MarketPage page)
                ? page
                : null;
        }
    }
}
