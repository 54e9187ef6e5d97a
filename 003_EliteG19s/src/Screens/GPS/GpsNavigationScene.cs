/*
 * Draws a GPS navigation view: a compass ring with an arrow toward the waypoint, and stacked text
 * rows for the waypoint, distance, bearing, ETA, and optionally coordinates and race phase and
 * status. Each GPS or race event re-captures a GpsNavigationPresentationSnapshot. Only a snapshot
 * that differs from the stored one replaces it under a lock, bumps the version, raises
 * PresentationChanged and requests a redraw. Rendering compares that version with the one its text
 * objects were built for, and rebuilds the arrow geometry and brush when the display's render
 * target instance changes. Start or OnStart must run before source events reach the scene; Stop
 * and Dispose unhook them.
 */
using System;
using SharpDX;
using SharpDX.Direct2D1;
using EliteG19s.Animations;
using EliteG19s.GPS;

namespace EliteG19s.Screens.GPS
{
    internal sealed class GpsNavigationScene : AnimationScene, ILayoutBoundsAware, IContentOriginAware
    {
        private readonly IGpsNavigationSource gpsSource;
        private readonly IGpsRacePresentationSource raceSource;
        private readonly GpsNavigationLayoutProfile profile;
        private readonly Action requestRedraw;
        /// <summary>
        /// Guards presentation and presentationVersion, which event handlers replace while the
        /// render path and the public getters read them.
        /// </summary>
        private readonly object syncRoot = new object();
        private GpsNavigationPresentationSnapshot presentation;
        /// <summary>
        /// Most recent GPS update, passed to Capture again when a waypoint or race event triggers a
        /// refresh, so those refreshes keep the latest update data.
        /// </summary>
        private UpdateReceivedEventArgs lastUpdate;
        private RectangleF hostBounds;
        private GpsNavigationLayoutMetrics layoutMetrics;
        private bool subscriptionsAttached;
        private bool disposed;
        /// <summary>
        /// Incremented once per changed snapshot; renderedPresentationVersion holds the version the
        /// text objects were built from, and -1 matches no version, which forces a rebuild on the
        /// next frame.
        /// </summary>
        private int presentationVersion;
        private int renderedPresentationVersion = -1;
        /// <summary>
        /// The flag separates "no origin yet" from a real origin of (0,0), so the first call is
        /// never skipped as a repeat.
        /// </summary>
        private Vector2 contentOrigin;
        private bool hasContentOrigin;

        /// <summary>
        /// Render target that arrowGeometry and bearingBackgroundBrush were created on; a different
        /// target instance makes EnsureRenderResources recreate both.
        /// </summary>
        private RenderTarget resourceRenderTarget;
        private PathGeometry arrowGeometry;
        private SolidColorBrush bearingBackgroundBrush;
        /// <summary>
        /// Built from one snapshot by EnsureTextResources; positionText and the two race texts stay
        /// null when the profile or race state leaves those rows out, and DrawText checks for that.
        /// </summary>
        private DisplayText waypointText;
        private DisplayText distanceText;
        private DisplayText bearingText;
        private DisplayText etaText;
        private DisplayText positionText;
        private DisplayText racePhaseText;
        private DisplayText raceStatusText;

        /// <summary>
        /// Null sources or profile throw at once, while requestRedraw may be null and then
        /// Display.RequestRedraw is used. Metrics are measured for empty bounds and a snapshot is
        /// captured with no update, so Presentation is set before the first render. Duration is the
        /// largest long, so the scene never ends by elapsed time.
        /// </summary>
        internal GpsNavigationScene(Display display, IGpsNavigationSource gpsSource, IGpsRacePresentationSource raceSource, GpsNavigationLayoutProfile profile, Action requestRedraw = null) : base(display)
        {
            this.gpsSource = gpsSource ?? throw new ArgumentNullException(nameof(gpsSource));
            this.raceSource = raceSource ?? throw new ArgumentNullException(nameof(raceSource));
            this.profile = profile ?? throw new ArgumentNullException(nameof(profile));
            this.requestRedraw = requestRedraw;
            hostBounds = RectangleF.Empty;
            layoutMetrics = profile.Measure(hostBounds);
            presentation = GpsNavigationPresentationSnapshot.Capture(gpsSource, raceSource, null);
            Duration = long.MaxValue;
        }

        internal GpsNavigationLayoutProfile Profile => profile;
        internal RectangleF HostBounds => hostBounds;
        internal GpsNavigationLayoutMetrics LayoutMetrics => layoutMetrics;

        internal GpsNavigationPresentationSnapshot Presentation
        {
            get
            {
                lock (syncRoot)
                {
                    return presentation;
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

        /// <summary>
        /// While the race timer shows, the host keeps redrawing, and RenderScene re-captures the
        /// snapshot on each of those frames so the timer text can change.
        /// </summary>
        public override bool RequiresContinuousRedraw => Presentation.RacePresentation.TimerVisible;

        /// <summary>
        /// Attaching is guarded against repeats, so calling both Start and OnStart does not
        /// register the handlers twice.
        /// </summary>
        public override void Start()
        {
            base.Start();
            AttachSubscriptions();
            RefreshPresentation(lastUpdate);
        }

        public override void OnStart()
        {
            base.OnStart();
            AttachSubscriptions();
            RefreshPresentation(lastUpdate);
        }

        /// <summary>
        /// Only unhooks the sources; the last snapshot stays in place for any later render.
        /// </summary>
        public override void Stop()
        {
            DetachSubscriptions();
            base.Stop();
        }

        /// <summary>
        /// A new size invalidates everything: metrics are remeasured, text is forced to rebuild,
        /// and geometry, brush and text are disposed before the redraw request.
        /// </summary>
        internal void SetLayoutBounds(RectangleF bounds)
        {
            hostBounds = bounds;
            RecalculateLayoutMetrics();
            renderedPresentationVersion = -1;
            DisposeRenderResources();
            RequestRedraw();
        }

        void ILayoutBoundsAware.SetLayoutBounds(RectangleF bounds)
        {
            SetLayoutBounds(bounds);
        }

        /// <summary>
        /// RenderScene calls this on every frame, so an identical origin returns early; otherwise
        /// metrics would be remeasured and the text rebuilt on every frame. It requests no redraw
        /// because it runs inside rendering.
        /// </summary>
        internal void SetContentOrigin(Vector2 origin)
        {
            if (hasContentOrigin && contentOrigin.X == origin.X && contentOrigin.Y == origin.Y)
            {
                return;
            }

            contentOrigin = origin;
            hasContentOrigin = true;
            RecalculateLayoutMetrics();
            renderedPresentationVersion = -1;
        }

        void IContentOriginAware.SetContentOrigin(Vector2 origin)
        {
            SetContentOrigin(origin);
        }

        /// <summary>
        /// Once an origin is known, the measured area runs from the origin to the host's right and
        /// bottom edges, placed at (0,0). For example, host Right 320 and Bottom 240 with origin
        /// (10,40) gives 310×200; an origin past an edge gives zero on that side.
        /// </summary>
        private void RecalculateLayoutMetrics()
        {
            RectangleF effectiveBounds = hostBounds;
            if (hasContentOrigin)
            {
                effectiveBounds = new RectangleF(
                    0f,
                    0f,
                    Math.Max(0f, hostBounds.Right - contentOrigin.X),
                    Math.Max(0f, hostBounds.Bottom - contentOrigin.Y));
            }

            layoutMetrics = profile.Measure(effectiveBounds);
        }

        /// <summary>
        /// Called when the display replaces its render target; the old Direct2D objects belong to
        /// that target, so they are dropped and recreated on the next frame.
        /// </summary>
        internal void OnRenderTargetRecreated()
        {
            DisposeRenderResources();
            renderedPresentationVersion = -1;
            RequestRedraw();
        }

        /// <summary>
        /// Steps run in order: bail without a live target, sync the origin, refresh if the timer
        /// runs, then ensure geometry. Presentation is read once into current, so the text and the
        /// compass come from the same snapshot. The origin is returned unchanged.
        /// </summary>
        protected override Vector2 RenderScene(Vector2 origin, long ticksInScene)
        {
            if (Display?.RenderTarget == null || Display.RenderTarget.IsDisposed)
            {
                return origin;
            }

            SetContentOrigin(origin);
            if (Presentation.RacePresentation.TimerVisible)
            {
                RefreshPresentation(lastUpdate);
            }

            EnsureRenderResources();
            if (arrowGeometry == null)
            {
                return origin;
            }

            GpsNavigationPresentationSnapshot current = Presentation;
            EnsureTextResources(current);
            DrawCompass(origin, current);
            DrawText(origin, current);
            return origin;
        }

        /// <summary>
        /// The disposed flag makes repeat calls harmless, and it also stops later
        /// AttachSubscriptions and RefreshPresentation calls from acting.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                DetachSubscriptions();
                DisposeRenderResources();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Skipped when already attached or disposed, so each handler is registered at most once
        /// and a disposed scene never re-subscribes.
        /// </summary>
        private void AttachSubscriptions()
        {
            if (subscriptionsAttached || disposed)
            {
                return;
            }

            gpsSource.UpdateReceived += GPSSource_UpdateReceived;
            gpsSource.NewWaypoint += GPSSource_NewWaypoint;
            gpsSource.WaypointReached += GPSSource_WaypointReached;
            raceSource.FeedbackRaised += RaceSource_FeedbackRaised;
            subscriptionsAttached = true;
        }

        private void DetachSubscriptions()
        {
            if (!subscriptionsAttached)
            {
                return;
            }

            gpsSource.UpdateReceived -= GPSSource_UpdateReceived;
            gpsSource.NewWaypoint -= GPSSource_NewWaypoint;
            gpsSource.WaypointReached -= GPSSource_WaypointReached;
            raceSource.FeedbackRaised -= RaceSource_FeedbackRaised;
            subscriptionsAttached = false;
        }

        private void GPSSource_UpdateReceived(object sender, UpdateReceivedEventArgs e)
        {
            // Stored before refreshing so that later waypoint and race events capture with this
            // update too.
            lastUpdate = e;
            RefreshPresentation(e);
        }

        private void GPSSource_NewWaypoint(object sender, NewWaypointEventArgs e)
        {
            // The event arguments are not used; the snapshot is re-captured from the sources
            // together with the stored update.
            RefreshPresentation(lastUpdate);
        }

        private void GPSSource_WaypointReached(object sender, WaypointReachedEventArgs e)
        {
            RefreshPresentation(lastUpdate);
        }

        private void RaceSource_FeedbackRaised(object sender, RaceTransientFeedbackEventArgs e)
        {
            RefreshPresentation(lastUpdate);
        }

        /// <summary>
        /// Capture runs outside the lock, and the lock only covers the compare and swap. The event
        /// and the redraw request fire after the lock is released, and an equal snapshot triggers
        /// neither.
        /// </summary>
        private void RefreshPresentation(UpdateReceivedEventArgs update)
        {
            if (disposed)
            {
                return;
            }

            GpsNavigationPresentationSnapshot next = GpsNavigationPresentationSnapshot.Capture(
                gpsSource,
                raceSource,
                update);
            bool changed;
            lock (syncRoot)
            {
                changed = !next.Equals(presentation);
                if (changed)
                {
                    presentation = next;
                    presentationVersion++;
                }
            }

            if (!changed)
            {
                return;
            }

            PresentationChanged?.Invoke(this, EventArgs.Empty);
            RequestRedraw();
        }

        internal event EventHandler PresentationChanged;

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
        /// Kept only when they were made on this exact target and neither is disposed. Otherwise
        /// everything is disposed first, text included, and then rebuilt. Because waypointText is
        /// left null, EnsureTextResources rebuilds the text as well.
        /// </summary>
        private void EnsureRenderResources()
        {
            RenderTarget target = Display?.RenderTarget;
            if (target == null || target.IsDisposed)
            {
                return;
            }

            if (ReferenceEquals(resourceRenderTarget, target) &&
                arrowGeometry != null && !arrowGeometry.IsDisposed &&
                bearingBackgroundBrush != null && !bearingBackgroundBrush.IsDisposed)
            {
                return;
            }

            DisposeRenderResources();
            resourceRenderTarget = target;
            arrowGeometry = GpsArrowGeometry.Create(target);
            bearingBackgroundBrush = Display.CreateBrush(EliteColors.BackgroundHighlight, 0.70f);
        }

        /// <summary>
        /// Rebuilt when the version moved on or the text was disposed; the waypointText null check
        /// catches disposal done elsewhere without a version change.
        /// </summary>
        private void EnsureTextResources(GpsNavigationPresentationSnapshot current)
        {
            int localVersion = PresentationVersion;
            if (renderedPresentationVersion == localVersion && waypointText != null)
            {
                return;
            }

            DisposeTextResources();
            // The Standalone profile uses ExtraLarge for every row; other profiles use Medium for
            // values and Small for the waypoint name.
            FontSize distanceSize = profile == GpsNavigationLayoutProfile.Standalone
                ? FontSize.ExtraLarge
                : FontSize.Medium;
            FontSize nameSize = profile == GpsNavigationLayoutProfile.Standalone
                ? FontSize.ExtraLarge
                : FontSize.Small;
            waypointText = Display.CreateText(EliteFont.Orbitron, nameSize, current.WaypointText, float.MaxValue, float.MaxValue);
            distanceText = Display.CreateText(EliteFont.Telegrama, distanceSize, current.DistanceText, float.MaxValue, float.MaxValue);
            // A negative bearing means none and shows "---"; otherwise it is zero-padded to three
            // digits, so 7 becomes "007°".
            bearingText = Display.CreateText(EliteFont.Telegrama, distanceSize,
                current.BearingDegrees < 0 ? "---" : $"{current.BearingDegrees:D3}°", float.MaxValue, float.MaxValue);
            etaText = Display.CreateText(EliteFont.Telegrama, distanceSize, current.EtaText,
                float.MaxValue, float.MaxValue);
            if (profile.ShowCoordinates)
            {
                positionText = Display.CreateText(EliteFont.Telegrama, distanceSize,
                    current.PositionText, float.MaxValue, float.MaxValue);
            }

            // Race rows are created only when the profile shows races and a race is active; null
            // phase or status text becomes an empty string.
            if (profile.ShowRace && current.RacePresentation.HasActiveRace)
            {
                racePhaseText = Display.CreateText(EliteFont.Telegrama, distanceSize,
                    current.RacePresentation.PhaseText ?? string.Empty, float.MaxValue, float.MaxValue);
                raceStatusText = Display.CreateText(EliteFont.Telegrama, distanceSize,
                    current.RacePresentation.StatusText ?? string.Empty, float.MaxValue, float.MaxValue);
            }

            renderedPresentationVersion = localVersion;
        }

        /// <summary>
        /// A radius of zero or less draws nothing. Marker ticks run from 0.88 to 1.02 of the
        /// radius, so with radius 50 each tick spans 44 to 51 pixels from the center and crosses
        /// the ring.
        /// </summary>
        private void DrawCompass(Vector2 origin, GpsNavigationPresentationSnapshot current)
        {
            if (layoutMetrics.CompassRadius <= 0f)
            {
                return;
            }

            Vector2 center = origin + layoutMetrics.CompassCenter;
            Ellipse ellipse = new Ellipse(center, layoutMetrics.CompassRadius, layoutMetrics.CompassRadius);
            Brush brush = Display.GetBrush(EliteBrush.Yellow);
            Display.RenderTarget.DrawEllipse(ellipse, brush);
            if (profile.ShowHeadingMarkers)
            {
                for (int angleDegrees = 0; angleDegrees < 360; angleDegrees += 45)
                {
                    // Eight ticks at 45° steps, all turned by the heading cue's north offset so
                    // they rotate with it.
                    float angle = MathUtil.DegreesToRadians(angleDegrees) + (float)current.HeadingCue.NorthMarkerOffsetRadians;
                    Vector2 inner = center + new Vector2(
                        (float)Math.Cos(angle) * layoutMetrics.CompassRadius * 0.88f,
                        (float)Math.Sin(angle) * layoutMetrics.CompassRadius * 0.88f);
                    Vector2 outer = center + new Vector2(
                        (float)Math.Cos(angle) * layoutMetrics.CompassRadius * 1.02f,
                        (float)Math.Sin(angle) * layoutMetrics.CompassRadius * 1.02f);
                    Display.RenderTarget.DrawLine(inner, outer, brush);
                }
            }

            // A heading cue's angle takes precedence; without one the arrow points along the
            // bearing to the waypoint.
            float arrowAngle = current.HeadingCue.HasCue ? current.HeadingCue.ArrowAngleRadians : (float)current.BearingToWaypoint;
            // Scale is clamped to at least 0.05 so a zero or negative metric cannot collapse or
            // mirror the arrow.
            float finalScale = Math.Max(0.05f, layoutMetrics.ArrowScale);
            // Scales and rotates the arrow geometry, then translates it so its origin sits at the
            // compass center.
            Matrix3x2 transform = Matrix3x2.Transformation(finalScale, finalScale, arrowAngle, center.X, center.Y);
            using (TransformedGeometry rotated = new TransformedGeometry(Display.RenderTarget.Factory, arrowGeometry, transform))
            {
                // A filled arrow shows that updates are being received; an outline shows that they
                // are not.
                if (current.IsReceiving)
                {
                    Display.RenderTarget.FillGeometry(rotated, Display.GetBrush(EliteBrush.Blue));
                }
                else
                {
                    Display.RenderTarget.DrawGeometry(rotated, Display.GetBrush(EliteBrush.Blue));
                }
            }
        }

        /// <summary>
        /// Determines whether the presentation snapshot has a known waypoint whose navigation details should be drawn.
        /// </summary>
        /// <param name="presentation">The current GPS navigation presentation snapshot to evaluate.</param>
        /// <returns><c>true</c> if the snapshot has a known waypoint; otherwise, <c>false</c>.</returns>
        internal static bool ShouldRenderNavigationDetails(GpsNavigationPresentationSnapshot presentation)
        {
            return presentation != null && !presentation.Waypoint.IsUnknown;
        }

        /// <summary>
        /// Rows stack downward, and each step adds the previous row's height plus RowGap, with
        /// rowHeight tracking the last drawn row. Distance, bearing and ETA appear only when the
        /// waypoint is known; coordinate and race rows appear only if their text was created.
        /// </summary>
        private void DrawText(Vector2 origin, GpsNavigationPresentationSnapshot current)
        {
            Brush orange = Display.GetBrush(EliteBrush.Orange);
            Brush yellow = Display.GetBrush(EliteBrush.Yellow);
            float left = origin.X + layoutMetrics.ContentBounds.Left;
            float y = origin.Y + layoutMetrics.TextTop;

            waypointText.Draw(new Vector2(left, y), orange);
            float rowHeight = waypointText.Metrics.Height;
            if (ShouldRenderNavigationDetails(current))
            {
                y += rowHeight + layoutMetrics.RowGap;
                distanceText.Draw(new Vector2(left, y), yellow);
                // The box starts 6px right of the distance text and 1px above the row, and is
                // padded 2px on each side. With left 10 and a distance width of 60, the box starts
                // at x=76 and the bearing text at x=78.
                RoundedRectangle bearingBackground = new RoundedRectangle
                {
                    Rect = new RectangleF(
                        left + distanceText.Metrics.Width + 6f,
                        y - 1f,
                        bearingText.Metrics.Width + 4f,
                        bearingText.Metrics.Height + 2f),
                    RadiusX = 2f,
                    RadiusY = 2f,
                };
                Display.RenderTarget.FillRoundedRectangle(bearingBackground, bearingBackgroundBrush);
                bearingText.Draw(new Vector2(bearingBackground.Rect.Left + 2f, y), yellow);
                y += Math.Max(distanceText.Metrics.Height, bearingText.Metrics.Height) + layoutMetrics.RowGap;
                etaText.Draw(new Vector2(left, y), yellow);
                rowHeight = etaText.Metrics.Height;
            }

            if (positionText != null)
            {
                y += rowHeight + layoutMetrics.RowGap;
                positionText.Draw(new Vector2(left, y), yellow);
                rowHeight = positionText.Metrics.Height;
            }

            if (racePhaseText != null && raceStatusText != null)
            {
                y += rowHeight + layoutMetrics.RowGap;
                racePhaseText.Draw(new Vector2(left, y), GetRaceUrgencyBrush(current.RacePresentation));
                y += racePhaseText.Metrics.Height + layoutMetrics.RowGap;
                raceStatusText.Draw(new Vector2(left, y), yellow);
            }
        }

        /// <summary>
        /// Critical and Failure share red; any urgency not listed, including the default value,
        /// falls back to yellow.
        /// </summary>
        private Brush GetRaceUrgencyBrush(RacePresentationModel presentation)
        {
            switch (presentation.Urgency)
            {
                case RacePresentationUrgency.Success:
                    return Display.GetBrush(EliteBrush.Green);
                case RacePresentationUrgency.Warning:
                    return Display.GetBrush(EliteBrush.Orange);
                case RacePresentationUrgency.Critical:
                case RacePresentationUrgency.Failure:
                    return Display.GetBrush(EliteBrush.Red);
                case RacePresentationUrgency.Armed:
                    return Display.GetBrush(EliteBrush.Blue);
                default:
                    return Display.GetBrush(EliteBrush.Yellow);
            }
        }

        private void DisposeRenderResources()
        {
            DisposeTextResources();
            arrowGeometry?.Dispose();
            arrowGeometry = null;
            bearingBackgroundBrush?.Dispose();
            bearingBackgroundBrush = null;
            // Clearing the target reference makes the next EnsureRenderResources recreate
            // everything, even on the same target.
            resourceRenderTarget = null;
        }

        private void DisposeTextResources()
        {
            waypointText?.Dispose();
            distanceText?.Dispose();
            bearingText?.Dispose();
            etaText?.Dispose();
            positionText?.Dispose();
            racePhaseText?.Dispose();
            raceStatusText?.Dispose();
            // The fields are set to null so the null checks in DrawText and EnsureTextResources
            // see the text objects as gone.
            waypointText = null;
            distanceText = null;
            bearingText = null;
            etaText = null;
            positionText = null;
            racePhaseText = null;
            raceStatusText = null;
        }
    }
}
