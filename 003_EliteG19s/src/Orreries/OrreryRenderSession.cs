/*
 * Keeps a propagated orrery model and the draw tree that one graphics provider built for it in
 * step, and turns them into camera framing, frame-change detection and drawing. BuildSession
 * builds the tree, flattens it parent-before-child into allBodies and fits a camera; the indices
 * of that flat list serve as body ordinals for hit regions, adaptive framing and frame signatures.
 * A typical frame calls SampleVisibleFrame or RenderIfChanged: these pull in model updates, move
 * bodies and camera, build a header from the revision counters and ask the frame detector whether
 * anything visible changed. Only a changed frame is drawn and then accepted or marked failed.
 * Framing changes either refit at once (SetFraming) or animate through framingTransition, and
 * adaptive framing may widen or tighten the camera distance between frames. Once disposed, or
 * after a failed build, every guarded member throws ObjectDisposedException.
 */
using SharpDX;
using EliteG19s.Utilities;
using SpaceTrafficControl.Navigation;
using System;
using System.Collections.Generic;
using TimeProvider = EliteG19s.Utilities.TimeProvider;

namespace EliteG19s.Orreries;

/// <summary>
/// Owns one propagated orrery model and the target-specific draw tree created by one graphics provider.
/// </summary>
internal sealed class OrreryRenderSession : IDisposable
{
    /// <summary>
    /// Callers can pass this as a duration; when no duration is given, the session's own transition
    /// methods use OrreryCameraTransition.DefaultDurationTicks instead.
    /// </summary>
    internal const long AdaptiveFramingTransitionDurationTicks = 50000000L;

    /// <summary>
    /// Reused by RenderCore on each draw so that sorting draw objects needs no new list per frame;
    /// it is cleared before use and on teardown.
    /// </summary>
    private readonly List<IOrreryDrawObject> drawOrderScratch = new();
    private readonly OrreryDrawBody.
        DrawObjectDistanceComparer drawOrderComparer = new();
    /// <summary>
    /// Kept for the whole session across rebuilds; only its target binding is swapped, so a flight
    /// overlay presentation survives a provider or model rebuild.
    /// </summary>
    private readonly OrreryFlightOverlayRenderer flightOverlayRenderer = new();
    private const long InitialRevision = 1L;

    private OrrerySystem model;
    private IOrreryGraphicsProvider graphicsProvider;
    private IOrreryClock clock;
    /// <summary>
    /// Root of the current draw tree; null after DisposeTargetResources or when the model has no
    /// root body.
    /// </summary>
    private OrreryDrawBody root;
    /// <summary>
    /// Parent-before-child flattening of root. An index into this list is the body ordinal used by
    /// adaptive framing, hit regions and frame signatures, so the list is rebuilt whenever the tree
    /// changes.
    /// </summary>
    private List<OrreryDrawBody> allBodies;
    /// <summary>
    /// One slot per entry of allBodies, refilled on each hit test so it always matches the current
    /// positions.
    /// </summary>
    private OrreryBodyHitRegion[] bodyHitRegions;
    /// <summary>
    /// Keyed by reference identity of the model body so that Neighborhood framing can map a model
    /// node found in the model back to its draw body.
    /// </summary>
    private Dictionary<
        OrreryBody,
        OrreryDrawBody> drawBodiesByModelBody;
    /// <summary>
    /// Bodies handed to the frame detector and the renderer; ResolveFramingSelection sets it to a
    /// copy of allBodies in every mode, so its indices match allBodies ordinals.
    /// </summary>
    private List<OrreryDrawBody> activeBodies;
    private OrreryBodySelection framingSelection;
    private OrreryViewport viewport;
    private MeThreeD.Camera camera;
    private OrreryCameraPose cameraPose;
    private Vector3 cameraDirection;
    private OrreryRenderStyle style;
    /// <summary>
    /// The mode requested by the last SetFraming or transition call; framingSelection is what it
    /// resolved to, which may be a full-system fallback.
    /// </summary>
    private OrreryFramingMode requestedFramingMode;
    private long? requestedFocalBodyId64;
    private int? requestedFocalBodyId;
    private string requestedFocalBodyName;
    /// <summary>
    /// Non-null while an animated camera move is running; while it is set, transition sampling
    /// drives the camera instead of focal tracking and adaptive evaluation.
    /// </summary>
    private OrreryCameraTransition? framingTransition;
    private readonly OrreryAdaptiveFramingPolicy adaptiveFramingPolicy = new();
    /// <summary>
    /// Indices into allBodies of the planets that the last shared framing fitted; empty for presets
    /// other than Default and Optimal.
    /// </summary>
    private int[] adaptiveCandidateOrdinals = Array.Empty<int>();
    // Reused by repeated per-frame adaptive evaluations and reset when candidate ordinals change.
    private OrreryAdaptiveProjectedDisk[] adaptiveProjectionScratch =
        Array.Empty<OrreryAdaptiveProjectedDisk>();
    /// <summary>
    /// Reused by the clearance check for a proposed tightened pose, holding one disk per candidate
    /// projected at that pose.
    /// </summary>
    private readonly List<OrreryAdaptiveProjectedDisk> adaptiveSafetyProjectionScratch = new();
    private readonly float fitMargin;
    private readonly bool orbitPlaneAwareCamera;
    private readonly bool focalSubtreeNeighborhood;
    /// <summary>
    /// The revision counters feed the frame header, so raising any of them makes the next sampled
    /// frame differ from the accepted one.
    /// </summary>
    private long modelRevision = InitialRevision;
    private long bodyRevision = InitialRevision;
    private long styleRevision = InitialRevision;
    private long overlayRevision = InitialRevision;
    private long framingRevision = InitialRevision;
    private OrreryFramingPreset framingPreset;
    private float bodyRadiusScale;
    private OrreryModelIdentity observedModelIdentity = OrreryModelIdentity.Empty;
    /// <summary>
    /// Model update version seen when the draw tree was last built or refreshed; a higher version
    /// in the model triggers RefreshModelTree.
    /// </summary>
    private long observedModelUpdateVersion;
    private OrreryFrameChangeDetector frameDetector;
    /// <summary>
    /// Estimate of how fast projected body motion can move across the screen; it feeds the sampling
    /// deadline, and 0 means no orbital motion was found.
    /// </summary>
    private double maximumProjectedPixelsPerSecond;
    /// <summary>
    /// Ticks and detector deadline of the latest sample, kept so that AcceptPublishedFrame can
    /// accept exactly the frame that was sampled.
    /// </summary>
    private long lastSampleTicks;
    private long lastDeadlineTicks;
    private OrreryFrameChangeResult lastFrameSampleResult;
    /// <summary>
    /// False until a frame has been sampled since the last build or refresh; adaptive evaluation
    /// and frame acceptance do nothing while it is false.
    /// </summary>
    private bool hasSampledFrame;
    private DateTime lastSampleUtc;
    private bool hasSampledUtc;
    private bool disposed;

    internal OrreryRenderSession(
        OrrerySystem model,
        IOrreryGraphicsProvider graphicsProvider,
        IOrreryClock clock = null,
        float fitMargin = 8f,
        OrreryRenderStyle? style = null,
        bool orbitPlaneAwareCamera = false,
        float bodyRadiusScale = 1f,
        OrreryFramingPreset? framingPreset = null,
        bool focalSubtreeNeighborhood = false)
    {
        // A null clock falls back to the system clock, a bad fit margin becomes 0 and the radius
        // scale is sanitized before the draw tree is built. Without an explicit style, the style
        // is taken from the provider's orbit line and ring settings. BuildSession runs last; if it
        // throws, the session is left disposed and the exception reaches the caller.
        this.model = model ?? throw new ArgumentNullException(nameof(model));
        this.graphicsProvider = graphicsProvider ?? throw new
            ArgumentNullException(nameof(graphicsProvider));
        this.clock = clock ?? SystemOrreryClock.Instance;
        this.fitMargin = SanitizeFitMargin(fitMargin);
        this.orbitPlaneAwareCamera = orbitPlaneAwareCamera;
        this.focalSubtreeNeighborhood = focalSubtreeNeighborhood;
        this.framingPreset = framingPreset ?? OrreryFramingPreset.Default;
        this.bodyRadiusScale = OrreryDrawBody.SanitizeRadiusScale(bodyRadiusScale);
        this.style = style ?? new OrreryRenderStyle(
            graphicsProvider.OrbitLineColor,
            graphicsProvider.OrbitLineLength,
            graphicsProvider.RingStepSize);
        requestedFramingMode = OrreryFramingMode.FullSystem;
        BuildSession();
    }

    /// <summary>
    /// Overload that takes style as a required third argument and forwards everything else to the
    /// primary constructor.
    /// </summary>
    internal OrreryRenderSession(
        OrrerySystem model,
        IOrreryGraphicsProvider graphicsProvider,
        OrreryRenderStyle style,
        IOrreryClock clock = null,
        float fitMargin = 8f,
        bool orbitPlaneAwareCamera = false,
        float bodyRadiusScale = 1f,
        OrreryFramingPreset? framingPreset = null,
        bool focalSubtreeNeighborhood = false)
        : this(
              model,
              graphicsProvider,
              clock,
              fitMargin,
              style,
              orbitPlaneAwareCamera,
              bodyRadiusScale,
              framingPreset,
              focalSubtreeNeighborhood)
    {
    }

    internal OrrerySystem Model
    {
        get { return model; }
    }

    internal IOrreryGraphicsProvider GraphicsProvider
    {
        get { return graphicsProvider; }
    }

    internal OrreryDrawBody Root
    {
        get { return root; }
    }

    internal int BodyCount
    {
        // Reports 0 instead of throwing once the target resources have been released.
        get { return allBodies?.Count ?? 0; }
    }

    internal MeThreeD.Camera Camera
    {
        get { return camera; }
    }

    internal OrreryViewport Viewport
    {
        get { return viewport; }
    }

    internal OrreryCameraPose CameraPose
    {
        get { return cameraPose; }
    }

    internal Vector3 CameraDirection
    {
        get { return cameraDirection; }
    }

    internal OrreryBodySelection FramingSelection
    {
        get { return framingSelection; }
    }

    internal OrreryFramingMode FramingMode
    {
        // Falls back to FullSystem when no selection has been resolved, for example after
        // disposal.
        get { return framingSelection?.Mode ?? OrreryFramingMode.FullSystem; }
    }

    internal OrreryFramingPreset FramingPreset
    {
        get { return framingPreset; }
    }

    internal int ActiveEntryCount
    {
        // The frame detector is null between teardown and rebuild, so these report 0 and false
        // then.
        get { return frameDetector?.ActiveEntryCount ?? 0; }
    }

    internal bool HasAcceptedFrame
    {
        get { return frameDetector?.HasAcceptedSignature ?? false; }
    }

    internal bool IsDisposed
    {
        get { return disposed; }
    }

    internal bool IsFramingTransitionActive
    {
        // Set by BeginFramingTransition and BeginAdaptiveFramingTransition, and cleared when the
        // transition completes, on cancel, on refit and on rebuild.
        get { return framingTransition != null; }
    }

    internal int AdaptiveCandidateCount => adaptiveCandidateOrdinals.Length;

    /// <summary>
    /// No bounds check beyond the array's own; index must be below AdaptiveCandidateCount.
    /// </summary>
    internal int GetAdaptiveCandidateOrdinal(int index) =>
        adaptiveCandidateOrdinals[index];

    /// <summary>
    /// Returns the ordinals of the planets among the framing's fit bodies and the primary-star ordinal.
    /// The result is empty for presets other than Default and Optimal.
    /// </summary>
    internal int[] GetAdaptiveFitCandidateOrdinals(
        OrreryFramingResult framing,
        out int primaryStarOrdinal,
        out bool isFullSystemSelection)
    {
        // Defaults used by every early return: no star ordinal, and full-system only when the
        // selection says so.
        primaryStarOrdinal = -1;
        isFullSystemSelection = framing.Selection?.IsFullSystem == true;
        // Does the same candidate scan as SetAdaptiveCandidateOrdinals, but for a framing result
        // the caller computed, and it leaves the session's own candidates untouched.
        if ((framing.Preset != OrreryFramingPreset.Default &&
             framing.Preset != OrreryFramingPreset.Optimal) ||
            framing.FitBodies == null || framing.FitBodies.Count == 0 ||
            allBodies == null)
        {
            return Array.Empty<int>();
        }

        // Set lookup keeps the scan linear in the number of bodies; ordinals follow allBodies
        // order, so candidates come out in parent-before-child order.
        HashSet<OrreryDrawBody> fitBodies = new(framing.FitBodies);
        List<int> candidates = new();
        for (int index = 0; index < allBodies.Count; index++)
        {
            OrreryDrawBody body = allBodies[index];
            if (body != null && fitBodies.Contains(body) &&
                string.Equals(body.CelestialBody.Type, "Planet", StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(index);
            }
        }

        OrreryDrawBody primaryStar = OrreryViewportCalculator.ResolvePrimaryStar(
            framing.Selection);
        if (primaryStar != null)
        {
            // IndexOf returns -1 when the resolved star is not in the current tree, which leaves
            // primaryStarOrdinal at its default.
            primaryStarOrdinal = allBodies.IndexOf(primaryStar);
        }

        return candidates.ToArray();
    }

    internal OrreryDrawBody GetBodyAtOrdinal(int ordinal)
    {
        // Casting to uint folds the negative check into the upper bound: -1 becomes a huge value
        // and fails the comparison, so any out-of-range ordinal yields null.
        return allBodies != null && (uint)ordinal < (uint)allBodies.Count ?
            allBodies[ordinal] : null;
    }

    /// <summary>
    /// Copies one rendered disk per candidate ordinal into reusable destination storage.
    /// Missing bodies and non-finite disks are reported as NaN disks.
    /// </summary>
    internal void PopulateRenderedAdaptiveDisks(
        IReadOnlyList<int> candidateOrdinals,
        List<OrreryAdaptiveProjectedDisk> destination)
    {
        EnsureNotDisposed();
        if (destination == null) throw new ArgumentNullException(nameof(destination));
        // The destination is cleared even when nothing is added, so a caller never sees stale
        // disks.
        destination.Clear();
        if (candidateOrdinals == null || allBodies == null) return;

        for (int index = 0; index < candidateOrdinals.Count; index++)
        {
            int ordinal = candidateOrdinals[index];
            OrreryDrawBody body = GetBodyAtOrdinal(ordinal);
            if (body == null)
            {
                // A NaN disk keeps the destination aligned one-to-one with candidateOrdinals, so
                // index i always describes candidateOrdinals[i].
                destination.Add(new OrreryAdaptiveProjectedDisk(
                    ordinal, float.NaN, float.NaN, float.NaN, float.NaN));
                continue;
            }

            (Vector2 centre, float depthMinimum, float depthMaximum) =
                body.RenderedPosition;
            float radius = body.RenderedRadius;
            // A disk counts only with a finite centre, a finite positive radius and a depth range
            // inside 0 to 1; otherwise every field but the ordinal is NaN.
            bool finiteDisk = centre.IsFinite() && radius.IsFinitePositive() &&
                              depthMinimum >= 0f && depthMaximum <= 1f;
            destination.Add(new OrreryAdaptiveProjectedDisk(
                ordinal,
                finiteDisk ? centre.X : float.NaN,
                finiteDisk ? centre.Y : float.NaN,
                finiteDisk ? radius : float.NaN,
                finiteDisk ? (depthMinimum + depthMaximum) / 2f : float.NaN));
        }
    }

    /// <summary>
    /// Raised whenever the set or sizing of draw bodies changes, so that holders of draw-body
    /// references can tell they are stale.
    /// </summary>
    internal long BodyGeneration { get; private set; }

    internal OrreryModelIdentity ModelIdentity
    {
        get { return observedModelIdentity; }
    }

    internal long ModelUpdateVersion
    {
        get { return observedModelUpdateVersion; }
    }

    internal long OverlayRevision
    {
        get { return overlayRevision; }
    }

    internal OrreryFlightOverlayPresentation FlightOverlayPresentation
    {
        get { return flightOverlayRenderer.Presentation; }
    }

    internal DateTime LastSampleUtc
    {
        get { return lastSampleUtc; }
    }

    internal double MaximumProjectedPixelsPerSecond
    {
        get { return maximumProjectedPixelsPerSecond; }
    }

    internal float BodyRadiusScale
    {
        get { return bodyRadiusScale; }
    }

    internal OrreryFrameSignatureCounters FrameCounters
    {
        get
        {
            // Render metric fields are passed as zero; when there is no detector the counters
            // start from their default.
            return (frameDetector?.Counters ?? default).WithRenderMetrics(
                0L,
                0L,
                0L,
                0L,
                0L);
        }
    }

    internal void PopulateRenderedBodyPositions(
        List<OrreryRenderedBodyPosition> destination)
    {
        EnsureNotDisposed();
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        // Bodies without a model body are skipped, so the destination may hold fewer entries than
        // BodyCount.
        destination.Clear();
        if (allBodies == null) return;
        for (int index = 0; index < allBodies.Count; index++)
        {
            OrreryDrawBody body = allBodies[index];
            if (body?.Body == null) continue;
            destination.Add(new OrreryRenderedBodyPosition(
                new NavigationBodyIdentity(
                    body.Body.Id64,
                    body.Body.BodyId,
                    body.Body.Name),
                body.Position,
                body.Body.IsMainStar,
                body.VisualRadius));
        }
    }

    internal void Rebuild(
        OrrerySystem model,
        IOrreryGraphicsProvider graphicsProvider,
        IOrreryClock clock = null,
        OrreryRenderStyle? style = null)
    {
        EnsureNotDisposed();
        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        if (graphicsProvider == null)
        {
            throw new ArgumentNullException(nameof(graphicsProvider));
        }

        // The old target is torn down first; the provider it held is returned but not yet
        // disposed, because the new provider may be the same object.
        IOrreryGraphicsProvider disposableProvider = DisposeTargetResources();
        this.model = model;
        this.graphicsProvider = graphicsProvider;
        // Clock precedence is the argument, then the current clock, then the system clock.
        this.clock = clock ?? this.clock ?? SystemOrreryClock.Instance;
        this.style = style ?? new OrreryRenderStyle(
            graphicsProvider.OrbitLineColor,
            graphicsProvider.OrbitLineLength,
            graphicsProvider.RingStepSize);
        // Raising all four revisions keeps a frame of the new tree from matching a signature
        // accepted for the old one.
        modelRevision++;
        bodyRevision++;
        styleRevision++;
        framingRevision++;
        // The old provider is disposed only when it differs from the new one, so rebuilding with
        // the same provider keeps it alive.
        if (!ReferenceEquals(disposableProvider, graphicsProvider))
        {
            (disposableProvider as IDisposable)?.Dispose();
        }

        // BuildSession re-reads the viewport from the provider and resets the framing to a fresh
        // fit; a failure here disposes the session.
        BuildSession();
    }

    internal void Rebuild(IOrreryGraphicsProvider graphicsProvider)
    {
        // Keeps the current model, clock and style and swaps only the graphics provider.
        Rebuild(model, graphicsProvider, clock, style);
    }

    internal void SetFraming(
        OrreryFramingMode framingMode,
        OrreryDrawBody focalBody = null)
    {
        // A focal body whose Id64 is zero or negative is looked up by BodyId and name only.
        SetFraming(
            framingMode,
            focalBody?.Body.Id64 > 0L ?
                focalBody.Body.Id64 :
                null,
            focalBody?.Body.BodyId,
            focalBody?.Body.Name);
    }

    internal void SetFraming(
        OrreryFramingMode framingMode,
        long? focalBodyId64,
        int? focalBodyId,
        string focalBodyName)
    {
        EnsureNotDisposed();
        // An explicit framing change drops any running animation and refits at once instead of
        // animating.
        framingTransition = null;
        requestedFramingMode = framingMode;
        // Only positive Id64 values count as identifiers; 0 and negatives become null, as in every
        // entry point that accepts a focal body.
        requestedFocalBodyId64 = focalBodyId64 is > 0L ? focalBodyId64 : null;
        requestedFocalBodyId = focalBodyId;
        requestedFocalBodyName = NormalizeBodyName(focalBodyName);
        framingRevision++;
        // RebuildFraming creates a new camera and a new frame detector, so the next sample is
        // always reported as changed.
        RebuildFraming();
    }

    /// <summary>
    /// Overload that also switches the framing preset before refitting.
    /// </summary>
    internal void SetFraming(
        OrreryFramingMode framingMode,
        long? focalBodyId64,
        int? focalBodyId,
        string focalBodyName,
        OrreryFramingPreset preset)
    {
        EnsureNotDisposed();
        framingTransition = null;
        framingPreset = preset;
        requestedFramingMode = framingMode;
        requestedFocalBodyId64 = focalBodyId64 is > 0L ? focalBodyId64 : null;
        requestedFocalBodyId = focalBodyId;
        requestedFocalBodyName = NormalizeBodyName(focalBodyName);
        framingRevision++;
        RebuildFraming();
    }

    internal OrreryFramingResult CalculateFraming(
        OrreryFramingPreset preset,
        OrreryFramingMode framingMode,
        long? focalBodyId64,
        int? focalBodyId,
        string focalBodyName,
        Vector3? target = null,
        Vector3? cameraDirection = null,
        DateTime? framingTimeUtc = null,
        bool orbitPlaneAwareCamera = false)
    {
        EnsureNotDisposed();
        // Every piece of state that ResolveFramingSelection overwrites is saved here, so this
        // method can compute a hypothetical framing and restore the session in the finally block,
        // even when the calculation throws.
        OrreryFramingMode previousMode = requestedFramingMode;
        long? previousFocalBodyId64 = requestedFocalBodyId64;
        int? previousFocalBodyId = requestedFocalBodyId;
        string previousFocalBodyName = requestedFocalBodyName;
        OrreryBodySelection previousSelection = framingSelection;
        List<OrreryDrawBody> previousActiveBodies = activeBodies;
        try
        {
            requestedFramingMode = framingMode;
            requestedFocalBodyId64 =
                focalBodyId64 is > 0L ? focalBodyId64 : null;
            requestedFocalBodyId = focalBodyId;
            requestedFocalBodyName = NormalizeBodyName(focalBodyName);
            // Resolves the selection for the hypothetical request; the camera, frame detector and
            // adaptive candidates are never touched on this path.
            ResolveFramingSelection();
            DateTime bodyTimeUtc =
                NormalizeUtc(framingTimeUtc ?? clock.UtcNow);
            OrreryFramingRequest request = CreateFramingRequest(
                preset,
                bodyTimeUtc,
                target,
                cameraDirection,
                orbitPlaneAwareCamera);
            return OrreryViewportCalculator.CalculateFraming(request);
        }
        finally
        {
            requestedFramingMode = previousMode;
            requestedFocalBodyId64 = previousFocalBodyId64;
            requestedFocalBodyId = previousFocalBodyId;
            requestedFocalBodyName = previousFocalBodyName;
            framingSelection = previousSelection;
            activeBodies = previousActiveBodies;
        }
    }

    internal OrreryFramingResult CalculateFramingForBodies(
        OrreryFramingPreset preset,
        IReadOnlyList<OrreryDrawBody> bodies,
        Vector3 target,
        Vector3 cameraDirection,
        DateTime? framingTimeUtc = null)
    {
        EnsureNotDisposed();
        DateTime bodyTimeUtc =
            NormalizeUtc(framingTimeUtc ?? clock.UtcNow);
        // The caller's bodies replace the session's selection, and the orbit-plane-aware camera is
        // always off for this request.
        OrreryBodySelection bodySelection =
            OrreryBodySelection.ExplicitBodies(bodies);
        OrreryFramingRequest request = new(
            viewport,
            bodySelection,
            preset,
            bodyTimeUtc,
            target,
            cameraDirection,
            false);
        return OrreryViewportCalculator.CalculateFraming(request);
    }

    internal OrreryFramingResult CalculateRouteContextFraming(
        IReadOnlyList<OrreryDrawBody> bodies,
        IReadOnlyList<Vector3> pointConstraints,
        Vector3 target,
        Vector3 cameraDirection,
        DateTime? framingTimeUtc = null)
    {
        EnsureNotDisposed();
        DateTime bodyTimeUtc =
            NormalizeUtc(framingTimeUtc ?? clock.UtcNow);
        // A null body list becomes an empty selection; the preset is always Optimal and the point
        // constraints are passed on to the calculator.
        OrreryBodySelection bodySelection =
            OrreryBodySelection.ExplicitBodies(bodies ?? Array.Empty<OrreryDrawBody>());
        OrreryFramingRequest request = new(
            viewport,
            bodySelection,
            OrreryFramingPreset.Optimal,
            bodyTimeUtc,
            target,
            cameraDirection,
            false,
            pointConstraints);
        return OrreryViewportCalculator.CalculateFraming(request);
    }

    internal void SetFraming(
        bool fullSystem,
        OrreryDrawBody focalBody = null)
    {
        // Shorthand for the two common modes: true selects FullSystem, false Neighborhood.
        SetFraming(
            fullSystem ?
                OrreryFramingMode.FullSystem :
                OrreryFramingMode.Neighborhood,
            focalBody);
    }

    internal void BeginFramingTransition(
        OrreryFramingPreset destinationPreset,
        OrreryFramingMode framingMode,
        long? focalBodyId64,
        int? focalBodyId,
        string focalBodyName,
        long startTicks,
        long? durationTicks = null,
        OrreryCameraPose? destinationPose = null)
    {
        EnsureNotDisposed();
        // Sampling the running transition at startTicks first leaves cameraPose at the point that
        // transition has reached, so the new one starts there and does not jump.
        if (framingTransition != null)
        {
            // Continue from the exact current transition pose.
            ApplyFramingTransition(startTicks);
        }

        // The start pose is taken before any state changes, so the animation starts from what is
        // currently on screen.
        OrreryCameraPose currentPose = cameraPose;
        framingPreset = destinationPreset;
        requestedFramingMode = framingMode;
        requestedFocalBodyId64 = focalBodyId64 is > 0L ? focalBodyId64 : null;
        requestedFocalBodyId = focalBodyId;
        requestedFocalBodyName = NormalizeBodyName(focalBodyName);
        // The preset, request and revision change at once; the camera reaches the new framing only
        // through the transition.
        framingRevision++;
        ResolveFramingSelection();
        // The shared calculation also rebinds the adaptive candidates to the destination framing,
        // even when an explicit destination pose replaces its camera.
        FramingCalculation framing = CalculateSharedFraming(
            destinationPreset,
            NormalizeUtc(clock.UtcNow),
            true);
        // An explicit destination pose wins; its direction comes from the pose itself, or the
        // current direction when the pose has no usable offset.
        FramingCalculation destination = destinationPose.HasValue
            ? new FramingCalculation(
                destinationPose.Value,
                ResolveCameraDirectionFromPose(destinationPose.Value, cameraDirection))
            : framing;
        framingTransition = new OrreryCameraTransition(
            currentPose,
            destination.Camera,
            startTicks,
            durationTicks ?? OrreryCameraTransition.DefaultDurationTicks,
            currentPose);
        // Preserve continuity even before the next frame sample.
        ApplyCameraPose(currentPose);
        // Invalidation forces the next sample to count as changed, so the first frames of the
        // animation are drawn.
        frameDetector?.Invalidate();
        // Sampling at startTicks sets the camera to the transition's starting pose; a zero-length
        // transition completes and clears itself here.
        ApplyFramingTransition(startTicks);
    }

    internal void CancelFramingTransition()
    {
        EnsureNotDisposed();
        if (framingTransition == null)
        {
            return;
        }

        // The current camera pose is already the transition's last sampled pose.
        framingTransition = null;
        // Only invalidation is needed here; the framing selection and preset already describe the
        // destination of the cancelled move.
        frameDetector?.Invalidate();
    }

    internal void BeginAdaptiveFramingTransition(
        OrreryCameraPose destinationPose,
        long startTicks,
        long? durationTicks = null)
    {
        EnsureNotDisposed();
        // A non-finite destination is ignored silently, leaving any running transition in place.
        if (!destinationPose.IsFinite)
        {
            return;
        }

        // Continues from the running transition's current pose, as in BeginFramingTransition;
        // unlike that method, preset, selection and framing revision stay as they are.
        if (framingTransition != null)
        {
            ApplyFramingTransition(startTicks);
        }

        OrreryCameraPose currentPose = cameraPose;
        framingTransition = new OrreryCameraTransition(
            currentPose,
            destinationPose,
            startTicks,
            durationTicks ?? OrreryCameraTransition.DefaultDurationTicks,
            currentPose);
        ApplyCameraPose(currentPose);
        frameDetector?.Invalidate();
        ApplyFramingTransition(startTicks);
    }

    internal void ResetAdaptiveFraming()
    {
        EnsureNotDisposed();
        adaptiveFramingPolicy.Reset();
    }

    internal bool TryEvaluateAdaptiveFraming(
        long nowTicks,
        out OrreryAdaptiveFramingDecision decision,
        out OrreryCameraPose destinationPose)
    {
        EnsureNotDisposed();
        decision = OrreryAdaptiveFramingDecision.None;
        destinationPose = cameraPose;
        // Evaluation needs a settled camera and a sampled frame, because disk positions are read
        // from the last frame signature.
        if (framingTransition != null || !hasSampledFrame || frameDetector == null) return false;

        // After an Equal sample or an accepted publish, the accepted signature describes what is
        // on screen; after any other result, the candidate signature does.
        OrreryFrameSignature signature = lastFrameSampleResult ==
                                         OrreryFrameChangeResult.Equal
            ? frameDetector.GetAcceptedSignatureForTesting()
            : frameDetector.GetCandidateSignatureForTesting();
        // The policy is still evaluated with no disks so that its timing state keeps moving, but
        // no camera change is ever proposed from this branch.
        if (signature == null || adaptiveCandidateOrdinals.Length == 0)
        {
            decision = adaptiveFramingPolicy.Evaluate(
                framingPreset,
                nowTicks,
                TimeSpan.TicksPerSecond,
                viewport,
                cameraPose.Distance,
                OrreryViewportCalculator.MinimumCameraDistance,
                OrreryViewportCalculator.MaximumCameraDistance,
                Array.Empty<OrreryAdaptiveProjectedDisk>());
            return false;
        }

        for (int index = 0; index < adaptiveCandidateOrdinals.Length; index++)
        {
            int ordinal = adaptiveCandidateOrdinals[index];
            // A signature entry index equals the allBodies ordinal because the detector was built
            // from activeBodies, a copy of allBodies; ordinals beyond the signature become NaN
            // disks.
            adaptiveProjectionScratch[index] = (uint)ordinal < (uint)signature.EntryCount
                ? CreateAdaptiveProjectedDisk(ordinal, signature.GetKey(ordinal))
                : new OrreryAdaptiveProjectedDisk(
                      ordinal,
                      float.NaN,
                      float.NaN,
                      float.NaN,
                      float.NaN);
        }

        // IndexOf yields -1 when no primary star resolves or it is not in the tree, and the
        // null-conditional gives -1 when allBodies is null.
        int primaryStarOrdinal = allBodies?.IndexOf(
            OrreryViewportCalculator.ResolvePrimaryStar(framingSelection)) ?? -1;
        return TryEvaluateAdaptiveFraming(
            adaptiveFramingPolicy,
            framingPreset,
            nowTicks,
            cameraPose,
            adaptiveCandidateOrdinals,
            primaryStarOrdinal,
            framingSelection?.IsFullSystem == true,
            adaptiveProjectionScratch,
            out decision,
            out destinationPose);
    }

    internal bool TryEvaluateAdaptiveFraming(
        OrreryAdaptiveFramingPolicy policy,
        OrreryFramingPreset preset,
        long nowTicks,
        OrreryCameraPose currentPose,
        IReadOnlyList<int> candidateOrdinals,
        int primaryStarOrdinal,
        bool isFullSystemSelection,
        IReadOnlyList<OrreryAdaptiveProjectedDisk> projectedDisks,
        out OrreryAdaptiveFramingDecision decision,
        out OrreryCameraPose destinationPose)
    {
        EnsureNotDisposed();
        decision = OrreryAdaptiveFramingDecision.None;
        destinationPose = currentPose;
        // Without a policy or with a non-finite current pose, the result is always false with no
        // decision and the current pose.
        if (policy == null || !currentPose.IsFinite) return false;

        IReadOnlyList<OrreryAdaptiveProjectedDisk> evaluatedDisks =
            projectedDisks ?? Array.Empty<OrreryAdaptiveProjectedDisk>();
        decision = policy.Evaluate(
            preset,
            nowTicks,
            TimeSpan.TicksPerSecond,
            viewport,
            currentPose.Distance,
            OrreryViewportCalculator.MinimumCameraDistance,
            OrreryViewportCalculator.MaximumCameraDistance,
            evaluatedDisks);
        // Widening moves the camera out. The factor may be cut down by a star-floor safety bound,
        // and is raised to at least the distance at which the violating body's orbit fits.
        if (decision.Action == OrreryAdaptiveFramingAction.Widen)
        {
            float safeWideningFactor = decision.DistanceFactor;
            OrreryDrawBody primaryStar = GetBodyAtOrdinal(primaryStarOrdinal);
            // The star-floor bound applies only to the Default preset framing the full system
            // around a resolved primary star.
            if (preset == OrreryFramingPreset.Default && isFullSystemSelection &&
                primaryStar != null)
            {
                // The 0.1-unit floor is constant, so candidate ordinals do not limit this global safety bound.
                float starFloorFactor = OrreryViewportCalculator
                    .CalculateMaximumSafeWideningFactorForStarFloor(
                        primaryStar,
                        TimeProvider.AppTicksToDateTime(nowTicks),
                        viewport,
                        currentPose,
                        0.1f,
                        camera?.Rotation ?? Vector3.Zero);
                safeWideningFactor = Math.Min(safeWideningFactor, starFloorFactor);
            }
            // A factor that is not finite, not positive, or at most 1 would not move the camera
            // out, so widening is suppressed until the policy sees the view clear again.
            if (!safeWideningFactor.IsFinitePositive() || safeWideningFactor <= 1f)
            {
                policy.SuppressWideningUntilClear();
                return false;
            }
            // A candidate may be the violating object, for example the star behind a nearer planet.
            OrreryDrawBody violatingBody = GetBodyAtOrdinal(decision.BodyOrdinal);
            // With no violating body, an orbit minimum of 1 puts no extra lower bound on the
            // widening.
            float orbitMinimumFactor = violatingBody == null
                ? 1f
                : OrreryViewportCalculator.CalculateMinimumOrbitFitDistanceFactor(
                      violatingBody,
                      viewport,
                      currentPose,
                      decision.DistanceFactor,
                      camera?.Rotation ?? Vector3.Zero);
            float resolvedFactor = policy.ResolveWideningFactor(
                decision,
                orbitMinimumFactor,
                safeWideningFactor);
            // The policy may still refuse to commit the resolved factor; either way it is then
            // suppressed, so a failed widening is not retried every frame.
            if (resolvedFactor <= 1f || !policy.CommitWidening(resolvedFactor))
            {
                policy.SuppressWideningUntilClear();
                return false;
            }

            // The scaled distance is clamped to the calculator's minimum and maximum; for example,
            // a factor of 1.5 at distance 100 gives 150 unless 150 is above the maximum.
            destinationPose = OrreryAdaptiveFramingPolicy.ScaleCameraDistance(
                currentPose,
                resolvedFactor,
                OrreryViewportCalculator.MinimumCameraDistance,
                OrreryViewportCalculator.MaximumCameraDistance);
            return destinationPose.IsFinite;
        }

        // Any action other than Widen or Tighten leaves destinationPose equal to currentPose and
        // returns false.
        if (decision.Action != OrreryAdaptiveFramingAction.Tighten) return false;

        OrreryCameraPose tightenedPose = OrreryAdaptiveFramingPolicy.ScaleCameraDistance(
            currentPose,
            decision.DistanceFactor,
            OrreryViewportCalculator.MinimumCameraDistance,
            OrreryViewportCalculator.MaximumCameraDistance);
        // The tightened pose is accepted only if every candidate still projects clear of the
        // viewport edges at that pose, checked by re-projecting the bodies.
        bool clear = tightenedPose.IsFinite &&
                     AreAdaptiveCandidatesClearAt(
                         candidateOrdinals,
                         tightenedPose);
        // CompleteTightening is always told the outcome, even when it is false, so the policy can
        // record the failed attempt.
        if (!policy.CompleteTightening(clear) || !clear)
        {
            return false;
        }
        destinationPose = tightenedPose;
        return true;
    }

    internal void SetViewport(
        float width,
        float height,
        IOrreryGraphicsProvider replacementProvider = null)
    {
        EnsureNotDisposed();
        // Without a replacement, the current provider is used; after a teardown that left it null,
        // the exception below fires.
        replacementProvider ??= graphicsProvider;
        if (replacementProvider == null)
        {
            throw new InvalidOperationException(
                "An Orrery render target provider is required.");
        }

        // The margin set at construction is applied again so the viewport comparison below stays
        // consistent.
        OrreryViewport newViewport =
            OrreryViewportCalculator.SanitizeViewport(width, height, fitMargin);
        // Nothing is rebuilt when neither the sanitized size nor the provider changed, so repeated
        // resize events with the same size cost nothing.
        if (!newViewport.Equals(viewport) ||
            !ReferenceEquals(replacementProvider, graphicsProvider))
        {
            IOrreryGraphicsProvider disposableProvider = DisposeTargetResources();
            graphicsProvider = replacementProvider;
            viewport = newViewport;
            framingRevision++;
            // As in Rebuild, the old provider is disposed only when it is being replaced by a
            // different object.
            if (!ReferenceEquals(disposableProvider, replacementProvider) &&
                disposableProvider is IDisposable disposable)
            {
                disposable.Dispose();
            }

            // The sanitized viewport is passed in so that BuildSession does not re-derive it from
            // the provider's own Width and Height.
            BuildSession(newViewport);
        }
    }

    internal bool SetBodyRadiusScale(float value, bool refitCamera = true)
    {
        EnsureNotDisposed();
        float sanitized = OrreryDrawBody.SanitizeRadiusScale(value);
        // Exact equality after sanitizing: a request that sanitizes to the current scale changes
        // nothing and reports false.
        if (sanitized == bodyRadiusScale)
        {
            return false;
        }

        // When the camera is not being refit, the running transition is frozen at its current pose
        // before it is dropped, so the view does not snap back to the transition's start.
        if (!refitCamera && framingTransition != null)
        {
            ApplyFramingTransition(TimeProvider.NowToAppTicks());
        }

        bodyRadiusScale = sanitized;
        // Scaling changes geometry, framing and the frame header, so the generation and three
        // revisions all rise.
        BodyGeneration++;
        bodyRevision++;
        framingRevision++;
        framingTransition = null;
        if (root == null)
        {
            // With no draw tree, only the stored scale changes; the new value is used on the next
            // build.
            frameDetector?.Invalidate();
            return true;
        }

        root.SetRadiusScale(bodyRadiusScale);
        DateTime currentUtc = NormalizeUtc(clock.UtcNow);
        long currentTicks = TimeProvider.DateTimeToAppTicks(currentUtc);
        // Geometry is rebuilt and bodies are moved to the same clock instant, so the framing and
        // the next sample see consistent sizes and positions.
        root.RebuildTargetGeometry(currentTicks);
        AdvanceAllBodies(currentTicks);
        lastSampleUtc = currentUtc;
        hasSampledUtc = true;
        // Disk data in the old signature describes the old radii, so adaptive evaluation waits for
        // a fresh sample.
        hasSampledFrame = false;
        if (refitCamera)
        {
            RebuildFraming();
        }
        else
        {
            // The camera keeps its pose; the call below is made only so that adaptive candidates
            // are rebound to the resized bodies, and its pose result is discarded.
            maximumProjectedPixelsPerSecond =
                CalculateMaximumProjectedPixelsPerSecond();
            CalculateSharedFraming(framingPreset, currentUtc, true);
            frameDetector?.Invalidate();
        }
        return true;
    }

    internal OrreryCameraPose ReconcileBodyRadiusScale(
        OrreryFramingPreset baselinePreset,
        bool refitCamera)
    {
        EnsureNotDisposed();
        // Resets to unit scale, measures the baseline full-system framing without moving the
        // camera, then applies the policy's scale without refitting; the baseline camera pose is
        // returned to the caller.
        SetBodyRadiusScale(1f, refitCamera);
        // CalculateFraming restores the current selection afterwards, so this measurement does not
        // disturb a Neighborhood framing in use.
        OrreryFramingResult framing = CalculateFraming(
            baselinePreset,
            OrreryFramingMode.FullSystem,
            null,
            null,
            null);
        float scale = OrreryBodyScalePolicy.CalculateScale(
            Root,
            GraphicsProvider.Width,
            GraphicsProvider.Height,
            framing.Camera,
            Camera?.Rotation ?? Vector3.Zero);
        SetBodyRadiusScale(scale, false);
        return framing.Camera;
    }

    internal void SetRevisions(
        long modelRevision,
        long bodyRevision,
        long styleRevision)
    {
        EnsureNotDisposed();
        // Lets an owner impose its own revision numbers, for example to keep headers comparable
        // across sessions; they are not validated.
        this.modelRevision = modelRevision;
        this.bodyRevision = bodyRevision;
        this.styleRevision = styleRevision;
        frameDetector?.Invalidate();
    }

    internal void SetStyle(OrreryRenderStyle style)
    {
        EnsureNotDisposed();
        // Only the revision and invalidation change; drawing reads the style through the frame
        // header and existing geometry is not rebuilt.
        this.style = style;
        styleRevision++;
        frameDetector?.Invalidate();
    }

    internal void Invalidate()
    {
        EnsureNotDisposed();
        frameDetector?.Invalidate();
    }

    internal bool SetFlightOverlay(
        OrreryFlightOverlayPresentation presentation)
    {
        EnsureNotDisposed();
        // The overlay renderer reports whether the presentation actually changed; an identical
        // presentation leaves the revision alone so no redraw is forced.
        if (!flightOverlayRenderer.SetPresentation(presentation))
        {
            return false;
        }

        overlayRevision++;
        frameDetector?.Invalidate();
        return true;
    }

    internal bool ClearFlightOverlay()
    {
        return SetFlightOverlay(OrreryFlightOverlayPresentation.Empty);
    }

    internal bool TryGetFlightCallsignAtPoint(
        float x,
        float y,
        out OrreryFlightMarker marker)
    {
        EnsureNotDisposed();
        // Hit testing uses the current camera, so the result matches the last applied pose.
        return flightOverlayRenderer.TryGetCallsignAtPoint(
            camera,
            x,
            y,
            out marker);
    }

    internal void AppendDrawObjects(
        IReadOnlyList<OrreryDrawBody> visibleBodies,
        bool includeAdditionalDrawObjects,
        List<IOrreryDrawObject> destination)
    {
        EnsureNotDisposed();
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        // Appends without clearing: body objects first, then overlay markers projected with the
        // current camera. RenderCore sorts the combined list afterwards.
        root?.AppendDrawObjects(
            visibleBodies,
            includeAdditionalDrawObjects,
            destination);
        flightOverlayRenderer.AppendDrawObjects(destination, camera);
    }

    internal void AdvanceTo(long appTicks)
    {
        EnsureNotDisposed();
        // Model updates are merged before bodies move, so new or moved nodes also advance to
        // appTicks.
        RefreshModelIfNeeded(appTicks);
        DateTime sampleUtc = TimeProvider.AppTicksToDateTime(appTicks);
        // Each body moves to an absolute time, so repeated or backward calls are well defined.
        AdvanceAllBodies(appTicks);
        ApplyFramingTransition(appTicks);
        lastSampleUtc = sampleUtc;
        hasSampledUtc = true;
        frameDetector?.Invalidate();
    }

    internal void UpdateAnimated(long ticks)
    {
        EnsureNotDisposed();
        RefreshModelIfNeeded(ticks);
        // Unlike AdvanceTo, the root's own Update walks the bodies, and lastSampleUtc is left as
        // it was.
        root?.Update(ticks);
        ApplyFramingTransition(ticks);
        frameDetector?.Invalidate();
    }

    /// <summary>
    /// Samples body/camera state and classifies frame changes without calling the graphics provider.
    /// </summary>
    internal OrreryFrameChangeResult SampleVisibleFrame()
    {
        // Uses the session clock's current time converted to app ticks.
        return SampleVisibleFrame(GetClockAppTicks());
    }

    internal OrreryFrameChangeResult SampleVisibleFrame(long nowTicks)
    {
        EnsureNotDisposed();
        RefreshModelIfNeeded(nowTicks);
        DateTime nowUtc = TimeProvider.AppTicksToDateTime(nowTicks);
        // Time running backwards, or a gap of more than one second since the last sample,
        // invalidates the detector so the frame is treated as changed rather than compared against
        // a stale accepted signature.
        if (hasSampledUtc &&
            (nowUtc < lastSampleUtc || nowUtc - lastSampleUtc >
                TimeSpan.FromSeconds(1)))
        {
            frameDetector.Invalidate();
        }

        lastSampleUtc = nowUtc;
        hasSampledUtc = true;
        // While a transition is running it decides the camera; focal tracking runs only when no
        // transition was applied.
        bool transitionApplied = ApplyFramingTransition(nowTicks);

        if (!transitionApplied)
        {
            UpdateFocalCameraForSample(nowUtc, nowTicks);
        }

        // The header holds revisions, selection mode, viewport, camera and style; the projection
        // uses the same camera pose so body entries are measured with the view the header
        // describes.
        OrreryFrameHeader header = CreateFrameHeader();
        OrreryFrameProjection projection = new(
            viewport.Width,
            viewport.Height,
            cameraPose,
            camera?.Rotation ?? Vector3.Zero,
            2000f);
        // The deadline is derived from the current tick and the projected pixel rate; with a rate
        // of 0 it depends only on what OrreryFrameSamplingDeadline does with a zero rate.
        long samplingDeadline = OrreryFrameSamplingDeadline.Calculate(
            nowTicks,
            maximumProjectedPixelsPerSecond,
            TimeProvider.TicksPerSecond,
            0.25f);
        // SampleAndAdvance is used here, whereas SampleCurrentFrame calls Sample.
        OrreryFrameChangeResult result = frameDetector.SampleAndAdvance(
            nowTicks,
            in header,
            in projection,
            samplingDeadline);
        // Stored so that AcceptPublishedFrame and adaptive evaluation can refer to exactly this
        // sample.
        lastFrameSampleResult = result;
        lastSampleTicks = nowTicks;
        lastDeadlineTicks = frameDetector.NextPotentialVisualChangeTicks;
        hasSampledFrame = true;
        return result;
    }

    /// <summary>
    /// Samples the visible frame and returns its signature: the accepted one when nothing changed,
    /// otherwise the candidate.
    /// </summary>
    internal bool TryGetVisibleFrameSignature(out OrreryFrameSignature signature)
    {
        EnsureNotDisposed();
        // Always samples with the clock's current time, so the returned signature reflects the
        // present state.
        OrreryFrameChangeResult result = SampleVisibleFrame();
        signature = result == OrreryFrameChangeResult.Equal
            ? frameDetector.GetAcceptedSignatureForTesting()
            : frameDetector.GetCandidateSignatureForTesting();
        return signature != null;
    }

    /// <summary>
    /// Accepts the most recently sampled frame after it has been published.
    /// </summary>
    internal void AcceptPublishedFrame()
    {
        EnsureNotDisposed();
        // Nothing is accepted before the first sample after a build, refresh or resize.
        if (!hasSampledFrame) return;
        frameDetector.AcceptPublishedFrame(lastSampleTicks, lastDeadlineTicks);
        // The accepted signature now describes the screen, so adaptive evaluation reads it instead
        // of the candidate.
        lastFrameSampleResult = OrreryFrameChangeResult.Equal;
    }

    internal void RecordCopyPublicationTicks(long elapsedTicks)
    {
    }

    internal void MarkPublicationFailed()
    {
        EnsureNotDisposed();
        frameDetector.MarkPublicationFailed();
    }

    internal bool TryGetRenderedBodyAtPoint(
        float x,
        float y,
        out OrreryDrawBody body)
    {
        EnsureNotDisposed();
        body = null;
        // Bounds are checked against the provider's pixel size; points on the right or bottom
        // edge, where x equals Width or y equals Height, are outside.
        if (graphicsProvider == null ||
            bodyHitRegions == null ||
            x < 0f ||
            y < 0f ||
            x >= graphicsProvider.Width ||
            y >= graphicsProvider.Height)
        {
            return false;
        }

        // Hit regions are refreshed from the bodies' current rendered state on every query, so
        // they never lag behind the last draw.
        for (int index = 0; index < allBodies.Count; index++)
        {
            bodyHitRegions[index] = new OrreryBodyHitRegion(allBodies[index]);
        }
        int bodyIndex = OrreryBodyHitTesting.FindFrontmostBodyIndex(
            x,
            y,
            bodyHitRegions);
        // A negative index means no body covers the point; otherwise the frontmost covering body
        // is chosen.
        if (bodyIndex < 0)
        {
            return false;
        }
        body = bodyHitRegions[bodyIndex].Body;
        return body != null;
    }

    /// <summary>
    /// Samples and renders only if the signature changed. True means the frame was drawn and accepted;
    /// false means no visible change or no available display.
    /// </summary>
    internal bool RenderIfChanged(long ticks, bool advanceSimulation = true)
    {
        EnsureNotDisposed();
        RefreshModelIfNeeded(ticks);
        // Without simulation advance, the state is resampled at the wall-clock time and not at
        // ticks: bodies and focal tracking stay put, and only a running transition moves.
        OrreryFrameChangeResult result = advanceSimulation
            ? SampleVisibleFrame(ticks)
            : SampleCurrentFrame(TimeProvider.NowToAppTicks());
        // An unchanged frame is neither drawn nor re-accepted.
        if (result == OrreryFrameChangeResult.Equal)
        {
            return false;
        }

        // A frame that was drawn is accepted so later identical samples report Equal; a failed
        // draw is marked so the detector does not treat it as published.
        bool committed = RenderSampledFrame(ticks);
        if (committed)
        {
            AcceptPublishedFrame();
        }
        else
        {
            frameDetector.MarkPublicationFailed();
        }
        return committed;
    }

    /// <summary>
    /// Draws the most recently sampled state, resampling only when the model was refreshed.
    /// </summary>
    internal bool RenderSampledFrame(
        long ticks,
        bool includeAdditionalDrawObjects = true)
    {
        EnsureNotDisposed();
        // A model refresh replaces the tree and the frame detector, so the frame is sampled again
        // before drawing to keep the detector in step with the new tree.
        if (RefreshModelIfNeeded(ticks))
        {
            SampleVisibleFrame(ticks);
        }
        return RenderCore(ticks, includeAdditionalDrawObjects);
    }

    internal void Render(
        long ticks,
        bool advanceSimulation,
        bool includeAdditionalDrawObjects = true)
    {
        EnsureNotDisposed();
        // Always draws, with no frame comparison and no acceptance; the model is still refreshed
        // first so the draw uses the current tree.
        RefreshModelIfNeeded(ticks);
        if (advanceSimulation)
        {
            AdvanceTo(ticks);
        }

        RenderCore(ticks, includeAdditionalDrawObjects);
    }

    public void Dispose()
    {
        // Idempotent: a second call returns without effect.
        if (disposed)
        {
            return;
        }

        disposed = true;
        framingTransition = null;
        // The provider is disposed here unconditionally, because no replacement is kept.
        IOrreryGraphicsProvider disposableProvider = DisposeTargetResources();
        (disposableProvider as IDisposable)?.Dispose();
        flightOverlayRenderer.Dispose();
        model = null;
        clock = null;
        camera = null;
        framingSelection = null;
        viewport = default;
        cameraPose = default;
        cameraDirection = OrreryViewportCalculator.DefaultCameraDirectionVector;
        requestedFocalBodyId64 = null;
        requestedFocalBodyId = null;
        requestedFocalBodyName = null;
        drawOrderScratch.Clear();
    }

    internal OrreryFrameChangeResult SampleCurrentFrame(long nowTicks)
    {
        // Unlike SampleVisibleFrame, this neither refreshes the model nor moves bodies or the
        // focal camera; only a running transition is stepped.
        ApplyFramingTransition(nowTicks);
        OrreryFrameHeader header = CreateFrameHeader();
        OrreryFrameProjection projection = new(
            viewport.Width,
            viewport.Height,
            cameraPose,
            camera?.Rotation ?? Vector3.Zero,
            2000f);
        long samplingDeadline = OrreryFrameSamplingDeadline.Calculate(
            nowTicks,
            maximumProjectedPixelsPerSecond,
            TimeProvider.TicksPerSecond,
            0.25f);
        // Plain Sample is used instead of SampleAndAdvance, while the bookkeeping below matches
        // SampleVisibleFrame.
        OrreryFrameChangeResult result = frameDetector.Sample(
            nowTicks,
            in header,
            in projection,
            samplingDeadline);
        lastFrameSampleResult = result;
        lastSampleTicks = nowTicks;
        lastDeadlineTicks = frameDetector.NextPotentialVisualChangeTicks;
        hasSampledFrame = true;
        return result;
    }

    private void BuildSession(OrreryViewport? requestedViewport = null)
    {
        // Stays false until every step has run, so any exception leaves the session torn down and
        // disposed.
        bool buildSucceeded = false;
        // Model version observed before the draw tree below is built.
        long builtModelUpdateVersion;
        try
        {
            // A new build never continues an old animation.
            framingTransition = null;
            viewport = requestedViewport ??
                       OrreryViewportCalculator.SanitizeViewport(
                           graphicsProvider.Width,
                           graphicsProvider.Height,
                           fitMargin);
            // The version is read before the tree is built; a model update that lands during the
            // build leaves the observed version lower, so the next refresh check picks it up.
            builtModelUpdateVersion = model.Read(currentModel =>
                currentModel.ModelUpdateVersion);
            root = OrreryDrawTreeBuilder.Build(
                model,
                graphicsProvider,
                clock,
                bodyRadiusScale);
            // An empty model gives an empty body list, not null, so later loops simply do nothing.
            allBodies = root == null
                ? new List<OrreryDrawBody>()
                : OrreryDrawTraversal.FlattenParentBeforeChild(root);
            bodyHitRegions = new OrreryBodyHitRegion[allBodies.Count];
            BodyGeneration++;
            drawBodiesByModelBody = new Dictionary<
                OrreryBody,
                OrreryDrawBody>(ReferenceEqualityComparer.Instance);
            for (int index = 0; index < allBodies.Count; index++)
            {
                // Every body starts at velocity 1; RefreshModelTree later keeps each surviving
                // body's velocity.
                allBodies[index].Velocity = 1;
                drawBodiesByModelBody[allBodies[index].Body] = allBodies[index];
            }

            // Bodies are placed at the clock's current instant before framing so that the fit uses
            // their present positions.
            DateTime currentUtc = NormalizeUtc(clock.UtcNow);
            long currentTicks = TimeProvider.DateTimeToAppTicks(currentUtc);
            AdvanceAllBodies(currentTicks);
            lastSampleUtc = currentUtc;
            hasSampledUtc = true;
            hasSampledFrame = false;

            // Fits the camera and creates the frame detector; it needs viewport, allBodies and the
            // body map all in place.
            RebuildFraming();

            observedModelIdentity = model.Read(currentModel => currentModel.ModelIdentity);
            observedModelUpdateVersion = builtModelUpdateVersion;
            // The overlay is bound only after the tree exists, so its markers attach to the new
            // root and provider.
            flightOverlayRenderer.BindTarget(root, graphicsProvider);
            buildSucceeded = true;
        }
        finally
        {
            if (!buildSucceeded)
            {
                // Release the partially built target resources and leave the session disabled.
                IOrreryGraphicsProvider partialProvider =
                    DisposeTargetResources();
                (partialProvider as IDisposable)?.Dispose();
                model = null;
                clock = null;
                camera = null;
                viewport = default;
                cameraPose = default;
                cameraDirection = OrreryViewportCalculator
                    .DefaultCameraDirectionVector;
                disposed = true;
            }
        }
    }

    private void RebuildFraming()
    {
        // Selection, shared framing and adaptive candidates are resolved together so that
        // candidate ordinals match the fitted bodies.
        ResolveFramingSelection();
        FramingCalculation framing =
            CalculateSharedFraming(framingPreset, NormalizeUtc(clock.UtcNow), true);
        cameraPose = framing.Camera;
        cameraDirection = ResolveCameraDirectionFromPose(
            framing.Camera,
            framing.CameraDirection);
        // A new camera with zero rotation is created for every refit, replacing any rotation the
        // old camera had.
        camera = new MeThreeD.Camera(
            viewport.Width,
            viewport.Height,
            2000f);
        camera.SetPose(cameraPose.Position, cameraPose.Target, Vector3.Zero);
        maximumProjectedPixelsPerSecond = CalculateMaximumProjectedPixelsPerSecond();
        // The new detector has no accepted signature, so the next sample always counts as a
        // change.
        frameDetector = new OrreryFrameChangeDetector(
            activeBodies,
            activeBodies,
            long.MinValue);
    }

    internal bool RefreshModelIfNeeded(long? refreshTicks = null)
    {
        // After disposal or a failed build the model is null and nothing is refreshed.
        if (model == null)
        {
            return false;
        }

        long updateVersion = model.Read(currentModel =>
            currentModel.ModelUpdateVersion);
        // Only a strictly newer version triggers a refresh, so equal or older versions cost one
        // read.
        if (updateVersion <= observedModelUpdateVersion)
        {
            return false;
        }

        // With no explicit tick, the refresh uses the clock's current time.
        RefreshModelTree(refreshTicks ?? GetClockAppTicks());
        return true;
    }

    private void RefreshModelTree(long refreshTicks)
    {
        DateTime refreshUtc = TimeProvider.AppTicksToDateTime(refreshTicks);
        OrreryDrawBody previousRoot = root;
        // Preserve draw bodies and their velocities for model nodes that still exist.
        Dictionary<
            OrreryBody,
            OrreryDrawBody> existingDrawBodies = new(ReferenceEqualityComparer.Instance);
        Dictionary<
            OrreryBody,
            double> existingVelocities = new(ReferenceEqualityComparer.Instance);
        // Snapshots the current tree keyed by reference, so reconciliation can reuse draw bodies
        // and their velocities for model nodes that survive.
        if (allBodies != null)
        {
            for (int index = 0; index < allBodies.Count; index++)
            {
                OrreryDrawBody drawBody = allBodies[index];
                existingDrawBodies[drawBody.Body] = drawBody;
                existingVelocities[drawBody.Body] = drawBody.Velocity;
            }
        }

        HashSet<OrreryDrawBody> retainedDrawBodies = new(ReferenceEqualityComparer.Instance);
        OrreryDrawBody refreshedRoot = null;
        OrreryModelIdentity refreshedIdentity = OrreryModelIdentity.Empty;
        long refreshedVersion = observedModelUpdateVersion;
        bool rootChanged = false;
        bool topologyChanged = false;
        // Everything inside this callback runs while the model is read; the identity and version
        // come from the same snapshot as the tree that is reconciled.
        model.Read(currentModel =>
        {
            refreshedIdentity = currentModel.ModelIdentity;
            refreshedVersion = currentModel.ModelUpdateVersion;
            // A different root object means the tree cannot be patched; the callback stops here
            // and the full rebuild below takes over.
            if (!ReferenceEquals(currentModel.RootBody, previousRoot?.Body))
            {
                rootChanged = true;
                return;
            }

            refreshedRoot = ReconcileDrawBody(
                currentModel.RootBody,
                null,
                existingDrawBodies,
                retainedDrawBodies,
                ref topologyChanged);
            // Build the replacement geometry for every draw body in this snapshot while Read still excludes writers.
            refreshedRoot?.RebuildTargetGeometry(refreshTicks);
        });

        if (rootChanged)
        {
            // The observed model root was replaced: rebuild the whole session.
            Rebuild(model, graphicsProvider, clock, style);
            return;
        }

        // Draw bodies whose model nodes vanished are disposed only after the new tree is in place.
        DisposeUnusedDrawBodies(
            existingDrawBodies,
            retainedDrawBodies);
        root = refreshedRoot;
        allBodies = root == null
            ? new List<OrreryDrawBody>()
            : OrreryDrawTraversal.FlattenParentBeforeChild(root);
        bodyHitRegions = new OrreryBodyHitRegion[allBodies.Count];
        drawBodiesByModelBody =
            new Dictionary<OrreryBody, OrreryDrawBody>(
                ReferenceEqualityComparer.Instance);
        for (int index = 0; index < allBodies.Count; index++)
        {
            OrreryDrawBody drawBody = allBodies[index];
            // Surviving bodies keep their velocity; new ones start at 1, as in BuildSession.
            drawBody.Velocity = existingVelocities.TryGetValue(drawBody.Body, out double velocity) ?
                velocity :
                1;
            drawBodiesByModelBody[drawBody.Body] = drawBody;
        }

        // Positions, sample time, transition and revisions are reset as after a build, and the
        // adaptive policy forgets its history because ordinals may have shifted.
        AdvanceAllBodies(refreshTicks);
        lastSampleUtc = refreshUtc;
        hasSampledUtc = true;
        hasSampledFrame = false;
        framingTransition = null;
        modelRevision++;
        bodyRevision++;
        framingRevision++;
        adaptiveFramingPolicy.Reset();
        BodyGeneration++;
        // A non-finite camera pose also takes the full refit path, since it cannot be kept.
        if (!topologyChanged && cameraPose.IsFinite)
        {
            // Value-only changes keep the established camera. Topology changes use the normal refit path
            // because the previous framing selection may no longer be valid.
            ResolveFramingSelection();
            // The shared framing is computed only to rebind adaptive candidates; the kept camera
            // pose is not replaced by its result.
            CalculateSharedFraming(framingPreset, refreshUtc, true);
            if (camera == null)
            {
                // The camera is normally kept; it is recreated only if a teardown left it null.
                camera = new MeThreeD.Camera(viewport.Width, viewport.Height, 2000f);
            }
            ApplyCameraPose(cameraPose);
            // The detector is rebuilt because it holds the old body list and would compare entries
            // for the wrong ordinals.
            frameDetector = new OrreryFrameChangeDetector(
                activeBodies,
                activeBodies,
                long.MinValue);
        }
        else
        {
            RebuildFraming();
        }

        // The new identity and version are recorded only after the tree and framing are
        // consistent, so a throw above leaves the update to be retried.
        observedModelIdentity = refreshedIdentity;
        observedModelUpdateVersion = refreshedVersion;
        frameDetector?.Invalidate();
    }

    private OrreryDrawBody ReconcileDrawBody(
        OrreryBody modelBody,
        OrreryDrawBody parent,
        Dictionary<
            OrreryBody,
            OrreryDrawBody> existingDrawBodies,
        HashSet<OrreryDrawBody> retainedDrawBodies,
        ref bool topologyChanged)
    {
        // A null model node yields a null draw body at that position in the parent's children.
        if (modelBody == null)
        {
            return null;
        }

        if (!existingDrawBodies.TryGetValue(modelBody, out OrreryDrawBody drawBody))
        {
            // A model node seen for the first time gets a new draw body, initialized against the
            // session's provider, clock and radius scale, and this counts as a topology change.
            drawBody = new OrreryDrawBody(
                modelBody,
                parent,
                graphicsProvider,
                clock,
                false,
                bodyRadiusScale);
            drawBody.Initialize();
            topologyChanged = true;
        }
        else
        {
            // An existing body under a different parent is moved there; a change of parent counts
            // as a topology change.
            if (!ReferenceEquals(drawBody.Parent, parent))
            {
                topologyChanged = true;
            }
            drawBody.SetParent(parent);
        }

        // The layout distance is refreshed for every reconciled body, including unchanged ones, so
        // that value-only model edits take effect.
        drawBody.RefreshLayoutDistance();

        var oldChildren = drawBody.Children;
        var modelChildren = modelBody.Children;
        List<OrreryDrawBody> refreshedChildren = new(modelChildren?.Count ?? 0);
        if (modelChildren != null)
        {
            for (int index = 0; index < modelChildren.Count; index++)
            {
                OrreryBody childBody = modelChildren[index];
                // Children are compared position by position: a reordering, an insertion or a
                // replacement at any index marks the topology as changed.
                if (oldChildren == null || index >= oldChildren.Count ||
                    !ReferenceEquals(oldChildren[index].Body, childBody))
                {
                    topologyChanged = true;
                }
                refreshedChildren.Add(ReconcileDrawBody(
                    childBody,
                    drawBody,
                    existingDrawBodies,
                    retainedDrawBodies,
                    ref topologyChanged));
            }
        }
        // A shorter child list is caught here, since the loop above only visits indices present in
        // the model.
        if ((oldChildren?.Count ?? 0) != refreshedChildren.Count)
        {
            topologyChanged = true;
        }
        drawBody.SetChildren(refreshedChildren);

        // Each reconciled body is recorded so DisposeUnusedDrawBodies can tell survivors from
        // stale bodies.
        retainedDrawBodies.Add(drawBody);
        return drawBody;
    }

    private static void DisposeUnusedDrawBodies(
        Dictionary<
            OrreryBody,
            OrreryDrawBody> existingDrawBodies,
        HashSet<OrreryDrawBody> retainedDrawBodies)
    {
        List < OrreryDrawBody > staleDrawBodies = new();
        // Stale bodies are those in the old snapshot that reconciliation did not visit.
        foreach (OrreryDrawBody drawBody in existingDrawBodies.Values)
        {
            if (!retainedDrawBodies.Contains(drawBody))
            {
                staleDrawBodies.Add(drawBody);
            }
        }

        // Detach retained children from stale bodies so disposing a stale body leaves them intact.
        for (int index = 0; index < staleDrawBodies.Count; index++)
        {
            OrreryDrawBody staleBody = staleDrawBodies[index];
            if (staleBody.Children != null)
            {
                List<OrreryDrawBody> retainedChildren = new();
                for (int childIndex = 0; childIndex < staleBody.Children.Count; childIndex++)
                {
                    OrreryDrawBody child = staleBody.Children[childIndex];
                    // Only children that did not survive stay attached, so each stale body keeps
                    // just its stale descendants.
                    if (!retainedDrawBodies.Contains(child))
                    {
                        retainedChildren.Add(child);
                    }
                }
                staleBody.SetChildren(retainedChildren);
            }
        }

        for (int index = 0; index < staleDrawBodies.Count; index++)
        {
            // Disposal happens only after every stale body has been detached from its surviving
            // children.
            staleDrawBodies[index].Dispose();
        }
    }

    private void ResolveFramingSelection()
    {
        if (root == null)
        {
            // Without a tree the selection is an empty full-system one and nothing is active.
            framingSelection = OrreryBodySelection.FullSystem(null, allBodies);
            activeBodies = new List<OrreryDrawBody>();
            return;
        }

        if (requestedFramingMode == OrreryFramingMode.Neighborhood)
        {
            // The focal node is looked up in the model by Id64, BodyId and name, then mapped back
            // to its draw body; a focal body that is not found leaves focusedDrawBody null for the
            // calculator to handle.
            OrreryBody focalModelBody = model.Read(currentModel =>
                currentModel.FindModelBody(
                    requestedFocalBodyId64,
                    requestedFocalBodyId,
                    requestedFocalBodyName));
            OrreryDrawBody focusedDrawBody = null;
            if (focalModelBody != null)
            {
                drawBodiesByModelBody?.TryGetValue(
                    focalModelBody,
                    out focusedDrawBody);
            }

            // The construction flag chooses between a selection built around the focal body's own
            // subtree and the calculator's general neighbourhood rule.
            framingSelection = focalSubtreeNeighborhood
                ? OrreryViewportCalculator.ResolveFocalSubtreeFramingBodies(
                      root,
                      focusedDrawBody)
                : OrreryViewportCalculator.ResolveFramingBodies(
                      root,
                      focusedDrawBody);
        }
        else
        {
            framingSelection = OrreryBodySelection.FullSystem(root, allBodies);
        }

        // Every body stays active in every mode; the selection only decides what the camera fits,
        // not what is drawn or signed.
        activeBodies = new List<OrreryDrawBody>(allBodies);
    }

    private void AdvanceAllBodies(long appTicks)
    {
        if (allBodies == null)
        {
            return;
        }

        for (int index = 0; index < allBodies.Count; index++)
        {
            allBodies[index].AdvanceAbsoluteTo(appTicks);
        }
    }

    private long GetClockAppTicks()
    {
        return TimeProvider.DateTimeToAppTicks(clock.UtcNow);
    }

    private OrreryDrawBody ResolveCameraFocusBody()
    {
        // Camera tracking needs a Neighborhood selection that did not fall back to the full
        // system, under any preset other than FullSystem.
        if (framingPreset == OrreryFramingPreset.FullSystem ||
            framingSelection?.IsNeighborhood != true ||
            framingSelection.UsedFullSystemFallback)
        {
            return null;
        }

        return framingSelection.FocalBody;
    }

    private static Vector3 ResolveCameraDirectionFromPose(
        OrreryCameraPose pose,
        Vector3 fallback)
    {
        // Unit vector from target to camera: a camera at (0, 3, 4) looking at the origin has
        // length 5 and direction (0, 0.6, 0.8).
        Vector3 offset = pose.Position - pose.Target;
        float length = offset.Length();
        // Offsets shorter than 0.0001, or of non-finite length, have no usable direction, so the
        // fallback is returned unchanged.
        return float.IsNaN(length) || float.IsInfinity(length) || length < 0.0001f
            ? fallback
            : offset / length;
    }

    private void ApplyCameraPose(OrreryCameraPose pose)
    {
        // Non-finite poses are ignored, so a bad transition or framing sample never reaches the
        // camera.
        if (!pose.IsFinite)
        {
            return;
        }

        cameraPose = pose;
        cameraDirection = ResolveCameraDirectionFromPose(
            pose,
            cameraDirection.IsFinite() ? cameraDirection : OrreryViewportCalculator.DefaultCameraDirectionVector);
        if (camera != null)
        {
            // The camera's existing rotation is kept; only position and target change.
            camera.SetPose(pose.Position, pose.Target, camera.Rotation);
        }

        // The pixel rate scales inversely with camera distance, so it is recomputed on every pose
        // change.
        maximumProjectedPixelsPerSecond = CalculateMaximumProjectedPixelsPerSecond();
    }

    private bool ApplyFramingTransition(long nowTicks)
    {
        if (framingTransition == null)
        {
            return false;
        }

        OrreryCameraTransition transition = framingTransition.Value;
        // The sampled pose is applied before the completion check, so the final call lands exactly
        // on the end pose.
        OrreryCameraPose sampled = transition.Sample(nowTicks);
        ApplyCameraPose(sampled);
        if (transition.IsComplete(nowTicks))
        {
            framingTransition = null;
            frameDetector?.Invalidate();
        }
        // True whenever a transition existed on entry, including the call that completes it, so
        // callers skip focal tracking on that sample.
        return true;
    }

    private void UpdateFocalCameraForSample(DateTime nowUtc, long nowTicks)
    {
        if (framingTransition != null)
        {
            // A running transition controls the camera.
            return;
        }

        OrreryDrawBody focusBody = ResolveCameraFocusBody();
        // Tracking is skipped while an accepted frame is still valid, that is before the
        // detector's next potential visual change, so a static view is not refit on every sample.
        if (focusBody == null ||
            frameDetector == null ||
            (frameDetector.HasAcceptedSignature &&
             nowTicks < frameDetector.NextPotentialVisualChangeTicks))
        {
            return;
        }

        Vector3 focalPosition = focusBody.CalculatePositionAt(nowUtc);
        // A focal body with a non-finite position at this time leaves the camera unchanged.
        if (!focalPosition.IsFinite()) return;
        if (framingPreset != OrreryFramingPreset.FullSystem)
        {
            FramingCalculation adaptive =
                CalculateSharedFraming(framingPreset, nowUtc);
            // An unchanged or non-finite refit leaves the camera alone, so a steady focal body
            // causes no pose updates.
            if (!adaptive.Camera.IsFinite || adaptive.Camera == cameraPose) return;
            ApplyCameraPose(adaptive.Camera);
            return;
        }
    }

    private FramingCalculation CalculateSharedFraming(
        OrreryFramingPreset preset,
        DateTime framingTimeUtc,
        bool updateAdaptiveCandidates = false)
    {
        DateTime bodyTimeUtc = NormalizeUtc(framingTimeUtc);
        // Only a valid neighbourhood focal body supplies a target; with none, the calculator picks
        // its own target.
        OrreryDrawBody focusBody = ResolveNeighborhoodFocalBody();
        Vector3? target = focusBody != null
            ? focusBody.CalculatePositionAt(bodyTimeUtc)
            : null;
        // The camera direction is left to the request builder, which may choose an
        // orbit-plane-aware one when the construction flag is set.
        OrreryFramingResult framing = OrreryViewportCalculator.CalculateFraming(
            CreateFramingRequest(preset, bodyTimeUtc, target, null, orbitPlaneAwareCamera));
        if (updateAdaptiveCandidates)
        {
            // Bind ordinals only after the shared calculation succeeds.
            SetAdaptiveCandidateOrdinals(framing.FitBodies, preset);
        }
        return new FramingCalculation(framing.Camera, framing.CameraDirection);
    }

    private void SetAdaptiveCandidateOrdinals(
        IReadOnlyList<OrreryDrawBody> fitBodies,
        OrreryFramingPreset preset)
    {
        // Any change of candidates resets the policy, since its history refers to the previous
        // ordinals.
        adaptiveFramingPolicy.Reset();
        if ((preset != OrreryFramingPreset.Default &&
             preset != OrreryFramingPreset.Optimal) ||
            fitBodies == null || fitBodies.Count == 0 || allBodies == null)
        {
            adaptiveCandidateOrdinals = Array.Empty<int>();
            adaptiveProjectionScratch = Array.Empty<OrreryAdaptiveProjectedDisk>();
            return;
        }

        HashSet<OrreryDrawBody> included = new(fitBodies);
        List<int> ordinals = new();
        for (int index = 0; index < allBodies.Count; index++)
        {
            OrreryDrawBody body = allBodies[index];
            if (body != null && included.Contains(body) &&
                string.Equals(body.CelestialBody.Type, "Planet", StringComparison.OrdinalIgnoreCase))
            {
                ordinals.Add(index);
            }
        }

        adaptiveCandidateOrdinals = ordinals.ToArray();
        // The scratch array matches the candidates one-to-one, so TryEvaluateAdaptiveFraming can
        // fill it by index without allocating.
        adaptiveProjectionScratch = new OrreryAdaptiveProjectedDisk[adaptiveCandidateOrdinals.Length];
    }

    private static OrreryAdaptiveProjectedDisk CreateAdaptiveProjectedDisk(
        int bodyOrdinal,
        OrreryFrameEntryKey key)
    {
        const float Tolerance = 0.25f;
        // When bit 4 of the key's visibility is clear, the body is reported as a NaN disk.
        if ((key.Visibility & 4u) == 0)
        {
            return new OrreryAdaptiveProjectedDisk(
                bodyOrdinal,
                float.NaN,
                float.NaN,
                float.NaN,
                float.NaN);
        }

        // Positions and radius are multiplied by 0.25 and depth by 0.005; a quantized CenterX of
        // 400 becomes 100 and a Depth of 100 becomes 0.5.
        return new OrreryAdaptiveProjectedDisk(
            bodyOrdinal,
            Dequantize(key.CenterX, Tolerance),
            Dequantize(key.CenterY, Tolerance),
            Dequantize(key.VisibleRadius, Tolerance),
            Dequantize(key.Depth, 0.005f));
    }

    private OrreryCameraPose CreateAdaptiveDestinationPose(float distanceFactor)
    {
        return OrreryAdaptiveFramingPolicy.ScaleCameraDistance(
            cameraPose,
            distanceFactor,
            OrreryViewportCalculator.MinimumCameraDistance,
            OrreryViewportCalculator.MaximumCameraDistance);
    }

    private bool AreAdaptiveCandidatesClearAt(OrreryCameraPose proposedPose)
    {
        return AreAdaptiveCandidatesClearAt(adaptiveCandidateOrdinals, proposedPose);
    }

    private bool AreAdaptiveCandidatesClearAt(
        IReadOnlyList<int> candidateOrdinals,
        OrreryCameraPose proposedPose)
    {
        // With no candidates this returns false, so a tightening can never be confirmed as clear
        // for an empty set.
        if (candidateOrdinals == null || candidateOrdinals.Count == 0)
        {
            return false;
        }

        OrreryFrameProjection projection = new(
            viewport.Width,
            viewport.Height,
            proposedPose,
            camera?.Rotation ?? Vector3.Zero,
            2000f);
        // A pose that gives a non-finite projection is treated as not clear.
        if (!projection.IsFinite)
        {
            return false;
        }

        adaptiveSafetyProjectionScratch.Clear();
        for (int index = 0; index < candidateOrdinals.Count; index++)
        {
            int ordinal = candidateOrdinals[index];
            OrreryDrawBody body = GetBodyAtOrdinal(ordinal);
            // A candidate ordinal with no body in the current tree fails the check outright.
            if (body == null)
            {
                return false;
            }
            // Bodies are projected at the proposed pose with the current camera rotation, the same
            // inputs SampleVisibleFrame uses for its projection.
            projection.ProjectBody(
                body,
                out float centreX,
                out float centreY,
                out float visibleRadius,
                out float depth);
            adaptiveSafetyProjectionScratch.Add(new OrreryAdaptiveProjectedDisk(
                ordinal,
                centreX,
                centreY,
                visibleRadius,
                depth));
        }
        return OrreryAdaptiveFramingPolicy.AreAllDisksClear(
            viewport,
            adaptiveSafetyProjectionScratch);
    }

    private static float Dequantize(int value, float tolerance)
    {
        // The two integer extremes and MinValue + 1 are sentinels that decode to NaN; any other
        // value is multiplied by the tolerance.
        return value == int.MinValue ||
               value == int.MaxValue ||
               value == int.MinValue + 1
            ? float.NaN
            : value * tolerance;
    }

    private OrreryFramingRequest CreateFramingRequest(
        OrreryFramingPreset preset,
        DateTime bodyTimeUtc,
        Vector3? target,
        Vector3? cameraDirection,
        bool useOrbitPlaneAwareCamera)
    {
        // Without the orbit-plane option, the request carries the caller's target and direction
        // unchanged.
        Vector3? resolvedTarget = target;
        Vector3? resolvedCameraDirection = cameraDirection;
        OrreryDrawBody focusBody = ResolveNeighborhoodFocalBody();
        // Full-System remains deterministically neutral; only neighbourhood mode may use a local orbit plane.
        if (useOrbitPlaneAwareCamera &&
            preset != OrreryFramingPreset.FullSystem &&
            focusBody != null)
        {
            Vector3 localFocus = focusBody.CalculatePositionAt(bodyTimeUtc);
            // A non-finite focal position leaves target and direction as given by the caller.
            if (localFocus.IsFinite())
            {
                // A finite explicit target is kept as the focus; otherwise the focal body's own
                // position is used.
                Vector3 resolvedFocus = target.HasValue &&
                    target.Value.IsFinite() ? target.Value : localFocus;
                resolvedTarget = resolvedFocus;
                resolvedCameraDirection = OrreryViewportCalculator
                    .SelectOrbitPlaneAwareCameraDirection(
                        OrreryViewportCalculator.CalculateBounds(framingSelection),
                        framingSelection.Bodies,
                        allBodies,
                        focusBody,
                        bodyTimeUtc,
                        viewport.Width,
                        viewport.Height,
                        viewport.Margin,
                        resolvedFocus,
                        focalSubtreeNeighborhood);
            }
        }

        // The flag is passed on even when no orbit-plane direction was found, so the calculator
        // sees what was asked for.
        return new OrreryFramingRequest(
            viewport,
            framingSelection,
            preset,
            bodyTimeUtc,
            resolvedTarget,
            resolvedCameraDirection,
            useOrbitPlaneAwareCamera);
    }

    private OrreryDrawBody ResolveNeighborhoodFocalBody()
    {
        // Same rule as ResolveCameraFocusBody but independent of the preset, so framing requests
        // under the FullSystem preset can still target a neighbourhood focal body.
        if (framingSelection?.IsNeighborhood != true ||
            framingSelection.UsedFullSystemFallback)
        {
            return null;
        }

        return framingSelection.FocalBody;
    }

    private OrreryFrameHeader CreateFrameHeader()
    {
        // A change in any of these fields yields a different header, which is how revisions,
        // style, viewport or camera changes mark a frame as changed.
        return new OrreryFrameHeader(
            modelRevision,
            bodyRevision,
            framingSelection?.Mode ?? OrreryFramingMode.FullSystem,
            framingRevision,
            viewport,
            cameraPose,
            camera?.Rotation ?? Vector3.Zero,
            style,
            styleRevision,
            overlayRevision);
    }

    private double CalculateMaximumProjectedPixelsPerSecond()
    {
        // With no bodies or no positive camera distance the rate is 0.
        if (allBodies == null || allBodies.Count == 0 || cameraPose.Distance <= 0f)
        {
            return 0;
        }

        double projectedContributions = 0;
        for (int index = 0; index < allBodies.Count; index++)
        {
            OrreryDrawBody body = allBodies[index];
            // OrbitalPeriod is treated as days; bodies without a finite positive period do not
            // contribute.
            double periodSeconds = body.CelestialBody.OrbitalPeriod * 86400.0;
            if (periodSeconds <= 0 || double.IsNaN(periodSeconds) || double.IsInfinity(periodSeconds))
            {
                continue;
            }

            // Bound the orbit radius by the XZ distance plus the focal point offset.
            double maximumLocalRadius = Math.Sqrt(
                                            body.DistanceVector.X * (double)body.DistanceVector.X +
                                            body.DistanceVector.Z * (double)body.DistanceVector.Z) +
                                        Math.Abs(body.FocalPoint.X);
            if (double.IsNaN(maximumLocalRadius) || double.IsInfinity(maximumLocalRadius))
            {
                continue;
            }

            // Adds an upper bound on orbital speed in model units per second: a radius of 10 and a
            // period of one day give 2π × 10 / 86400 ≈ 0.000727.
            projectedContributions += MathUtil.TwoPi * maximumLocalRadius / periodSeconds;
        }

        if (projectedContributions <= 0 ||
            double.IsNaN(projectedContributions) ||
            double.IsInfinity(projectedContributions))
        {
            return 0;
        }

        // Small-angle lower bound: a span of W pixels at distance D has angle of at least
        // W / (2 tan(fov / 2) D).
        double tanHalfFieldOfView = Math.Tan(0.52359877559829887);
        double wholeSceneScreenRate = Math.Max(viewport.Width, viewport.Height) /
                                      (2.0 * tanHalfFieldOfView * cameraPose.Distance);
        double projectedPixelsPerSecond = projectedContributions * wholeSceneScreenRate;
        // Any non-finite or non-positive result collapses to 0.
        return double.IsNaN(projectedPixelsPerSecond) ||
               double.IsInfinity(projectedPixelsPerSecond) ||
               projectedPixelsPerSecond <= 0
            ? 0
            : projectedPixelsPerSecond;
    }

    /// <summary>
    /// Carries the camera pose and direction of one shared framing back to the methods that apply
    /// or animate it.
    /// </summary>
    private readonly struct FramingCalculation
    {
        internal FramingCalculation(
            OrreryCameraPose camera,
            Vector3 cameraDirection)
        {
            Camera = camera;
            CameraDirection = cameraDirection;
        }
        internal OrreryCameraPose Camera { get; }
        internal Vector3 CameraDirection { get; }
    }

    private bool RenderCore(
        long ticks,
        bool includeAdditionalDrawObjects = true)
    {
        // Reports false without drawing when there is no tree, no provider or no available
        // display; RenderIfChanged then marks the publication as failed.
        if (root == null || graphicsProvider == null || !graphicsProvider.IsDisplayAvailable)
        {
            return false;
        }

        // The root is rendered with the camera before the display check, so its per-frame state is
        // updated even when the display check below fails.
        root.Render(camera);
        if (graphicsProvider.Display == null)
        {
            return false;
        }

        // Objects are gathered for the active bodies plus the overlay, sorted with the
        // camera-distance comparer, then drawn in that order.
        drawOrderScratch.Clear();
        AppendDrawObjects(
            activeBodies,
            includeAdditionalDrawObjects,
            drawOrderScratch);
        OrreryDrawBody.SortDrawObjects(
            drawOrderScratch,
            camera,
            drawOrderComparer);
        for (int index = 0; index < drawOrderScratch.Count; index++)
        {
            drawOrderScratch[index].Draw(camera, ticks);
        }
        return true;
    }

    private IOrreryGraphicsProvider DisposeTargetResources()
    {
        // Every target-bound piece of state is released, and the adaptive policy and candidates
        // are reset because their ordinals refer to the old tree.
        framingTransition = null;
        adaptiveFramingPolicy.Reset();
        adaptiveCandidateOrdinals = Array.Empty<int>();
        adaptiveProjectionScratch = Array.Empty<OrreryAdaptiveProjectedDisk>();
        frameDetector = null;
        activeBodies = null;
        allBodies = null;
        bodyHitRegions = null;
        drawBodiesByModelBody = null;
        framingSelection = null;
        camera = null;
        drawOrderScratch.Clear();
        maximumProjectedPixelsPerSecond = 0;
        // The overlay is unbound before the root is disposed, so it holds no reference to the
        // disposed tree.
        flightOverlayRenderer.UnbindTarget();
        OrreryDrawBody disposableRoot = root;
        root = null;
        disposableRoot?.Dispose();
        // The provider is detached but not disposed; the caller decides whether to dispose it,
        // depending on whether it is being reused.
        IOrreryGraphicsProvider disposableProvider = graphicsProvider;
        graphicsProvider = null;
        return disposableProvider;
    }

    private static string NormalizeBodyName(string value)
    {
        // Blank or whitespace-only names become null; other names are trimmed, so " Earth "
        // matches "Earth".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static float SanitizeFitMargin(float margin)
    {
        // NaN, infinite and negative margins become 0; for example -3 gives 0 and 8 stays 8.
        return float.IsNaN(margin) || float.IsInfinity(margin) || margin < 0
            ? 0
            : margin;
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        // Unspecified times are relabelled as UTC without shifting; local times are converted to
        // UTC.
        return
            value.Kind == DateTimeKind.Utc ? value : value.Kind ==
                                                     DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(
                    value,
                    DateTimeKind.Utc)
                : value.ToUniversalTime();
    }

    private void EnsureNotDisposed()
    {
        // Guards every public entry point except SampleCurrentFrame, RefreshModelIfNeeded and
        // Dispose.
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(OrreryRenderSession));
        }
    }
}
