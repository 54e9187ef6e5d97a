/*
 * Hosts an orrery session for one system snapshot and draws a flight-callsign overlay and body
 * hover tooltips on top of it. The constructor resolves a model from the snapshot and creates the
 * session. Later snapshot updates are kept only when the model identity matches and the session
 * accepts them. Flight visualization events set two atomic dirty flags and request a redraw, and
 * each render consumes those flags to push or clear the overlay. Mouse moves hit-test flights
 * first, then bodies, using the content origin recorded by the last render. Most state changes run
 * through ExecuteSynchronized, which serializes them on the display when one exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EliteG19s.Animations;
using EliteG19s.Orreries;
using SharpDX;
using SpaceTrafficControl;
using SpaceTrafficControl.Navigation;

namespace EliteG19s.Screens.Status
{
    internal sealed class LargeStatusOrreryPageScene : AnimationScene, ILayoutBoundsAware
    {
        /// <summary>
        /// One shared empty list backs HitRegions, so the scene reports no click regions of its own
        /// and allocates nothing per call.
        /// </summary>
        private static readonly IReadOnlyList<RectangleF> EmptyHitRegions = Array.Empty<RectangleF>();

        /// <summary>
        /// Owner token passed to the tooltip presenter, so ClearBodyTooltip removes only tooltips
        /// this scene set.
        /// </summary>
        private readonly object bodyTooltipOwner = new object();

        private LargeStatusOrrerySnapshot snapshot;

        private readonly IOrreryModelResolver modelResolver;

        private readonly LargeStatusOrreryPageSessionFactory sessionFactory;

        private readonly ILargeStatusFlightVisualizationSource flightVisualizationSource;

        private readonly Func<bool> showFlightVisualization;

        private readonly Action requestRedraw;

        private readonly ILargeStatusOrreryPageSession session;

        /// <summary>
        /// -1 means no generation has been observed yet, and ShouldClearBodyTooltipForGeneration
        /// treats a move away from -1 as no change, so the first observation does not count as a
        /// replacement.
        /// </summary>
        private long bodyGeneration = -1L;

        /// <summary>
        /// Set when the flight source reports new data. It is an int so Interlocked.Exchange can
        /// set and consume it atomically. It starts at 1 so the first render pushes the overlay.
        /// </summary>
        private int flightVisualizationDirty = 1;

        /// <summary>
        /// Set when overlay inputs change (hover, attach, body generation), separately from source
        /// data changes; it also starts at 1.
        /// </summary>
        private int flightOverlayDirty = 1;

        private TooltipTarget bodyTooltipTarget;

        private EliteG19s.Orreries.OrreryDrawBody bodyTooltipBody;

        private RectangleF panelBounds;

        private RectangleF contentBounds;

        /// <summary>
        /// Origin of the last rendered frame; mouse coordinates are made session-relative by
        /// subtracting it.
        /// </summary>
        private Vector2 contentOrigin;

        /// <summary>
        /// Stays false until the first render, so hit testing is skipped until an origin is known.
        /// </summary>
        private bool hasContentOrigin;

        private bool flightVisualizationSubscriptionAttached;

        /// <summary>
        /// Remembers the last value of the visualization gate, because toggling
        /// showFlightVisualization raises no event and has to be detected by comparison.
        /// </summary>
        private bool hasFlightVisualizationGateState;

        private bool lastFlightVisualizationEnabled;

        /// <summary>
        /// Instance id of the flight under the cursor, passed to the overlay for highlighting; null
        /// when no flight is hovered.
        /// </summary>
        private string hoveredFlightInstanceId;

        private bool disposed;

        internal LargeStatusOrreryPageScene(Display display, LargeStatusOrrerySnapshot snapshot, IOrreryModelResolver modelResolver = null, LargeStatusOrreryPageSessionFactory sessionFactory = null, ILargeStatusFlightVisualizationSource flightVisualizationSource = null, Func<bool> showFlightVisualization = null, Action requestRedraw = null)
            : base(display)
        {
            this.snapshot = snapshot ?? LargeStatusOrrerySnapshot.Empty;
            this.modelResolver = modelResolver;
            this.sessionFactory = sessionFactory;
            this.flightVisualizationSource = flightVisualizationSource;
            this.showFlightVisualization = showFlightVisualization;
            this.requestRedraw = requestRedraw;
            Duration = long.MaxValue;
            ILargeStatusOrreryPageSession createdSession = null;
            // The session is built in a local and copied afterwards, because a readonly field
            // cannot be assigned inside a lambda.
            ExecuteSynchronized(delegate
            {
                createdSession = CreateSession();
            });
            session = createdSession;
        }

        internal LargeStatusOrrerySnapshot Snapshot => snapshot;

        internal TooltipTarget BodyTooltipTarget => bodyTooltipTarget;

        /// <summary>
        /// Returns true only when the new snapshot has the same model identity, a session exists
        /// and the session accepts it; in every other case the current snapshot stays unchanged.
        /// </summary>
        internal bool UpdateSnapshot(LargeStatusOrrerySnapshot nextSnapshot)
        {
            bool updated = false;
            ExecuteSynchronized(delegate
            {
                if (!snapshot.HasSameModelIdentity(nextSnapshot)
                    || session == null
                    || !session.UpdateSnapshot(nextSnapshot))
                {
                    return;
                }

                snapshot = nextSnapshot;
                updated = true;
            });

            return updated;
        }

        internal ILargeStatusOrreryPageSession Session => session;

        internal ILargeStatusFlightVisualizationSource FlightVisualizationSource => flightVisualizationSource;

        /// <summary>
        /// A source is required; a null gate delegate counts as enabled.
        /// </summary>
        internal bool ShouldRenderFlightVisualization =>
            flightVisualizationSource != null
            && (showFlightVisualization == null || showFlightVisualization());

        internal IReadOnlyList<FlightVisualizationSnapshot> GetFlightVisualizationSnapshots()
        {
            if (!ShouldRenderFlightVisualization)
            {
                return Array.Empty<FlightVisualizationSnapshot>();
            }

            return flightVisualizationSource.GetSnapshots();
        }

        internal string CurrentSpeakingFlightIdentity =>
            !ShouldRenderFlightVisualization
                ? null
                : flightVisualizationSource.CurrentSpeakingFlightIdentity;

        internal string CurrentSpeakingFlightInstanceId =>
            !ShouldRenderFlightVisualization
                ? null
                : flightVisualizationSource.CurrentSpeakingFlightInstanceId;

        /// <summary>
        /// Reads and resets the flag in one step, so each set is reported once. The render path
        /// consumes the same flag, so only whichever caller reads first sees it.
        /// </summary>
        internal bool ConsumeFlightVisualizationDirty()
        {
            return Interlocked.Exchange(ref flightVisualizationDirty, 0) != 0;
        }

        internal RectangleF PanelBounds => panelBounds;

        internal IReadOnlyList<RectangleF> HitRegions => EmptyHitRegions;

        /// <summary>
        /// Continuous redraw is requested only when the session can render itself.
        /// </summary>
        public override bool RequiresContinuousRedraw => session is ILargeStatusOrreryPageRenderable;

        public override TimeSpan? RedrawInterval => null;

        /// <summary>
        /// Start and OnStart both attach; the attached flag turns the second call into a no-op.
        /// </summary>
        public override void Start()
        {
            base.Start();
            AttachFlightVisualization();
        }

        public override void OnStart()
        {
            base.OnStart();
            AttachFlightVisualization();
        }

        /// <summary>
        /// Detaching stops events from requesting redraws while stopped; a later attach marks both
        /// flags dirty again.
        /// </summary>
        public override void Stop()
        {
            DetachFlightVisualization();
            hoveredFlightInstanceId = null;
            base.Stop();
        }

        /// <summary>
        /// Flight markers take priority over bodies, and a flight hit clears any body tooltip.
        /// Returns true for a flight hit, or for a body hit with non-blank tooltip text.
        /// </summary>
        public override bool HandleMouseMove(System.Drawing.Point location)
        {
            bool handled = false;
            ExecuteSynchronized(delegate
            {
                if (session is ILargeStatusOrreryPageFlightOverlayTarget flightOverlayTarget
                    && hasContentOrigin
                    && flightOverlayTarget.TryGetFlightCallsignAtPoint(
                        location.X - contentOrigin.X,
                        location.Y - contentOrigin.Y,
                        out OrreryFlightMarker hoveredFlight))
                {
                    string hoveredKey = ResolveHoverFlightInstanceId(hoveredFlight);
                    if (UpdateHoveredFlight(hoveredKey))
                    {
                        RequestRedraw();
                    }
                    ClearBodyTooltip();
                    handled = true;
                    return;
                }


                // No flight is under the cursor, so any previous flight hover is dropped and
                // redrawn before bodies are tested.
                if (UpdateHoveredFlight(null))
                {
                    RequestRedraw();
                }

                if (session is ILargeStatusOrreryPageBodyHitTester bodyHitTester
                    && hasContentOrigin
                    && bodyHitTester.TryGetRenderedBodyAtPoint(
                        location.X - contentOrigin.X,
                        location.Y - contentOrigin.Y,
                        out EliteG19s.Orreries.OrreryDrawBody body))
                {
                    string text = EliteG19s.Orreries.OrreryBodyHitTesting.GetTooltipText(body);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        EliteG19s.Orreries.OrreryBodyHitRegion region = new EliteG19s.Orreries.OrreryBodyHitRegion(body);
                        RectangleF tooltipBounds = EliteG19s.Orreries.OrreryBodyHitTesting.GetTooltipBounds(
                            region,
                            contentOrigin);
                        // The existing target is reused only for the same body instance (by
                        // reference) with the same text; then just its geometry moves. Otherwise a
                        // new target replaces it.
                        if (bodyTooltipTarget == null
                            || !ReferenceEquals(bodyTooltipBody, body)
                            || !string.Equals(bodyTooltipTarget.Text, text, StringComparison.Ordinal))
                        {
                            bodyTooltipBody = body;
                            bodyTooltipTarget = new TooltipTarget(
                                bodyTooltipOwner,
                                text,
                                tooltipBounds,
                                TooltipPlacement.Auto);
                        }
                        else
                        {
                            bodyTooltipTarget.UpdateGeometry(tooltipBounds, tooltipBounds);
                        }

                        Display?.TooltipPresenter.SetTarget(bodyTooltipTarget);
                        handled = true;
                        return;
                    }
                }

                // Reached when no body was hit or its tooltip text was blank.
                ClearBodyTooltip();
            });

            return handled;
        }

        /// <summary>
        /// Clicks are never consumed by this scene.
        /// </summary>
        internal bool TryHandleClick(float x, float y)
        {
            return false;
        }

        internal void SetPanelBounds(RectangleF bounds)
        {
            ExecuteSynchronized(delegate
            {
                SetPanelBoundsCore(bounds);
            });
        }

        /// <summary>
        /// The tooltip is cleared only when the bounds actually change. The session always receives
        /// them, but every render then overrides them with the narrower content bounds.
        /// </summary>
        private void SetPanelBoundsCore(RectangleF bounds)
        {
            if (!panelBounds.Equals(bounds))
            {
                ClearBodyTooltip();
            }

            panelBounds = bounds;
            session?.SetLayoutBounds(bounds);
        }

        void ILayoutBoundsAware.SetLayoutBounds(RectangleF bounds)
        {
            SetPanelBounds(bounds);
        }

        protected override Vector2 RenderScene(Vector2 origin, long ticksInScene)
        {
            Vector2 result = origin;
            ExecuteSynchronized(delegate
            {
                result = RenderSceneCore(origin, ticksInScene);
            });

            return result;
        }

        private Vector2 RenderSceneCore(Vector2 origin, long ticksInScene)
        {
            RectangleF nextContentBounds = GetContentBounds(panelBounds, origin);
            // Moving the origin or resizing the content area invalidates tooltip geometry, so the
            // tooltip is cleared and the new origin is stored for hit testing.
            if (!hasContentOrigin
                || contentOrigin.X != origin.X
                || contentOrigin.Y != origin.Y
                || !contentBounds.Equals(nextContentBounds))
            {
                // Hover hit geometry is origin-relative, so retain the current frame's
                // origin before rendering and clear stale geometry whenever the usable
                // viewport rectangle changes.
                ClearBodyTooltip();
                contentOrigin = origin;
                contentBounds = nextContentBounds;
                hasContentOrigin = true;
            }

            session?.SetLayoutBounds(nextContentBounds);
            // The generation is checked before rendering, so a replaced body set rebuilds the
            // overlay this frame. It is checked again after rendering, because Render may replace
            // bodies, and then hover and overlay are reset for the next frame.
            bool sessionReplaced = ObserveBodyGeneration();
            if (sessionReplaced)
            {
                hoveredFlightInstanceId = null;
                Interlocked.Exchange(ref flightOverlayDirty, 1);
            }

            UpdateFlightOverlayForRender(sessionReplaced);
            if (session is ILargeStatusOrreryPageRenderable renderable)
            {
                renderable.Render(origin, ticksInScene);
            }

            if (ObserveBodyGeneration())
            {
                hoveredFlightInstanceId = null;
                Interlocked.Exchange(ref flightOverlayDirty, 1);
            }
            // Runs after rendering so the tooltip follows the body's new drawn position.
            RefreshBodyTooltipGeometry();
            return origin;
        }

        /// <summary>
        /// Trims 8 from the right and 18 from the bottom, with a minimum of 1. Example: panel right
        /// 320, bottom 240, origin (10, 20) gives width 320-10-8 = 302 and height 240-20-18 = 202.
        /// </summary>
        internal static RectangleF GetContentBounds(RectangleF panelBounds, Vector2 origin)
        {
            return new RectangleF(
                origin.X,
                origin.Y,
                Math.Max(1, panelBounds.Right - origin.X - 8),
                Math.Max(1, panelBounds.Bottom - origin.Y - 18));
        }

        /// <summary>
        /// Examples: -1 to 5 gives false, 5 to 5 gives false, 5 to 6 gives true.
        /// </summary>
        internal static bool ShouldClearBodyTooltipForGeneration(long previousGeneration, long currentGeneration)
        {
            return previousGeneration >= 0L && previousGeneration != currentGeneration;
        }

        /// <summary>
        /// Without a body hit tester the generation resets to -1, and a change is reported only if
        /// a real generation had been recorded before.
        /// </summary>
        private bool ObserveBodyGeneration()
        {
            if (!(session is ILargeStatusOrreryPageBodyHitTester bodyHitTester))
            {
                bool changed = bodyGeneration != -1L;
                bodyGeneration = -1L;
                return changed;
            }

            long generation = bodyHitTester.BodyGeneration;
            bool sessionReplaced = ShouldClearBodyTooltipForGeneration(bodyGeneration, generation);
            if (sessionReplaced)
            {
                ClearBodyTooltip();
            }

            bodyGeneration = generation;
            return sessionReplaced;
        }

        /// <summary>
        /// Both dirty flags are consumed on every call, even when another reason already forces an
        /// update, so stale flags do not cause an extra update next frame. The first call always
        /// updates because no gate state exists yet.
        /// </summary>
        private void UpdateFlightOverlayForRender(bool bodyGenerationChanged)
        {
            if (!(session is ILargeStatusOrreryPageFlightOverlayTarget flightOverlayTarget))
            {
                return;
            }

            bool visualizationDirty = Interlocked.Exchange(ref flightVisualizationDirty, 0) != 0;
            bool visualizationEnabled = ShouldRenderFlightVisualization;
            bool gateChanged = !hasFlightVisualizationGateState || visualizationEnabled != lastFlightVisualizationEnabled;
            lastFlightVisualizationEnabled = visualizationEnabled;
            hasFlightVisualizationGateState = true;
            bool overlayDirty = Interlocked.Exchange(ref flightOverlayDirty, 0) != 0;
            bool shouldUpdate = bodyGenerationChanged || visualizationDirty || gateChanged || overlayDirty;
            if (!shouldUpdate)
            {
                return;
            }

            // A new body set or a toggled gate makes the previous hover id meaningless, so it is
            // dropped.
            if (bodyGenerationChanged || gateChanged)
            {
                hoveredFlightInstanceId = null;
            }
            if (!visualizationEnabled)
            {
                flightOverlayTarget.ClearFlightOverlay();
                return;
            }

            flightOverlayTarget.SetFlightOverlay(
                GetFlightVisualizationSnapshots(),
                new NavigationSystemIdentity(snapshot.SystemId64, snapshot.SystemName),
                CurrentSpeakingFlightIdentity,
                CurrentSpeakingFlightInstanceId,
                hoveredFlightInstanceId);
        }

        /// <summary>
        /// Whitespace ids become null, so empty and null compare equal. Returns true only on an
        /// actual change, which also marks the overlay dirty.
        /// </summary>
        private bool UpdateHoveredFlight(string flightInstanceId)
        {
            if (string.IsNullOrWhiteSpace(flightInstanceId))
            {
                flightInstanceId = null;
            }

            if (string.Equals(hoveredFlightInstanceId, flightInstanceId, StringComparison.Ordinal))
            {
                return false;
            }

            hoveredFlightInstanceId = flightInstanceId;
            Interlocked.Exchange(ref flightOverlayDirty, 1);
            return true;
        }

        /// <summary>
        /// A null marker or a blank instance id gives null, which counts as no hover.
        /// </summary>
        private static string ResolveHoverFlightInstanceId(OrreryFlightMarker marker)
        {
            return !string.IsNullOrWhiteSpace(marker?.Key.FlightInstanceId)
                ? marker.Key.FlightInstanceId
                : null;
        }

        private void RefreshBodyTooltipGeometry()
        {
            if (bodyTooltipBody == null || bodyTooltipTarget == null)
            {
                return;
            }

            // Geometry is rebuilt from the stored body each frame, because the body's rendered
            // position can change between frames.
            EliteG19s.Orreries.OrreryBodyHitRegion region = new EliteG19s.Orreries.OrreryBodyHitRegion(bodyTooltipBody);
            // Text differing from the region name means the stored body no longer matches the
            // tooltip.
            if (!string.Equals(bodyTooltipTarget.Text, region.Name, StringComparison.Ordinal))
            {
                // Never retarget a tooltip to a different body in place;
                // drop it and let the next mouse event recreate the target.
                ClearBodyTooltip();
                return;
            }

            RectangleF tooltipBounds = EliteG19s.Orreries.OrreryBodyHitTesting.GetTooltipBounds(region, contentOrigin);
            bodyTooltipTarget.UpdateGeometry(tooltipBounds, tooltipBounds);
        }

        /// <summary>
        /// Clears the presenter entry by owner first, then the local references, so stale state
        /// cannot re-set the tooltip.
        /// </summary>
        private void ClearBodyTooltip()
        {
            Display?.TooltipPresenter.Clear(bodyTooltipOwner);
            bodyTooltipTarget = null;
            bodyTooltipBody = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Set before detaching so an event already in flight returns early instead of
                // dirtying flags or requesting redraws.
                disposed = true;
                DetachFlightVisualization();
                hoveredFlightInstanceId = null;
                ClearBodyTooltip();
                ExecuteSynchronized(delegate
                {
                    // The session is disposed under the display lock so it cannot be torn down
                    // during a render or a hit test.
                    session?.Dispose();
                });
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns null when the snapshot is unavailable, no resolver is given, the model is
        /// missing or has no data, or no factory is available. The default factory is used only
        /// when a display exists.
        /// </summary>
        private ILargeStatusOrreryPageSession CreateSession()
        {
            if (!snapshot.IsAvailable || modelResolver == null)
            {
                return null;
            }

            EliteG19s.Orreries.OrrerySystem model = modelResolver.Resolve(snapshot);
            if (model == null || !model.IsDataAvailable)
            {
                return null;
            }

            LargeStatusOrreryPageSessionFactory factory = sessionFactory;
            if (factory == null && Display != null)
            {
                factory = CreateDefaultSession;
            }

            return factory?.Invoke(Display, model, snapshot);
        }

        private static ILargeStatusOrreryPageSession CreateDefaultSession(Display display, EliteG19s.Orreries.OrrerySystem model, LargeStatusOrrerySnapshot snapshot)
        {
            return new LargeStatusOrreryPageRenderSession(display, model, snapshot, null);
        }

        private void ExecuteSynchronized(Action action)
        {
            // Without a display the action runs inline, with no lock.
            if (Display == null)
            {
                action();
                return;
            }

            Display.ExecuteSynchronized(action);
        }

        private void AttachFlightVisualization()
        {
            // The flag prevents double subscription, and after disposal subscribing is refused.
            if (flightVisualizationSubscriptionAttached || flightVisualizationSource == null || disposed)
            {
                return;
            }

            flightVisualizationSource.VisualizationChanged += FlightVisualizationSource_VisualizationChanged;
            flightVisualizationSubscriptionAttached = true;
            // Marking both flags makes the next render reflect current data after an attach.
            Interlocked.Exchange(ref flightVisualizationDirty, 1);
            Interlocked.Exchange(ref flightOverlayDirty, 1);
        }

        private void DetachFlightVisualization()
        {
            if (!flightVisualizationSubscriptionAttached)
            {
                return;
            }

            flightVisualizationSource.VisualizationChanged -= FlightVisualizationSource_VisualizationChanged;
            flightVisualizationSubscriptionAttached = false;
        }

        /// <summary>
        /// Only sets flags and requests a redraw; the overlay itself is updated during the next
        /// render under the display lock.
        /// </summary>
        private void FlightVisualizationSource_VisualizationChanged(object sender, FlightVisualizationChangedEventArgs e)
        {
            if (disposed)
            {
                return;
            }

            Interlocked.Exchange(ref flightVisualizationDirty, 1);
            Interlocked.Exchange(ref flightOverlayDirty, 1);
            RequestRedraw();
        }

        private void RequestRedraw()
        {
            // An injected callback takes precedence over the display's own redraw request.
            if (requestRedraw != null)
            {
                requestRedraw();
                return;
            }

            Display?.RequestRedraw();
        }
    }
}
