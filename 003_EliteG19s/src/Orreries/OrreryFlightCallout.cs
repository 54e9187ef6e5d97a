/*
 * Draws one flight marker's callout: a two-segment leader line and a text label, light blue for
 * the speaking flight and blue otherwise. The constructor picks one of two modes. With a Display,
 * the display supplies brushes and label drawing; with a graphics provider, the callout also
 * creates and owns its label text and label brush. Callers set a marker with SetPresentation, read
 * GetLayoutInput to plan placement, and hand the plan back through SetLayout; only then does Draw
 * render anything, and each SetPresentation clears the layout until a new plan arrives.
 * PrepareForOrdering refreshes the position used to order it among other draw objects.
 */
using System;
using MeThreeD;
using SharpDX;
using SharpDX.Direct2D1;
using EliteG19s.Utilities;

namespace EliteG19s.Orreries
{
    internal sealed class OrreryFlightCallout : IOrreryDrawObject, IDisposable
    {
        /// <summary>
        /// Distance in world units that the ordering position is moved off the marker, toward the
        /// camera where possible.
        /// </summary>
        private const float DepthBias = 0.001f;
        internal const float SpeakingConnectorOpacity = 1f;
        internal const float NonSpeakingConnectorOpacity = 0.55f;
        internal const float SpeakingLeaderLineScale = 1.5f;
        internal const float NonSpeakingLeaderLineScale = 0.85f;

        private readonly Display display;
        private readonly IOrreryGraphicsProvider graphicsProvider;
        /// <summary>
        /// The connector brush is cached together with the marker kind it was made for; the
        /// has...Style flags say whether that cache may be reused.
        /// </summary>
        private SolidColorBrush connectorBrush;
        private OrreryFlightMarkerKind connectorMarkerKind;
        private bool hasConnectorBrushStyle;
        private SolidColorBrush labelBrush;
        private OrreryFlightMarkerKind labelMarkerKind;
        private bool hasLabelBrushStyle;
        /// <summary>
        /// Set only when labelBrush came from CreateSolidColorBrush here, so Dispose frees only
        /// brushes this callout made.
        /// </summary>
        private bool ownsLabelBrush;
        private OrreryFlightMarker marker;
        private DisplayText label;
        private string ownedLabelText;
        /// <summary>
        /// True when label was created by SetPresentation(marker) and must be disposed here; a
        /// label passed in by the caller is not disposed by this class.
        /// </summary>
        private bool ownsLabel;
        private OrreryFlightMarkerCallout layout;
        private Vector3 orderingPosition;
        private bool hasLayout;
        private bool disposed;

        internal OrreryFlightCallout(Display display) {
            this.display = display ?? throw new ArgumentNullException(nameof(display));
        }

        internal OrreryFlightCallout(IOrreryGraphicsProvider graphicsProvider) {
            this.graphicsProvider = graphicsProvider ?? throw new ArgumentNullException(nameof(graphicsProvider));
            if (graphicsProvider.Display == null) {
                throw new ArgumentException("The graphics provider must expose an owning display.", nameof(graphicsProvider));
            }
        }

        internal OrreryFlightMarker Marker {
            get { return marker; }
        }

        internal void SetPresentation(OrreryFlightMarker marker, DisplayText label) {
            if (marker == null) {
                throw new ArgumentNullException(nameof(marker));
            }
            // The caller-supplied label is not owned, so any label created earlier is released
            // first. The next target-neutral call will then build a fresh one.
            ReleaseOwnedLabel();
            this.marker = marker;
            this.label = label;
            orderingPosition = marker.Position;
            hasLayout = false;
            EnsureConnectorBrush(marker.MarkerKind);
        }

        internal void SetPresentation(OrreryFlightMarker marker) {
            if (graphicsProvider == null) {
                throw new InvalidOperationException("A graphics provider is required for target-neutral callouts.");
            }
            if (marker == null) {
                throw new ArgumentNullException(nameof(marker));
            }
            string labelText = OrreryCurrentFlightMarkerProjection.AbbreviateFlightCode(marker.FlightCode);
            // The existing owned label is reused only when its text matches exactly and its layout
            // is still alive; otherwise it is disposed and rebuilt at the provider's full width
            // and height.
            if (!string.Equals(ownedLabelText, labelText, StringComparison.Ordinal)
                || !ownsLabel
                || label == null
                || label.Layout == null
                || label.Layout.IsDisposed) {
                ReleaseOwnedLabel();
                label = graphicsProvider.Display.CreateText(
                    EliteFont.Orbitron,
                    FontSize.Small,
                    labelText,
                    graphicsProvider.Width,
                    graphicsProvider.Height,
                    SharpDX.DirectWrite.TextAlignment.Leading
                );
                ownedLabelText = labelText;
                ownsLabel = true;
            }
            this.marker = marker;
            orderingPosition = marker.Position;
            hasLayout = false;
            EnsureConnectorBrush(marker.MarkerKind);
            EnsureLabelBrush(marker.MarkerKind);
        }

        internal OrreryFlightMarkerCalloutLayoutInput GetLayoutInput(Camera camera) {
            // A missing camera, marker or live label gives the default input rather than throwing.
            if (camera == null || marker == null || label?.Layout == null || label.Layout.IsDisposed) {
                return default(OrreryFlightMarkerCalloutLayoutInput);
            }
            // RenderWithZ gives screen coordinates and a depth. The anchor is visible only with
            // depth strictly between 0 and 1 and the point strictly inside the viewport, so a
            // marker exactly on an edge counts as not visible.
            ValueTuple<Vector2, float> anchor = camera.RenderWithZ(marker.Position);
            bool visible = anchor.Item2 > 0.0f
                && anchor.Item2 < 1.0f
                && anchor.Item1.X > 0.0f
                && anchor.Item1.X < GetWidth()
                && anchor.Item1.Y > 0.0f
                && anchor.Item1.Y < GetHeight();
            return new OrreryFlightMarkerCalloutLayoutInput(
                anchor.Item1,
                label.Metrics.Width,
                label.Metrics.Height,
                visible
            );
        }

        internal void SetLayout(OrreryFlightMarkerCalloutLayoutPlan plan) {
            layout = plan.Layout;
            hasLayout = plan.HasLayout;
        }

        internal bool TryHitTest(float x, float y) {
            return label?.Layout != null
                && !label.Layout.IsDisposed
                && OrreryFlightMarkerCalloutLayout.HitTest(
                    layout,
                    hasLayout,
                    label.Metrics.Width,
                    label.Metrics.Height,
                    x,
                    y
                );
        }

        public OrreryBody Body {
            // Always null: a callout belongs to no orrery body.
            get { return null; }
        }

        public Vector3 Position {
            get { return orderingPosition; }
        }

        internal static Vector3 CalculateOrderingPosition(Vector3 markerPosition, Vector3 cameraPosition) {
            Vector3 fromCamera = cameraPosition - markerPosition;
            float lengthSquared = fromCamera.LengthSquared();
            // When the camera sits on the marker or the distance is not finite, there is no
            // direction to use, so the point moves 0.001 along negative Z instead. Otherwise, for
            // a marker at the origin and the camera at (0, 0, 10), the result is (0, 0, 0.001).
            if (!FiniteValueHelper.IsFinite(lengthSquared) || lengthSquared <= 0.0f) {
                return markerPosition - Vector3.UnitZ * DepthBias;
            }
            float length = (float)Math.Sqrt(lengthSquared);
            return markerPosition + (fromCamera / length) * DepthBias;
        }

        internal void PrepareForOrdering(Camera camera) {
            // With no marker the position is zero; with no camera, the camera is taken to be at
            // the origin.
            orderingPosition = marker == null
                ? Vector3.Zero
                : CalculateOrderingPosition(
                    marker.Position,
                    camera == null ? Vector3.Zero : camera.Position
                );
        }

        internal static float ResolveConnectorOpacity(OrreryFlightMarkerKind markerKind) {
            return markerKind == OrreryFlightMarkerKind.SpeakingFlight
                ? SpeakingConnectorOpacity
                : NonSpeakingConnectorOpacity;
        }

        internal static float ResolveLeaderLineWidth(OrreryFlightMarkerKind markerKind, float scale) {
            // A non-finite scale becomes 1, and any scale below 0.75 is raised to 0.75 before the
            // kind factor applies. On a 480-pixel-high view, Draw passes 2, giving 3 for the
            // speaking flight and 1.7 for the others.
            float safeScale = FiniteValueHelper.IsFinite(scale)
                ? Math.Max(0.75f, scale)
                : 1f;
            float kindScale = markerKind == OrreryFlightMarkerKind.SpeakingFlight
                ? SpeakingLeaderLineScale
                : NonSpeakingLeaderLineScale;
            return Math.Max(0.5f, kindScale * safeScale);
        }

        public void Initialize() { }

        public void Update(long ticks) { }

        public void Draw(Camera camera, long ticks) {
            RenderTarget renderTarget = graphicsProvider?.RenderTarget ?? display?.RenderTarget;
            if (disposed || !hasLayout || marker == null || label?.Layout == null
                || label.Layout.IsDisposed || connectorBrush == null
                || connectorBrush.IsDisposed || renderTarget == null
                || renderTarget.IsDisposed || camera == null) {
                return;
            }
            // Thickness grows by one unit per 240 pixels of viewport height and never drops below
            // 0.75.
            float strokeThickness = Math.Max(0.75f, GetHeight() / 240.0f);
            float lineWidth = ResolveLeaderLineWidth(marker.MarkerKind, strokeThickness);
            renderTarget.DrawLine(
                layout.LeaderStart,
                layout.LeaderElbow,
                connectorBrush,
                lineWidth
            );
            renderTarget.DrawLine(
                layout.LeaderElbow,
                layout.LeaderEnd,
                connectorBrush,
                lineWidth
            );
            // Display mode takes its label brush from display.GetBrush, which this class never
            // disposes. Provider mode draws with its own cached label brush.
            if (graphicsProvider == null) {
                label.Draw(
                    layout.LabelOrigin,
                    display.GetBrush(
                        marker.MarkerKind == OrreryFlightMarkerKind.SpeakingFlight
                            ? EliteBrush.LightBlue
                            : EliteBrush.Blue
                    )
                );
            } else {
                EnsureLabelBrush(marker.MarkerKind);
                label.Draw(renderTarget, layout.LabelOrigin, labelBrush);
            }
        }

        public void Dispose() {
            // Repeat calls do nothing, and once disposed is set, Draw returns at once. The
            // connector brush is disposed in both modes, while the label brush and label are
            // disposed only if this instance created them.
            if (disposed) {
                return;
            }
            connectorBrush?.Dispose();
            connectorBrush = null;
            if (ownsLabelBrush) {
                labelBrush?.Dispose();
            }
            labelBrush = null;
            ownsLabelBrush = false;
            marker = null;
            ReleaseOwnedLabel();
            label = null;
            hasLayout = false;
            hasConnectorBrushStyle = false;
            hasLabelBrushStyle = false;
            disposed = true;
        }

        private void EnsureConnectorBrush(OrreryFlightMarkerKind markerKind) {
            // The brush is rebuilt only when the marker kind changes or the cached brush is gone
            // or disposed.
            if (hasConnectorBrushStyle
                && connectorMarkerKind == markerKind
                && connectorBrush != null
                && !connectorBrush.IsDisposed) {
                return;
            }
            connectorBrush?.Dispose();
            Vector4 color = markerKind == OrreryFlightMarkerKind.SpeakingFlight
                ? EliteColors.LightBlue
                : EliteColors.Blue;
            // Display mode passes opacity to CreateBrush, while provider mode sets it on the new
            // brush afterwards; either way it is 1 for the speaking flight and 0.55 otherwise.
            connectorBrush = graphicsProvider == null
                ? display.CreateBrush(color, ResolveConnectorOpacity(markerKind))
                : graphicsProvider.CreateSolidColorBrush(color.ToSharpDXColor());
            if (graphicsProvider != null && connectorBrush != null) {
                connectorBrush.Opacity = ResolveConnectorOpacity(markerKind);
            }
            connectorMarkerKind = markerKind;
            hasConnectorBrushStyle = true;
        }

        private void EnsureLabelBrush(OrreryFlightMarkerKind markerKind) {
            // Display mode keeps no label brush of its own, since Draw asks the display for one.
            if (graphicsProvider == null) {
                return;
            }
            if (hasLabelBrushStyle
                && labelMarkerKind == markerKind
                && labelBrush != null
                && !labelBrush.IsDisposed) {
                return;
            }
            if (ownsLabelBrush) {
                labelBrush?.Dispose();
            }
            Vector4 color = markerKind == OrreryFlightMarkerKind.SpeakingFlight
                ? EliteColors.LightBlue
                : EliteColors.Blue;
            labelBrush = graphicsProvider.CreateSolidColorBrush(color.ToSharpDXColor());
            ownsLabelBrush = true;
            labelMarkerKind = markerKind;
            hasLabelBrushStyle = true;
        }

        private void ReleaseOwnedLabel() {
            // Only an owned label is disposed and cleared; a borrowed one stays in place, but the
            // owned-text record is always reset.
            if (ownsLabel) {
                label?.Dispose();
            }
            if (ownsLabel) {
                label = null;
            }
            ownedLabelText = null;
            ownsLabel = false;
        }

        private int GetWidth() {
            // Provider dimensions take precedence; the display is used only when there is no
            // provider.
            return graphicsProvider?.Width ?? display.Width;
        }

        private int GetHeight() {
            return graphicsProvider?.Height ?? display.Height;
        }
    }
}
