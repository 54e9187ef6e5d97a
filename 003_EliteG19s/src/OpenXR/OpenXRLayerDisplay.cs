/*
 * Renders overlay content with Direct2D into a local Direct3D 11 texture, copies each finished
 * frame into one of two shared textures guarded by shared fences, and describes the frame, its
 * pose and the slot handles in metadata written to shared memory for a consumer process. The same
 * shared memory carries controller input back. Each UpdateLogic call reads that input, follows
 * consumer session and adapter changes (rebuilding GPU resources when needed), picks an active
 * controller, projects its aim ray onto the overlay quad to drive synthetic mouse events and a
 * toolbar, and runs grab modes that edit the overlay transform. EndDrawing then either publishes a
 * fresh frame or, when the consumer has not consumed the last one or no slot is free, falls back
 * to a heartbeat recovery write. Replacement resource sets are built aside and swapped in under
 * renderLock, and Stop and Dispose write a hidden shutdown record before releasing handles.
 */
using SharpDX;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Matrix = SharpDX.Matrix;
using Point = System.Drawing.Point;
using RectangleF = SharpDX.Mathematics.Interop.RawRectangleF;
using EliteG19s.Utilities;

namespace EliteG19s.OpenXR
{
    /// <summary>
    /// Most state here is touched from the update and draw path and from ExecuteSynchronized
    /// callbacks; the toolbar reaches back into this class through the ISteamVRToolbarHost members
    /// near the end of the file.
    /// </summary>
    internal sealed class OpenXRLayerDisplay : VRDisplay, ISteamVRToolbarHost, IOverlayContentOpacityProvider
    {
        /// <summary>
        /// Typed copy of the options also handed to the base constructor; the new Options property
        /// exposes this instance so callers see the specific options type.
        /// </summary>
        private readonly EliteG19s.Options.SteamVRDisplayOptions options;
        /// <summary>
        /// Null until InitializeLayer succeeds and again after Dispose; while null, PublishMetadata
        /// reports OwnershipUnavailable and changes no counters.
        /// </summary>
        private OverlaySharedMemoryWriter? sharedMemory;
        /// <summary>
        /// Volatile because OnGPSUpdate checks it both before queuing work and again inside the
        /// queued callback; Stop and Dispose set it.
        /// </summary>
        private volatile bool isShuttingDown;
        /// <summary>
        /// True only when Stop managed to write shutdown metadata; Dispose then sleeps for
        /// ShutdownHandleReleaseGracePeriod before closing the shared handles.
        /// </summary>
        private bool allowShutdownHandleGracePeriod;
        /// <summary>
        /// Advances only on successful fresh-frame writes and on a successful shutdown write;
        /// recovery writes republish the current value.
        /// </summary>
        private uint frameCounter;
        /// <summary>
        /// Advances on every successful metadata write, recovery writes included, so it is the
        /// ordering key for everything the consumer sees.
        /// </summary>
        private ulong publishSequence;
        /// <summary>
        /// Set to 1 by InitializeLayer and bumped on every resource swap, never left at 0;
        /// UpdateConsumerState compares it before and after ResizeTextures to learn whether the
        /// rebuild took effect.
        /// </summary>
        private uint resourceGeneration;
        /// <summary>
        /// LUID of the adapter that owns the current device; 0 while no resource set is adopted,
        /// which TryRebindToConsumerAdapter treats as "do not rebind".
        /// </summary>
        private ulong producerAdapterLuid;
        private SharpDX.Direct3D11.Device5? d3dDevice5;
        private SharpDX.Direct3D11.DeviceContext4? d3dDeviceContext4;
        /// <summary>
        /// Exactly MainOverlaySlotCount entries once a set is adopted; EndDrawing alternates
        /// between them through TryGetMainPublishSlot.
        /// </summary>
        private OpenXRMainFrameSlot[]? mainFrameSlots;
        private uint lastConsumerSessionGeneration;
        private uint lastConsumerProcessId;
        private uint lastConsumerHeartbeatCounter;
        /// <summary>
        /// Copied from each input read; together with lastFreshPublishedSequence and
        /// lastConsumedPublishSequence it decides whether EndDrawing throttles a new frame.
        /// </summary>
        private bool lastConsumerConnected;
        /// <summary>
        /// Time of the last successful metadata write or skipped-publication heartbeat; throttled
        /// paths in EndDrawing only write again after 2.5 seconds have passed.
        /// </summary>
        private DateTime lastHostHeartbeatRefreshUtc;
        /// <summary>
        /// ApplyControllerInput ignores input whose frame counter equals this value; it is reset to
        /// 0 on disconnect and on a new session so the next sample always applies.
        /// </summary>
        private uint lastInputFrameCounter;
        private readonly EliteG19s.Input.OpenXRControllerInputSurface openXRControllerInputSurface;
        private ulong lastSeenPublishSequence;
        private ulong lastAcknowledgedPublishSequence;
        private ulong lastConsumedPublishSequence;
        private ulong lastSeenMainFenceValue;
        private ulong lastConsumedMainFenceValue;
        private ulong lastCompletedMainFenceValue;
        private uint lastSeenPublishTickCount;
        private uint lastSuccessfulMainCopyTickCount;
        private uint lastMainDecisionTickCount;
        private uint pendingMainFenceReuseStreak;
        private uint lastMainFenceWaitResult;
        private uint lastMainCopyResult;
        private byte lastCompletedMainSlotMask;
        private MainSlotSelectionReason lastMainSelectionReason = MainSlotSelectionReason.None;
        private uint lastMainSelectionFlags;
        private ulong lastCompletedMainPublishSequence;
        private uint lastCompletedMainFenceTickCount;
        private ulong pendingMainFencePublishSequence;
        /// <summary>
        /// Each haptic request bumps the counter for the active hand, and every later metadata
        /// write carries the new value.
        /// </summary>
        private ulong rightHapticRequestSequence;
        private ulong leftHapticRequestSequence;
        /// <summary>
        /// Cached for the current opacity; Clear rebuilds it when the clamped opacity changes and
        /// the render-target recreation paths drop it.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush? backgroundBrush;
        /// <summary>
        /// Access mask passed when creating the NT handles for both fences of each slot.
        /// </summary>
        private const int GenericAllAccess = 0x10000000;
        /// <summary>
        /// Shared by LogThrottledTrace, LogReadInputTimeout and the toolbar-action recency check in
        /// ShouldLogPublicationSnapshot.
        /// </summary>
        private static readonly TimeSpan RepeatingWarningLogInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan StartupDiagnosticWindow = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Minimum spacing between adapter rebind attempts, so a consumer on another GPU does not
        /// cause a device rebuild on every input read.
        /// </summary>
        private static readonly TimeSpan AdapterRebindRetryInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Minimum spacing between texture rebuilds triggered by a new consumer session that has
        /// not yet been accepted.
        /// </summary>
        private static readonly TimeSpan ConsumerSessionResetRetryInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Minimum spacing between render-target creation retries in EnsureRenderTarget.
        /// </summary>
        private static readonly TimeSpan RenderTargetRetryInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Controller indices double as indexes into controllerStates, and UpdateActiveController
        /// loops from Left to Right, so their values and order matter.
        /// </summary>
        private const uint LeftControllerIndex = 0;
        private const uint RightControllerIndex = 1;
        /// <summary>
        /// Marks "no controller"; TryGetControllerPose fails for it because it matches neither
        /// hand.
        /// </summary>
        private const uint InvalidControllerIndex = uint.MaxValue;
        /// <summary>
        /// Thumbstick axes at or beyond ±0.5 become directional button presses in
        /// CreateControllerButtonSnapshot.
        /// </summary>
        private const float ThumbstickDirectionThreshold = 0.5f;
        /// <summary>
        /// A trigger value of 0.6 or more counts as pressed for pointer clicks, mode exit and
        /// activity tracking.
        /// </summary>
        private const float TriggerPressedThreshold = 0.6f;
        private const float GripActiveThreshold = 0.25f;
        /// <summary>
        /// Passed to the activity tracker as the retention window for the current active
        /// controller.
        /// </summary>
        private static readonly TimeSpan ActiveControllerRetention = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Shutdown metadata is retried for up to 100 ms with 5 ms pauses, since the consumer may
        /// hold the metadata mutex at that moment.
        /// </summary>
        private static readonly TimeSpan ShutdownMetadataRetryWindow = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan ShutdownMetadataRetryDelay = TimeSpan.FromMilliseconds(5);
        /// <summary>
        /// Pause in Dispose between a successful shutdown write and closing the shared handles.
        /// </summary>
        private static readonly TimeSpan ShutdownHandleReleaseGracePeriod = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Tolerances for HasMeaningfulControllerInteractionChange: 1.5 mm of movement or 0.01 rad
        /// (about 0.57 degrees) of rotation count as a real change.
        /// </summary>
        private const float ControllerInteractionPositionToleranceMeters = 0.0015f;
        private const float ControllerInteractionRotationToleranceRadians = 0.01f;
        /// <summary>
        /// Analog deadzones for trigger and grip; smaller changes still count when they cross the
        /// press or grip threshold.
        /// </summary>
        private const float ControllerInteractionTriggerDeadzone = 0.02f;
        private const float ControllerInteractionGripDeadzone = 0.02f;
        /// <summary>
        /// Applied only in ApplyRotationRoll, where it scales the lateral delta by a quarter; the
        /// other rotation modes use the delta unscaled.
        /// </summary>
        private const float RotationSensitivityPitchRoll = 0.25f;
        /// <summary>
        /// Multiplies the wrapped horizontal angle change in ComputeLateralDelta, so 0.1 rad of
        /// controller sweep gives a raw delta of 0.15.
        /// </summary>
        private const float LateralSensitivity = 1.50f;
        /// <summary>
        /// ApplySizeDelta clamps the overlay width to this range in meters.
        /// </summary>
        private const float MinOverlayWidthMeters = 0.25f;
        private const float MaxOverlayWidthMeters = 3.0f;
        /// <summary>
        /// The head is taken to be at (0, 1.5, 0); overlay facing, spherical coordinates and
        /// monitor placement all use this point instead of a tracked head pose.
        /// </summary>
        private const float FixedHeadHeight = 1.5f;
        public new EliteG19s.Options.SteamVRDisplayOptions Options => options;
        /// <summary>
        /// The controller properties below change only in ApplyControllerInput and
        /// ResetControllerInputState.
        /// </summary>
        public bool RightControllerConnected { get; private set; }
        public System.Numerics.Vector3 RightAimPosition { get; private set; }
        public System.Numerics.Quaternion RightAimRotation { get; private set; }
        public float RightTrigger { get; private set; }
        public float RightGrip { get; private set; }
        public float RightThumbstickX { get; private set; }
        public float RightThumbstickY { get; private set; }
        public bool LeftControllerConnected { get; private set; }
        public System.Numerics.Vector3 LeftAimPosition { get; private set; }
        public System.Numerics.Quaternion LeftAimRotation { get; private set; }
        public float LeftTrigger { get; private set; }
        public float LeftGrip { get; private set; }
        public float LeftThumbstickX { get; private set; }
        public float LeftThumbstickY { get; private set; }
        public bool RightThumbUp { get; private set; }
        public bool RightThumbDown { get; private set; }
        public bool RightThumbLeft { get; private set; }
        public bool RightThumbRight { get; private set; }
        public bool RightTriggerButton { get; private set; }
        public bool RightGrabButton { get; private set; }
        public bool RightAButton { get; private set; }
        public bool RightBButton { get; private set; }
        public bool LeftThumbUp { get; private set; }
        public bool LeftThumbDown { get; private set; }
        public bool LeftThumbLeft { get; private set; }
        public bool LeftThumbRight { get; private set; }
        public bool LeftTriggerButton { get; private set; }
        public bool LeftGrabButton { get; private set; }
        public bool LeftXButton { get; private set; }
        public bool LeftYButton { get; private set; }
        private string producerAdapterName = string.Empty;
        /// <summary>
        /// SetMainFrameSlotMetadata and the slot switch in PublishMetadata handle only indices 0
        /// and 1, so changing this count means changing those switches too.
        /// </summary>
        internal const int MainOverlaySlotCount = 2;
        /// <summary>
        /// Result codes shown by FormatFenceWaitResult; any other value prints as unknown with its
        /// hex code.
        /// </summary>
        internal const uint FenceWaitResultNone = 0;
        internal const uint FenceWaitResultReady = 1;
        internal const uint FenceWaitResultPending = 2;
        internal const uint FenceWaitResultTimeout = 3;
        internal const uint FenceWaitResultFailure = 4;
        /// <summary>
        /// byte.MaxValue means "no slot", as FormatMainSlotIndex prints it.
        /// </summary>
        private byte lastSeenMainSlotIndex = byte.MaxValue;
        private byte lastSelectedMainSlotIndex = byte.MaxValue;
        /// <summary>
        /// EvaluateFreshPublicationTimingAttribution names a stage only when it takes at least 0.1
        /// ms and at least half of the total time.
        /// </summary>
        internal const double ProducerTimingDominantStageMinimumMs = 0.1;
        internal const double ProducerTimingDominantStageRatio = 0.5;
        private int suppressedReadInputTimeoutCount;
        private readonly RawColor4 transparentColor = new RawColor4(0f, 0f, 0f, 0f);
        private DateTime lastReadInputTimeoutLogTime = DateTime.MinValue;
        private DateTime nextAdapterRebindAttemptUtc = DateTime.MinValue;
        private DateTime nextConsumerSessionResetAttemptUtc = DateTime.MinValue;
        private DateTime nextRenderTargetRetryUtc = DateTime.MinValue;
        /// <summary>
        /// Each throttled log stream keeps its own state, passed by ref to LogThrottledTrace.
        /// </summary>
        private ThrottledTraceState publicationSnapshotLogState;
        private ThrottledTraceState publicationFailureLogState;
        private ThrottledTraceState recoveryPublicationLogState;
        private ThrottledTraceState endDrawingSkipLogState;
        private DateTime lastPublishTimeUtc = DateTime.MinValue;
        private DateTime lastFreshPublishTimeUtc = DateTime.MinValue;
        private DateTime lastRecoveryPublishTimeUtc = DateTime.MinValue;
        private string lastPublishKind = "none";
        private string lastPublishReason = "none";
        private ulong lastFreshPublishedSequence;
        private ulong lastFreshPublishedFenceValue;
        /// <summary>
        /// -1 means no fresh frame has been published on any slot yet.
        /// </summary>
        private int lastFreshPublishedMainSlotIndex = -1;
        private ulong lastPublishedSequence;
        private int lastPublishedMainSlotIndex = -1;
        private uint lastPublishedFlags;
        private uint lastPublishedInputFrameCounter;
        private double lastPublishDurationMs;
        private double lastFrameCopyDurationMs;
        private ProducerPublicationTimingSnapshot lastFreshPublicationTiming = ProducerPublicationTimingSnapshot.None;
        private ProducerPublicationLifecycle lastPublicationLifecycle = ProducerPublicationLifecycle.None;
        private DateTime startupDiagnosticsStartUtc = DateTime.MinValue;
        private int startupFreshPublicationCount;
        private int startupRecoveryPublicationCount;
        private int startupRecoveryPublicationFailureCount;
        private string lastStartupRecoveryReason = "none";
        private long toolbarDiagnosticActionSequence;
        private string lastToolbarDiagnosticAction = "none";
        private DateTime lastToolbarDiagnosticActionTimeUtc = DateTime.MinValue;
        private bool startupBoundarySummaryLogged;
        private SteamVRToolbar? toolbar;
        private OpenXRWaypointLayer? waypointLayer;
        private SharpDX.Direct2D1.SolidColorBrush? controllerCursorBrush;
        /// <summary>
        /// Indexed by controller index (0 left, 1 right); a controller without a pose has its state
        /// reset each update.
        /// </summary>
        private readonly OpenXRControllerActivityState[] controllerStates = new OpenXRControllerActivityState[]
        {
            new OpenXRControllerActivityState(),
            new OpenXRControllerActivityState()
        };
        /// <summary>
        /// Chosen each non-grab update by UpdateActiveController; a grab pins it to the capturing
        /// controller until the mode ends.
        /// </summary>
        private uint activeControllerIndex = InvalidControllerIndex;
        private SteamVRInteractionMode activeMode = SteamVRInteractionMode.None;
        /// <summary>
        /// True from CompleteBeginModeInteraction until EndModeInteraction or
        /// ResetControllerInputState; while true, ProcessControllerInteraction skips controller
        /// selection and trigger routing.
        /// </summary>
        private bool isGrabbing;
        private bool lastTriggerPressed;
        /// <summary>
        /// A mode ends only on a trigger release after a press that was seen during the mode, so a
        /// release with no observed press leaves the mode running.
        /// </summary>
        private bool triggerPressSeen;
        /// <summary>
        /// Set by BeginModeInteraction; the capture waits for the next ProcessControllerInteraction
        /// so it uses a fresh pose.
        /// </summary>
        private uint pendingInteractionControllerIndex = InvalidControllerIndex;
        private bool pendingInteractionStart;
        /// <summary>
        /// Direction from the controller to the grab anchor, in the controller's local frame; it
        /// defaults to the forward axis.
        /// </summary>
        private System.Numerics.Vector3 grabInitialControllerLocalRay = -System.Numerics.Vector3.UnitZ;
        private System.Numerics.Quaternion grabStartControllerRotation = System.Numerics.Quaternion.Identity;
        private System.Numerics.Quaternion grabStartOverlayRotation = System.Numerics.Quaternion.Identity;
        /// <summary>
        /// Overlay rotation relative to a head-facing rotation at grab start, kept for the orbit
        /// solver.
        /// </summary>
        private System.Numerics.Quaternion grabRelativeRotation = System.Numerics.Quaternion.Identity;
        private RawVector3 grabStartOptionsRotation = new RawVector3(0f, 0f, 0f);
        private float grabStartOpacity = 1.0f;
        /// <summary>
        /// UV set by the toolbar when a mode starts; (0.5, 0.5) is the quad center and V grows
        /// upward, matching OverlayUvToLocalPoint.
        /// </summary>
        private Vector2 pendingGrabAnchorUV = new Vector2(0.5f, 0.5f);
        private bool hasGrabAnchor;
        private System.Numerics.Vector3 grabAnchorLocal = System.Numerics.Vector3.Zero;
        private System.Numerics.Vector3 grabStartControllerPosition;
        private System.Numerics.Vector3 grabStartOverlayVisibleCenter;
        private System.Numerics.Vector3 grabStartOverlaySpherical;
        private float grabStartWidthMeters;
        
        // Smoothing for relative movement (0.0 = no smoothing, 0.9 = heavy smoothing)
        private readonly float radialSmoothing = 0.7f;
        /// <summary>
        /// Exponential filter state for ComputeLateralDelta, reset to 0 at every grab start so an
        /// earlier grab does not leak into the next.
        /// </summary>
        private float smoothedDeltaRadius;
        
        /// <summary>
        /// Pointer fields are rebuilt by UpdatePointerState; pixel coordinates are -1 whenever the
        /// ray misses the quad.
        /// </summary>
        private bool pointerValid;
        private int pointerPixelX = -1;
        private int pointerPixelY = -1;
        private bool pointerInVisibleArea;
        /// <summary>
        /// True when the hit lies in the rows below Height, which the texture keeps for the toolbar
        /// strip.
        /// </summary>
        private bool pointerInToolbarMargin;
        private Vector2 pointerUv = Vector2.Zero;
        private System.Numerics.Vector3 pointerWorldHit = System.Numerics.Vector3.Zero;
        private MouseButtons pointerButtons = MouseButtons.None;
        /// <summary>
        /// Last controller sample used to decide whether pointer state and trigger routing need to
        /// run; cleared when no pose is available.
        /// </summary>
        private bool hasLastPointerInteractionSample;
        private ControllerInteractionSample lastPointerInteractionSample;
        private uint lastPointerInteractionControllerIndex = InvalidControllerIndex;
        /// <summary>
        /// Cache of the last synthetic mouse move so an unchanged pointer does not resend
        /// HandleMouseMove every update.
        /// </summary>
        private bool hasLastSyntheticMouseMove;
        private int lastSyntheticMouseMoveX = -1;
        private int lastSyntheticMouseMoveY = -1;
        private MouseButtons lastSyntheticMouseButtons = MouseButtons.None;
        private IScreen? lastSyntheticMouseScreen;

        /// <summary>
        /// While set, GetTargetTransform returns monitorTransform, so grabs, opacity and
        /// publication all use it instead of CurrentTransform.
        /// </summary>
        private bool isMonitorMode;
        private readonly EliteG19s.Options.OverlayTransform monitorTransform = new EliteG19s.Options.OverlayTransform();
        /// <summary>
        /// Render size before monitor mode, restored by ExitMonitorMode.
        /// </summary>
        private int savedWidth;
        private int savedHeight;
        /// <summary>
        /// Screens taken out while monitor mode shows its mirror screen, restored by
        /// ExitMonitorMode.
        /// </summary>
        private Dictionary<string, IScreen>? stashedScreens;
        private string? savedActiveScreenName;
        private string? lastTransformRoutingDiagnosticSignature;

        /// <summary>
        /// Only wires up options, input surface and toolbar; no GPU or shared-memory objects exist
        /// until InitializeLayer succeeds.
        /// </summary>
        public OpenXRLayerDisplay(
            ScreenManager screenManager,
            EliteG19s.Options.SteamVRDisplayOptions options,
            EliteG19s.Options.OverlayTransform initialTransform,
            EliteG19s.Input.OpenXRControllerInputSurface? openXRControllerInputSurface = null)
            : base(screenManager, options, initialTransform)
        {
            this.options = options;
            // Without an explicit input surface, button snapshots go to the shared instance.
            this.openXRControllerInputSurface = openXRControllerInputSurface ?? EliteG19s.Input.OpenXRControllerInputSurface.Shared;
            toolbar = new SteamVRToolbar(this);
        }

        /// <summary>
        /// Builds the shared-memory writer and a GPU resource set, adopts both, and announces them
        /// with a recovery write; any failure leaves the layer unavailable and disposes what was
        /// built.
        /// </summary>
        public bool InitializeLayer()
        {
            OpenXRResourceSet? resources = null;
            OverlaySharedMemoryWriter? writer = null;

            try
            {
                writer = new OverlaySharedMemoryWriter();
                // Without ownership of the control block nothing can be published, so the layer
                // reports itself unavailable.
                if (!writer.HasControlBlockOwnership)
                {
                    IsAvailable = false;
                    return false;
                }

                // Prefers the adapter the last consumer reported so the shared textures live on
                // its GPU; LUID 0 means no preference.
                ulong preferredAdapterLuid = writer.LastKnownConsumerAdapterLuid;
                if (preferredAdapterLuid != 0)
                {
                    // A false result here falls through to the any-adapter attempt below; an
                    // exception instead goes to the catch and ends initialization.
                    TryCreateResourceSet(preferredAdapterLuid, out resources);
                }

                if (resources == null && !TryCreateResourceSet(0, out resources))
                {
                    IsAvailable = false;
                    return false;
                }

                // Adoption moves every object into fields; nulling the locals keeps the finally
                // block from disposing what the display now owns.
                AdoptResourceSet(resources);
                resources = null;

                // Generation starts at 1 because 0 is never used as a live generation (see
                // IncrementResourceGeneration).
                resourceGeneration = 1;
                sharedMemory = writer;
                writer = null;

                // The first write describes the slots and pose without a frame, so the consumer
                // can see the layer before EndDrawing publishes.
                PublishRecoveryMetadata(CurrentTransform.IsEnabled, "InitializeLayer");

                IsAvailable = true;
                isInitialized = true;

                // Waypoint updates are subscribed only after everything they touch is ready.
                SubscribeToWaypointUpdates();

                return true;
            }
            catch (Exception)
            {
                IsAvailable = false;

                return false;
            }
            finally
            {
                // Disposes only objects not handed over; both locals are null on success.
                resources?.Dispose();
                writer?.Dispose();
            }
        }

        /// <summary>
        /// One adapter's worth of GPU objects, passed around as a unit so a replacement can be
        /// built aside and swapped in or discarded whole.
        /// </summary>
        private sealed class OpenXRResourceSet : IDisposable
        {
            public SharpDX.Direct3D11.Device? Device;
            public SharpDX.Direct2D1.Device? D2DDevice;
            public SharpDX.Direct3D11.Texture2D? LocalTexture;
            public OpenXRMainFrameSlot[]? MainFrameSlots;
            public SharpDX.Direct3D11.Device5? Device5;
            public SharpDX.Direct3D11.DeviceContext4? DeviceContext4;
            public ulong AdapterLuid;
            public string? AdapterName;
            public SharpDX.Direct2D1.RenderTarget? RenderTarget;
            public SharpDX.Direct2D1.Bitmap1? RenderBitmap;

            /// <summary>
            /// Releases render target and bitmap first, then the newer device interfaces, textures
            /// and slots, then the Direct2D device, and the Direct3D device last; each step is
            /// guarded so one failure does not stop the rest.
            /// </summary>
            public void Dispose()
            {
                try { RenderTarget?.Dispose(); } catch { }
                RenderTarget = null;
                try { RenderBitmap?.Dispose(); } catch { }
                RenderBitmap = null;
                try { DeviceContext4?.Dispose(); } catch { }
                DeviceContext4 = null;
                try { Device5?.Dispose(); } catch { }
                Device5 = null;
                try { LocalTexture?.Dispose(); } catch { }
                LocalTexture = null;
                if (MainFrameSlots != null)
                {
                    foreach (OpenXRMainFrameSlot slot in MainFrameSlots)
                    {
                        try { slot?.Dispose(); } catch { }
                    }
                    MainFrameSlots = null;
                }
                try { D2DDevice?.Dispose(); } catch { }
                D2DDevice = null;
                try { Device?.Dispose(); } catch { }
                Device = null;
                AdapterLuid = 0;
                AdapterName = null;
            }
        }

        /// <summary>
        /// One shared frame: a texture the consumer opens by NT handle, a fence the producer
        /// signals after copying into it, and a release fence whose completed value this class
        /// reads to know the slot may be overwritten.
        /// </summary>
        private sealed class OpenXRMainFrameSlot : IDisposable
        {
            public SharpDX.Direct3D11.Texture2D? SharedTexture;
            public nint SharedHandle;
            public SharpDX.Direct3D11.Fence? SharedFence;
            public nint SharedFenceHandle;
            public SharpDX.Direct3D11.Fence? ReleaseFence;
            public nint ReleaseFenceHandle;
            /// <summary>
            /// ReleaseFenceValue is the value the release fence must reach before reuse;
            /// CurrentFenceValue counts signals sent; PublishedFenceValue is the last value
            /// successfully announced in metadata.
            /// </summary>
            public ulong ReleaseFenceValue;
            public ulong CurrentFenceValue;
            public ulong PublishedFenceValue;
            /// <summary>
            /// 0 means the slot has never carried a published frame, which makes it reusable at
            /// once.
            /// </summary>
            public ulong LastPublishedSequence;

            /// <summary>
            /// Disposes each wrapper before closing its NT handle and zeroes the counters so a
            /// disposed slot reads as never published.
            /// </summary>
            public void Dispose()
            {
                try { SharedFence?.Dispose(); } catch { }
                SharedFence = null;
                CloseHandleSafe(ref SharedFenceHandle);
                try { ReleaseFence?.Dispose(); } catch { }
                ReleaseFence = null;
                CloseHandleSafe(ref ReleaseFenceHandle);
                try { SharedTexture?.Dispose(); } catch { }
                SharedTexture = null;
                CloseHandleSafe(ref SharedHandle);
                CurrentFenceValue = 0;
                PublishedFenceValue = 0;
                ReleaseFenceValue = 0;
                LastPublishedSequence = 0;
            }
        }

        /// <summary>
        /// What a metadata write would carry; Sequence is only committed to publishSequence when
        /// the write succeeds.
        /// </summary>
        private readonly record struct PublicationAttempt(
            ulong Sequence,
            uint Flags,
            uint PublishedInputFrameCounter,
            uint PublishedFrameCounter,
            int PublishedMainSlotIndex);

        /// <summary>
        /// Record-struct equality compares every field exactly, which
        /// ShouldRefreshPointerInteraction uses to detect any change at all.
        /// </summary>
        internal readonly record struct ControllerInteractionSample(
            bool Connected,
            System.Numerics.Vector3 AimPosition,
            System.Numerics.Quaternion AimRotation,
            float Trigger,
            float Grip);

        internal readonly record struct ProducerPublicationTimingSnapshot(
            DateTime StartTimeUtc,
            double RenderDurationMs,
            double CopyCallDurationMs,
            double FenceSignalDurationMs,
            double FlushDurationMs,
            double MetadataWriteDurationMs,
            double TotalDurationMs)
        {
            /// <summary>
            /// StartTimeUtc of DateTime.MinValue marks "no timing", which
            /// EvaluateFreshPublicationTimingAttribution maps to None.
            /// </summary>
            public static ProducerPublicationTimingSnapshot None { get; } = new ProducerPublicationTimingSnapshot(
                DateTime.MinValue,
                0,
                0,
                0,
                0,
                0,
                0);
        }

        /// <summary>
        /// Labels for diagnostics describing how the consumer's last slot choice relates to fresh
        /// frames; produced by EvaluateNativeMainFrameAttribution.
        /// </summary>
        internal enum NativeMainFrameAttribution
        {
            None,
            CopyFreshAlreadyCompleted,
            CopyFreshBecameReadyAfterWait,
            PolicyReuseNoNewFrame,
            PolicyReusePendingFreshFrame,
            PolicyReuseAfterCopyTimeout,
            NoConsumableFreshFrame
        }

        /// <summary>
        /// Stage blamed for a slow fresh publication, as chosen by
        /// EvaluateFreshPublicationTimingAttribution.
        /// </summary>
        internal enum FreshPublicationTimingAttribution
        {
            None,
            Render,
            CopyResource,
            FenceSignal,
            Flush,
            MetadataWrite,
            AwaitingFenceCompletionAfterPublish,
            NoSingleStageDominant
        }

        internal enum FreshPublishVisibility
        {
            None,
            VisibleToNative,
            NotYetVisibleToNative
        }

        /// <summary>
        /// Ladder of how far the latest fresh frame has got on the consumer side, from unseen to
        /// consumed.
        /// </summary>
        internal enum FreshPublishAcknowledgementState
        {
            None,
            NotYetVisibleToNative,
            VisiblePendingAcknowledgement,
            AcknowledgedButNotConsumed,
            AcknowledgedWithExplicitReuse,
            ConsumedByNative
        }

        /// <summary>
        /// Classification of a publication for diagnostics; recovery is split by reason and by the
        /// startup window.
        /// </summary>
        internal enum ProducerPublicationLifecycle
        {
            None,
            Fresh,
            StartupRecovery,
            AdapterRebindRecovery,
            SteadyStateRecovery,
            Shutdown
        }

        private enum ThrottledTraceLevel
        {
            Information,
            Warning
        }

        /// <summary>
        /// LastLogTimeUtc starts at DateTime.MinValue, so the first message of each stream is
        /// always written.
        /// </summary>
        private struct ThrottledTraceState
        {
            public DateTime LastLogTimeUtc;
            public int SuppressedCount;
        }

        /// <summary>
        /// Returns false with no resources when no adapter matches; later failures dispose the
        /// partial set and rethrow, so callers must catch.
        /// </summary>
        private bool TryCreateResourceSet(ulong preferredAdapterLuid, out OpenXRResourceSet? resources)
        {
            resources = null;

            if (!TryCreateD3DDevice(preferredAdapterLuid, out SharpDX.Direct3D11.Device? device, out ulong adapterLuid, out string adapterName))
            {
                return false;
            }

            OpenXRResourceSet set = new OpenXRResourceSet
            {
                Device = device,
                AdapterLuid = adapterLuid,
                AdapterName = adapterName
            };

            try
            {
                using (SharpDX.DXGI.Device dxgiDevice = device.QueryInterface<SharpDX.DXGI.Device>())
                {
                    // Direct2D draws through the same DXGI device so its bitmaps can target the
                    // Direct3D textures.
                    set.D2DDevice = new SharpDX.Direct2D1.Device(DXManager.D2DFactory, dxgiDevice);
                }

                // Missing fence interfaces leave the slots without fences; TryGetMainPublishSlot
                // then rejects every slot and EndDrawing only ever sends NoReusableMainFrameSlot
                // heartbeats.
                TryInitializeFenceInterop(set);

                // Uses the current Width and Height, which ResizeTextures assigns before calling
                // here.
                CreateSharedTexturesAndFences(set, Width, Height);

                resources = set;
                return true;
            }
            catch
            {
                set.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Walks adapters in factory order; LUID 0 takes the first one, otherwise only an exact
        /// LUID match is used.
        /// </summary>
        private bool TryCreateD3DDevice(ulong preferredAdapterLuid, out SharpDX.Direct3D11.Device? device, out ulong adapterLuid, out string adapterName)
        {
            device = null;
            adapterLuid = 0;
            adapterName = string.Empty;

            using (SharpDX.DXGI.Factory1 factory = new SharpDX.DXGI.Factory1())
            {
                foreach (SharpDX.DXGI.Adapter1 adapter in factory.Adapters1)
                {
                    // Every enumerated adapter, skipped or not, is released by this using.
                    using (adapter)
                    {
                        SharpDX.DXGI.AdapterDescription1 description = adapter.Description1;
                        ulong currentLuid = (ulong)description.Luid;
                        if (preferredAdapterLuid != 0 && currentLuid != preferredAdapterLuid)
                        {
                            continue;
                        }

                        // The description comes from a fixed-size buffer padded with NUL
                        // characters.
                        adapterName = description.Description.TrimEnd('\0');
                        adapterLuid = currentLuid;
                        // BGRA support is required for Direct2D interop with this device.
                        device = new SharpDX.Direct3D11.Device(
                            adapter,
                            SharpDX.Direct3D11.DeviceCreationFlags.BgraSupport);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The two queries are independent and failures are swallowed, so either interface can end
        /// up null and CreateSharedTexturesAndFences then skips fences.
        /// </summary>
        private void TryInitializeFenceInterop(OpenXRResourceSet resources)
        {
            try
            {
                resources.Device5 = resources.Device.QueryInterface<SharpDX.Direct3D11.Device5>();
            }
            catch (Exception)
            {
            }

            try
            {
                resources.DeviceContext4 = resources.Device.ImmediateContext.QueryInterface<SharpDX.Direct3D11.DeviceContext4>();
            }
            catch (Exception)
            {
            }
        }

        private void CreateSharedTexturesAndFences(OpenXRResourceSet resources, int width, int height)
        {
            // Both textures are square with the larger dimension as side; 1024x768 gives
            // 1024x1024, and the rows from 768 down form the toolbar strip below the visible area.
            int sharedSize = Math.Max(width, height);

            SharpDX.Direct3D11.Texture2DDescription localDescription = new SharpDX.Direct3D11.Texture2DDescription
            {
                Width = sharedSize,
                Height = sharedSize,
                MipLevels = 1,
                ArraySize = 1,
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource | SharpDX.Direct3D11.BindFlags.RenderTarget,
                CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.None,
                OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.None
            };

            // Same size and format as the local texture, which CopyResource requires, with sharing
            // by NT handle added so another process can open it.
            SharpDX.Direct3D11.Texture2DDescription sharedDescription = new SharpDX.Direct3D11.Texture2DDescription
            {
                Width = sharedSize,
                Height = sharedSize,
                MipLevels = 1,
                ArraySize = 1,
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource | SharpDX.Direct3D11.BindFlags.RenderTarget,
                CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.None,
                OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.Shared | SharpDX.Direct3D11.ResourceOptionFlags.SharedNthandle
            };

            resources.LocalTexture = new SharpDX.Direct3D11.Texture2D(resources.Device, localDescription);
            resources.MainFrameSlots = new OpenXRMainFrameSlot[MainOverlaySlotCount];
            for (int slotIndex = 0; slotIndex < MainOverlaySlotCount; slotIndex++)
            {
                OpenXRMainFrameSlot slot = new OpenXRMainFrameSlot
                {
                    SharedTexture = new SharpDX.Direct3D11.Texture2D(resources.Device, sharedDescription)
                };

                // The shared handle comes from the DXGI resource interface, since NT handles are
                // created there rather than on the texture.
                using (SharpDX.DXGI.Resource1 resource = slot.SharedTexture.QueryInterface<SharpDX.DXGI.Resource1>())
                {
                    slot.SharedHandle = resource.CreateSharedHandle(
                        null,
                        unchecked((SharpDX.DXGI.SharedResourceFlags)(-2147483647)),
                        null);
                }

                resources.MainFrameSlots[slotIndex] = slot;
            }

            // Fences need both Device5 and DeviceContext4; without them slots keep textures and
            // handles but no fences.
            if (resources.Device5 != null && resources.DeviceContext4 != null)
            {
                foreach (OpenXRMainFrameSlot slot in resources.MainFrameSlots)
                {
                    // Both fences start at 0; the producer only signals SharedFence, and
                    // ReleaseFence is read through CompletedValue.
                    slot.SharedFence = new SharpDX.Direct3D11.Fence(
                        resources.Device5,
                        0,
                        SharpDX.Direct3D11.FenceFlags.Shared);

                    slot.SharedFenceHandle = slot.SharedFence.CreateSharedHandle(
                        null,
                        GenericAllAccess,
                        null);

                    slot.ReleaseFence = new SharpDX.Direct3D11.Fence(
                        resources.Device5,
                        0,
                        SharpDX.Direct3D11.FenceFlags.Shared);

                    slot.ReleaseFenceHandle = slot.ReleaseFence.CreateSharedHandle(
                        null,
                        GenericAllAccess,
                        null);
                }
            }
        }

        /// <summary>
        /// Moves ownership field by field and nulls the set's references, so disposing the emptied
        /// set afterwards releases nothing now in use.
        /// </summary>
        private void AdoptResourceSet(OpenXRResourceSet resources)
        {
            this.d3dDevice = resources.Device;
            resources.Device = null;

            this.d2d1Device = resources.D2DDevice;
            resources.D2DDevice = null;

            this.localTexture = resources.LocalTexture;
            resources.LocalTexture = null;

            this.mainFrameSlots = resources.MainFrameSlots;
            resources.MainFrameSlots = null;

            this.d3dDevice5 = resources.Device5;
            resources.Device5 = null;

            this.d3dDeviceContext4 = resources.DeviceContext4;
            resources.DeviceContext4 = null;

            this.producerAdapterLuid = resources.AdapterLuid;
            this.producerAdapterName = resources.AdapterName ?? string.Empty;
            resources.AdapterLuid = 0;
            resources.AdapterName = null;

            // Fresh sets carry no render target or bitmap, so the current fields are left alone;
            // callers create the render target afterwards or EnsureRenderTarget does on a later
            // update.
            if (resources.RenderTarget != null)
            {
                this.RenderTarget = resources.RenderTarget;
                resources.RenderTarget = null;
            }

            if (resources.RenderBitmap != null)
            {
                this.renderBitmap = resources.RenderBitmap;
                resources.RenderBitmap = null;
            }
        }

        /// <summary>
        /// Inverse of AdoptResourceSet: hands every GPU object to a new set the caller must
        /// dispose, and leaves the fields null so nothing refers to objects about to be released.
        /// </summary>
        private OpenXRResourceSet DetachCurrentResourceSet()
        {
            OpenXRResourceSet resources = new OpenXRResourceSet
            {
                Device = d3dDevice,
                D2DDevice = d2d1Device,
                LocalTexture = localTexture,
                MainFrameSlots = mainFrameSlots,
                Device5 = d3dDevice5,
                DeviceContext4 = d3dDeviceContext4,
                AdapterLuid = producerAdapterLuid,
                AdapterName = producerAdapterName,
                RenderTarget = RenderTarget,
                RenderBitmap = renderBitmap
            };

            d3dDevice = null;
            d2d1Device = null;
            localTexture = null;
            mainFrameSlots = null;
            d3dDevice5 = null;
            d3dDeviceContext4 = null;
            producerAdapterLuid = 0;
            producerAdapterName = string.Empty;
            RenderTarget = null;
            renderBitmap = null;

            return resources;
        }

        /// <summary>
        /// Picks the first never-published usable slot, or else the released slot with the oldest
        /// sequence; for slot 0 at sequence 7 and slot 1 at 8, both released, slot 0 wins, but if
        /// slot 0's release fence is still short, slot 1 wins.
        /// </summary>
        private bool TryGetMainPublishSlot(out OpenXRMainFrameSlot? slot, out int slotIndex)
        {
            slot = null;
            slotIndex = -1;
            if (mainFrameSlots == null || mainFrameSlots.Length == 0)
            {
                return false;
            }

            ulong oldestSequence = ulong.MaxValue;

            for (int i = 0; i < mainFrameSlots.Length; i++)
            {
                OpenXRMainFrameSlot? currentSlot = mainFrameSlots[i];
                // A slot without texture, handle or release fence can never be published, so it is
                // skipped rather than failing the search.
                if (currentSlot?.SharedTexture == null ||
                    currentSlot.SharedHandle == IntPtr.Zero ||
                    currentSlot.ReleaseFence == null ||
                    currentSlot.ReleaseFenceHandle == IntPtr.Zero)
                {
                    continue;
                }

                bool neverPublished = currentSlot.LastPublishedSequence == 0;
                bool reusable = IsMainFrameSlotReusable(
                    currentSlot.LastPublishedSequence,
                    currentSlot.ReleaseFenceValue,
                    currentSlot.ReleaseFence.CompletedValue);
                if (!reusable)
                {
                    continue;
                }

                if (neverPublished)
                {
                    slot = currentSlot;
                    slotIndex = i;
                    return true;
                }

                if (currentSlot.LastPublishedSequence < oldestSequence)
                {
                    oldestSequence = currentSlot.LastPublishedSequence;
                    slot = currentSlot;
                    slotIndex = i;
                }
            }

            return slot != null;
        }

        /// <summary>
        /// A slot is reusable when never published, or when its release fence has reached the value
        /// announced with its last frame; release value 3 with completed 2 is not reusable,
        /// completed 3 is.
        /// </summary>
        internal static bool IsMainFrameSlotReusable(
            ulong lastPublishedSequence,
            ulong releaseFenceValue,
            long completedReleaseFenceValue)
        {
            if (lastPublishedSequence == 0)
            {
                return true;
            }

            // A published slot with release value 0 or a negative completed value, as a ulong read
            // into a long beyond long.MaxValue would give, is treated as not reusable.
            if (releaseFenceValue == 0 || completedReleaseFenceValue < 0)
            {
                return false;
            }

            return (ulong)completedReleaseFenceValue >= releaseFenceValue;
        }

        /// <summary>
        /// Holds a new consumer-visible frame while the current headset consumer is still acknowledging
        /// an earlier fresh frame.
        /// </summary>
        internal static bool ShouldThrottleFreshFramePublication(
            bool consumerConnected,
            ulong latestFreshPublishSequence,
            ulong lastConsumedPublishSequence)
        {
            // Example: connected consumer, last fresh sequence 12, consumed 11 holds back;
            // consumed 12 lets the next frame through; after a resource swap the fresh sequence is
            // 0 and nothing is held back.
            return consumerConnected &&
                latestFreshPublishSequence != 0 &&
                latestFreshPublishSequence > lastConsumedPublishSequence;
        }

        /// <summary>
        /// Checks whether a heartbeat refresh is appropriate after a fresh publication was skipped.
        /// </summary>
        internal static bool ShouldRefreshHostHeartbeatAfterSkippedPublication(
            DateTime lastHeartbeatUtc,
            DateTime nowUtc)
        {
            // DateTime.MinValue means no heartbeat yet, so the first skipped publication always
            // refreshes; later ones wait 2.5 seconds.
            return lastHeartbeatUtc == DateTime.MinValue ||
                nowUtc - lastHeartbeatUtc >= TimeSpan.FromMilliseconds(2500);
        }

        /// <summary>
        /// A missing or out-of-range slot becomes an all-zero entry; handles are widened to ulong
        /// through long so they keep their bits.
        /// </summary>
        private OverlayMainFrameSlot BuildPublishedMainFrameSlot(int slotIndex)
        {
            OpenXRMainFrameSlot? slot = mainFrameSlots != null && slotIndex >= 0 && slotIndex < mainFrameSlots.Length
                ? mainFrameSlots[slotIndex]
                : null;

            return new OverlayMainFrameSlot
            {
                SharedHandle = (ulong)((long?)slot?.SharedHandle ?? 0),
                SharedFenceHandle = (ulong)((long?)slot?.SharedFenceHandle ?? 0),
                SharedFenceValue = slot?.PublishedFenceValue ?? 0,
                ReleaseFenceHandle = (ulong)((long?)slot?.ReleaseFenceHandle ?? 0),
                ReleaseFenceValue = slot?.ReleaseFenceValue ?? 0,
                PublishSequence = slot?.LastPublishedSequence ?? 0
            };
        }

        /// <summary>
        /// Returns the announced fence value of the slot with the highest publish sequence, or 0
        /// when nothing has been published.
        /// </summary>
        private ulong GetLatestPublishedMainFenceValue()
        {
            if (mainFrameSlots == null)
            {
                return 0;
            }

            ulong newestSequence = 0;
            ulong latestFenceValue = 0;
            foreach (OpenXRMainFrameSlot? slot in mainFrameSlots)
            {
                if (slot == null || slot.LastPublishedSequence == 0)
                {
                    continue;
                }

                if (newestSequence == 0 || slot.LastPublishedSequence > newestSequence)
                {
                    newestSequence = slot.LastPublishedSequence;
                    latestFenceValue = slot.PublishedFenceValue;
                }
            }

            return latestFenceValue;
        }

        private static void SetMainFrameSlotMetadata(ref OverlayMetadata metadata, int slotIndex, OverlayMainFrameSlot slot)
        {
            switch (slotIndex)
            {
                case 0:
                    metadata.MainSlot0 = slot;
                    break;
                case 1:
                    metadata.MainSlot1 = slot;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(slotIndex));
            }
        }

        /// <summary>
        /// The handle is zeroed even when closing throws, so a second call is a no-op.
        /// </summary>
        private static void CloseHandleSafe(ref IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                NativeMethods.CloseHandle(handle);
            }
            catch (Exception)
            {
            }
            finally
            {
                handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Only stores the transform; in monitor mode publication keeps using monitorTransform
        /// until monitor mode ends.
        /// </summary>
        public override void SetTransform(EliteG19s.Options.OverlayTransform transform)
        {
            CurrentTransform = transform;
        }

        private EliteG19s.Options.OverlayTransform GetTargetTransform() => isMonitorMode ? monitorTransform : CurrentTransform;

        /// <summary>
        /// Falls back from the given transform to the default transform and then to fully opaque
        /// before clamping.
        /// </summary>
        private float GetClampedOpacity(EliteG19s.Options.OverlayTransform transform)
        {
            float opacity = transform?.Opacity
                ?? options.DefaultTransform?.Opacity
                ?? 1.0f;
            return EliteG19s.Options.OverlayTransform.ClampOpacity(opacity);
        }

        float IOverlayContentOpacityProvider.ContentOpacity =>
            GetClampedOpacity(GetTargetTransform());

        /// <summary>
        /// Before a texture exists, this matches the square size CreateSharedTexturesAndFences
        /// would pick.
        /// </summary>
        private int TextureWidth => localTexture?.Description.Width ?? Math.Max(Width, Height);
        private int TextureHeight => localTexture?.Description.Height ?? Math.Max(Width, Height);

        private static System.Numerics.Vector3 GetHeadPosition()
        {
            return new System.Numerics.Vector3(0f, FixedHeadHeight, 0f);
        }

        /// <summary>
        /// Height of the whole published quad, toolbar strip included; a square 1024 texture with
        /// WidthMeters 1.0 gives 1.0 m.
        /// </summary>
        private float GetQuadHeightMeters(EliteG19s.Options.OverlayTransform transform)
        {
            int width = Math.Max(1, TextureWidth);
            int height = Math.Max(1, TextureHeight);
            return transform.WidthMeters * ((float)height / width);
        }

        /// <summary>
        /// Height of the visible area only; with Height 768 and a 1024-wide texture, 1.0 m wide
        /// gives 0.75 m.
        /// </summary>
        private float GetVisibleHeightMeters(EliteG19s.Options.OverlayTransform transform)
        {
            int width = Math.Max(1, TextureWidth);
            return transform.WidthMeters * ((float)Height / width);
        }

        private void GetPublishedQuadPose(
            EliteG19s.Options.OverlayTransform transform,
            out System.Numerics.Vector3 quadCenter,
            out System.Numerics.Quaternion rotation,
            out float quadWidth,
            out float quadHeight)
        {
            rotation = CreateOverlayRotation(transform);
            quadWidth = transform.WidthMeters;
            quadHeight = GetQuadHeightMeters(transform);

            float visibleHeight = GetVisibleHeightMeters(transform);
            // With the numbers above the margin is (1.0 - 0.75) / 2 = 0.125 m, the distance the
            // quad center sits below the visible center.
            float bottomMarginHeight = (quadHeight - visibleHeight) * 0.5f;
            // transform.Position is the center of the visible overlay area. The quad is taller because
            // it includes the toolbar strip, so its center is moved down by half that extra height.
            quadCenter = ToNumericsVector3(transform.Position) - OpenXRTransformHelpers.Up(rotation) * bottomMarginHeight;
        }

        private static RawVector3 ToRawVector3(System.Numerics.Vector3 value)
        {
            return new RawVector3(value.X, value.Y, value.Z);
        }

        private static System.Numerics.Vector3 ToNumericsVector3(RawVector3 value)
        {
            return new System.Numerics.Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// Rotation depends on where the overlay sits relative to the fixed head, so moving the
        /// overlay also turns it.
        /// </summary>
        private System.Numerics.Quaternion CreateOverlayRotation(EliteG19s.Options.OverlayTransform transform)
        {
            System.Numerics.Vector3 position = ToNumericsVector3(transform.Position);
            System.Numerics.Vector3 headPosition = GetHeadPosition();
            return OpenXRTransformHelpers.CalculateOverlayRotation(
                position,
                headPosition,
                transform.Rotation.X,
                transform.Rotation.Y,
                transform.Rotation.Z);
        }

        /// <summary>
        /// Near-zero quaternions, such as the all-zero value before any input arrives, become
        /// identity instead of dividing by a tiny length.
        /// </summary>
        private static System.Numerics.Quaternion NormalizeOrIdentity(System.Numerics.Quaternion value)
        {
            return value.LengthSquared() > 1e-6f
                ? System.Numerics.Quaternion.Normalize(value)
                : System.Numerics.Quaternion.Identity;
        }

        /// <summary>
        /// Succeeds only for a connected Left or Right controller; the returned rotation is
        /// normalized, and failure yields identity and zeros.
        /// </summary>
        private bool TryGetControllerPose(uint controllerIndex, out System.Numerics.Vector3 aimPosition, out System.Numerics.Quaternion aimRotation, out float trigger, out float grip)
        {
            if (controllerIndex == RightControllerIndex && RightControllerConnected)
            {
                aimPosition = RightAimPosition;
                aimRotation = NormalizeOrIdentity(RightAimRotation);
                trigger = RightTrigger;
                grip = RightGrip;
                return true;
            }

            if (controllerIndex == LeftControllerIndex && LeftControllerConnected)
            {
                aimPosition = LeftAimPosition;
                aimRotation = NormalizeOrIdentity(LeftAimRotation);
                trigger = LeftTrigger;
                grip = LeftGrip;
                return true;
            }

            aimPosition = default;
            aimRotation = System.Numerics.Quaternion.Identity;
            trigger = 0;
            grip = 0;
            return false;
        }

        /// <summary>
        /// Casts the aim ray onto the published quad plane and maps the hit to texture pixels and
        /// UV; the hit must fall within the whole quad, toolbar strip included.
        /// </summary>
        private bool TryProjectControllerRay(uint controllerIndex, out int pixelX, out int pixelY, out Vector2 uv, out System.Numerics.Vector3 worldHit)
        {
            pixelX = -1;
            pixelY = -1;
            uv = Vector2.Zero;
            worldHit = System.Numerics.Vector3.Zero;

            if (!TryGetControllerPose(controllerIndex, out System.Numerics.Vector3 aimPosition, out System.Numerics.Quaternion aimRotation, out _, out _))
            {
                return false;
            }

            EliteG19s.Options.OverlayTransform transform = GetTargetTransform();
            GetPublishedQuadPose(transform, out System.Numerics.Vector3 quadCenter, out System.Numerics.Quaternion overlayRotation, out float quadWidth, out float quadHeight);
            System.Numerics.Vector3 planeNormal = OpenXRTransformHelpers.Forward(overlayRotation);

            // The forward axis is tried first, then the opposite one, and hits behind the origin
            // are accepted, so a controller held backwards can still point at the overlay.
            if (!TryIntersectControllerRayWithPlane(aimPosition, aimRotation, -System.Numerics.Vector3.UnitZ, quadCenter, planeNormal, out System.Numerics.Vector3 hitPoint) &&
                !TryIntersectControllerRayWithPlane(aimPosition, aimRotation, System.Numerics.Vector3.UnitZ, quadCenter, planeNormal, out hitPoint))
            {
                return false;
            }

            // Moves the hit into quad-local space, where X runs across the quad, Y upward and the
            // center is the origin.
            System.Numerics.Vector3 localHit = System.Numerics.Vector3.Transform(hitPoint - quadCenter, System.Numerics.Quaternion.Inverse(overlayRotation));

            float halfWidth = quadWidth * 0.5f;
            float halfHeight = quadHeight * 0.5f;
            if (localHit.X < -halfWidth || localHit.X > halfWidth || localHit.Y < -halfHeight || localHit.Y > halfHeight)
            {
                return false;
            }

            // With quad width 1 and local X 0.25, normalizedX is 0.75 and pixelX is round(0.75 *
            // 1023) = 767 on a 1024 texture.
            float normalizedX = (localHit.X / quadWidth) + 0.5f;
            float normalizedY = (localHit.Y / quadHeight) + 0.5f;
            int textureWidth = Math.Max(1, TextureWidth);
            int textureHeight = Math.Max(1, TextureHeight);
            pixelX = (int)Math.Round(System.Math.Clamp(normalizedX, 0f, 1f) * (textureWidth - 1));
            // Texture rows grow downward, so Y is flipped: local Y 0.25 on a 1 m quad gives
            // normalizedY 0.75 and pixelY round(0.25 * 1023) = 256; uv keeps the unflipped value.
            pixelY = (int)Math.Round((1f - System.Math.Clamp(normalizedY, 0f, 1f)) * (textureHeight - 1));
            uv = new Vector2(normalizedX, normalizedY);
            worldHit = hitPoint;
            return true;
        }

        private static bool TryIntersectControllerRayWithPlane(System.Numerics.Vector3 aimPosition, System.Numerics.Quaternion aimRotation, System.Numerics.Vector3 localForward, System.Numerics.Vector3 quadCenter, System.Numerics.Vector3 planeNormal, out System.Numerics.Vector3 hitPoint)
        {
            System.Numerics.Vector3 worldDirection = System.Numerics.Vector3.Transform(localForward, aimRotation);
            return OpenXRTransformHelpers.TryIntersectRayWithPlane(aimPosition, worldDirection, quadCenter, planeNormal, out hitPoint, requireForwardHit: false);
        }

        /// <summary>
        /// The visible area starts at texture pixel (0, 0), so texture pixels are screen points as
        /// they stand.
        /// </summary>
        private Point GetVisiblePointFromPixel(int pixelX, int pixelY)
        {
            return new Point(pixelX, pixelY);
        }

        /// <summary>
        /// Applies the same rule as DispatchSyntheticMouseMoveIfChanged without its cache: hover
        /// inside with no mode sends the point, leaving sends a move just past the bottom-right
        /// corner with no buttons, and inside during a mode sends nothing.
        /// </summary>
        internal static void RoutePointerHover(
            IScreen? screen,
            int width,
            int height,
            bool pointerInVisibleArea,
            int pixelX,
            int pixelY,
            MouseButtons buttons,
            SteamVRInteractionMode activeMode)
        {
            if (screen == null)
            {
                return;
            }

            if (pointerInVisibleArea && activeMode == SteamVRInteractionMode.None)
            {
                screen.HandleMouseMove(new Point(pixelX, pixelY), buttons);
            }
            else if (!pointerInVisibleArea)
            {
                screen.HandleMouseMove(new Point(width + 1, height + 1), MouseButtons.None);
            }
        }

        /// <summary>
        /// Scores each controller that has a pose and keeps the best one marked active enough; ties
        /// keep the left controller because the comparison is strict, and no qualifying controller
        /// gives InvalidControllerIndex.
        /// </summary>
        private void UpdateActiveController()
        {
            DateTime now = DateTime.UtcNow;
            uint bestIndex = InvalidControllerIndex;
            float bestScore = float.MinValue;

            for (uint index = LeftControllerIndex; index <= RightControllerIndex; index++)
            {
                if (!TryGetControllerPose(index, out System.Numerics.Vector3 aimPosition, out System.Numerics.Quaternion aimRotation, out float trigger, out float grip))
                {
                    controllerStates[index].Reset();
                    continue;
                }

                // Whether a controller is currently active is passed in so the tracker can apply
                // ActiveControllerRetention to it.
                OpenXRControllerActivityState state = controllerStates[index];
                OpenXRControllerActivitySnapshot snapshot = OpenXRControllerActivityTracker.Update(
                    state,
                    aimPosition,
                    aimRotation,
                    trigger,
                    grip,
                    index == activeControllerIndex,
                    now,
                    ActiveControllerRetention,
                    TriggerPressedThreshold,
                    GripActiveThreshold);

                if (snapshot.ActiveEnough && snapshot.Score > bestScore)
                {
                    bestScore = snapshot.Score;
                    bestIndex = index;
                }
            }

            activeControllerIndex = bestIndex;
        }

        /// <summary>
        /// Clears the pointer first so any miss leaves a consistent "no pointer" state, then fills
        /// it from the active controller's ray.
        /// </summary>
        private void UpdatePointerState()
        {
            pointerValid = false;
            pointerInVisibleArea = false;
            pointerInToolbarMargin = false;
            pointerPixelX = -1;
            pointerPixelY = -1;
            pointerButtons = MouseButtons.None;
            pointerUv = Vector2.Zero;
            pointerWorldHit = System.Numerics.Vector3.Zero;

            if (activeControllerIndex != InvalidControllerIndex && TryProjectControllerRay(activeControllerIndex, out int pixelX, out int pixelY, out Vector2 uv, out System.Numerics.Vector3 worldHit))
            {
                pointerValid = true;
                pointerPixelX = pixelX;
                pointerPixelY = pixelY;
                pointerUv = uv;
                pointerWorldHit = worldHit;
                // Rows 0 to Height - 1 are the visible screen; rows Height to TextureHeight - 1
                // are the toolbar strip, so the two flags never hold at once.
                pointerInVisibleArea = pixelX >= 0 && pixelX < Width && pixelY >= 0 && pixelY < Height;
                pointerInToolbarMargin = pixelX >= 0 && pixelX < TextureWidth && pixelY >= Height && pixelY < TextureHeight;
                pointerButtons = GetTriggerPressed(activeControllerIndex) ? MouseButtons.Left : MouseButtons.None;
            }

            // The toolbar gets a move every call, including (-1, -1) on a miss, so its hover state
            // clears when the pointer leaves.
            toolbar?.HandlePointerMove(pointerUv, pointerPixelX, pointerPixelY, pointerInToolbarMargin);
            DispatchSyntheticMouseMoveIfChanged();
        }

        private bool GetTriggerPressed(uint controllerIndex)
        {
            return TryGetControllerPose(controllerIndex, out _, out _, out float trigger, out _) && trigger >= TriggerPressedThreshold;
        }

        /// <summary>
        /// Returns whether pointer state must be recomputed and, through the out value, whether
        /// trigger routing should run; exact changes refresh the pointer, while routing needs a
        /// change beyond the tolerances.
        /// </summary>
        private bool ShouldRefreshPointerInteraction(out bool shouldRouteInteraction)
        {
            // A change of active controller always refreshes and routes, and recaches the sample
            // for the new controller.
            if (activeControllerIndex != lastPointerInteractionControllerIndex)
            {
                CachePointerInteractionSample();
                shouldRouteInteraction = true;
                return true;
            }

            // With no pose, one refresh runs if something was active before; the cache is then
            // cleared and pointerValid becomes false, so later updates return false.
            if (!TryGetControllerInteractionSample(activeControllerIndex, out ControllerInteractionSample currentSample))
            {
                bool wasControllerActive = hasLastPointerInteractionSample || pointerValid;
                CachePointerInteractionSample();
                shouldRouteInteraction = wasControllerActive;
                return wasControllerActive;
            }

            shouldRouteInteraction = !hasLastPointerInteractionSample ||
                HasMeaningfulControllerInteractionChange(lastPointerInteractionSample, currentSample);

            bool didStateChange = !hasLastPointerInteractionSample || lastPointerInteractionSample != currentSample;
            lastPointerInteractionSample = currentSample;
            hasLastPointerInteractionSample = true;
            lastPointerInteractionControllerIndex = activeControllerIndex;
            return didStateChange;
        }

        /// <summary>
        /// Records the active controller's sample, or clears the cache when it has no pose; the
        /// index is recorded either way so the controller-change check stays quiet.
        /// </summary>
        private void CachePointerInteractionSample()
        {
            if (TryGetControllerInteractionSample(activeControllerIndex, out ControllerInteractionSample currentSample))
            {
                lastPointerInteractionSample = currentSample;
                hasLastPointerInteractionSample = true;
                lastPointerInteractionControllerIndex = activeControllerIndex;
                return;
            }

            hasLastPointerInteractionSample = false;
            lastPointerInteractionControllerIndex = activeControllerIndex;
        }

        private bool TryGetControllerInteractionSample(uint controllerIndex, out ControllerInteractionSample sample)
        {
            if (TryGetControllerPose(
                controllerIndex,
                out System.Numerics.Vector3 aimPosition,
                out System.Numerics.Quaternion aimRotation,
                out float trigger,
                out float grip))
            {
                sample = new ControllerInteractionSample(true, aimPosition, aimRotation, trigger, grip);
                return true;
            }

            sample = default;
            return false;
        }

        /// <summary>
        /// Any disconnect, 1.5 mm of movement, 0.01 rad of rotation, or an analog change past its
        /// deadzone or across its threshold counts.
        /// </summary>
        internal static bool HasMeaningfulControllerInteractionChange(
            ControllerInteractionSample previous,
            ControllerInteractionSample current)
        {
            return previous.Connected != current.Connected ||
                System.Numerics.Vector3.Distance(previous.AimPosition, current.AimPosition) >= ControllerInteractionPositionToleranceMeters ||
                QuaternionAngleDelta(previous.AimRotation, current.AimRotation) >= ControllerInteractionRotationToleranceRadians ||
                HasMeaningfulAnalogInteractionChange(previous.Trigger, current.Trigger, ControllerInteractionTriggerDeadzone, TriggerPressedThreshold) ||
                HasMeaningfulAnalogInteractionChange(previous.Grip, current.Grip, ControllerInteractionGripDeadzone, GripActiveThreshold);
        }

        private static bool HasMeaningfulAnalogInteractionChange(float previous, float current, float deadzone, float activationThreshold)
        {
            // Threshold crossing catches small moves at the edge: a trigger going 0.59 to 0.605
            // changes by only 0.015 but crosses 0.6.
            return Math.Abs(current - previous) >= deadzone || CrossedThreshold(previous, current, activationThreshold);
        }

        private static bool CrossedThreshold(float previous, float current, float threshold)
        {
            return (previous < threshold && current >= threshold) || (previous >= threshold && current < threshold);
        }

        private static float QuaternionAngleDelta(System.Numerics.Quaternion previous, System.Numerics.Quaternion current)
        {
            System.Numerics.Quaternion normalizedPrevious = NormalizeOrIdentity(previous);
            System.Numerics.Quaternion normalizedCurrent = NormalizeOrIdentity(current);

            // q and -q are the same rotation, hence the absolute dot; capping at 1 keeps Acos
            // defined when rounding pushes the dot slightly above 1.
            float dot = Math.Abs(System.Numerics.Quaternion.Dot(normalizedPrevious, normalizedCurrent));
            return 2f * MathF.Acos(Math.Min(1f, dot));
        }

        /// <summary>
        /// Sends a synthetic move only when target point, buttons or screen changed since the last
        /// one sent.
        /// </summary>
        private void DispatchSyntheticMouseMoveIfChanged()
        {
            IScreen? targetScreen = CurrentScreen;
            if (targetScreen == null)
            {
                ClearSyntheticMouseMoveCache();
                return;
            }

            int targetPixelX;
            int targetPixelY;
            MouseButtons targetButtons;

            if (pointerInVisibleArea && activeMode == SteamVRInteractionMode.None)
            {
                targetPixelX = pointerPixelX;
                targetPixelY = pointerPixelY;
                targetButtons = pointerButtons;
            }
            else if (!pointerInVisibleArea)
            {
                targetPixelX = Width + 1;
                targetPixelY = Height + 1;
                targetButtons = MouseButtons.None;
            }
            else
            {
                // Inside the visible area during a mode nothing is sent, and the cache is cleared
                // so the next move after the mode is always delivered.
                ClearSyntheticMouseMoveCache();
                return;
            }

            // The screen is compared by reference, so switching screens resends even an identical
            // point.
            if (hasLastSyntheticMouseMove &&
                lastSyntheticMouseMoveX == targetPixelX &&
                lastSyntheticMouseMoveY == targetPixelY &&
                lastSyntheticMouseButtons == targetButtons &&
                ReferenceEquals(lastSyntheticMouseScreen, targetScreen))
            {
                return;
            }

            targetScreen.HandleMouseMove(new Point(targetPixelX, targetPixelY), targetButtons);
            hasLastSyntheticMouseMove = true;
            lastSyntheticMouseMoveX = targetPixelX;
            lastSyntheticMouseMoveY = targetPixelY;
            lastSyntheticMouseButtons = targetButtons;
            lastSyntheticMouseScreen = targetScreen;
        }

        private void ClearSyntheticMouseMoveCache()
        {
            hasLastSyntheticMouseMove = false;
            lastSyntheticMouseMoveX = -1;
            lastSyntheticMouseMoveY = -1;
            lastSyntheticMouseButtons = MouseButtons.None;
            lastSyntheticMouseScreen = null;
        }

        /// <summary>
        /// Per-update controller handling: a pending mode start is completed first, a running grab
        /// gets mode updates only, and otherwise the active controller, pointer, toolbar visibility
        /// and trigger clicks are updated in that order.
        /// </summary>
        private void ProcessControllerInteraction()
        {
            if (pendingInteractionStart)
            {
                CompleteBeginModeInteraction();
                if (pendingInteractionStart)
                {
                    return;
                }
            }

            // During a grab, controller selection is skipped so the capturing controller stays
            // active; UpdateModeInteraction refreshes the pointer itself.
            if (isGrabbing)
            {
                UpdateModeInteraction();
                return;
            }

            UpdateActiveController();
            bool shouldRefreshPointerInteraction = ShouldRefreshPointerInteraction(out bool shouldRouteInteraction);
            if (shouldRefreshPointerInteraction)
            {
                UpdatePointerState();
            }

            toolbar?.UpdateVisibility();

            if (shouldRouteInteraction)
            {
                HandlePointerTriggerRouting();
            }
        }

        /// <summary>
        /// Acts only on trigger edges; the pointer location at each edge decides the target, so
        /// press and release are judged separately.
        /// </summary>
        private void HandlePointerTriggerRouting()
        {
            bool triggerPressed = activeControllerIndex != InvalidControllerIndex && GetTriggerPressed(activeControllerIndex);
            if (triggerPressed && !lastTriggerPressed)
            {
                if (pointerInToolbarMargin)
                {
                    toolbar?.HandlePointerDown(pointerPixelX, pointerPixelY);
                }
                else if (pointerInVisibleArea)
                {
                    CurrentScreen?.HandleMouseDown(MouseButtons.Left, GetVisiblePointFromPixel(pointerPixelX, pointerPixelY));
                }
            }
            else if (!triggerPressed && lastTriggerPressed)
            {
                bool handled = false;
                if (pointerInToolbarMargin)
                {
                    // On release the toolbar gets first claim; the screen receives the mouse-up
                    // only if the toolbar did not handle it and the pointer is in the visible
                    // area.
                    handled = toolbar?.HandlePointerUp(pointerPixelX, pointerPixelY, activeControllerIndex) ?? false;
                }

                if (!handled && pointerInVisibleArea)
                {
                    HandleMouseUp(MouseButtons.Left, GetVisiblePointFromPixel(pointerPixelX, pointerPixelY));
                }
            }

            lastTriggerPressed = triggerPressed;
        }

        /// <summary>
        /// Clears the whole texture to transparent, fills only the visible area with the background
        /// at the overlay opacity, and clips later drawing to that area so screen content cannot
        /// reach the toolbar strip.
        /// </summary>
        internal override void Clear()
        {
            RenderTarget.Clear(transparentColor);
            float backgroundOpacity = GetClampedOpacity(GetTargetTransform());
            if (backgroundOpacity > 0.0f)
            {
                // The brush is rebuilt whenever its opacity differs from the clamped value,
                // compared exactly.
                if (backgroundBrush == null || backgroundBrush.IsDisposed || backgroundBrush.Opacity != backgroundOpacity)
                {
                    backgroundBrush?.Dispose();
                    backgroundBrush = CreateBrush(EliteColors.Background, backgroundOpacity);
                }

                RenderTarget.FillRectangle(
                    new RectangleF(0f, 0f, Width, Height),
                    backgroundBrush);
            }
            RenderTarget.PushAxisAlignedClip(
                new RectangleF(0f, 0f, Width, Height),
                SharpDX.Direct2D1.AntialiasMode.PerPrimitive);
        }

        /// <summary>
        /// Draws toolbar and cursor over the finished screen content, then publishes: throttle or
        /// slot shortage turns into a heartbeat, otherwise the frame is copied into a slot, its
        /// fence signaled, and metadata written; slot values are promoted only after that write
        /// succeeds.
        /// </summary>
        protected override void EndDrawing(long ticks)
        {
            if (!IsAvailable)
            {
                return;
            }

            if (localTexture == null || RenderTarget == null)
            {
                return;
            }

            try
            {
                // This separate draw pass runs without the visible-area clip pushed in Clear, so
                // the toolbar and cursor can reach the toolbar strip.
                RenderTarget.BeginDraw();
                try
                {
                    if (toolbar?.ShowToolbar ?? false)
                    {
                        toolbar.DrawContent();
                    }
                    DrawControllerCursor();
                }
                finally
                {
                    RenderTarget.EndDraw();
                }

                // While the consumer has not consumed the last fresh frame, no slot is touched;
                // only a heartbeat goes out every 2.5 seconds so the consumer still sees the
                // producer alive.
                if (ShouldThrottleFreshFramePublication(
                    lastConsumerConnected,
                    lastFreshPublishedSequence,
                    lastConsumedPublishSequence))
                {
                    DateTime heartbeatNowUtc = DateTime.UtcNow;
                    if (ShouldRefreshHostHeartbeatAfterSkippedPublication(lastHostHeartbeatRefreshUtc, heartbeatNowUtc))
                    {
                        lastHostHeartbeatRefreshUtc = heartbeatNowUtc;
                        PublishRecoveryMetadataWithTiming(
                            GetTargetTransform()?.IsEnabled ?? false,
                            "ConsumerFramePending");
                    }
                    return;
                }

                bool hasMainPublishSlot = TryGetMainPublishSlot(out OpenXRMainFrameSlot? mainPublishSlot, out int mainPublishSlotIndex);
                if (!hasMainPublishSlot)
                {
                    DateTime heartbeatNowUtc = DateTime.UtcNow;
                    if (ShouldRefreshHostHeartbeatAfterSkippedPublication(lastHostHeartbeatRefreshUtc, heartbeatNowUtc))
                    {
                        lastHostHeartbeatRefreshUtc = heartbeatNowUtc;
                        PublishRecoveryMetadataWithTiming(
                            GetTargetTransform()?.IsEnabled ?? false,
                            "NoReusableMainFrameSlot");
                    }
                    return;
                }

                // A slot missing either fence or its handles, or a missing DeviceContext4, cannot
                // be announced safely, so a recovery write goes out instead.
                if (mainPublishSlot.SharedFence == null || d3dDeviceContext4 == null ||
                    mainPublishSlot.SharedFenceHandle == IntPtr.Zero || mainPublishSlot.ReleaseFence == null ||
                    mainPublishSlot.ReleaseFenceHandle == IntPtr.Zero)
                {
                    PublishRecoveryMetadataWithTiming(
                        GetTargetTransform()?.IsEnabled ?? false,
                        "SharedFenceUnavailable");
                    return;
                }

                // Keeps nextReleaseFenceValue within the long range that the release fence's
                // CompletedValue reports.
                if (mainPublishSlot.ReleaseFenceValue >= long.MaxValue)
                {
                    PublishRecoveryMetadataWithTiming(
                        GetTargetTransform()?.IsEnabled ?? false,
                        "ReleaseFenceValueExhausted");
                    return;
                }

                SharpDX.Direct3D11.DeviceContext context = d3dDevice!.ImmediateContext;
                // The local texture holds the rendered frame; copying it into the slot leaves the
                // local texture free for the next frame.
                context.CopyResource(localTexture, mainPublishSlot.SharedTexture);

                // Example: CurrentFenceValue 4 and ReleaseFenceValue 4 give a signal of 5 and an
                // announced release value of 5; after success the slot is not reusable until its
                // release fence reaches 5.
                ulong nextReleaseFenceValue = mainPublishSlot.ReleaseFenceValue + 1;
                ulong nextPublishedFenceValue = mainPublishSlot.CurrentFenceValue + 1;
                d3dDeviceContext4.Signal(mainPublishSlot.SharedFence, (long)nextPublishedFenceValue);
                // Flushing submits the copy and the signal so the consumer's wait can complete.
                context.Flush();
                // CurrentFenceValue moves even if the metadata write fails, so the next signal on
                // this slot always uses a larger value.
                mainPublishSlot.CurrentFenceValue = nextPublishedFenceValue;

                OverlaySharedMemoryWriteResult metadataWriteResult = PublishMetadata(
                    GetTargetTransform().IsEnabled,
                    hostConnected: true,
                    advanceFrameCounter: true,
                    publishedMainSlotIndex: mainPublishSlotIndex,
                    publishedMainSlotFenceValue: nextPublishedFenceValue,
                    out PublicationAttempt attempt,
                    publishedMainSlotReleaseFenceValue: nextReleaseFenceValue);

                // Give the native reader one immediate chance to catch an abandoned or slow metadata-mutex
                // window. Do not promote the release or shared fence values yet: this retry is part of the
                // same acknowledgement boundary for the frame just copied into mainPublishSlot.
                bool retriedFreshMetadataWrite = false;
                if (ShouldRetryFreshMetadataWrite(metadataWriteResult))
                {
                    retriedFreshMetadataWrite = true;
                    OverlaySharedMemoryWriteResult retryResult = PublishMetadata(
                        GetTargetTransform().IsEnabled,
                        hostConnected: true,
                        advanceFrameCounter: true,
                        publishedMainSlotIndex: mainPublishSlotIndex,
                        publishedMainSlotFenceValue: nextPublishedFenceValue,
                        out attempt,
                        publishedMainSlotReleaseFenceValue: nextReleaseFenceValue);
                    // The retry's attempt replaces the first one, and attempt counts are summed
                    // for diagnostics.
                    metadataWriteResult = retryResult.WithAttemptCount(
                        metadataWriteResult.AttemptCount + retryResult.AttemptCount);
                }

                // On failure the slot keeps its previous published values and sequence, so it
                // stays reusable and the copied frame is overwritten next time.
                if (!metadataWriteResult.Succeeded)
                {
                    return;
                }

                // Promotion order matters: fence values and sequence are set together so
                // TryGetMainPublishSlot and later metadata see a consistent slot.
                mainPublishSlot.PublishedFenceValue = nextPublishedFenceValue;
                mainPublishSlot.ReleaseFenceValue = nextReleaseFenceValue;
                mainPublishSlot.LastPublishedSequence = attempt.Sequence;
                // Records the fresh sequence that the throttle check compares with the consumer's
                // consumed sequence.
                RecordSuccessfulPublicationSequence(attempt, isFreshPublication: true);
            }
            catch (Exception)
            {
                // Any exception in the publish path falls back to a recovery write so the consumer
                // still gets current pose and heartbeat.
                PublishRecoveryMetadataWithTiming(
                    GetTargetTransform()?.IsEnabled ?? false,
                    "EndDrawingException");
            }
        }

        /// <summary>
        /// Ignores whether the recovery write succeeded; EndDrawing has no further fallback beyond
        /// the next frame.
        /// </summary>
        private void PublishRecoveryMetadataWithTiming(bool visible, string reason)
        {
            _ = PublishRecoveryMetadata(visible, reason);
        }

        /// <summary>
        /// A new session needs a connected consumer with a non-zero generation and a changed
        /// process id or generation; process 100 generation 3 after 100 generation 2 counts,
        /// generation 0 never does.
        /// </summary>
        internal static bool IsNewConsumerSession(
            bool consumerConnected,
            uint consumerProcessId,
            uint consumerSessionGeneration,
            uint previousConsumerProcessId,
            uint previousConsumerSessionGeneration)
        {
            return consumerConnected &&
                consumerSessionGeneration != 0 &&
                (consumerProcessId != previousConsumerProcessId ||
                    consumerSessionGeneration != previousConsumerSessionGeneration);
        }

        /// <summary>
        /// Order matters: consumer state (which may rebuild resources) is settled before controller
        /// input is applied, and EnsureRenderTarget runs last; readiness is reported only when both
        /// the render target and the local texture exist.
        /// </summary>
        protected override bool UpdateLogic(long ticks)
        {
            if (sharedMemory != null && sharedMemory.ReadInput(out InputData input))
            {
                UpdateConsumerState(input, allowResourceReset: true);
                ApplyControllerInput(input);
            }

            ProcessControllerInteraction();
            EnsureRenderTarget();

            return RenderTarget != null && localTexture != null;
        }

        /// <summary>
        /// Tracks consumer connection and session, may rebind to the consumer's adapter, and resets
        /// input on disconnect or session change; a new session is accepted once resources match
        /// it.
        /// </summary>
        private void UpdateConsumerState(InputData input, bool allowResourceReset)
        {
            uint previousProcessId = lastConsumerProcessId;
            uint previousSessionGeneration = lastConsumerSessionGeneration;
            bool consumerConnected = input.ConsumerConnected != 0;
            bool isNewSession = IsNewConsumerSession(
                consumerConnected,
                input.ConsumerProcessId,
                input.ConsumerSessionGeneration,
                previousProcessId,
                previousSessionGeneration);

            lastConsumerConnected = consumerConnected;
            lastConsumerHeartbeatCounter = input.ConsumerHeartbeatCounter;
            // The consumer's consumed sequence is what ShouldThrottleFreshFramePublication
            // compares against.
            lastConsumedPublishSequence = input.LastConsumedPublishSequence;

            if (!consumerConnected)
            {
                lastConsumerProcessId = input.ConsumerProcessId;
                // Generation 0 on disconnect makes any reconnection count as a new session, even
                // with the same generation as before.
                lastConsumerSessionGeneration = 0;
                nextConsumerSessionResetAttemptUtc = DateTime.MinValue;
                ResetControllerInputState();
                lastInputFrameCounter = 0;
                return;
            }

            // Rebinding is attempted on every connected read; the method itself throttles and
            // returns false when the adapters already match.
            bool adapterRebound = TryRebindToConsumerAdapter(input.ConsumerAdapterLuid);

            if (isNewSession)
            {
                ResetControllerInputState();
                lastInputFrameCounter = 0;

                // A session is accepted at once after a rebind or when resets are not allowed;
                // otherwise textures are rebuilt at the current size, at most every 2 seconds, and
                // the session is accepted only if the generation actually changed.
                if (adapterRebound)
                {
                    lastConsumerProcessId = input.ConsumerProcessId;
                    lastConsumerSessionGeneration = input.ConsumerSessionGeneration;
                    nextConsumerSessionResetAttemptUtc = DateTime.MinValue;
                }
                else if (!allowResourceReset)
                {
                    lastConsumerProcessId = input.ConsumerProcessId;
                    lastConsumerSessionGeneration = input.ConsumerSessionGeneration;
                    nextConsumerSessionResetAttemptUtc = DateTime.MinValue;
                }
                else
                {
                    DateTime now = DateTime.UtcNow;
                    if (now >= nextConsumerSessionResetAttemptUtc)
                    {
                        nextConsumerSessionResetAttemptUtc = now + ConsumerSessionResetRetryInterval;
                        uint generationBeforeReset = resourceGeneration;
                        ResizeTextures(Width, Height);
                        if (resourceGeneration != generationBeforeReset)
                        {
                            lastConsumerProcessId = input.ConsumerProcessId;
                            lastConsumerSessionGeneration = input.ConsumerSessionGeneration;
                            nextConsumerSessionResetAttemptUtc = DateTime.MinValue;
                        }
                    }
                }

                // A session not yet accepted stays "new", so later reads keep retrying the
                // rebuild.
                return;
            }

            lastConsumerProcessId = input.ConsumerProcessId;
            lastConsumerSessionGeneration = input.ConsumerSessionGeneration;
        }

        /// <summary>
        /// Copies the latest input into the public properties and the shared input surface; input
        /// with an unchanged frame counter is ignored, compared by equality so a wrapped counter
        /// still applies.
        /// </summary>
        private void ApplyControllerInput(InputData input)
        {
            if (input.ConsumerConnected == 0 || input.InputFrameCounter == lastInputFrameCounter)
            {
                return;
            }

            lastInputFrameCounter = input.InputFrameCounter;
            RightControllerConnected = input.RightConnected != 0;
            RightAimPosition = new System.Numerics.Vector3(input.RightAimPosX, input.RightAimPosY, input.RightAimPosZ);
            RightAimRotation = new System.Numerics.Quaternion(input.RightAimRotX, input.RightAimRotY, input.RightAimRotZ, input.RightAimRotW);
            RightTrigger = input.RightTrigger;
            RightGrip = input.RightGrip;
            RightThumbstickX = input.RightThumbstickX;
            RightThumbstickY = input.RightThumbstickY;
            LeftControllerConnected = input.LeftConnected != 0;
            LeftAimPosition = new System.Numerics.Vector3(input.LeftAimPosX, input.LeftAimPosY, input.LeftAimPosZ);
            LeftAimRotation = new System.Numerics.Quaternion(input.LeftAimRotX, input.LeftAimRotY, input.LeftAimRotZ, input.LeftAimRotW);
            LeftTrigger = input.LeftTrigger;
            LeftGrip = input.LeftGrip;
            LeftThumbstickX = input.LeftThumbstickX;
            LeftThumbstickY = input.LeftThumbstickY;

            RightThumbUp = input.RightThumbUp != 0;
            RightThumbDown = input.RightThumbDown != 0;
            RightThumbLeft = input.RightThumbLeft != 0;
            RightThumbRight = input.RightThumbRight != 0;
            RightTriggerButton = input.RightTriggerButton != 0;
            RightGrabButton = input.RightGrabButton != 0;
            RightAButton = input.RightAButton != 0;
            RightBButton = input.RightBButton != 0;

            LeftThumbUp = input.LeftThumbUp != 0;
            LeftThumbDown = input.LeftThumbDown != 0;
            LeftThumbLeft = input.LeftThumbLeft != 0;
            LeftThumbRight = input.LeftThumbRight != 0;
            LeftTriggerButton = input.LeftTriggerButton != 0;
            LeftGrabButton = input.LeftGrabButton != 0;
            LeftXButton = input.LeftXButton != 0;
            LeftYButton = input.LeftYButton != 0;

            PublishControllerButtonSnapshots(input);
        }

        /// <summary>
        /// Turns analog thumbstick values into directional presses: Y at or above 0.5 is up, at or
        /// below -0.5 down, X at or below -0.5 left, at or above 0.5 right; (0.6, -0.7) sets both
        /// down and right.
        /// </summary>
        internal static EliteG19s.Input.OpenXRControllerButtonSnapshot CreateControllerButtonSnapshot(
            InputData input,
            EliteG19s.Input.OpenXRControllerHand hand)
        {
            float thumbstickX = hand == EliteG19s.Input.OpenXRControllerHand.Left ? input.LeftThumbstickX : input.RightThumbstickX;
            float thumbstickY = hand == EliteG19s.Input.OpenXRControllerHand.Left ? input.LeftThumbstickY : input.RightThumbstickY;

            // The right hand reports A and B where the left reports X and Y.
            return hand != EliteG19s.Input.OpenXRControllerHand.Left
                ? new EliteG19s.Input.OpenXRControllerButtonSnapshot(
                    thumbstickY >= ThumbstickDirectionThreshold,
                    thumbstickY <= -ThumbstickDirectionThreshold,
                    thumbstickX <= -ThumbstickDirectionThreshold,
                    thumbstickX >= ThumbstickDirectionThreshold,
                    input.RightTriggerButton != 0,
                    input.RightGrabButton != 0,
                    input.RightAButton != 0,
                    input.RightBButton != 0,
                    input.RightTrigger,
                    input.RightGrip)
                : new EliteG19s.Input.OpenXRControllerButtonSnapshot(
                    thumbstickY >= ThumbstickDirectionThreshold,
                    thumbstickY <= -ThumbstickDirectionThreshold,
                    thumbstickX <= -ThumbstickDirectionThreshold,
                    thumbstickX >= ThumbstickDirectionThreshold,
                    input.LeftTriggerButton != 0,
                    input.LeftGrabButton != 0,
                    input.LeftXButton != 0,
                    input.LeftYButton != 0,
                    input.LeftTrigger,
                    input.LeftGrip);
        }

        private void PublishControllerButtonSnapshots(InputData input)
        {
            openXRControllerInputSurface.ApplySnapshot(
                EliteG19s.Input.OpenXRControllerHand.Right,
                CreateControllerButtonSnapshot(input, EliteG19s.Input.OpenXRControllerHand.Right));
            openXRControllerInputSurface.ApplySnapshot(
                EliteG19s.Input.OpenXRControllerHand.Left,
                CreateControllerButtonSnapshot(input, EliteG19s.Input.OpenXRControllerHand.Left));
        }

        /// <summary>
        /// Same as the read in UpdateLogic but with resource resets disallowed, so a new session is
        /// accepted without rebuilding textures.
        /// </summary>
        private void ReadControllerInput()
        {
            if (this.sharedMemory == null)
            {
                return;
            }

            if (this.sharedMemory.ReadInput(out InputData input))
            {
                UpdateConsumerState(input, allowResourceReset: false);
                ApplyControllerInput(input);
            }
        }

        /// <summary>
        /// Draws a ring with a crosshair reaching 4 px beyond it; at pixel (100, 50) with size 6
        /// the horizontal line runs from 90 to 110, and the ring grows to 8 in the toolbar strip.
        /// </summary>
        private void DrawControllerCursor()
        {
            if (!pointerValid || RenderTarget == null || activeControllerIndex == InvalidControllerIndex)
            {
                return;
            }

            // Created lazily because render-target recreation drops the brush.
            if (controllerCursorBrush == null)
            {
                controllerCursorBrush = CreateBrush(EliteColors.Orange);
            }

            float size = pointerInToolbarMargin ? 8f : 6f;
            SharpDX.Direct2D1.Ellipse cursorDot = new SharpDX.Direct2D1.Ellipse(new RawVector2(pointerPixelX, pointerPixelY), size, size);
            RenderTarget.DrawEllipse(cursorDot, controllerCursorBrush, 2f);
            RenderTarget.DrawLine(
                new RawVector2(pointerPixelX - size - 4, pointerPixelY),
                new RawVector2(pointerPixelX + size + 4, pointerPixelY),
                controllerCursorBrush,
                1f);
            RenderTarget.DrawLine(
                new RawVector2(pointerPixelX, pointerPixelY - size - 4),
                new RawVector2(pointerPixelX, pointerPixelY + size + 4),
                controllerCursorBrush,
                1f);
        }

        /// <summary>
        /// Moves all GPU resources to the consumer's adapter when the LUIDs differ; returns true
        /// when the swap happened, even if the render target could not yet be created.
        /// </summary>
        private bool TryRebindToConsumerAdapter(ulong consumerAdapterLuid)
        {
            // Nothing to do when either LUID is 0 or they match; a match also clears the retry
            // timer so a later mismatch is tried at once.
            if (consumerAdapterLuid == 0 || producerAdapterLuid == 0 || consumerAdapterLuid == producerAdapterLuid)
            {
                if (consumerAdapterLuid == producerAdapterLuid)
                {
                    nextAdapterRebindAttemptUtc = DateTime.MinValue;
                }

                return false;
            }

            DateTime now = DateTime.UtcNow;
            if (now < nextAdapterRebindAttemptUtc)
            {
                return false;
            }

            // The retry time is set before trying, so a failed or throwing attempt also waits 2
            // seconds.
            nextAdapterRebindAttemptUtc = now + AdapterRebindRetryInterval;

            OpenXRResourceSet? newSet = null;
            try
            {
                // The new set is built outside renderLock so rendering is not blocked during
                // device creation.
                if (!TryCreateResourceSet(consumerAdapterLuid, out newSet))
                {
                    PublishRecoveryMetadata(CurrentTransform?.IsEnabled ?? false, "AdapterRebindCreateResourceSetFailed");
                    return false;
                }

                lock (renderLock)
                {
                    // Rechecked under the lock because the adapter may have changed while the new
                    // set was being built.
                    if (consumerAdapterLuid == 0 || consumerAdapterLuid == producerAdapterLuid)
                    {
                        return false;
                    }

                    // Brushes and icons depend on the old render target and device, so they are
                    // released before the old set is detached and disposed.
                    using (BeginRenderTargetRecreation())
                    {
                        backgroundBrush?.Dispose();
                        backgroundBrush = null;
                        Icons?.Dispose();
                        Icons = null;
                        ClearBrushes();

                        OpenXRResourceSet oldSet = DetachCurrentResourceSet();

                        try
                        {
                            // After adoption newSet is nulled so the outer finally does not
                            // dispose objects now in use.
                            AdoptResourceSet(newSet);
                            newSet = null;
                            // The generation is bumped before the recovery write so the consumer
                            // sees the new generation together with the new handles.
                            IncrementResourceGeneration();
                            PublishRecoveryMetadata(CurrentTransform?.IsEnabled ?? false, "AdapterRebindResourceGenerationChanged");

                            RenderTarget = CreateRenderTarget();
                            if (RenderTarget == null)
                            {
                                PublishRecoveryMetadata(CurrentTransform?.IsEnabled ?? false, "AdapterRebindRenderTargetNull");
                                // The swap stands even without a render target; EnsureRenderTarget
                                // retries on later updates.
                                return true;
                            }

                            RecreateRenderTargetDependentResources();
                            waypointLayer?.TryEnsureResources(d3dDevice);
                            PublishRecoveryMetadata(CurrentTransform?.IsEnabled ?? false, "AdapterRebindRenderTargetReady");
                            nextAdapterRebindAttemptUtc = DateTime.MinValue;
                            nextRenderTargetRetryUtc = DateTime.MinValue;
                            return true;
                        }
                        finally
                        {
                            // The old set is disposed whatever happens after detaching, so its
                            // objects never outlive the swap.
                            oldSet.Dispose();
                        }
                    }
                }
            }
            catch (Exception)
            {
                PublishRecoveryMetadata(CurrentTransform?.IsEnabled ?? false, "AdapterRebindException");
            }
            finally
            {
                newSet?.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Retries render-target creation at most every 2 seconds while it is missing, publishing a
        /// pending recovery write on every call until it exists.
        /// </summary>
        private void EnsureRenderTarget()
        {
            if (RenderTarget != null)
            {
                return;
            }

            PublishRecoveryMetadata(GetTargetTransform()?.IsEnabled ?? false, "EnsureRenderTargetPending");

            if (d2d1Device == null || localTexture == null)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (now < nextRenderTargetRetryUtc)
            {
                return;
            }

            nextRenderTargetRetryUtc = now + RenderTargetRetryInterval;
            lock (renderLock)
            {
                // Checked again under the lock since another path may have created the render
                // target or removed the device in the meantime.
                if (RenderTarget != null || d2d1Device == null || localTexture == null)
                {
                    return;
                }

                try
                {
                    RenderTarget = CreateRenderTarget();
                    if (RenderTarget == null)
                    {
                        PublishRecoveryMetadata(GetTargetTransform()?.IsEnabled ?? false, "RenderTargetRetryCreateNull");
                        return;
                    }

                    RecreateRenderTargetDependentResources();
                    nextRenderTargetRetryUtc = DateTime.MinValue;
                    PublishRecoveryMetadata(GetTargetTransform()?.IsEnabled ?? false, "RenderTargetRetrySucceeded");
                }
                catch (Exception)
                {
                    PublishRecoveryMetadata(GetTargetTransform()?.IsEnabled ?? false, "RenderTargetRetryException");
                }
            }
        }

        /// <summary>
        /// Rebuilds everything tied to the render target in order: release old brushes and icons,
        /// clear caches, create default brushes and icons, then tell the toolbar and screens and
        /// reset layout.
        /// </summary>
        private void RecreateRenderTargetDependentResources()
        {
            using (BeginRenderTargetRecreation())
            {
                backgroundBrush?.Dispose();
                backgroundBrush = null;
                controllerCursorBrush?.Dispose();
                controllerCursorBrush = null;
                Icons?.Dispose();
                Icons = null;
                ClearBitmapCaches();
                ClearBrushes();
                CreateDefaultBrushes();
                Icons = new Icons(this);

                toolbar?.NotifyRenderTargetRecreated();
                NotifyScreensRenderTargetRecreated();
                ResetScreens();
                InvalidateLayout();
            }
        }

        /// <summary>
        /// Skips 0 on wraparound: uint.MaxValue + 1 becomes 0 and is moved to 1.
        /// </summary>
        private void IncrementResourceGeneration()
        {
            resourceGeneration++;
            if (resourceGeneration == 0)
            {
                resourceGeneration = 1;
            }

            // Publish sequences from the previous resource set are not comparable with the new one,
            // so clear the acknowledgement boundary.
            lastFreshPublishedSequence = 0;
        }

        /// <summary>
        /// Clears all controller input, activity tracking, pointer and mode state; a running mode
        /// stops here without committing its transform or notifying the toolbar.
        /// </summary>
        private void ResetControllerInputState()
        {
            RightControllerConnected = false;
            RightAimPosition = default;
            RightAimRotation = System.Numerics.Quaternion.Identity;
            RightTrigger = 0;
            RightGrip = 0;
            RightThumbstickX = 0;
            RightThumbstickY = 0;
            LeftControllerConnected = false;
            LeftAimPosition = default;
            LeftAimRotation = System.Numerics.Quaternion.Identity;
            LeftTrigger = 0;
            LeftGrip = 0;
            LeftThumbstickX = 0;
            LeftThumbstickY = 0;
            RightThumbUp = RightThumbDown = RightThumbLeft = RightThumbRight = false;
            RightTriggerButton = RightGrabButton = RightAButton = RightBButton = false;
            LeftThumbUp = LeftThumbDown = LeftThumbLeft = LeftThumbRight = false;
            LeftTriggerButton = LeftGrabButton = LeftXButton = LeftYButton = false;
            openXRControllerInputSurface.ResetAll();

            foreach (OpenXRControllerActivityState state in controllerStates)
            {
                state.Reset();
            }

            activeControllerIndex = InvalidControllerIndex;
            isGrabbing = false;
            activeMode = SteamVRInteractionMode.None;
            pendingInteractionStart = false;
            pendingInteractionControllerIndex = InvalidControllerIndex;
            lastTriggerPressed = false;
            triggerPressSeen = false;
            hasLastPointerInteractionSample = false;
            lastPointerInteractionControllerIndex = InvalidControllerIndex;
            pointerValid = false;
            pointerInVisibleArea = false;
            pointerInToolbarMargin = false;
            pointerPixelX = -1;
            pointerPixelY = -1;
            ClearSyntheticMouseMoveCache();
            // A move to (-1, -1) outside both areas clears the toolbar's hover state.
            toolbar?.HandlePointerMove(Vector2.Zero, -1, -1, false);
        }

        /// <summary>
        /// Only records the request; the pose is captured on the next ProcessControllerInteraction
        /// through CompleteBeginModeInteraction.
        /// </summary>
        private void BeginModeInteraction(SteamVRInteractionMode mode, uint controllerIndex = InvalidControllerIndex)
        {
            activeMode = mode;
            pendingInteractionStart = true;
            pendingInteractionControllerIndex = controllerIndex;
            lastTriggerPressed = false;
            triggerPressSeen = false;
            toolbar?.NotifyModeStarted();
        }

        /// <summary>
        /// Captures the starting pose from the requested controller, else the current active one,
        /// else a freshly chosen one; with no pose at all the mode ends.
        /// </summary>
        private void CompleteBeginModeInteraction()
        {
            uint captureControllerIndex = pendingInteractionControllerIndex;
            if (!TryGetControllerPose(captureControllerIndex, out System.Numerics.Vector3 aimPosition, out System.Numerics.Quaternion aimRotation, out _, out _))
            {
                uint fallbackControllerIndex = activeControllerIndex;
                bool fallbackPoseAvailable = fallbackControllerIndex != captureControllerIndex &&
                    TryGetControllerPose(fallbackControllerIndex, out aimPosition, out aimRotation, out _, out _);

                if (!fallbackPoseAvailable)
                {
                    UpdateActiveController();
                    fallbackControllerIndex = activeControllerIndex;
                    fallbackPoseAvailable = TryGetControllerPose(fallbackControllerIndex, out aimPosition, out aimRotation, out _, out _);
                }

                if (!fallbackPoseAvailable)
                {
                    EndModeInteraction();
                    return;
                }

                captureControllerIndex = fallbackControllerIndex;
            }

            pendingInteractionStart = false;
            pendingInteractionControllerIndex = InvalidControllerIndex;
            activeControllerIndex = captureControllerIndex;
            StartGrabbingWithPose(captureControllerIndex, aimPosition, aimRotation);
        }

        /// <summary>
        /// Stores every start value the modes compute from, so each update applies a total delta
        /// since grab start rather than adding to the previous update.
        /// </summary>
        private void StartGrabbingWithPose(uint controllerIndex, System.Numerics.Vector3 position, System.Numerics.Quaternion rotation)
        {
            EliteG19s.Options.OverlayTransform transform = GetTargetTransform();
            isGrabbing = true;
            activeControllerIndex = controllerIndex;
            grabStartControllerPosition = position;
            grabStartControllerRotation = NormalizeOrIdentity(rotation);
            grabStartOverlayVisibleCenter = ToNumericsVector3(transform.Position);
            grabStartOverlayRotation = CreateOverlayRotation(transform);
            grabStartWidthMeters = transform.WidthMeters;
            grabStartOpacity = GetClampedOpacity(transform);
            grabStartOptionsRotation = transform.Rotation;
            smoothedDeltaRadius = 0.0f;
            
            // Calculate spherical coordinates relative to fixed head position
            System.Numerics.Vector3 headPosition = GetHeadPosition();
            // The overlay's distance from the fixed head at grab start is the orbit radius later
            // passed to the solver.
            var spherical = OpenXRTransformHelpers.CartesianToSpherical(grabStartOverlayVisibleCenter - headPosition);
            grabStartOverlaySpherical = new System.Numerics.Vector3(spherical.r, spherical.theta, spherical.phi);
            
            // Calculate relative rotation for face-user-rotate-back
            System.Numerics.Quaternion userFacingRotation = OpenXRTransformHelpers.LookRotation(
                headPosition - grabStartOverlayVisibleCenter,
                System.Numerics.Vector3.UnitY);
            // Stored so the overlay can keep its rotation relative to a head-facing pose when the
            // solver moves it.
            grabRelativeRotation = NormalizeOrIdentity(System.Numerics.Quaternion.Inverse(userFacingRotation) * grabStartOverlayRotation);
            
            // Calculate anchor point for orbit mode
            hasGrabAnchor = false;
            try
            {
                GetPublishedQuadPose(transform, out System.Numerics.Vector3 quadCenter, out System.Numerics.Quaternion overlayRotation, out float quadWidth, out float quadHeight);
                // The anchor is measured from the quad center, toolbar strip included;
                // ApplyOrbitDelta shifts it to the visible center.
                grabAnchorLocal = OverlayUvToLocalPoint(pendingGrabAnchorUV, quadWidth, quadHeight);
                System.Numerics.Vector3 anchorWorld = quadCenter + System.Numerics.Vector3.Transform(grabAnchorLocal, overlayRotation);
                System.Numerics.Vector3 grabLocal = anchorWorld - position;
                // A controller within about 1 mm of the anchor gives no usable direction, leaving
                // no anchor, and orbit mode then ends on its first update.
                if (grabLocal.LengthSquared() > 1e-6f)
                {
                    grabLocal = System.Numerics.Vector3.Normalize(grabLocal);
                    // Expressing the ray in the controller's start frame lets the solver rotate it
                    // with the controller later.
                    grabInitialControllerLocalRay = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Transform(grabLocal, System.Numerics.Quaternion.Inverse(grabStartControllerRotation)));
                    hasGrabAnchor = true;
                }
            }
            catch (Exception)
            {
                // Fallback
                hasGrabAnchor = false;
            }
        }

        /// <summary>
        /// Ends the mode when the controller loses its pose or after a press-then-release of the
        /// trigger; otherwise applies the mode and moves the pointer with the overlay.
        /// </summary>
        private void UpdateModeInteraction()
        {
            if (activeControllerIndex == InvalidControllerIndex || !TryGetControllerPose(activeControllerIndex, out System.Numerics.Vector3 aimPosition, out System.Numerics.Quaternion aimRotation, out float trigger, out _))
            {
                EndModeInteraction();
                return;
            }

            bool triggerPressed = trigger >= TriggerPressedThreshold;
            if (triggerPressed && !lastTriggerPressed)
            {
                triggerPressSeen = true;
            }
            else if (!triggerPressed && lastTriggerPressed && triggerPressSeen)
            {
                EndModeInteraction();
                lastTriggerPressed = false;
                triggerPressSeen = false;
                return;
            }

            lastTriggerPressed = triggerPressed;
            ApplyModeInput(activeMode, aimPosition, aimRotation);
            UpdatePointerState();
        }

        /// <summary>
        /// Clears mode state and tells the toolbar; outside monitor mode the edited transform is
        /// handed to the overlay sink, so monitor-mode edits are never committed.
        /// </summary>
        private void EndModeInteraction()
        {
            activeMode = SteamVRInteractionMode.None;
            isGrabbing = false;
            pendingInteractionStart = false;
            pendingInteractionControllerIndex = InvalidControllerIndex;
            triggerPressSeen = false;
            lastTriggerPressed = false;
            toolbar?.NotifyModeEnded();
            if (!isMonitorMode)
            {
                (ScreenManager.VrOverlay as IVrOverlayInteractionSink)?.CommitInteractiveTransform(CurrentTransform);
            }
        }

        /// <summary>
        /// Modes not listed, None included, change nothing.
        /// </summary>
        private void ApplyModeInput(SteamVRInteractionMode mode, System.Numerics.Vector3 currentPosition, System.Numerics.Quaternion currentRotation)
        {
            switch (mode)
            {
                case SteamVRInteractionMode.Orbit:
                    ApplyOrbitDelta(currentPosition, currentRotation);
                    break;
                case SteamVRInteractionMode.Opacity:
                    ApplyOpacityDelta(currentPosition);
                    break;
                case SteamVRInteractionMode.Size:
                    ApplySizeDelta(currentPosition);
                    break;
                case SteamVRInteractionMode.TiltVertical:
                    ApplyRotationPitch(currentPosition);
                    break;
                case SteamVRInteractionMode.Rotate:
                    ApplyRotationRoll(currentPosition);
                    break;
                case SteamVRInteractionMode.TiltHorizontal:
                    ApplyRotationYaw(currentPosition);
                    break;
            }
        }

        /// <summary>
        /// Computes a smoothed lateral angle delta between the current controller position and the
        /// grab-start position, both measured in the horizontal plane around the fixed head. Shared by
        /// the size, opacity and rotation modes so they all respond to the same motion.
        /// </summary>
        private float ComputeLateralDelta(System.Numerics.Vector3 currentControllerPosition)
        {
            System.Numerics.Vector3 headPosition = GetHeadPosition();
            var startSpherical = OpenXRTransformHelpers.CartesianToSpherical(grabStartControllerPosition - headPosition);
            var currentSpherical = OpenXRTransformHelpers.CartesianToSpherical(currentControllerPosition - headPosition);

            // Wrap the lateral delta so crossing the angle seam does not snap and negate the accumulated delta.
            float rawDelta = -OpenXRTransformHelpers.WrapAngle(currentSpherical.theta - startSpherical.theta) * LateralSensitivity;
            // Raw deltas under 0.02 (about 0.0133 rad of sweep before sensitivity) count as zero,
            // so the filter decays toward 0 by a factor of 0.7 per update while the controller
            // rests.
            if (System.Math.Abs(rawDelta) < 0.02f)
            {
                rawDelta = 0.0f;
            }

            // Example: a raw delta of -0.15 gives -0.045 on the first update and -0.0765 on the
            // second.
            smoothedDeltaRadius = radialSmoothing * smoothedDeltaRadius + (1f - radialSmoothing) * rawDelta;
            return smoothedDeltaRadius;
        }

        /// <summary>
        /// Maps a rotation adjustment mode to its signed lateral controller delta.
        /// </summary>
        internal static float GetControllerRotationLateralDelta(SteamVRInteractionMode mode, float lateralDelta)
        {
            // Rotate flips the sign; TiltVertical and TiltHorizontal keep it; any other mode
            // throws.
            return mode switch
            {
                SteamVRInteractionMode.TiltVertical => lateralDelta,
                SteamVRInteractionMode.Rotate => -lateralDelta,
                SteamVRInteractionMode.TiltHorizontal => lateralDelta,
                _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Only rotation adjustment modes are supported.")
            };
        }

        /// <summary>
        /// Sets Rotation.Y to its grab-start value plus the delta, leaving the other components at
        /// their start values.
        /// </summary>
        private void ApplyRotationPitch(System.Numerics.Vector3 currentControllerPosition)
        {
            float angleDelta = GetControllerRotationLateralDelta(
                SteamVRInteractionMode.TiltVertical,
                ComputeLateralDelta(currentControllerPosition));

            EliteG19s.Options.OverlayTransform transform = GetTargetTransform();
            transform.Rotation = new RawVector3(
                grabStartOptionsRotation.X,
                grabStartOptionsRotation.Y + angleDelta,
                grabStartOptionsRotation.Z);
        }

        /// <summary>
        /// Sets Rotation.Z to its grab-start value plus a quarter of the sign-flipped delta.
        /// </summary>
        private void ApplyRotationRoll(System.Numerics.Vector3 currentControllerPosition)
        {
            float angleDelta = GetControllerRotationLateralDelta(
                SteamVRInteractionMode.Rotate,
                ComputeLateralDelta(currentControllerPosition));

            EliteG19s.Options.OverlayTransform transform = GetTargetTransform();
            transform.Rotation = new RawVector3(
                grabStartOptionsRotation.X,
                grabStartOptionsRotation.Y,
                grabStartOptionsRotation.Z + angleDelta * RotationSensitivityPitchRoll);
        }

        /// <summary>
        /// Sets Rotation.X to its grab-start value plus the delta.
        /// </summary>
        private void ApplyRotationYaw(System.Numerics.Vector3 currentControllerPosition)
        {
            float angleDelta = GetControllerRotationLateralDelta(
                SteamVRInteractionMode.TiltHorizontal,
                ComputeLateralDelta(currentControllerPosition));

            EliteG19s.Options.OverlayTransform transform = GetTargetTransform();
            transform.Rotation = new RawVector3(
                grabStartOptionsRotation.X + angleDelta,
                grabStartOptionsRotation.Y,
                grabStartOptionsRotation.Z);
        }

        /// <summary>
        /// Moves the overlay so the grabbed point stays on the controller ray at the start radius;
        /// only Position is written, and the published rotation follows from the new position
        /// through CreateOverlayRotation.
        /// </summary>
        private void ApplyOrbitDelta(System.Numerics.Vector3 currentControllerPosition, System.Numerics.Quaternion currentControllerRotation)
        {
            EliteG19s.Options.OverlayTransform transform = GetTargetTransform();
            if (!hasGrabAnchor)
            {
                EndModeInteraction();
                return;
            }

            float visibleHeight = GetVisibleHeightMeters(transform);
            float quadHeight = GetQuadHeightMeters(transform);
            float bottomMarginHeight = (quadHeight - visibleHeight) * 0.5f;
            // Shifts the anchor from the quad center to the visible center, which is what
            // transform.Position describes.
            System.Numerics.Vector3 anchorLocal = grabAnchorLocal - System.Numerics.Vector3.UnitY * bottomMarginHeight;
            if (!OpenXRTransformHelpers.TrySolveAnchoredOrbitPose(
                currentControllerPosition,
                currentControllerRotation,
                grabInitialControllerLocalRay,
                GetHeadPosition(),
                grabStartOverlaySpherical.X,
                anchorLocal,
                grabRelativeRotation,
                ToNumericsVector3(transform.Position),
                out System.Numerics.Vector3 newOverlayVisibleCenter,
                out _))
            {
                // A position the solver cannot find ends the mode rather than leaving the overlay
                // half-moved.
                EndModeInteraction();
                return;
            }

            transform.Position = ToRawVector3(newOverlayVisibleCenter);
        }

        /// <summary>
        /// New opacity is grab-start opacity plus the lateral delta, passed through the transform's
        /// clamp.
        /// </summary>
        private void ApplyOpacityDelta(System.Numerics.Vector3 currentControllerPosition)
        {
            float lateralDelta = ComputeLateralDelta(currentControllerPosition);
            GetTargetTransform().Opacity = EliteG19s.Options.OverlayTransform.ClampOpacity(
                grabStartOpacity + lateralDelta);
        }

        private void ApplySizeDelta(System.Numerics.Vector3 currentControllerPosition)
        {
            float lateralDelta = ComputeLateralDelta(currentControllerPosition);
            
            // Straightforward additive sizing scaled by lateral motion
            EliteG19s.Options.OverlayTransform transform = GetTargetTransform();
            // Example: start 1.0 m with delta -0.9 gives 0.1, clamped up to 0.25.
            transform.WidthMeters = System.Math.Clamp(grabStartWidthMeters + lateralDelta, MinOverlayWidthMeters, MaxOverlayWidthMeters);
        }

        /// <summary>
        /// UV (0.5, 0.5) maps to the center and (1, 1) to (w/2, h/2), the top-right corner, since
        /// local +Y is up.
        /// </summary>
        private System.Numerics.Vector3 OverlayUvToLocalPoint(Vector2 uv, float quadWidth, float quadHeight)
        {
            float x = (uv.X - 0.5f) * quadWidth;
            float y = (uv.Y - 0.5f) * quadHeight;
            return new System.Numerics.Vector3(x, y, 0f);
        }

        /// <summary>
        /// Only rotation goes back to zero; position, width and opacity stay as they are.
        /// </summary>
        private void ResetTransform()
        {
            EliteG19s.Options.OverlayTransform transform = GetTargetTransform();
            transform.Rotation = new RawVector3(0f, 0f, 0f);
            if (!isMonitorMode)
            {
                (ScreenManager.VrOverlay as IVrOverlayInteractionSink)?.CommitInteractiveTransform(CurrentTransform);
            }
        }

        /// <summary>
        /// Rebuilds the resource set at a new size under renderLock, on the current adapter first
        /// and any adapter second; if neither works the old set stays in use.
        /// </summary>
        private void ResizeTextures(int width, int height)
        {
            lock (renderLock)
            {
                // Width and Height are set first because TryCreateResourceSet sizes the textures
                // from them.
                Width = width;
                Height = height;

                OpenXRResourceSet? newSet = null;

                try
                {
                    if (!TryCreateResourceSet(producerAdapterLuid, out newSet) &&
                        !TryCreateResourceSet(0, out newSet))
                    {
                        return;
                    }

                    using (BeginRenderTargetRecreation())
                    {
                        backgroundBrush?.Dispose();
                        backgroundBrush = null;
                        controllerCursorBrush?.Dispose();
                        controllerCursorBrush = null;
                        Icons?.Dispose();
                        Icons = null;
                        ClearBrushes();
                    }

                    // Detach happens after the dependent resources are released, so nothing refers
                    // to the old set once it is disposed below.
                    OpenXRResourceSet oldSet = DetachCurrentResourceSet();
                    try
                    {
                        AdoptResourceSet(newSet);
                        newSet = null;
                        IncrementResourceGeneration();
                        PublishRecoveryMetadata(GetTargetTransform()?.IsEnabled ?? false, "ResizeTexturesGenerationChanged");

                        RenderTarget = CreateRenderTarget();
                        if (RenderTarget == null)
                        {
                            PublishRecoveryMetadata(GetTargetTransform()?.IsEnabled ?? false, "ResizeTexturesRenderTargetNull");
                            return;
                        }

                        RecreateRenderTargetDependentResources();

                        waypointLayer?.TryEnsureResources(d3dDevice);

                        PublishRecoveryMetadata(GetTargetTransform()?.IsEnabled ?? false, "ResizeTexturesRenderTargetReady");
                    }
                    finally
                    {
                        oldSet.Dispose();
                    }
                }
                finally
                {
                    newSet?.Dispose();
                }
            }
        }

        /// <summary>
        /// Places a dedicated mirror screen on an overlay in front of the fixed head, hides the
        /// other screens, and resizes the textures to the monitor resolution.
        /// </summary>
        private void EnterMonitorMode()
        {
            if (isMonitorMode) return;

            savedWidth = Width;
            savedHeight = Height;

            float monitorMeters = options.MonitorModeWidthMeters;
            float monitorDist = options.MonitorModeDistanceMeters;
            System.Numerics.Vector3 headPos = GetHeadPosition();

            // Example: 1920x1080 at 2.0 m wide gives a height of 1.125 m and a center Y of 1.5 -
            // 0.5625 = 0.9375, so the top edge is at head height.
            float aspectRatio = (float)options.MonitorModeHeight / options.MonitorModeWidth;
            float monitorHeightMeters = aspectRatio * monitorMeters;
            
            monitorTransform.Position = new RawVector3(
                0f,
                headPos.Y - (monitorHeightMeters / 2.0f),
                -monitorDist
            );
            monitorTransform.WidthMeters = monitorMeters;
            monitorTransform.Rotation = new RawVector3(0f, 0f, 0f);
            monitorTransform.IsEnabled = true;

            savedActiveScreenName = ActiveScreen?.Name;

            // Save and clear all existing screens so they can be restored afterwards
            stashedScreens = new Dictionary<string, IScreen>(Screens);
            Screens.Clear();

            // Create a fresh, dedicated mirror screen instance
            var mirrorScreen = new EliteG19s.Screens.MonitorMirrorScreen(this, new EliteG19s.Screens.MonitorMirrorOptions());
            Screens.Add(mirrorScreen.Name, mirrorScreen);

            // Deactivate the current active screen
            if (ActiveScreen != null)
            {
                ActiveScreen.Deactivate();
            }

            ActiveScreen = mirrorScreen;
            mirrorScreen.Activate();

            // Keep options.ActiveScreen fixed so the mirror screen follows whatever screen is active
            if (!string.IsNullOrEmpty(savedActiveScreenName))
            {
                options.ActiveScreen = savedActiveScreenName;
            }

            // The flag is set before ResizeTextures so the recovery writes during the rebuild
            // already publish monitorTransform.
            isMonitorMode = true;
            ResizeTextures(options.MonitorModeWidth, options.MonitorModeHeight);
        }

        /// <summary>
        /// Restores stashed screens and the saved size, then activates the saved screen, else the
        /// one named "Status", else the first available.
        /// </summary>
        private void ExitMonitorMode()
        {
            if (!isMonitorMode) return;
            isMonitorMode = false;

            // Restore all saved screens and clean up monitor screen
            if (stashedScreens != null)
            {
                // The mirror screen is only deactivated and disposed when it is still the active
                // screen.
                if (ActiveScreen is EliteG19s.Screens.MonitorMirrorScreen monitorMirrorScreen)
                {
                    monitorMirrorScreen.Deactivate();
                    monitorMirrorScreen.Dispose();
                    ActiveScreen = null;
                }

                Screens.Clear();
                foreach (var kvp in stashedScreens)
                {
                    Screens.Add(kvp.Key, kvp.Value);
                }
                stashedScreens = null;
            }

            ResizeTextures(savedWidth, savedHeight);

            IScreen? selectedScreen = null;
            if (!string.IsNullOrEmpty(savedActiveScreenName) && Screens.TryGetValue(savedActiveScreenName, out IScreen? savedActiveScreen))
            {
                selectedScreen = savedActiveScreen;
            }
            else if (Screens.TryGetValue("Status", out IScreen? statusScreen))
            {
                selectedScreen = statusScreen;
            }
            else if (Screens.Count > 0)
            {
                selectedScreen = Screens.Values.First();
            }

            if (selectedScreen != null)
            {
                ActiveScreen = selectedScreen;
                selectedScreen.Activate();
            }

            ScreenManager.FocusEliteWindowAsync(3, 1).FireAndForget();
        }

        /// <summary>
        /// Both branches check isMonitorMode themselves, so a repeated toggle queued twice cannot
        /// enter or exit twice.
        /// </summary>
        internal void ToggleMonitorMode()
        {
            // Route through the serialized operation queue.
            ExecuteSynchronized(() =>
            {
                if (isMonitorMode)
                {
                    ExitMonitorMode();
                }
                else
                {
                    EnterMonitorMode();
                }
            });
        }

        /// <summary>
        /// The flag is checked here to avoid queuing needless work; ExitMonitorMode checks it again
        /// when it runs.
        /// </summary>
        internal void TryExitMonitorMode()
        {
            if (isMonitorMode)
            {
                ExecuteSynchronized(ExitMonitorMode);
            }
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method in other builds, along with evaluation
        /// of their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        private void LogReadInputTimeout()
        {
            DateTime now = DateTime.UtcNow;
            if (now - lastReadInputTimeoutLogTime < RepeatingWarningLogInterval)
            {
                suppressedReadInputTimeoutCount++;
                return;
            }

            lastReadInputTimeoutLogTime = now;
            if (suppressedReadInputTimeoutCount > 0)
            {
                suppressedReadInputTimeoutCount = 0;
                return;
            }

        }

        /// <summary>
        /// Only in DEBUG builds is the action time set; elsewhere it stays DateTime.MinValue, so
        /// the recent-action clause in ShouldLogPublicationSnapshot never matches.
        /// </summary>
        [Conditional("DEBUG")]
        private void RecordToolbarDiagnosticAction(string action)
        {
            lastToolbarDiagnosticAction = string.IsNullOrWhiteSpace(action) ? "unknown" : action;
            lastToolbarDiagnosticActionTimeUtc = DateTime.UtcNow;
            toolbarDiagnosticActionSequence++;
        }

        /// <summary>
        /// Negative ages from a clock step backwards print as 0.
        /// </summary>
        private static string FormatAgeMs(DateTime timestampUtc)
        {
            if (timestampUtc == DateTime.MinValue)
            {
                return "n/a";
            }

            double ageMs = Math.Max(0, (DateTime.UtcNow - timestampUtc).TotalMilliseconds);
            return ((int)Math.Round(ageMs)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// uint subtraction wraps, so ages stay right across a tick rollover: tick 4294967000 seen
        /// at 200 gives 496 ms.
        /// </summary>
        private static string FormatTickAgeMs(uint tickCount)
        {
            if (tickCount == 0)
            {
                return "n/a";
            }

            uint nowTickCount = GetEnvironmentTickCount();
            uint ageMs = nowTickCount - tickCount;
            return ageMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Environment.TickCount goes negative after about 24.9 days; the unchecked cast keeps it a
        /// continuous uint.
        /// </summary>
        private static uint GetEnvironmentTickCount()
        {
            return unchecked((uint)Environment.TickCount);
        }

        /// <summary>
        /// Tick 0 means "never recorded", so it is never within any age.
        /// </summary>
        private static bool IsTickAgeWithin(uint tickCount, uint maxAgeMs, uint currentTickCount)
        {
            if (tickCount == 0)
            {
                return false;
            }

            return currentTickCount - tickCount <= maxAgeMs;
        }

        private static string FormatTickLagMs(uint earlierTickCount, uint laterTickCount)
        {
            if (earlierTickCount == 0 || laterTickCount == 0)
            {
                return "n/a";
            }

            // Lags over 5000 ms print as n/a, which also covers a later tick below the earlier
            // one: 1000 then 900 wraps to a huge value.
            uint lagMs = laterTickCount - earlierTickCount;
            if (lagMs > 5000)
            {
                return "n/a";
            }

            return lagMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Blank scene strings print as "none" so every key in the context line always has a value.
        /// </summary>
        internal static string FormatSceneDiagnosticContext(OpenXRSceneDiagnostics diagnostics)
        {
            string locationIdentity = string.IsNullOrWhiteSpace(diagnostics.LocationIdentity)
                ? "none"
                : diagnostics.LocationIdentity!;
            string locationName = string.IsNullOrWhiteSpace(diagnostics.LocationName)
                ? "none"
                : diagnostics.LocationName!;
            string carrierCode = string.IsNullOrWhiteSpace(diagnostics.CarrierCode)
                ? "none"
                : diagnostics.CarrierCode!;
            string systemName = string.IsNullOrWhiteSpace(diagnostics.SystemName)
                ? "none"
                : diagnostics.SystemName!;

            return $"scenePhase={diagnostics.Phase}, sceneLocationKind={diagnostics.LocationKind}, " +
                $"sceneSystem={systemName}, sceneIdentity={locationIdentity}, " +
                $"sceneLocationName={locationName}, sceneCarrierCode={carrierCode}, " +
                $"sceneLandingPad={diagnostics.LandingPad.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"sceneRevision={diagnostics.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"sceneChangeAgeMs={FormatAgeMs(diagnostics.LastChangedUtc)}";
        }

        /// <summary>
        /// A current value below the observed one prints as n/a instead of wrapping to a huge gap.
        /// </summary>
        private static string FormatSequenceGap(ulong current, ulong observed)
        {
            if (current < observed)
            {
                return "n/a";
            }

            return (current - observed).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static FreshPublishVisibility EvaluateFreshPublishVisibility(
            ulong latestCommittedFreshPublishSequence,
            ulong lastSeenPublishSequence)
        {
            if (latestCommittedFreshPublishSequence == 0)
            {
                return FreshPublishVisibility.None;
            }

            return lastSeenPublishSequence < latestCommittedFreshPublishSequence
                ? FreshPublishVisibility.NotYetVisibleToNative
                : FreshPublishVisibility.VisibleToNative;
        }

        private static string FormatFreshPublishVisibility(FreshPublishVisibility visibility)
        {
            return visibility switch
            {
                FreshPublishVisibility.None => "no-fresh-publish",
                FreshPublishVisibility.VisibleToNative => "visible-to-native",
                FreshPublishVisibility.NotYetVisibleToNative => "not-yet-visible-to-native",
                _ => $"unknown({(int)visibility})"
            };
        }

        /// <summary>
        /// Walks the ladder in order: unseen, seen but not acknowledged, consumed, else
        /// acknowledged; fresh 10, seen 10, acknowledged 10, consumed 9 with reason ReuseNoNewFrame
        /// gives AcknowledgedWithExplicitReuse.
        /// </summary>
        internal static FreshPublishAcknowledgementState EvaluateFreshPublishAcknowledgementState(
            ulong latestCommittedFreshPublishSequence,
            ulong lastSeenPublishSequence,
            ulong lastAcknowledgedPublishSequence,
            ulong lastConsumedPublishSequence,
            MainSlotSelectionReason lastMainSelectionReason)
        {
            if (latestCommittedFreshPublishSequence == 0)
            {
                return FreshPublishAcknowledgementState.None;
            }

            if (lastSeenPublishSequence < latestCommittedFreshPublishSequence)
            {
                return FreshPublishAcknowledgementState.NotYetVisibleToNative;
            }

            if (lastAcknowledgedPublishSequence < latestCommittedFreshPublishSequence)
            {
                return FreshPublishAcknowledgementState.VisiblePendingAcknowledgement;
            }

            if (lastConsumedPublishSequence >= latestCommittedFreshPublishSequence)
            {
                return FreshPublishAcknowledgementState.ConsumedByNative;
            }

            return lastMainSelectionReason switch
            {
                MainSlotSelectionReason.ReuseNoNewFrame or
                    MainSlotSelectionReason.ReusePendingPublished or
                    MainSlotSelectionReason.ReuseAfterCopyTimeout =>
                    FreshPublishAcknowledgementState.AcknowledgedWithExplicitReuse,
                _ => FreshPublishAcknowledgementState.AcknowledgedButNotConsumed
            };
        }

        private static string FormatFreshPublishAcknowledgementState(FreshPublishAcknowledgementState state)
        {
            return state switch
            {
                FreshPublishAcknowledgementState.None => "no-fresh-publish",
                FreshPublishAcknowledgementState.NotYetVisibleToNative => "not-yet-visible-to-native",
                FreshPublishAcknowledgementState.VisiblePendingAcknowledgement => "visible-pending-acknowledgement",
                FreshPublishAcknowledgementState.AcknowledgedButNotConsumed => "acknowledged-but-not-consumed",
                FreshPublishAcknowledgementState.AcknowledgedWithExplicitReuse => "acknowledged-with-explicit-reuse",
                FreshPublishAcknowledgementState.ConsumedByNative => "consumed-by-native",
                _ => $"unknown({(int)state})"
            };
        }

        /// <summary>
        /// Matches kinds and the adapter-rebind reason by exact ordinal comparison; other recovery
        /// reasons, including other adapter-rebind reasons, are split only by the startup window.
        /// </summary>
        internal static ProducerPublicationLifecycle EvaluateProducerPublicationLifecycle(
            string kind,
            string reason,
            bool withinStartupDiagnosticWindow)
        {
            if (string.Equals(kind, "fresh", StringComparison.Ordinal))
            {
                return ProducerPublicationLifecycle.Fresh;
            }

            if (string.Equals(kind, "shutdown", StringComparison.Ordinal))
            {
                return ProducerPublicationLifecycle.Shutdown;
            }

            if (!string.Equals(kind, "recovery", StringComparison.Ordinal))
            {
                return ProducerPublicationLifecycle.None;
            }

            if (string.Equals(reason, "AdapterRebindResourceGenerationChanged", StringComparison.Ordinal))
            {
                return ProducerPublicationLifecycle.AdapterRebindRecovery;
            }

            return withinStartupDiagnosticWindow
                ? ProducerPublicationLifecycle.StartupRecovery
                : ProducerPublicationLifecycle.SteadyStateRecovery;
        }

        internal static string FormatProducerPublicationLifecycle(ProducerPublicationLifecycle lifecycle)
        {
            return lifecycle switch
            {
                ProducerPublicationLifecycle.None => "none",
                ProducerPublicationLifecycle.Fresh => "fresh",
                ProducerPublicationLifecycle.StartupRecovery => "startup-recovery",
                ProducerPublicationLifecycle.AdapterRebindRecovery => "adapter-rebind-recovery",
                ProducerPublicationLifecycle.SteadyStateRecovery => "steady-state-recovery",
                ProducerPublicationLifecycle.Shutdown => "shutdown",
                _ => $"unknown({(int)lifecycle})"
            };
        }

        /// <summary>
        /// Only a mutex timeout is retried; disposed or ownership failures would fail again the
        /// same way.
        /// </summary>
        internal static bool ShouldRetryFreshMetadataWrite(OverlaySharedMemoryWriteResult result)
        {
            return !result.Succeeded &&
                result.Outcome == OverlaySharedMemoryWriteOutcome.MutexTimeout;
        }

        internal static string FormatSharedMemoryWriteOutcome(OverlaySharedMemoryWriteOutcome outcome)
        {
            return outcome switch
            {
                OverlaySharedMemoryWriteOutcome.Success => "success",
                OverlaySharedMemoryWriteOutcome.SuccessAfterAbandonedMutexRecovery => "success-after-abandoned-mutex-recovery",
                OverlaySharedMemoryWriteOutcome.Disposed => "disposed",
                OverlaySharedMemoryWriteOutcome.OwnershipUnavailable => "ownership-unavailable",
                OverlaySharedMemoryWriteOutcome.MutexTimeout => "mutex-timeout",
                _ => $"unknown({(int)outcome})"
            };
        }

        /// <summary>
        /// Picks the longest stage, with ties going to the earlier one; render 0.2, copy 1.5, fence
        /// 0.1, flush 0.3, metadata 0.2 of 2.5 total gives CopyResource at 0.6 of the total, while
        /// a 4.0 total gives 0.375 and NoSingleStageDominant.
        /// </summary>
        internal static FreshPublicationTimingAttribution EvaluateFreshPublicationTimingAttribution(
            ProducerPublicationTimingSnapshot timing,
            FreshPublishAcknowledgementState acknowledgementState,
            bool freshPublishConsumedByNative,
            bool fenceWaitPending,
            bool reusedPreviousImage)
        {
            if (timing.StartTimeUtc == DateTime.MinValue || timing.TotalDurationMs <= 0)
            {
                return FreshPublicationTimingAttribution.None;
            }

            // A fresh frame visible but unacknowledged while the consumer waits on its fence and
            // shows the previous image is put down to the fence, not to a producer stage.
            if (acknowledgementState == FreshPublishAcknowledgementState.VisiblePendingAcknowledgement &&
                !freshPublishConsumedByNative &&
                fenceWaitPending &&
                reusedPreviousImage)
            {
                return FreshPublicationTimingAttribution.AwaitingFenceCompletionAfterPublish;
            }

            double dominant = timing.RenderDurationMs;
            FreshPublicationTimingAttribution winner = FreshPublicationTimingAttribution.Render;

            if (timing.CopyCallDurationMs > dominant)
            {
                dominant = timing.CopyCallDurationMs;
                winner = FreshPublicationTimingAttribution.CopyResource;
            }

            if (timing.FenceSignalDurationMs > dominant)
            {
                dominant = timing.FenceSignalDurationMs;
                winner = FreshPublicationTimingAttribution.FenceSignal;
            }

            if (timing.FlushDurationMs > dominant)
            {
                dominant = timing.FlushDurationMs;
                winner = FreshPublicationTimingAttribution.Flush;
            }

            if (timing.MetadataWriteDurationMs > dominant)
            {
                dominant = timing.MetadataWriteDurationMs;
                winner = FreshPublicationTimingAttribution.MetadataWrite;
            }

            if (dominant < ProducerTimingDominantStageMinimumMs)
            {
                return FreshPublicationTimingAttribution.NoSingleStageDominant;
            }

            double ratio = dominant / timing.TotalDurationMs;
            if (ratio < ProducerTimingDominantStageRatio)
            {
                return FreshPublicationTimingAttribution.NoSingleStageDominant;
            }

            return winner;
        }

        internal static string FormatFreshPublicationTimingAttribution(FreshPublicationTimingAttribution attribution)
        {
            return attribution switch
            {
                FreshPublicationTimingAttribution.None => "none",
                FreshPublicationTimingAttribution.Render => "render",
                FreshPublicationTimingAttribution.CopyResource => "copy-resource",
                FreshPublicationTimingAttribution.FenceSignal => "fence-signal",
                FreshPublicationTimingAttribution.Flush => "device-flush",
                FreshPublicationTimingAttribution.MetadataWrite => "metadata-write",
                FreshPublicationTimingAttribution.AwaitingFenceCompletionAfterPublish => "awaiting-fence-completion-after-publish",
                FreshPublicationTimingAttribution.NoSingleStageDominant => "no-single-stage-dominant",
                _ => $"unknown({(int)attribution})"
            };
        }

        private static string FormatResultCode(uint value)
        {
            return value == 0
                ? "0x00000000"
                : $"0x{value:X8}";
        }

        /// <summary>
        /// Negative values and byte.MaxValue both mean "no slot".
        /// </summary>
        private static string FormatMainSlotIndex(int value)
        {
            return value < 0 || value == byte.MaxValue
                ? "none"
                : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string FormatMainSlotIndex(byte value)
        {
            return value == byte.MaxValue
                ? "none"
                : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists set bits in ascending order joined by "|"; a mask of 5 prints as "0|2".
        /// </summary>
        private static string FormatMainSlotMask(byte value)
        {
            if (value == 0)
            {
                return "none";
            }

            string result = string.Empty;
            for (int bit = 0; bit < 8; bit++)
            {
                if ((value & (1 << bit)) == 0)
                {
                    continue;
                }

                string current = bit.ToString(System.Globalization.CultureInfo.InvariantCulture);
                result = result.Length == 0 ? current : $"{result}|{current}";
            }

            return result;
        }

        private static string FormatFenceWaitResult(uint value)
        {
            return value switch
            {
                FenceWaitResultNone => "none",
                FenceWaitResultReady => "ready",
                FenceWaitResultPending => "pending",
                FenceWaitResultTimeout => "timeout",
                FenceWaitResultFailure => "failure",
                _ => $"unknown({FormatResultCode(value)})"
            };
        }

        private static string FormatMainCopyResult(uint value)
        {
            return value switch
            {
                MainCopyResult.None => "none",
                MainCopyResult.Success => "success",
                MainCopyResult.TimeoutReusedPreviousImage => "timeout-reused-previous-image",
                MainCopyResult.Failure => "failure",
                MainCopyResult.ReuseNoNewFrame => "reuse-no-new-frame",
                MainCopyResult.ReusePendingFreshFrame => "reuse-pending-fresh-frame",
                MainCopyResult.ReuseAfterFenceTimeout => "reuse-after-fence-timeout",
                _ => $"unknown({FormatResultCode(value)})"
            };
        }

        private static string FormatMainSelectionReason(MainSlotSelectionReason value)
        {
            return value switch
            {
                MainSlotSelectionReason.None => "none",
                MainSlotSelectionReason.CopyNewestCompleted => "copy-newest-completed",
                MainSlotSelectionReason.CopyLatestPublishedAfterWait => "copy-latest-after-wait",
                MainSlotSelectionReason.ReuseNoNewFrame => "reuse-no-new-frame",
                MainSlotSelectionReason.ReusePendingPublished => "reuse-pending-published",
                MainSlotSelectionReason.ReuseAfterCopyTimeout => "reuse-after-copy-timeout",
                _ => $"unknown({(byte)value})"
            };
        }

        /// <summary>
        /// Explicit selection reasons map one to one; otherwise NoConsumableFreshFrame is reported
        /// only when no previous image was reused, a fresh frame exists and no copy result was
        /// recorded.
        /// </summary>
        internal static NativeMainFrameAttribution EvaluateNativeMainFrameAttribution(
            MainSlotSelectionReason selectionReason,
            uint lastMainCopyResult,
            bool reusedPreviousImage,
            bool hasFreshPublish)
        {
            return selectionReason switch
            {
                MainSlotSelectionReason.CopyNewestCompleted => NativeMainFrameAttribution.CopyFreshAlreadyCompleted,
                MainSlotSelectionReason.CopyLatestPublishedAfterWait => NativeMainFrameAttribution.CopyFreshBecameReadyAfterWait,
                MainSlotSelectionReason.ReuseNoNewFrame => NativeMainFrameAttribution.PolicyReuseNoNewFrame,
                MainSlotSelectionReason.ReusePendingPublished => NativeMainFrameAttribution.PolicyReusePendingFreshFrame,
                MainSlotSelectionReason.ReuseAfterCopyTimeout => NativeMainFrameAttribution.PolicyReuseAfterCopyTimeout,
                _ when !reusedPreviousImage && hasFreshPublish && lastMainCopyResult == MainCopyResult.None =>
                    NativeMainFrameAttribution.NoConsumableFreshFrame,
                _ => NativeMainFrameAttribution.None
            };
        }

        private static string FormatNativeMainFrameAttribution(NativeMainFrameAttribution attribution)
        {
            return attribution switch
            {
                NativeMainFrameAttribution.None => "none",
                NativeMainFrameAttribution.CopyFreshAlreadyCompleted => "copy-fresh-already-completed",
                NativeMainFrameAttribution.CopyFreshBecameReadyAfterWait => "copy-fresh-became-ready-after-wait",
                NativeMainFrameAttribution.PolicyReuseNoNewFrame => "policy-reuse-no-new-frame",
                NativeMainFrameAttribution.PolicyReusePendingFreshFrame => "policy-reuse-pending-fresh-frame",
                NativeMainFrameAttribution.PolicyReuseAfterCopyTimeout => "policy-reuse-after-copy-timeout",
                NativeMainFrameAttribution.NoConsumableFreshFrame => "no-consumable-fresh-frame",
                _ => $"unknown({(int)attribution})"
            };
        }

        private static string FormatVector3(System.Numerics.Vector3 value)
        {
            return FormattableString.Invariant($"({value.X:F2},{value.Y:F2},{value.Z:F2})");
        }

        /// <summary>
        /// Falls back to Unknown when the screen manager or its status manager is missing.
        /// </summary>
        private OpenXRSceneDiagnostics GetCurrentSceneDiagnostics()
        {
            return ScreenManager?.StatusManager?.CurrentOpenXRSceneDiagnostics ?? OpenXRSceneDiagnostics.Unknown;
        }

        /// <summary>
        /// Every publication, shutdown included, carries the same flag word returned here.
        /// </summary>
        private uint BuildPublishFlags(bool advanceFrameCounter, bool hostConnected)
        {
            return 0x00080000u;
        }

        /// <summary>
        /// Adds at most one phase flag and one location flag; phases and locations not listed add
        /// nothing, so Docked at a carrier gives ScenePhaseDocked | SceneContextCarrier.
        /// </summary>
        internal static OverlayPublishFlags GetScenePublishFlags(OpenXRSceneDiagnostics diagnostics)
        {
            OverlayPublishFlags flags = OverlayPublishFlags.None;

            switch (diagnostics.Phase)
            {
                case OpenXRScenePhase.Undocked:
                    flags |= OverlayPublishFlags.ScenePhaseUndocked;
                    break;
                case OpenXRScenePhase.DockingGranted:
                    flags |= OverlayPublishFlags.ScenePhaseDockingGranted;
                    break;
                case OpenXRScenePhase.Docked:
                    flags |= OverlayPublishFlags.ScenePhaseDocked;
                    break;
            }

            switch (diagnostics.LocationKind)
            {
                case OpenXRSceneLocationKind.Station:
                    flags |= OverlayPublishFlags.SceneContextStation;
                    break;
                case OpenXRSceneLocationKind.Carrier:
                    flags |= OverlayPublishFlags.SceneContextCarrier;
                    break;
            }

            return flags;
        }

        [Conditional("DEBUG")]
        private void ResetStartupDiagnostics()
        {
            startupDiagnosticsStartUtc = DateTime.UtcNow;
            startupFreshPublicationCount = 0;
            startupRecoveryPublicationCount = 0;
            startupRecoveryPublicationFailureCount = 0;
            lastStartupRecoveryReason = "none";
            startupBoundarySummaryLogged = false;
        }

        /// <summary>
        /// The 8-second window is inclusive; an unset start or a clock earlier than the start
        /// counts as outside.
        /// </summary>
        private static bool IsWithinStartupDiagnosticWindow(DateTime startupStartUtc, DateTime nowUtc)
        {
            if (startupStartUtc == DateTime.MinValue || nowUtc < startupStartUtc)
            {
                return false;
            }

            return nowUtc - startupStartUtc <= StartupDiagnosticWindow;
        }

        private string GetTracePrefix(DateTime nowUtc)
        {
            return IsWithinStartupDiagnosticWindow(startupDiagnosticsStartUtc, nowUtc)
                ? "[OpenXRLayer][startup]"
                : "[OpenXRLayer][steady-state]";
        }

        private string GetTracePrefix()
        {
            return GetTracePrefix(DateTime.UtcNow);
        }

        /// <summary>
        /// Counts publications only inside the startup window: fresh ones by count, recovery ones
        /// with their last reason and failure count.
        /// </summary>
        private void RecordStartupPublication(string kind, string reason, bool metadataWritten, DateTime nowUtc)
        {
            if (!IsWithinStartupDiagnosticWindow(startupDiagnosticsStartUtc, nowUtc))
            {
                return;
            }

            if (string.Equals(kind, "fresh", StringComparison.Ordinal))
            {
                startupFreshPublicationCount++;
                return;
            }

            if (!string.Equals(kind, "recovery", StringComparison.Ordinal))
            {
                return;
            }

            startupRecoveryPublicationCount++;
            lastStartupRecoveryReason = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason;
            if (!metadataWritten)
            {
                startupRecoveryPublicationFailureCount++;
            }
        }

        /// <summary>
        /// Runs once per start: after the window ends, or at session end even inside the window.
        /// </summary>
        [Conditional("DEBUG")]
        private void MaybeLogStartupBoundarySummary(DateTime nowUtc, bool sessionEnding)
        {
            if (startupBoundarySummaryLogged || startupDiagnosticsStartUtc == DateTime.MinValue)
            {
                return;
            }

            if (!sessionEnding && IsWithinStartupDiagnosticWindow(startupDiagnosticsStartUtc, nowUtc))
            {
                return;
            }

            string prefix = sessionEnding
                ? "Session boundary <<< producer startup summary at shutdown"
                : "Startup boundary >>> steady-state producer diagnostics";

            startupBoundarySummaryLogged = true;
        }

        /// <summary>
        /// Only fresh publications move the throttle boundary; WriteShutdownMetadata also passes
        /// true, so after shutdown the boundary is the shutdown sequence.
        /// </summary>
        private void RecordSuccessfulPublicationSequence(PublicationAttempt attempt, bool isFreshPublication)
        {
            if (isFreshPublication)
            {
                lastFreshPublishedSequence = attempt.Sequence;
            }
        }

        /// <summary>
        /// Snapshots are logged only while the user is interacting: toolbar shown, pointer in its
        /// strip, a mode running, or a toolbar action in the last 5 seconds with a controller
        /// active.
        /// </summary>
        private bool ShouldLogPublicationSnapshot()
        {
            if (toolbar?.ShowToolbar == true ||
                pointerInToolbarMargin ||
                activeMode != SteamVRInteractionMode.None ||
                isGrabbing ||
                (activeControllerIndex != InvalidControllerIndex &&
                    lastToolbarDiagnosticActionTimeUtc != DateTime.MinValue &&
                    DateTime.UtcNow - lastToolbarDiagnosticActionTimeUtc <= RepeatingWarningLogInterval))
            {
                return true;
            }

            return false;
        }

        private string BuildPublicationDiagnosticContext()
        {
            return BuildPublicationDiagnosticContext(DateTime.UtcNow);
        }

        /// <summary>
        /// Produces one key=value line covering publication, consumer and interaction state plus
        /// the scene context.
        /// </summary>
        private string BuildPublicationDiagnosticContext(DateTime nowUtc)
        {
            OpenXRSceneDiagnostics sceneDiagnostics = GetCurrentSceneDiagnostics();
            string activeControllerText = activeControllerIndex == InvalidControllerIndex
                ? "none"
                : activeControllerIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string lastFreshPublicationText = lastFreshPublishedSequence == 0
                ? "lastFreshPublication=none"
                : $"lastFreshPublishSequence={lastFreshPublishedSequence}, " +
                    $"lastFreshMainSlotIndex={FormatMainSlotIndex(lastFreshPublishedMainSlotIndex)}, " +
                    $"lastFreshFenceValue={lastFreshPublishedFenceValue}, " +
                    $"lastFreshPublishAgeMs={FormatAgeMs(lastFreshPublishTimeUtc)}, " +
                    $"lastFreshRenderDurationMs={lastFreshPublicationTiming.RenderDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"lastFreshCopyCallDurationMs={lastFreshPublicationTiming.CopyCallDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"lastFreshFenceSignalDurationMs={lastFreshPublicationTiming.FenceSignalDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"lastFreshFlushDurationMs={lastFreshPublicationTiming.FlushDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"lastFreshMetadataWriteDurationMs={lastFreshPublicationTiming.MetadataWriteDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"lastFreshTotalDurationMs={lastFreshPublicationTiming.TotalDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}";

            return $"frameCounter={frameCounter}, publishSequence={lastPublishedSequence}, {lastFreshPublicationText}, " +
                $"publishedMainSlotIndex={FormatMainSlotIndex(lastPublishedMainSlotIndex)}, " +
                $"lastSeenPublishSequence={lastSeenPublishSequence}, " +
                $"lastAcknowledgedPublishSequence={lastAcknowledgedPublishSequence}, " +
                $"lastConsumedPublishSequence={lastConsumedPublishSequence}, " +
                $"lastSeenPublishAgeMs={FormatTickAgeMs(lastSeenPublishTickCount)}, " +
                $"lastCompletedMainPublishSequence={lastCompletedMainPublishSequence}, " +
                $"lastCompletedMainFenceAgeMs={FormatTickAgeMs(lastCompletedMainFenceTickCount)}, " +
                $"pendingMainFencePublishSequence={pendingMainFencePublishSequence}, " +
                $"lastSelectedMainSlotIndex={FormatMainSlotIndex(lastSelectedMainSlotIndex)}, " +
                $"lastMainSelectionReason={FormatMainSelectionReason(lastMainSelectionReason)}, " +
                $"lastMainFenceWaitResult={FormatFenceWaitResult(lastMainFenceWaitResult)}, " +
                $"lastMainCopyResult={FormatMainCopyResult(lastMainCopyResult)}, " +
                $"lastPublishKind={lastPublishKind}, lastPublishReason={lastPublishReason}, " +
                $"lastPublishAgeMs={FormatAgeMs(lastPublishTimeUtc)}, " +
                $"lastPublishDurationMs={lastPublishDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"consumerConnected={(lastConsumerConnected ? "yes" : "no")}, " +
                $"consumerProcessId={lastConsumerProcessId}, resourceGeneration={resourceGeneration}, " +
                $"rightHapticSequence={rightHapticRequestSequence}, leftHapticSequence={leftHapticRequestSequence}, " +
                $"toolbarVisible={(toolbar?.ShowToolbar == true ? "yes" : "no")}, " +
                $"monitorMode={(isMonitorMode ? "yes" : "no")}, activeController={activeControllerText}, {FormatSceneDiagnosticContext(sceneDiagnostics)}";
        }

        private static void WriteTrace(ThrottledTraceLevel level, string message)
        {
        }

        /// <summary>
        /// The first message in a 5-second window is written and later ones only counted; the first
        /// message after the window reports how many were dropped, e.g. "Suppressed 3 repeats."
        /// </summary>
        private void LogThrottledTrace(ref ThrottledTraceState state, ThrottledTraceLevel level, string message)
        {
            DateTime now = DateTime.UtcNow;
            if (now - state.LastLogTimeUtc < RepeatingWarningLogInterval)
            {
                state.SuppressedCount++;
                return;
            }

            state.LastLogTimeUtc = now;
            if (state.SuppressedCount > 0)
            {
                WriteTrace(level, $"{message} Suppressed {state.SuppressedCount} repeats.");
                state.SuppressedCount = 0;
                return;
            }

            WriteTrace(level, message);
        }

        private static string FormatNullableMilliseconds(double? value)
        {
            if (value == null)
            {
                return "n/a";
            }

            return value.Value.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string FormatSharedMemoryWriteResultContext(
            OverlaySharedMemoryWriteResult result,
            bool retriedFreshMetadataWrite)
        {
            return $"metadataWriteSucceeded={(result.Succeeded ? "yes" : "no")}, " +
                $"metadataWriteOutcome={FormatSharedMemoryWriteOutcome(result.Outcome)}, " +
                $"metadataWriteAttempts={result.AttemptCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"metadataWriteRetried={(retriedFreshMetadataWrite ? "yes" : "no")}";
        }

        [Conditional("DEBUG")]
        private void LogEndDrawingSkip(string reason)
        {
            LogThrottledTrace(
                ref endDrawingSkipLogState,
                ThrottledTraceLevel.Warning,
                $"{GetTracePrefix()} EndDrawing skipped before publication (reason={reason}, {BuildPublicationDiagnosticContext()})");
        }

        [Conditional("DEBUG")]
        private void LogFramePublicationFailure(
            string reason,
            bool visible,
            PublicationAttempt attempt,
            OverlaySharedMemoryWriteResult metadataWriteResult,
            bool retriedFreshMetadataWrite,
            DateTime nowUtc,
            ProducerPublicationTimingSnapshot producerTiming,
            double frameCopyDurationMs)
        {
            // Passing "fresh" as the kind always classifies this as Fresh; the reason does not
            // affect it.
            ProducerPublicationLifecycle lifecycle = EvaluateProducerPublicationLifecycle(
                "fresh",
                reason,
                IsWithinStartupDiagnosticWindow(startupDiagnosticsStartUtc, nowUtc));
            string message =
                $"{GetTracePrefix(nowUtc)} Frame publication failed after a completed frame copy (reason={reason}, visible={(visible ? "yes" : "no")}, " +
                $"attemptPublishSequence={attempt.Sequence}, attemptPublishFlags=0x{attempt.Flags:X8}, " +
                $"attemptPublishedInputFrameCounter={attempt.PublishedInputFrameCounter}, " +
                $"attemptPublishedMainSlotIndex={FormatMainSlotIndex(attempt.PublishedMainSlotIndex)}, " +
                $"attemptPublishLifecycle={FormatProducerPublicationLifecycle(lifecycle)}, " +
                $"{FormatSharedMemoryWriteResultContext(metadataWriteResult, retriedFreshMetadataWrite)}, " +
                $"attemptPublishDurationMs={producerTiming.TotalDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"attemptFrameCopyDurationMs={frameCopyDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"attemptRenderDurationMs={producerTiming.RenderDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"attemptCopyCallDurationMs={producerTiming.CopyCallDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"attemptFenceSignalDurationMs={producerTiming.FenceSignalDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"attemptFlushDurationMs={producerTiming.FlushDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"attemptMetadataWriteDurationMs={producerTiming.MetadataWriteDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"{BuildPublicationDiagnosticContext(nowUtc)})";

            LogThrottledTrace(
                ref publicationFailureLogState,
                ThrottledTraceLevel.Warning,
                message);
        }

        [Conditional("DEBUG")]
        private void LogRecoveryPublication(
            string reason,
            bool visible,
            OverlaySharedMemoryWriteResult metadataWriteResult,
            PublicationAttempt attempt,
            DateTime nowUtc,
            ProducerPublicationTimingSnapshot producerTiming)
        {
            bool metadataWriteSucceeded = metadataWriteResult.Succeeded;
            ProducerPublicationLifecycle lifecycle = EvaluateProducerPublicationLifecycle(
                "recovery",
                reason,
                IsWithinStartupDiagnosticWindow(startupDiagnosticsStartUtc, nowUtc));

            // Failed recovery writes are counted for the startup summary and share the failure log
            // stream with frame failures.
            if (!metadataWriteSucceeded)
            {
                RecordStartupPublication("recovery", reason, metadataWritten: false, nowUtc);
            }

            string message =
                $"{GetTracePrefix(nowUtc)} Recovery publication used (reason={reason}, metadataWritten={(metadataWriteSucceeded ? "yes" : "no")}, " +
                $"attemptPublishSequence={attempt.Sequence}, attemptPublishFlags=0x{attempt.Flags:X8}, " +
                $"attemptPublishedInputFrameCounter={attempt.PublishedInputFrameCounter}, " +
                $"attemptPublishedMainSlotIndex={FormatMainSlotIndex(attempt.PublishedMainSlotIndex)}, " +
                $"attemptPublishLifecycle={FormatProducerPublicationLifecycle(lifecycle)}, " +
                $"{FormatSharedMemoryWriteResultContext(metadataWriteResult, retriedFreshMetadataWrite: false)}, " +
                $"attemptPublishDurationMs={producerTiming.TotalDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"attemptMetadataWriteDurationMs={producerTiming.MetadataWriteDurationMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"visible={(visible ? "yes" : "no")}, {BuildPublicationDiagnosticContext(nowUtc)})";

            if (!metadataWriteSucceeded)
            {
                LogThrottledTrace(
                    ref publicationFailureLogState,
                    ThrottledTraceLevel.Warning,
                    message);
                return;
            }

            LogThrottledTrace(
                ref recoveryPublicationLogState,
                ThrottledTraceLevel.Information,
                message);
        }

        [Conditional("DEBUG")]
        private void LogPublicationSnapshot(bool visible, DateTime nowUtc)
        {
            if (!ShouldLogPublicationSnapshot())
            {
                return;
            }

            LogThrottledTrace(
                ref publicationSnapshotLogState,
                ThrottledTraceLevel.Information,
                $"[OpenXRLayer] Published overlay frame (visible={(visible ? "yes" : "no")}, {BuildPublicationDiagnosticContext(nowUtc)})");
        }

        /// <summary>
        /// Builds and writes one metadata record; sequence and frame counter are computed ahead but
        /// committed only when the write succeeds, so a failed write can be repeated with the same
        /// values.
        /// </summary>
        private OverlaySharedMemoryWriteResult PublishMetadata(
            bool visible,
            bool hostConnected,
            bool advanceFrameCounter,
            int publishedMainSlotIndex,
            ulong publishedMainSlotFenceValue,
            out PublicationAttempt attempt,
            ulong publishedMainSlotReleaseFenceValue = 0)
        {
            uint textureWidth = (uint)Math.Max(1, TextureWidth);
            uint textureHeight = (uint)Math.Max(1, TextureHeight);
            uint nextFrameCounter = frameCounter + 1;
            uint publishedFrameCounter = advanceFrameCounter ? nextFrameCounter : frameCounter;
            ulong nextPublishSequence = publishSequence + 1;
            uint publishFlags = BuildPublishFlags(advanceFrameCounter, hostConnected);

            // The attempt mirrors what goes into the metadata, including an input frame counter of
            // 0.
            attempt = new PublicationAttempt(
                nextPublishSequence,
                publishFlags,
                0,
                publishedFrameCounter,
                publishedMainSlotIndex);

            if (sharedMemory == null)
            {
                return new OverlaySharedMemoryWriteResult(
                    OverlaySharedMemoryWriteOutcome.OwnershipUnavailable,
                    1);
            }

            // Falls back to the default transform and then to a new one so the pose fields are
            // always filled.
            EliteG19s.Options.OverlayTransform targetTransform = GetTargetTransform() ?? options.DefaultTransform ?? new EliteG19s.Options.OverlayTransform();
            GetPublishedQuadPose(
                targetTransform,
                out System.Numerics.Vector3 quadCenter,
                out System.Numerics.Quaternion rotation,
                out float quadWidth,
                out float quadHeight);

            // Both slots are sent as last promoted, so recovery writes repeat the last announced
            // frame without changing it.
            OverlayMainFrameSlot mainSlot0 = BuildPublishedMainFrameSlot(0);
            OverlayMainFrameSlot mainSlot1 = BuildPublishedMainFrameSlot(1);
            // For a fresh frame, the target slot's entry carries the new fence values and sequence
            // before the slot fields themselves are promoted; e.g. publishing on slot 1 updates
            // only MainSlot1.
            if (advanceFrameCounter && publishedMainSlotIndex >= 0)
            {
                OverlayMainFrameSlot publishedSlot = publishedMainSlotIndex switch
                {
                    0 => mainSlot0,
                    1 => mainSlot1,
                    _ => throw new ArgumentOutOfRangeException(nameof(publishedMainSlotIndex))
                };
                publishedSlot.SharedFenceValue = publishedMainSlotFenceValue;
                publishedSlot.ReleaseFenceValue = publishedMainSlotReleaseFenceValue;
                publishedSlot.PublishSequence = nextPublishSequence;
                switch (publishedMainSlotIndex)
                {
                    case 0:
                        mainSlot0 = publishedSlot;
                        break;
                    case 1:
                        mainSlot1 = publishedSlot;
                        break;
                }
            }

            // These header constants are repeated in WriteShutdownMetadata, so both writers stay
            // in step only if they change together.
            OverlayMetadata metadata = new OverlayMetadata
            {
                Magic = 0x454C4954,
                Version = 17,
                HostProcessId = (uint)Environment.ProcessId,
                HostGeneration = sharedMemory.HostGeneration,
                ResourceGeneration = resourceGeneration,
                HostConnected = hostConnected ? 1u : 0u,
                ProducerAdapterLuid = producerAdapterLuid,
                Width = textureWidth,
                Height = textureHeight,
                FrameCounter = publishedFrameCounter,
                Visible = visible ? 1u : 0u,
                PositionX = quadCenter.X,
                PositionY = quadCenter.Y,
                PositionZ = quadCenter.Z,
                RotationX = rotation.X,
                RotationY = rotation.Y,
                RotationZ = rotation.Z,
                RotationW = rotation.W,
                QuadWidth = quadWidth,
                QuadHeight = quadHeight,
                Opacity = GetClampedOpacity(targetTransform),
                MainSlot0 = mainSlot0,
                MainSlot1 = mainSlot1,
                PublishSequence = nextPublishSequence,
                PublishFlags = publishFlags,
                PublishedInputFrameCounter = 0,
                PublishedTickCount = 0,
                RightHapticRequestSequence = rightHapticRequestSequence,
                LeftHapticRequestSequence = leftHapticRequestSequence
            };

            // The waypoint layer, when present, adds its own fields to the same record.
            waypointLayer?.ApplyMetadata(ref metadata);

            OverlaySharedMemoryWriteResult writeResult = sharedMemory.WriteMetadata(metadata);
            if (writeResult.Succeeded)
            {
                publishSequence = nextPublishSequence;
                // A successful write counts as a heartbeat.
                lastHostHeartbeatRefreshUtc = DateTime.UtcNow;
                if (advanceFrameCounter)
                {
                    // The frame counter advances only for writes that carry a new frame.
                    frameCounter = nextFrameCounter;
                }
            }

            return writeResult;
        }

        /// <summary>
        /// Republishes pose, slots and heartbeat without a new frame; returns whether the write
        /// succeeded.
        /// </summary>
        private bool PublishRecoveryMetadata(bool visible, string? reason = null)
        {
            OverlaySharedMemoryWriteResult metadataWriteResult = PublishMetadata(
                visible,
                hostConnected: true,
                advanceFrameCounter: false,
                publishedMainSlotIndex: -1,
                publishedMainSlotFenceValue: 0,
                out PublicationAttempt attempt);
            return metadataWriteResult.Succeeded;
        }

        /// <summary>
        /// Bumps the active hand's request counter and writes at once so the request does not wait
        /// for the next frame; with no active controller nothing happens.
        /// </summary>
        private void RequestOpenXRHapticPulse()
        {
            if (activeControllerIndex == RightControllerIndex)
            {
                rightHapticRequestSequence++;
            }
            else if (activeControllerIndex == LeftControllerIndex)
            {
                leftHapticRequestSequence++;
            }
            else
            {
                return;
            }

            PublishRecoveryMetadata(GetTargetTransform()?.IsEnabled ?? false, "HapticRequest");
        }

        SharpDX.Direct2D1.Factory ISteamVRToolbarHost.D2DFactory => DXManager.D2DFactory;

        SharpDX.Direct2D1.RenderTarget? ISteamVRToolbarHost.RenderTarget => RenderTarget;

        SharpDX.DirectWrite.TextFormat ISteamVRToolbarHost.GetTextFormat(EliteFont font, FontSize size) => DXManager.GetTextFormat(font, size);

        SharpDX.DirectWrite.TextLayout ISteamVRToolbarHost.CreateTextLayout(EliteFont font, FontSize size, string text, float maxWidth, float maxHeight)
            => DXManager.CreateTextLayout(font, size, text, SharpDX.DirectWrite.TextAlignment.Leading, SharpDX.DirectWrite.WordWrapping.Wrap, maxWidth, maxHeight);

        SharpDX.Direct2D1.SolidColorBrush? ISteamVRToolbarHost.CreateSolidColorBrush(Color color) => CreateSolidColorBrush(color);

        SharpDX.Direct2D1.SolidColorBrush? ISteamVRToolbarHost.CreateBrush(Vector4 color) => CreateBrush(color);

        int ISteamVRToolbarHost.TextureWidth => TextureWidth;

        int ISteamVRToolbarHost.TextureHeight => TextureHeight;

        /// <summary>
        /// Fraction of the texture height used by the visible area; 768 of 1024 gives 0.75, where
        /// the toolbar strip begins.
        /// </summary>
        float ISteamVRToolbarHost.TextureBoundsVMin => (float)Height / Math.Max(1, TextureHeight);

        SteamVRInteractionMode ISteamVRToolbarHost.ActiveMode => activeMode;

        bool ISteamVRToolbarHost.IsMonitorMode => isMonitorMode;

        bool ISteamVRToolbarHost.IsGrabbing => isGrabbing;

        EliteG19s.Options.OverlayTransform? ISteamVRToolbarHost.CurrentTransform => GetTargetTransform();

        Vector3 ISteamVRToolbarHost.GetHeadPosition()
        {
            System.Numerics.Vector3 head = GetHeadPosition();
            return new Vector3(head.X, head.Y, head.Z);
        }

        bool ISteamVRToolbarHost.SupportsHapticPulse => true;

        /// <summary>
        /// The anchor is stored first because StartGrabbingWithPose reads it when the mode is
        /// captured.
        /// </summary>
        void ISteamVRToolbarHost.BeginModeInteraction(SteamVRInteractionMode mode, uint controllerIndex, Vector2 anchorUV)
        {
            pendingGrabAnchorUV = anchorUV;
            BeginModeInteraction(mode, controllerIndex);
        }

        void ISteamVRToolbarHost.EndModeInteraction() => EndModeInteraction();

        void ISteamVRToolbarHost.ResetTransform() => ResetTransform();

        /// <summary>
        /// Monitor mode changes go through ExecuteSynchronized like ToggleMonitorMode.
        /// </summary>
        void ISteamVRToolbarHost.RequestEnterMonitorMode() => ExecuteSynchronized(EnterMonitorMode);

        void ISteamVRToolbarHost.RequestExitMonitorMode() => ExecuteSynchronized(ExitMonitorMode);

        void ISteamVRToolbarHost.TryHapticPulse() => RequestOpenXRHapticPulse();

        /// <summary>
        /// Sets the shutdown flag first so GPS events stop queuing work, hands the shutdown write
        /// to ExecuteSynchronized, then runs base.Stop.
        /// </summary>
        public override void Stop()
        {
            isShuttingDown = true;
            ExecuteSynchronized(() =>
            {
                if (IsAvailable && sharedMemory != null)
                {
                    UnsubscribeFromWaypointUpdates();

                    // The waypoint layer is cleared before the shutdown write, so the shutdown
                    // record carries no waypoint fields.
                    OpenXRWaypointLayer? oldWaypointLayer = waypointLayer;
                    waypointLayer = null;
                    try
                    {
                        oldWaypointLayer?.Hide();
                        oldWaypointLayer?.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    // Only a successful shutdown write earns the grace period in Dispose.
                    bool metadataWritten = WriteShutdownMetadata();
                    allowShutdownHandleGracePeriod = metadataWritten;
                }
            });

            base.Stop();
        }

        /// <summary>
        /// Writes a record marking the host disconnected and hidden, advancing the frame counter;
        /// it retries for up to 100 ms and commits counters only on success.
        /// </summary>
        private bool WriteShutdownMetadata()
        {
            if (sharedMemory == null)
            {
                return false;
            }

            EliteG19s.Options.OverlayTransform targetTransform = GetTargetTransform() ?? options.DefaultTransform ?? new EliteG19s.Options.OverlayTransform();
            GetPublishedQuadPose(
                targetTransform,
                out System.Numerics.Vector3 quadCenter,
                out System.Numerics.Quaternion rotation,
                out float quadWidth,
                out float quadHeight);

            uint textureWidth = (uint)Math.Max(1, TextureWidth);
            uint textureHeight = (uint)Math.Max(1, TextureHeight);
            uint nextFrameCounter = frameCounter + 1;
            ulong nextPublishSequence = publishSequence + 1;
            uint publishFlags = BuildPublishFlags(advanceFrameCounter: true, hostConnected: false);
            // Slots are sent as last promoted, so the consumer still sees the handles of the final
            // frame.
            OverlayMainFrameSlot mainSlot0 = BuildPublishedMainFrameSlot(0);
            OverlayMainFrameSlot mainSlot1 = BuildPublishedMainFrameSlot(1);
            OverlayMetadata metadata = new OverlayMetadata
            {
                Magic = 0x454C4954,
                Version = 17,
                HostProcessId = (uint)Environment.ProcessId,
                HostGeneration = sharedMemory.HostGeneration,
                ResourceGeneration = resourceGeneration,
                HostConnected = 0,
                ProducerAdapterLuid = producerAdapterLuid,
                Width = textureWidth,
                Height = textureHeight,
                FrameCounter = nextFrameCounter,
                Visible = 0,
                PositionX = quadCenter.X,
                PositionY = quadCenter.Y,
                PositionZ = quadCenter.Z,
                RotationX = rotation.X,
                RotationY = rotation.Y,
                RotationZ = rotation.Z,
                RotationW = rotation.W,
                QuadWidth = quadWidth,
                QuadHeight = quadHeight,
                Opacity = GetClampedOpacity(targetTransform),
                MainSlot0 = mainSlot0,
                MainSlot1 = mainSlot1,
                PublishSequence = nextPublishSequence,
                PublishFlags = publishFlags,
                PublishedInputFrameCounter = 0,
                PublishedTickCount = 0,
                RightHapticRequestSequence = rightHapticRequestSequence,
                LeftHapticRequestSequence = leftHapticRequestSequence
            };
            waypointLayer?.ApplyMetadata(ref metadata);

            OverlaySharedMemoryWriteResult metadataWriteResult = sharedMemory.WriteMetadataWithRetry(
                metadata,
                ShutdownMetadataRetryWindow,
                ShutdownMetadataRetryDelay);
            if (metadataWriteResult.Succeeded)
            {
                frameCounter = nextFrameCounter;
                publishSequence = nextPublishSequence;
                PublicationAttempt shutdownAttempt = new PublicationAttempt(
                    nextPublishSequence,
                    publishFlags,
                    0,
                    nextFrameCounter,
                    -1);
                RecordSuccessfulPublicationSequence(shutdownAttempt, isFreshPublication: true);
            }

            return metadataWriteResult.Succeeded;
        }

        /// <summary>
        /// Shows the waypoint layer only while the race option is on, a race is running (not
        /// NotStarted, Finished or Aborted) and a next waypoint distance is known; exceptions are
        /// swallowed so event delivery is never broken.
        /// </summary>
        private void OnGPSUpdate(object? sender, EliteG19s.GPS.UpdateReceivedEventArgs e)
        {
            if (isShuttingDown) return;
            try
            {
                ExecuteSynchronized(() =>
                {
                    // Checked again inside the queue because Stop may have run between queuing and
                    // execution.
                    if (isShuttingDown) return;
                    bool hasActiveRace = e?.Race != null && e.Race.State != EliteG19s.GPS.RaceState.NotStarted &&
                                         e.Race.State != EliteG19s.GPS.RaceState.Finished &&
                                         e.Race.State != EliteG19s.GPS.RaceState.Aborted;

                    bool shouldShow = options.RaceOverlay.Enabled &&
                                      hasActiveRace &&
                                      e != null && e.DistanceToNextWaypoint >= 0;

                    if (shouldShow)
                    {
                        if (waypointLayer == null)
                        {
                            // Created on demand; a hidden layer is kept until the race is over.
                            waypointLayer = new OpenXRWaypointLayer(options.RaceOverlay);
                        }

                        // Publish immediately.
                        waypointLayer.Update(e, GetHeadPosition());
                    }
                    else if (waypointLayer != null)
                    {
                        // Hide the layer while there is no upcoming waypoint; dispose it only
                        // once the race is over. It is recreated on demand when needed again.
                        waypointLayer.Hide();

                        bool raceOver = e?.Race == null ||
                                        e.Race.State == EliteG19s.GPS.RaceState.Finished ||
                                        e.Race.State == EliteG19s.GPS.RaceState.Aborted;
                        if (raceOver)
                        {
                            waypointLayer.Dispose();
                            waypointLayer = null;
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        private void SubscribeToWaypointUpdates()
        {
            try
            {
                // Removing before adding keeps a repeated initialization from subscribing twice.
                ScreenManager.GPSManager.UpdateReceived -= OnGPSUpdate;
                ScreenManager.GPSManager.UpdateReceived += OnGPSUpdate;
            }
            catch (Exception)
            {
            }
        }

        private void UnsubscribeFromWaypointUpdates()
        {
            try
            {
                ScreenManager.GPSManager.UpdateReceived -= OnGPSUpdate;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies saved options to a screen once, then removes the entry so a later screen with
        /// the same name starts from its own defaults.
        /// </summary>
        protected override void SetSavedOptions(IScreen screen)
        {
            if (options?.Screens == null || screen == null) return;
            if (options.Screens.TryGetValue(screen.Name, out IEnumerable<string>? opts))
            {
                screen.SetOptions(opts);
                options.Screens.Remove(screen.Name);
            }
        }

        /// <summary>
        /// Runs the base disposal first, then, for managed disposal, waits out the grace period
        /// after a shutdown write and releases shared memory, brushes, toolbar and the GPU resource
        /// set, each guarded so one failure does not stop the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                isShuttingDown = true;
            }

            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                if (disposing)
                {
                    if (allowShutdownHandleGracePeriod)
                    {
                        Thread.Sleep(ShutdownHandleReleaseGracePeriod);
                        allowShutdownHandleGracePeriod = false;
                    }

                    try { sharedMemory?.Dispose(); } catch { }
                    finally { sharedMemory = null; }

                    try { backgroundBrush?.Dispose(); } catch { }
                    finally { backgroundBrush = null; }

                    try { controllerCursorBrush?.Dispose(); } catch { }
                    finally { controllerCursorBrush = null; }

                    try { toolbar?.Dispose(); } catch { }
                    finally { toolbar = null; }

                    try
                    {
                        // Detaching before disposing leaves the fields null, so nothing refers to
                        // the released GPU objects.
                        OpenXRResourceSet resources = DetachCurrentResourceSet();
                        resources.Dispose();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Records the routing state only when its signature changes, so repeated calls with the
        /// same state do nothing.
        /// </summary>
        [Conditional("DEBUG")]
        private void TraceTransformRoutingState(string reason)
        {
            EliteG19s.Options.OverlayTransform? currentTransform = CurrentTransform;
            EliteG19s.Options.OverlayTransform? targetTransform = GetTargetTransform();
            string signature = string.Join("|",
                reason,
                isMonitorMode ? "monitor-on" : "monitor-off",
                GetTransformDiagnosticIdentity(currentTransform),
                GetTransformDiagnosticIdentity(targetTransform),
                GetTransformDiagnosticIdentity(monitorTransform));
            if (string.Equals(lastTransformRoutingDiagnosticSignature, signature, StringComparison.Ordinal))
            {
                return;
            }

            lastTransformRoutingDiagnosticSignature = signature;
        }

        private static string DescribeTransform(EliteG19s.Options.OverlayTransform? transform)
        {
            return transform == null
                ? "null"
                : $"{GetTransformDiagnosticIdentity(transform)}(enabled={(transform.IsEnabled ? "yes" : "no")}, width={transform.WidthMeters.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// Uses the identity hash, so two transforms with equal values still show as different
        /// instances.
        /// </summary>
        private static string GetTransformDiagnosticIdentity(EliteG19s.Options.OverlayTransform? transform)
            => transform == null
                ? "null"
                : $"#{RuntimeHelpers.GetHashCode(transform):X}";
    }
}
