/*
 * Drives a SteamVR overlay. It starts OpenVR as an overlay application, creates a D3D11/Direct2D
 * device on the adapter OpenVR names, renders the screens into a texture and hands that texture to
 * the compositor in EndDrawing. Each frame, UpdateLogic checks that the headset is still present,
 * runs any deferred monitor-mode toggle and polls controllers for activity, grabs and toolbar
 * modes. It then polls laser-pointer mouse events and asks VrRedrawPolicy whether an unchanged
 * scene may skip this frame. Input code sets dirty flags and bumps the invalidation revision under
 * renderLock, and those flags are cleared only when EndDrawing records a successful publication.
 * Toolbar modes move, resize, fade or rotate the overlay relative to poses captured when the grab
 * starts. Monitor mode swaps in a mirror screen and a temporary transform, and a race waypoint
 * overlay is created, shown and destroyed in step with GPS updates.
 */
namespace EliteG19s;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using EliteG19s.Animations;
using EliteG19s.Input;
using EliteG19s.Menus;
using Menu = EliteG19s.Menus.Menu;
using EliteG19s.Options;
using EliteG19s.Screens;
using EliteG19s.Utilities;

using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DirectWrite;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

using Valve.VR;

using Device = SharpDX.Direct3D11.Device;
using Factory = SharpDX.Direct2D1.Factory;
using Resource = SharpDX.Direct3D11.Resource;
using Vector3 = SharpDX.Vector3;
using Vector2 = SharpDX.Vector2;
using Point = System.Drawing.Point;

// SteamVRDisplay - implements a VR display backend (OpenVR / SteamVR)

public class SteamVRDisplay : VRDisplay, ISteamVRToolbarHost
{
    // OpenVR related
    private Texture_t vrTexture;
    /// <summary>
    /// Sub-rectangle of the texture that OpenVR shows. vMin equals offsetY, so only the lower
    /// Height/Width share of a square-aspect range is used. For example, with 800x480 the bounds
    /// are v = 0.4..1.0. CalculateMousePointFromEvent maps mouse UVs through the same bounds.
    /// </summary>
    private VRTextureBounds_t textureBounds;
    /// <summary>
    /// Zero means no overlay exists. DestroyOverlayIfAvailable zeroes it before destroying, and
    /// ApplyControllerInputState checks it before calling the overlay API.
    /// </summary>
    private ulong overlayHandle = 0;
    private SteamVRDisplayOptions options;
    /// <summary>
    /// Set only after OpenVR.Init reports no error. It is cleared on a Quit event or in Dispose
    /// after OpenVR.Shutdown, so Shutdown runs at most once per successful Init.
    /// </summary>
    private bool openVrInitialized = false;
    /// <summary>
    /// Created lazily by OnGPSUpdate when a race waypoint exists, and disposed when the race ends
    /// or the display is disposed.
    /// </summary>
    private RaceWaypointOverlay? waypointOverlay;
    // Deferred recreation of the Direct2D RenderTarget may require retries in some cases.
    private volatile bool pendingRenderTargetRecreate = false;
    /// <summary>
    /// Remaining render-target creation attempts. ResizeTextures sets it to MaxRenderTargetRetries
    /// when creation returns null, and each failed retry decrements it. Three attempts spaced 150
    /// ms apart give up after roughly 450 ms plus creation time.
    /// </summary>
    private int pendingRenderTargetRetries = 0;
    private const int MaxRenderTargetRetries = 3;
    private static readonly TimeSpan RenderTargetRetryDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// CheckOpenVrLiveness calls OpenVR.IsHmdPresent at most once per interval and reuses
    /// IsAvailable in between.
    /// </summary>
    private static readonly TimeSpan HmdPresentCheckInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Incremented every time CreateTextures runs. It is part of the captured render state, so new
    /// GPU resources always count as a visual change against the last published state.
    /// </summary>
    private ulong renderResourceGeneration = 0;
    /// <summary>
    /// Incremented on every RequestRedraw. Because it is also captured in the render state, any
    /// redraw request makes the current state differ from the last published one.
    /// </summary>
    private ulong displayInvalidationRevision = 0;
    /// <summary>
    /// 1 - Height/Width, the vertical UV start of the visible region. It is recomputed whenever the
    /// texture size changes.
    /// </summary>
    private float offsetY;
    /// <summary>
    /// Mirrors the MakeOverlaysInteractiveIfVisible flag pushed to OpenVR. While it is true, the
    /// overlay receives laser mouse events and PollControllerInput returns before touching
    /// controller poses.
    /// </summary>
    private bool isInteractive;
    /// <summary>
    /// Toolbar-started interaction currently driving ApplyModeInput. None means no mode is active.
    /// </summary>
    private SteamVRInteractionMode activeMode;
    private SteamVRToolbar? toolbar;
    /// <summary>
    /// When true, GetTargetTransform returns monitorTransform instead of CurrentTransform, so
    /// position, size, opacity and visibility all follow the temporary monitor placement.
    /// </summary>
    private bool isMonitorMode;
    /// <summary>
    /// Texture size before EnterMonitorMode resized to the monitor-mode dimensions. ExitMonitorMode
    /// resizes back to it.
    /// </summary>
    private int savedWidth;
    private int savedHeight;
    /// <summary>
    /// Copy of the normal screen set while the mirror screen is the only entry in Screens. It is
    /// null outside monitor mode.
    /// </summary>
    private Dictionary<string, IScreen>? stashedScreens;
    private string? savedActiveScreenName;
    /// <summary>
    /// Spherical coordinates of the controller relative to the fixed head point at grab start.
    /// </summary>
    private Vector3 grabStartControllerSpherical;
    private Vector3 grabStartOverlaySpherical;
    private bool isGrabbing;
    /// <summary>
    /// Controller pose at grab start. ApplyModeInput receives it as the reference for every delta
    /// during the grab.
    /// </summary>
    private TrackedDevicePose_t grabStartControllerPose;
    private HmdMatrix34_t grabStartOverlayTransform;
    private Quaternion grabStartOverlayRotationQ;
    private Quaternion grabStartControllerRotationQ;
    private Quaternion grabStartLookAtQ;
    /// <summary>
    /// Overlay rotation expressed relative to a pure look-at-head rotation at grab start.
    /// ApplyOrbitDelta reapplies it at each new position, so the overlay keeps its user tilt while
    /// orbiting.
    /// </summary>
    private Quaternion grabRelativeRotation;
    /// <summary>
    /// ApplyOrbitDelta refuses to run without an anchor and ends the interaction instead.
    /// BeginModeInteraction via the toolbar clears it before each start.
    /// </summary>
    private bool hasGrabAnchor;
    private SolidColorBrush? backgroundBrush;
    /// <summary>
    /// State of the exponential smoothing in ComputeLateralDelta. It is reset to zero at grab start
    /// so a new grab does not inherit the previous drift.
    /// </summary>
    private float smoothedDeltaRadius;
    private float grabStartWidthMeters;
    /// <summary>
    /// Trigger state from the previous poll during a grab, used to detect the pressed-to-released
    /// edge that ends the interaction.
    /// </summary>
    private bool lastTriggerPressed;
    /// <summary>
    /// Set only when a press is observed while polling, so a release that began before the grab
    /// cannot end it.
    /// </summary>
    private bool triggerPressSeen;
    /// <summary>
    /// Copied from options at construction and changed only through SetControllerInputEnabled.
    /// UpdateLogic skips all controller and mouse polling while it is false.
    /// </summary>
    private bool controllerInputEnabled;
    /// <summary>
    /// Set when a controller's trigger or grip state changes between samples. Cleared only after
    /// EndDrawing records a successful publication.
    /// </summary>
    private bool hasUnprocessedControllerInteractionChange;
    /// <summary>
    /// Set by visible mouse movement or clicks on the screen area, and cleared together with the
    /// other dirty flags after a successful publication.
    /// </summary>
    private bool hasUnprocessedScreenInteractionChange;
    private bool hasUnprocessedToolbarInteractionChange;
    /// <summary>
    /// False until MarkToolbarRedrawPressure has recorded a first snapshot, so the first comparison
    /// cannot report a spurious change.
    /// </summary>
    private bool hasLastToolbarRenderState;
    private SteamVRToolbarRenderState lastToolbarRenderState;
    private bool hasLastVisibleMousePoint;
    /// <summary>
    /// Cleared at the start of each UpdateLogic and set by SetInteractiveMode. When set, the
    /// current frame is not drawn.
    /// </summary>
    private bool interactiveModeChanged;
    /// <summary>
    /// Volatile because ToggleMonitorMode can set it while renderLock is held on another thread.
    /// UpdateLogic consumes it on its next pass.
    /// </summary>
    private volatile bool pendingMonitorToggle;
    /// <summary>
    /// Set by BeginModeInteraction and consumed by UpdateLogic, which reads the controller pose and
    /// starts the grab there.
    /// </summary>
    private bool pendingInteractionStart;
    private Vector3 initialPosition = Vector3.Zero;
    private Vector3 initialRotation = Vector3.Zero;
    /// <summary>
    /// MinValue means no activity has been recorded, and the inactivity timeout in PollInput is not
    /// checked in that state.
    /// </summary>
    private DateTime interactiveLastActivity = DateTime.MinValue;
    /// <summary>
    /// Interactive mode ends after five seconds without mouse movement or controller activity,
    /// which lets input reach the game again.
    /// </summary>
    private TimeSpan interactiveInactivityTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Temporary placement used only in monitor mode. EnterMonitorMode fills its position and width
    /// and zeroes its rotation.
    /// </summary>
    private OverlayTransform monitorTransform = new OverlayTransform();
    /// <summary>
    /// Controller that started the current grab, or uint.MaxValue if none. Grab input is applied
    /// only while it matches activeControllerIndex.
    /// </summary>
    private uint grabbingController = uint.MaxValue;

    /// <summary>
    /// Records what was last published and when. Every access in this class happens under
    /// renderLock.
    /// </summary>
    private readonly SteamVRPublicationBookkeeping publicationBookkeeping = new();

    /// <summary>
    /// True only when OpenVR is usable and the transform currently in effect (monitor or normal) is
    /// enabled.
    /// </summary>
    internal override bool IsActivelyPresenting =>
        IsAvailable && GetTargetTransform()?.IsEnabled == true;

    /// <summary>
    /// Hides the base Options with the SteamVR-specific options instance passed to the constructor.
    /// </summary>
    public new SteamVRDisplayOptions Options => options;

    /// <summary>
    /// Read under renderLock so it cannot interleave with the write in EndDrawing's publication
    /// record.
    /// </summary>
    internal DateTime LastPublishedUtc
    {
        get
        {
            lock (renderLock)
            {
                return publicationBookkeeping.LastPublishedUtc;
            }
        }
    }

    /// <summary>
    /// Snapshot stored by the last successful publication, read under the same lock as the write.
    /// </summary>
    internal SteamVRRenderState LastPublishedRenderState
    {
        get
        {
            lock (renderLock)
            {
                return publicationBookkeeping.LastPublishedRenderState;
            }
        }
    }

    /// <summary>
    /// Locked because CreateTextures advances this value from resize and retry paths while other
    /// threads may read it.
    /// </summary>
    internal ulong RenderResourceGeneration
    {
        get
        {
            lock (renderLock)
            {
                return renderResourceGeneration;
            }
        }
    }

    internal ulong DisplayInvalidationRevision
    {
        get
        {
            lock (renderLock)
            {
                return displayInvalidationRevision;
            }
        }
    }

    /// <summary>
    /// Read under renderLock. When true, ShouldSuppressUnchangedSceneRedraw treats the scene as
    /// visually changed.
    /// </summary>
    internal bool ForceFreshPublication
    {
        get
        {
            lock (renderLock)
            {
                return publicationBookkeeping.ForceFreshPublication;
            }
        }
    }

    /// <summary>
    /// Bumping the revision guarantees the next captured render state differs from the last
    /// published one. MarkDirty updates the bookkeeping in the same locked step.
    /// </summary>
    protected internal override void RequestRedraw()
    {
        lock (this.renderLock)
        {
            this.displayInvalidationRevision++;
            this.publicationBookkeeping.MarkDirty();
        }
    }

    /// <summary>
    /// Locking wrapper. Callers that already hold renderLock use ResetSuppressionStateLocked
    /// directly.
    /// </summary>
    private void ResetSuppressionState()
    {
        lock (this.renderLock)
        {
            this.ResetSuppressionStateLocked();
        }
    }

    /// <summary>
    /// Caller must hold renderLock. It only forwards to the bookkeeping reset.
    /// </summary>
    private void ResetSuppressionStateLocked()
    {
        this.publicationBookkeeping.Reset();
    }

    /// <summary>
    /// Marks OpenVR unusable, stops any pending render-target retry loop and clears publication
    /// history, all in one locked step.
    /// </summary>
    private void MarkOpenVrRuntimeUnavailable()
    {
        lock (this.renderLock)
        {
            this.IsAvailable = false;
            this.CancelPendingRenderTargetRetryLocked();
            this.ResetSuppressionStateLocked();
        }
    }

    /// <summary>
    /// Caller must hold renderLock. Clearing the flag makes a running retry loop exit at its next
    /// check.
    /// </summary>
    private void CancelPendingRenderTargetRetryLocked()
    {
        this.pendingRenderTargetRecreate = false;
        this.pendingRenderTargetRetries = 0;
    }

    /// <summary>
    /// Called from CreateTextures after every texture creation, so each new set of GPU resources
    /// gets a new generation and fresh publication bookkeeping.
    /// </summary>
    private void AdvanceRenderResourceGeneration()
    {
        lock (this.renderLock)
        {
            this.renderResourceGeneration++;
            this.ResetSuppressionStateLocked();
        }
    }

    /// <summary>
    /// True while a toolbar mode is pending or active, a grab is running or the trigger is being
    /// tracked. The redraw policy receives it so frames are not suppressed mid-interaction.
    /// </summary>
    internal bool HasActiveInteractionWindow => this.pendingInteractionStart || this.isGrabbing || this.activeMode != SteamVRInteractionMode.None || this.lastTriggerPressed || this.triggerPressSeen;

    internal bool HasUnprocessedControllerInteractionChange => this.hasUnprocessedControllerInteractionChange;

    internal bool HasUnprocessedScreenInteractionChange => this.hasUnprocessedScreenInteractionChange;

    internal bool HasUnprocessedToolbarInteractionChange => this.hasUnprocessedToolbarInteractionChange;

    /// <summary>
    /// Initial controller-input state comes from options. Nothing touches OpenVR until
    /// InitializeOpenVR is called.
    /// </summary>
    public SteamVRDisplay(ScreenManager screenManager, SteamVRDisplayOptions options, OverlayTransform initialTransform) : base(screenManager, options, initialTransform)
    {
        this.options = options;
        this.controllerInputEnabled = options.EnableControllerInput;
    }

    /// <summary>
    /// Any exception from the native call, for example when the runtime cannot be loaded, is
    /// reported as false.
    /// </summary>
    public static bool IsHmdPresent()
    {
        try
        {
            return OpenVR.IsHmdPresent();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Exceptions are swallowed and reported as not installed, so callers can probe without a try
    /// block.
    /// </summary>
    public static bool IsRuntimeInstalled()
    {
        try
        {
            return OpenVR.IsRuntimeInstalled();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Detects the runtime by looking for a process named vrserver. An access failure is logged and
    /// counted as not running.
    /// </summary>
    public static bool IsSteamVRRunning()
    {
        Process[] processes;

        try
        {
            processes = Process.GetProcessesByName("vrserver");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Trace.TraceWarning("Unable to detect the SteamVR runtime process: " + ex.Message);
            Trace.TraceInformation(ex.ToString());
            return false;
        }

        // The Process objects returned by the lookup are disposed in finally whether or not the
        // length check succeeds.
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            foreach (Process process in processes)
                process.Dispose();
        }
    }

    /// <summary>
    /// Classifies the three listed init errors as likely to clear up on their own. It only feeds
    /// the transient field of the init-failure log line.
    /// </summary>
    private static bool IsLikelyTransientInitError(EVRInitError error)
    {
        return error == EVRInitError.IPC_NamespaceUnavailable
            || error == EVRInitError.Driver_WirelessHmdNotConnected
            || error == EVRInitError.Init_HmdNotFoundPresenceFailed;
    }

    /// <summary>
    /// Returns true only after OpenVR, the overlay, the D3D and D2D devices and the textures all
    /// exist. Every early failure leaves IsAvailable false. Only failures up to OpenVR.Init are
    /// caught; later exceptions propagate to the caller.
    /// </summary>
    public bool InitializeOpenVR()
    {
        // Publication history is cleared at entry, after Init, after overlay creation and at the
        // end, so no state from an earlier session can suppress the first frames.
        this.ResetSuppressionState();
        try
        {
            bool runtimeInstalled = IsRuntimeInstalled();
            bool hmdPresent = IsHmdPresent();

            // Both probes run before either is checked, so the failure log for each case reports a
            // value that was actually taken.
            if (!runtimeInstalled)
            {
                Trace.TraceInformation("OpenVR runtime not installed; skipping VR initialization.");
                this.IsAvailable = false;
                return false;
            }

            if (!hmdPresent)
            {
                Trace.TraceInformation("No HMD present; skipping VR initialization.");
                this.IsAvailable = false;
                return false;
            }

            EVRInitError error = EVRInitError.None;
            // The overlay application type registers with the running compositor instead of acting
            // as the scene application.
            OpenVR.Init(ref error, EVRApplicationType.VRApplication_Overlay);

            if (error != EVRInitError.None)
            {
                string message = OpenVR.GetStringForHmdError(error);
                bool transientInitFailure = IsLikelyTransientInitError(error);
                // Logs the readable error text, the numeric code and whether the code is one of
                // the transient kinds, together with the probe results.
                Trace.TraceWarning($"OpenVR Init failed: {message} ({(int)error}, {error}). " +
                    $"runtimeInstalled={runtimeInstalled}, hmdPresent={hmdPresent}, transient={transientInitFailure}");
                this.IsAvailable = false;
                return false;
            }

            // Set before the overlay exists, so Dispose shuts OpenVR down even if a later step
            // fails.
            this.openVrInitialized = true;
            this.ResetSuppressionState();
        }
        catch (SEHException ex)
        {
            Trace.TraceError("OpenVR Init threw native exception: " + ex.Message);
            this.IsAvailable = false;
            return false;
        }
        catch (Exception ex)
        {
            Trace.TraceError("OpenVR Init failed unexpectedly: " + ex.Message);
            this.IsAvailable = false;
            return false;
        }

        // Create the overlay
        EVROverlayError overlayError = OpenVR.Overlay.CreateOverlay("EliteG19s.Overlay.1", "EliteG19s", ref overlayHandle);
        // On failure, OpenVR stays initialized and openVrInitialized stays true, and IsAvailable
        // is left false.
        if (overlayError != EVROverlayError.None)
        {
            Trace.TraceError("OpenVR CreateOverlay failed: " + OpenVR.Overlay.GetOverlayErrorNameFromEnum(overlayError));
            this.IsAvailable = false;
            return false;
        }

        this.ResetSuppressionState();

        // Setup texture
        this.offsetY = 1f - (float)this.Height / this.Width;
        // Horizontally the full texture is shown. Vertically the range starts at offsetY, for
        // example 0.4 for 800x480.
        this.textureBounds.uMin = 0.0f;
        this.textureBounds.uMax = 1.0f;
        this.textureBounds.vMin = this.offsetY; // Offset from top
        this.textureBounds.vMax = 1.0f;

        // Set overlay size
        OpenVR.Overlay.SetOverlayWidthInMeters(this.overlayHandle, this.CurrentTransform.WidthMeters);
        // Now that the handle exists, this pushes Mouse or None as the overlay input method
        // according to controllerInputEnabled.
        this.ApplyControllerInputState();

        // Position in front of user
        RawVector3 overlayPosition = this.CurrentTransform.Position;
        Vector3 headPosition = this.GetHeadPosition();

        // Setup D3D
        int outputIndex = 0;
        // OpenVR writes the adapter index the compositor uses into outputIndex. The D3D device
        // below is created on that adapter.
        OpenVR.System.GetDXGIOutputInfo(ref outputIndex);

        using (SharpDX.DXGI.Factory1 factory1 = new SharpDX.DXGI.Factory1())
        {
            Adapter adapter = factory1.GetAdapter(outputIndex);
            // BGRA support is required for Direct2D to draw onto D3D11 textures.
            this.d3dDevice = new Device(adapter, DeviceCreationFlags.BgraSupport);
        }

        using (var device = this.d3dDevice.QueryInterface<SharpDX.DXGI.Device>())
        {
            // The Direct2D device wraps the DXGI interface of the D3D device, so Direct2D drawing
            // and the D3D copy in EndDrawing share one GPU device.
            this.d2d1Device = new SharpDX.Direct2D1.Device(DXManager.D2DFactory, device);
        }

        // Textures must exist before UpdatePosition and before the first frame. CreateTextures
        // also chooses how the texture is handed to OpenVR.
        this.CreateTextures(this.Width, this.Height);
        this.UpdatePosition();

        // Store the initial position and rotation
        this.initialPosition = CurrentTransform.Position;
        // Position and rotation are captured after UpdatePosition has pushed the transform for the
        // first time.
        this.initialRotation = CurrentTransform.Rotation;

        // A disabled transform leaves the overlay created but hidden. SetTransform shows it later
        // when the transform becomes enabled.
        if (this.CurrentTransform.IsEnabled)
        {
            OpenVR.Overlay.ShowOverlay(this.overlayHandle);
        }

        // Subscribe to GPS updates to manage waypoint overlay lifecycle
        try
        {
            // A subscription failure is only logged, so the display still works, just without the
            // race waypoint overlay.
            this.ScreenManager.GPSManager.UpdateReceived += this.OnGPSUpdate;
            Trace.TraceInformation("[RaceWaypoint] Subscribed to GPS updates for lifecycle management");
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[RaceWaypoint] Failed to subscribe to GPSManager.UpdateReceived: " + ex.Message);
        }

        // IsAvailable and isInitialized become true only at this point, after every resource above
        // exists. The toolbar is created afterwards because it is constructed with this host.
        IsAvailable = true;
        this.isInitialized = true;

        this.toolbar = new SteamVRToolbar(this);
        this.ResetSuppressionState();

        return true;
    }

    /// <summary>
    /// Builds a comparable snapshot of what the overlay would show. Screens, menus and animations
    /// are identified by reference identity, not content, so swapping to a different instance
    /// counts as a change. Reading the generation and revision properties re-enters renderLock,
    /// which is allowed because Monitor locks are reentrant.
    /// </summary>
    internal SteamVRRenderState CaptureRenderState()
    {
        DisplayAnimation? message = this.Message;
        DisplayAnimation? speech = this.SpeechAnimation;

        bool showMenu = this.IsShowMenu;
        Menu? menu = showMenu ? this.MenuScreen?.ActiveMenu : null;

        return SteamVRRenderState.Capture(
            GetIdentity(this.ActiveScreen),
            showMenu,
            GetIdentity(menu),
            CapturePresentationState(message),
            CapturePresentationState(speech),
            this.toolbar?.ShowToolbar == true,
            this.activeMode,
            this.isMonitorMode,
            this.Width,
            this.Height,
            this.RenderResourceGeneration,
            this.DisplayInvalidationRevision);
    }

    /// <summary>
    /// RuntimeHelpers.GetHashCode ignores any GetHashCode override, so the value tracks object
    /// identity. Null maps to 0.
    /// </summary>
    private static int GetIdentity(object? value)
    {
        return value is null ? 0 : RuntimeHelpers.GetHashCode(value);
    }

    /// <summary>
    /// Captures identity plus the present, running, modal and full-screen flags, with false for
    /// each flag when there is no animation.
    /// </summary>
    private static SteamVRPresentationState CapturePresentationState(DisplayAnimation? animation)
    {
        return SteamVRPresentationState.Capture(
            GetIdentity(animation),
            animation is not null,
            animation?.IsRunning == true,
            animation?.IsModal == true,
            animation?.IsFullScreen == true);
    }

    /// <summary>
    /// The new value is computed before the synchronized call and returned, so callers get the
    /// state requested even while the change is applied under ExecuteSynchronized.
    /// </summary>
    internal bool ToggleControllerInput()
    {
        bool enabled = !this.controllerInputEnabled;
        this.ExecuteSynchronized(() => this.SetControllerInputEnabled(enabled));
        return enabled;
    }

    /// <summary>
    /// Setting the current value is a no-op. requiresToolbarPublication is computed before any
    /// state is cleared, because disabling resets the very mode and grab fields it looks at.
    /// </summary>
    private void SetControllerInputEnabled(bool enabled)
    {
        if (this.controllerInputEnabled == enabled)
        {
            return;
        }

        bool requiresToolbarPublication = this.activeMode != SteamVRInteractionMode.None || this.isGrabbing || this.toolbar?.ShowToolbar == true;
        this.controllerInputEnabled = enabled;

        // Disabling tears down every interaction: the pending start, the mode, the grab, the
        // trigger edge state, controller selection and motion counts. It also resets the shared
        // controller surface so macros see no held buttons.
        if (!enabled)
        {
            this.pendingInteractionStart = false;
            this.activeMode = SteamVRInteractionMode.None;
            this.isGrabbing = false;
            this.isInteractive = false;
            this.grabbingController = uint.MaxValue;
            this.activeControllerIndex = uint.MaxValue;
            this.lastTriggerPressed = false;
            this.triggerPressSeen = false;
            this.interactiveLastActivity = DateTime.MinValue;
            Array.Clear(this.controllerMotionSamples, 0, this.controllerMotionSamples.Length);
            this.toolbar?.NotifyModeEnded();
            // Passing a time one VisibleTimeout in the past makes the toolbar evaluate its
            // visibility as already timed out.
            this.toolbar?.UpdateVisibility(DateTime.UtcNow.Add(-SteamVRToolbar.VisibleTimeout));
            OpenXRControllerInputSurface.Shared.ResetAll();
        }

        this.ApplyControllerInputState();

        // A redraw is forced only when a mode, grab or visible toolbar existed before the change.
        // Otherwise nothing on screen depends on controller input.
        if (requiresToolbarPublication)
        {
            this.hasUnprocessedToolbarInteractionChange = true;
            this.RequestRedraw();
        }
    }

    /// <summary>
    /// Mouse makes SteamVR deliver laser-pointer mouse events to the overlay, which PollInput
    /// drains. None stops them. This is skipped until both OpenVR and the overlay handle exist.
    /// </summary>
    private void ApplyControllerInputState()
    {
        if (!this.openVrInitialized || this.overlayHandle == 0 || OpenVR.Overlay == null)
        {
            return;
        }

        VROverlayInputMethod inputMethod = this.controllerInputEnabled ? VROverlayInputMethod.Mouse : VROverlayInputMethod.None;
        EVROverlayError error = OpenVR.Overlay.SetOverlayInputMethod(this.overlayHandle, inputMethod);
        if (error != EVROverlayError.None)
        {
            Trace.TraceWarning($"SetOverlayInputMethod to {inputMethod} failed: {OpenVR.Overlay.GetOverlayErrorNameFromEnum(error)}");
        }
    }

    /// <summary>
    /// Prefers handing OpenVR the DXGI shared handle of the shared texture. If the base creation
    /// throws, it falls back to the native pointer of the local texture, and EndDrawing then skips
    /// the shared-texture copy. Either way the resource generation advances.
    /// </summary>
    protected override void CreateTextures(int width, int height)
    {
        try
        {
            base.CreateTextures(width, height);
            this.vrTexture = new Texture_t() { handle = sharedHandle, eType = ETextureType.DXGISharedHandle, eColorSpace = EColorSpace.Auto };
        }
        catch (Exception ex)
        {
            Trace.TraceError("Failed to get DXGI shared handle: " + ex.Message);
            this.vrTexture = new Texture_t() { handle = localTexture!.NativePointer, eType = ETextureType.DirectX, eColorSpace = EColorSpace.Auto };
        }
        this.AdvanceRenderResourceGeneration();
    }

    /// <summary>
    /// Runs entirely under renderLock, so no frame can draw while the render target, bitmap and
    /// textures are torn down and rebuilt. isResizing is raised for the whole span and cleared in
    /// finally.
    /// </summary>
    private void ResizeTextures(int width, int height)
    {
        lock (renderLock)
        {
            this.ResetSuppressionStateLocked();
            this.isResizing = true;

            try
            {
                // Dispose of old resources
                try { this.RenderTarget?.Dispose(); } catch { }
                finally { this.RenderTarget = null; }

                // Each disposal is isolated in its own try/finally, so one throwing Dispose cannot
                // stop the others and every field ends up null.
                try { this.renderBitmap?.Dispose(); } catch { }
                finally { this.renderBitmap = null; }

                try { this.localTexture?.Dispose(); } catch { }
                finally { this.localTexture = null; }

                try { this.sharedTexture?.Dispose(); } catch { }
                finally { this.sharedTexture = null; }

                // The old handle is invalid once the shared texture is gone. CreateTextures fills
                // in a new one.
                this.sharedHandle = IntPtr.Zero;

                // Update dimensions
                this.Width = width;
                // Width and Height must change before the textures are recreated, because
                // CreateTextures and the UV bounds below read them.
                this.Height = height;

                // Update offset and bounds
                this.offsetY = 1f - (float)this.Height / this.Width;
                // Same derivation as in InitializeOpenVR, recomputed for the new aspect ratio. A
                // square texture gives offsetY 0 and shows the full range.
                this.textureBounds.uMin = 0.0f;
                this.textureBounds.uMax = 1.0f;
                this.textureBounds.vMin = this.offsetY;
                this.textureBounds.vMax = 1.0f;

                // Recreate textures with new dimensions
                this.CreateTextures(width, height);

                // Re-clear again so the later RenderTarget replacement starts from a clean state.
                this.ResetSuppressionStateLocked();

                // Recreate render target
                this.RenderTarget = this.CreateRenderTarget();
                // A null render target starts the background retry loop with the full retry
                // budget. On success, the dependent resources are rebuilt right away.
                if (this.RenderTarget == null)
                {
                    Trace.TraceWarning("CreateRenderTarget returned null in ResizeTextures; scheduling retries.");
                    this.pendingRenderTargetRecreate = true;
                    this.pendingRenderTargetRetries = MaxRenderTargetRetries;
                    this.ScheduleRenderTargetRetry();
                }
                else
                {
                    this.pendingRenderTargetRecreate = false;
                    this.pendingRenderTargetRetries = 0;
                    this.FinishTextureInitialization();
                }
            }
            finally
            {
                // Runs even if creation throws, so isResizing can never stay set and publication
                // history is cleared after any resize.
                this.isResizing = false;
                this.ResetSuppressionStateLocked();
            }
        }
    }

    /// <summary>
    /// Stores the transform and pushes it to OpenVR, then shows or hides the overlay according to
    /// the transform currently in effect. In monitor mode that is monitorTransform, not the one
    /// just set. Errors from show or hide are only logged.
    /// </summary>
    public override void SetTransform(OverlayTransform transform)
    {
        this.CurrentTransform = transform;
        this.UpdatePosition();
        try
        {
            if (this.openVrInitialized && this.overlayHandle != 0)
            {
                OverlayTransform? targetTransform = this.GetTargetTransform();
                if (targetTransform != null && targetTransform.IsEnabled)
                {
                    EVROverlayError showError = OpenVR.Overlay.ShowOverlay(this.overlayHandle);
                    if (showError != EVROverlayError.None)
                    {
                        Trace.TraceWarning("ShowOverlay failed: " + OpenVR.Overlay.GetOverlayErrorNameFromEnum(showError));
                    }
                }
                else
                {
                    EVROverlayError hideError = OpenVR.Overlay.HideOverlay(this.overlayHandle);
                    if (hideError != EVROverlayError.None)
                    {
                        Trace.TraceWarning("HideOverlay failed: " + OpenVR.Overlay.GetOverlayErrorNameFromEnum(hideError));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("SetTransform overlay show/hide failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Monitor mode substitutes its temporary transform. All placement, opacity and visibility
    /// reads go through this method.
    /// </summary>
    private OverlayTransform? GetTargetTransform()
    {
        return isMonitorMode ? monitorTransform : CurrentTransform;
    }

    /// <summary>
    /// A null transform falls back to the default transform's opacity, then to 1. The result is
    /// always passed through ClampOpacity.
    /// </summary>
    private float GetClampedOpacity(OverlayTransform? transform)
    {
        return OverlayTransform.ClampOpacity(transform == null ? options.DefaultTransform?.Opacity ?? 1f : transform.Opacity);
    }

    /// <summary>
    /// Pushes width, alpha and an absolute standing-space pose built from the transform currently
    /// in effect.
    /// </summary>
    private void UpdatePosition()
    {
        OverlayTransform transform = GetTargetTransform()!;
        HmdMatrix34_t matrix = CreateTransformMatrix(transform);
        OpenVR.Overlay.SetOverlayWidthInMeters(overlayHandle, transform.WidthMeters);
        OpenVR.Overlay.SetOverlayAlpha(overlayHandle, GetClampedOpacity(transform));
        OpenVR.Overlay.SetOverlayTransformAbsolute(this.overlayHandle, ETrackingUniverseOrigin.TrackingUniverseStanding, ref matrix);
    }

    private void UpdatePositionTransformOnly()
    {
        OverlayTransform transform = GetTargetTransform()!;
        HmdMatrix34_t matrix = CreateTransformMatrix(transform);
        OpenVR.Overlay.SetOverlayWidthInMeters(overlayHandle, transform.WidthMeters);
        OpenVR.Overlay.SetOverlayAlpha(overlayHandle, GetClampedOpacity(transform));
        OpenVR.Overlay.SetOverlayTransformAbsolute(this.overlayHandle, ETrackingUniverseOrigin.TrackingUniverseStanding, ref matrix);
    }

    /// <summary>
    /// Clears the texture to transparent, then fills it with the background colour at the overlay
    /// opacity, so the opacity setting dims the backdrop. It finishes with a full-size axis-aligned
    /// clip pushed.
    /// </summary>
    internal override void Clear()
    {
        this.RenderTarget.Clear(transparentColor);

        float opacity = GetClampedOpacity(GetTargetTransform());
        // At zero opacity the fill is skipped and the background stays fully transparent.
        if (opacity > 0f)
        {
            // The brush is rebuilt only when it is missing, disposed or at a different opacity, so
            // a steady opacity reuses one brush across frames.
            if (backgroundBrush == null || backgroundBrush.IsDisposed || backgroundBrush.Opacity != opacity)
            {
                backgroundBrush?.Dispose();
                backgroundBrush = CreateBrush(EliteColors.Background, opacity);
            }
            RawRectangleF rect = new(0, 0, Width, Height);
            this.RenderTarget.FillRectangle(rect, backgroundBrush);
        }

        RawRectangleF clipRect = new(0, 0, Width, Height);
        this.RenderTarget.PushAxisAlignedClip(clipRect, AntialiasMode.PerPrimitive);
    }

    /// <summary>
    /// Rebuilds everything that depends on the render target, in order: toolbar geometry, brushes,
    /// icons, then screen resources, and finally resets the screens. Any exception is logged, not
    /// thrown, and publication history is cleared in finally. Callers hold renderLock at that
    /// point.
    /// </summary>
    private void FinishTextureInitialization()
    {
        try
        {
            // Ensure toolbar renderer recalculates any render-target-dependent geometry
            this.toolbar?.NotifyRenderTargetRecreated();

            // Recreate brushes and text formats
            this.ClearBrushes();
            this.CreateDefaultBrushes();

            // Dispose and recreate icons
            this.Icons?.Dispose();
            this.Icons = new Icons(this);

            // Notify screens and recreate screen resources (text formats, brushes, surfaces)
            this.NotifyScreensRenderTargetRecreated();

            // Re-render the current screen to ensure text/icons are properly initialized
            ResetScreens();
        }
        catch (Exception ex)
        {
            Trace.TraceError("Error recreating resources in FinishTextureInitialization: " + ex.Message);
        }
        finally
        {
            this.ResetSuppressionStateLocked();
        }
    }

    /// <summary>
    /// Starts a background loop that waits 150 ms before each attempt. Each attempt runs through
    /// ExecuteSynchronized and rechecks the flag, so Stop, Dispose or a lost runtime that clears
    /// the flag ends the loop.
    /// </summary>
    private void ScheduleRenderTargetRetry()
    {
        if (!this.pendingRenderTargetRecreate)
            return;

        Task.Run(async () =>
        {
            // The loop condition reads the volatile flag and the counter. A success zeroes both,
            // so the loop ends after the current iteration.
            while (this.pendingRenderTargetRecreate && this.pendingRenderTargetRetries > 0)
            {
                await Task.Delay(RenderTargetRetryDelay).ConfigureAwait(false);

                this.ExecuteSynchronized(() =>
                {
                    if (!this.pendingRenderTargetRecreate)
                        return;

                    try
                    {
                        this.ResetSuppressionStateLocked();
                        // The property is assigned even when creation returns null, so a failed
                        // attempt leaves RenderTarget null and EndDrawing skips drawing.
                        this.RenderTarget = this.CreateRenderTarget();
                        if (this.RenderTarget != null)
                        {
                            this.pendingRenderTargetRecreate = false;
                            this.pendingRenderTargetRetries = 0;
                            this.FinishTextureInitialization();
                            this.ResetSuppressionStateLocked();
                            Trace.TraceInformation("RenderTarget recreated after retry.");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("Retry CreateRenderTarget threw: " + ex.Message);
                    }

                    // Reached on a null result or an exception. The third failure clears the flag
                    // and logs that retries are exhausted.
                    this.pendingRenderTargetRetries--;
                    if (this.pendingRenderTargetRetries <= 0)
                    {
                        this.pendingRenderTargetRecreate = false;
                        Trace.TraceError("RenderTarget recreation retries exhausted.");
                    }
                });
            }
        });
    }

    /// <summary>
    /// Cheap per-frame liveness check. Once unavailable it stays false here, because only
    /// InitializeOpenVR sets it back. Both a false probe and an exception mark the runtime
    /// unavailable and cancel retries.
    /// </summary>
    private bool CheckOpenVrLiveness()
    {
        if (!this.IsAvailable)
        {
            return false;
        }

        DateTime now = DateTime.UtcNow;
        if (now - this._lastHmdPresentCheck >= HmdPresentCheckInterval)
        {
            this._lastHmdPresentCheck = now;
            try
            {
                this.IsAvailable = OpenVR.IsHmdPresent();
                if (!this.IsAvailable)
                {
                    this.MarkOpenVrRuntimeUnavailable();
                }
            }
            catch
            {
                this.MarkOpenVrRuntimeUnavailable();
            }
        }

        return this.IsAvailable;
    }

    /// <summary>
    /// Requires a live runtime, the base conditions and an existing local texture.
    /// </summary>
    protected override bool CanDraw()
    {
        return this.CheckOpenVrLiveness() && base.CanDraw() && this.localTexture != null;
    }

    /// <summary>
    /// Returns whether this frame should be drawn. Liveness is checked first, then the deferred
    /// monitor toggle and pending interaction start, then controller and mouse polling, the
    /// waypoint update, and finally the redraw-suppression policy.
    /// </summary>
    protected override bool UpdateLogic(long ticks)
    {
        this.interactiveModeChanged = false;
        if (!this.CheckOpenVrLiveness())
        {
            return false;
        }

        // Handle pending monitor-mode toggle safely on the main thread
        if (this.pendingMonitorToggle)
        {
            // Consumed here through ExecuteSynchronized. The flag is cleared inside the same
            // callback after the toggle has run.
            this.ExecuteSynchronized(() =>
            {
                if (this.isMonitorMode)
                {
                    this.ExitMonitorMode();
                }
                else
                {
                    this.EnterMonitorMode();
                }

                this.pendingMonitorToggle = false;
            });
        }

        // BeginModeInteraction only marks the start. The controller pose is read here, during the
        // update loop. A start that is still pending afterwards draws the frame without further
        // polling.
        if (this.controllerInputEnabled && this.pendingInteractionStart)
        {
            this.CompleteBeginModeInteraction();

            if (this.pendingInteractionStart)
            {
                return true;
            }
        }

        try
        {
            if (this.controllerInputEnabled)
            {
                this.PollControllerInput();
                // When polling flipped the interactive flag, the frame is skipped entirely, and
                // the toolbar state is still sampled so the change gets published.
                if (this.interactiveModeChanged)
                {
                    this.MarkToolbarRedrawPressure();
                    return false;
                }

                // Macro buttons are published before overlay mouse events are drained.
                this.PublishControllerButtonsForMacros();
                this.PollInput();
            }
        }
        catch (NullReferenceException)
        {
            Trace.TraceWarning("OpenVR runtime lost during input polling; disabling SteamVR overlay.");
            this.MarkOpenVrRuntimeUnavailable();
            return false;
        }

        // The field is read once into a local so the visibility test and the position update use
        // the same instance.
        RaceWaypointOverlay? activeWaypointOverlay = this.waypointOverlay;
        if (activeWaypointOverlay is { IsVisible: true })
        {
            try
            {
                GPS.UpdateReceivedEventArgs? gps = this.ScreenManager.GPSManager?.LastInterpolated;
                // A negative distance is skipped. Heading, bearing and distance come from the
                // interpolated GPS sample, which keeps the marker moving between GPS events.
                if (gps != null && gps.DistanceToNextWaypoint >= 0d)
                {
                    Vector3 head = this.GetHeadPosition();
                    activeWaypointOverlay.UpdatePosition(
                        gps.Heading,
                        gps.BearingToNextWaypoint,
                        gps.DistanceToNextWaypoint,
                        head,
                        this.ScreenManager.StatusManager?.CurrentMotionAttitude);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[RaceWaypoint] failed to update VR race overlay position: " + ex.Message);
            }
        }

        this.MarkToolbarRedrawPressure();
        // Draws only if OpenVR is still available, no interactive-mode flip happened during this
        // pass and the policy does not suppress an unchanged scene.
        return this.IsAvailable
            && !this.interactiveModeChanged
            && !this.ShouldSuppressUnchangedSceneRedraw();
    }

    /// <summary>
    /// Takes all inputs in one locked snapshot, then decides outside the lock. A frame can be
    /// skipped only when the last publication is recent enough for the heartbeat, nothing visual
    /// changed, no interaction is active or unprocessed, and no content animates.
    /// </summary>
    private bool ShouldSuppressUnchangedSceneRedraw()
    {
        DateTime now = DateTime.UtcNow;
        SteamVRRenderState currentRenderState;
        SteamVRRenderState lastPublishedRenderState;
        DateTime lastPublishedUtc;
        bool forceFreshPublication;
        bool hasActiveInteractionWindow;
        bool hasUnprocessedControllerInteractionChange;
        bool hasUnprocessedScreenInteractionChange;
        bool hasUnprocessedToolbarInteractionChange;
        IScreen? currentScreen;

        lock (this.renderLock)
        {
            currentRenderState = this.CaptureRenderState();
            lastPublishedRenderState = this.publicationBookkeeping.LastPublishedRenderState;
            lastPublishedUtc = this.publicationBookkeeping.LastPublishedUtc;
            forceFreshPublication = this.publicationBookkeeping.ForceFreshPublication;
            hasActiveInteractionWindow = this.HasActiveInteractionWindow;
            hasUnprocessedControllerInteractionChange = this.hasUnprocessedControllerInteractionChange;
            hasUnprocessedScreenInteractionChange = this.hasUnprocessedScreenInteractionChange;
            hasUnprocessedToolbarInteractionChange = this.hasUnprocessedToolbarInteractionChange;
            currentScreen = this.CurrentScreen;
        }

        // A running message, any speech animation, an animated footer ticker or a screen that asks
        // for continuous redraw all count as continuous content.
        bool hasContinuousContent = currentRenderState.Message.IsRunning
            || currentRenderState.Speech.IsPresent
            || this.FooterTicker?.HasAnimatedContent == true
            || currentScreen is IVrRedrawActivityProvider { RequiresContinuousRedraw: true };

        // Screens that implement the redraw-activity interface choose their own heartbeat,
        // resolved by the policy. Others use the default unchanged-scene interval.
        TimeSpan heartbeat = currentScreen is IVrRedrawActivityProvider redrawProvider
            ? VrRedrawPolicy.ResolveUnchangedSceneRedrawInterval(redrawProvider.RedrawInterval)
            : VrRedrawPolicy.DefaultUnchangedSceneRedrawInterval;

        bool hasRecentPublication = VrRedrawPolicy.HasRecentPublication(
            lastPublishedUtc,
            now,
            heartbeat);

        // A forced fresh publication counts as a visual change even when the classifier sees none.
        bool hasVisualChange = forceFreshPublication
            || SteamVRRenderStateClassifier.HasVisualChange(lastPublishedRenderState, currentRenderState);
        bool hasUnprocessedSyntheticInteractionState = hasUnprocessedScreenInteractionChange
            || hasUnprocessedToolbarInteractionChange;

        return VrRedrawPolicy.ShouldSuppressUnchangedSceneRedraw(
            hasRecentPublication,
            hasVisualChange,
            hasActiveInteractionWindow,
            hasUnprocessedControllerInteractionChange,
            hasUnprocessedSyntheticInteractionState,
            hasContinuousContent);
    }

    /// <summary>
    /// After the base has rendered the screens, this draws the toolbar in its own pass on the same
    /// render target, copies the local texture into the shared one when OpenVR uses the shared
    /// handle, and submits the texture. The publication is recorded only for a copied texture with
    /// a successful submit, and only then are the dirty flags cleared.
    /// </summary>
    protected override void EndDrawing(long ticks)
    {
        if (!this.IsAvailable || this.localTexture == null || this.localTexture.IsDisposed || this.RenderTarget == null || this.RenderTarget.IsDisposed)
        {
            return;
        }

        try
        {
            // Ensure toolbar shares the same render target while drawing
            if (this.toolbar != null && this.toolbar.ShowToolbar)
            {
                // The toolbar gets a separate BeginDraw/EndDraw pair. EndDraw sits in finally so a
                // throwing toolbar cannot leave the target mid-draw.
                this.RenderTarget.BeginDraw();
                try
                {
                    this.toolbar.DrawContent();
                }
                finally
                {
                    this.RenderTarget.EndDraw();
                }
            }

            // The copy happens only when OpenVR was given the DXGI shared handle and that handle
            // still matches the current shared texture. In the fallback path OpenVR reads the
            // local texture directly.
            bool sharedTextureWasCopied = this.sharedTexture != null
                && !this.sharedTexture.IsDisposed
                && this.sharedHandle != IntPtr.Zero
                && this.vrTexture.eType == ETextureType.DXGISharedHandle
                && this.vrTexture.handle == this.sharedHandle;
            if (sharedTextureWasCopied)
            {
                SharpDX.Direct3D11.DeviceContext context = this.d3dDevice.ImmediateContext;
                context.CopyResource(this.localTexture, this.sharedTexture!);
                // Flush submits the queued copy to the GPU before OpenVR is told to read the
                // shared texture.
                context.Flush();
            }

            // Submit to SteamVR
            CVROverlay? overlay = OpenVR.Overlay;
            // A null overlay interface is treated as the runtime having restarted. The display is
            // marked unavailable and nothing is submitted.
            if (overlay == null)
            {
                Trace.TraceWarning("OpenVR.Overlay is null; SteamVR runtime may have restarted.");
                this.MarkOpenVrRuntimeUnavailable();
                return;
            }

            // Without a copy, the empty state is recorded, so an uncopied frame is never stored as
            // matching the current scene.
            SteamVRRenderState renderState = sharedTextureWasCopied
                ? this.CaptureRenderState()
                : SteamVRRenderState.Empty;
            EVROverlayError overlayError = overlay.SetOverlayTexture(this.overlayHandle, ref this.vrTexture);

            lock (this.renderLock)
            {
                // The bookkeeping decides whether this counts as a publication, given
                // availability, the copy and the submit result. Dirty flags are cleared only on a
                // recorded publication, so a failed submit keeps them pending for the next frame.
                if (this.publicationBookkeeping.TryRecordPublication(
                    this.IsAvailable,
                    hasUsableRenderTarget: true,
                    sharedTextureWasCopied,
                    overlayError == EVROverlayError.None,
                    renderState,
                    DateTime.UtcNow))
                {
                    this.hasUnprocessedControllerInteractionChange = false;
                    this.hasUnprocessedScreenInteractionChange = false;
                    this.hasUnprocessedToolbarInteractionChange = false;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("Error submitting SteamVR overlay texture: " + ex.Message);
            Trace.TraceInformation(ex.ToString());
        }
    }

    /// <summary>
    /// Drains every queued overlay event. Each event is converted to a texture pixel, (-1, -1) when
    /// outside the visible bounds, and routed to the toolbar first and then to the current screen.
    /// </summary>
    private void PollInput()
    {
        VREvent_t vrEvent = new VREvent_t();
        while (OpenVR.Overlay.PollNextOverlayEvent(this.overlayHandle, ref vrEvent, (uint)Marshal.SizeOf<VREvent_t>()))
        {
            VREvent_Mouse_t mouse = vrEvent.data.mouse;
            Point point = this.CalculateMousePointFromEvent(ref mouse);

            MouseButtons button = MouseButtons.None;
            // Bit 1 maps to the left button and bit 2 to the right. Any other value becomes None,
            // which mouse-up handling ignores.
            switch (mouse.button)
            {
                case 0x00000001:
                    button = MouseButtons.Left;
                    break;
                case 0x00000002:
                    button = MouseButtons.Right;
                    break;
                default:
                    button = MouseButtons.None;
                    break;
            }

            switch ((EVREventType)vrEvent.eventType)
            {
                case EVREventType.VREvent_MouseMove:
                    // Mouse movement also selects the controller that produced it and refreshes
                    // the inactivity timer.
                    this.activeControllerIndex = vrEvent.trackedDeviceIndex;
                    this.interactiveLastActivity = DateTime.UtcNow;
                    // Inside the visible area the move reaches the screen. Outside it, a regular
                    // screen is told the pointer has left.
                    if (point.X != -1 && point.Y != -1)
                    {
                        this.MarkVisibleMousePointPressure(point);
                        this.CurrentScreen?.HandleMouseMove(point, MouseButtons.None);
                    }
                    else if (this.CurrentScreen is RegularScreen regularScreen)
                    {
                        regularScreen.ResetMouseLocationOutside();
                    }

                    float rawMouseY = mouse.y;
                    // The toolbar receives the raw event coordinates, including those that map to
                    // (-1, -1) for screens.
                    this.toolbar?.HandleMouseMove(ref mouse, rawMouseY);
                    break;
                case EVREventType.VREvent_MouseButtonDown:
                    {
                        // The toolbar gets the first chance at a press. The screen sees it only if
                        // the toolbar did not consume it and the point lies inside the visible
                        // area.
                        bool toolbarHandled = this.toolbar?.HandleMouseDown(ref mouse, button) == true;
                        if (!toolbarHandled && (point.X != -1 && point.Y != -1))
                        {
                            this.CurrentScreen?.HandleMouseDown(button, point);
                            this.MarkVisibleMouseActionPressure();
                        }
                    }
                    break;
                case EVREventType.VREvent_MouseButtonUp:
                    {
                        // Mouse-up forwards the device index to the toolbar. The screen path
                        // additionally requires a recognised button.
                        bool toolbarHandled = this.toolbar?.HandleMouseUp(ref mouse, button, vrEvent.trackedDeviceIndex) == true;
                        if (!toolbarHandled && button != MouseButtons.None && (point.X != -1 && point.Y != -1))
                        {
                            this.HandleMouseUp(button, point);
                            this.MarkVisibleMouseActionPressure();
                        }
                    }
                    break;
                case EVREventType.VREvent_Quit:
                    // On Quit the display is marked unavailable, the quit is acknowledged and
                    // OpenVR is shut down. openVrInitialized is cleared so Dispose does not shut
                    // down a second time.
                    this.MarkOpenVrRuntimeUnavailable();
                    OpenVR.System.AcknowledgeQuit_Exiting();
                    OpenVR.Shutdown();
                    this.openVrInitialized = false;
                    this.ResetSuppressionState();
                    break;
            }
        }

        // Toolbar visibility is re-evaluated once per poll, after all events have been handled.
        this.toolbar?.UpdateVisibility();

        // Example: with the 5 s timeout, if the last activity was 6 s ago, the active controller
        // is cleared and the overlay stops being interactive. A MinValue timestamp never triggers
        // this.
        if (this.isInteractive && this.interactiveLastActivity != DateTime.MinValue &&
            DateTime.UtcNow - this.interactiveLastActivity > this.interactiveInactivityTimeout)
        {
            // No recent activity, switch back to non-interactive mode to allow game interaction
            this.activeControllerIndex = uint.MaxValue;
            this.SetInteractiveMode(false);
        }

        // Catches toolbar changes caused by the events and the timeout above in the same frame.
        this.MarkToolbarRedrawPressure();
    }

    /// <summary>
    /// The handle is zeroed before the native destroy, so a second call or a failure partway leaves
    /// no stale handle. If the runtime is already gone, only the local handle is dropped.
    /// </summary>
    private void DestroyOverlayIfAvailable()
    {
        if (this.overlayHandle == 0)
        {
            return;
        }

        CVROverlay? overlay = OpenVR.Overlay;
        ulong handle = this.overlayHandle;
        this.overlayHandle = 0;
        this.ResetSuppressionState();

        if (overlay == null)
        {
            Trace.TraceInformation("Skipping OpenVR overlay destroy because the runtime is no longer available.");
            return;
        }

        overlay.DestroyOverlay(handle);
    }

    #region Controller Input Support

    #region Interactive Mode

    /// <summary>
    /// Drops interactive mode, then polls controllers right away so grab handling sees the current
    /// pose.
    /// </summary>
    private void OnStartGrabbing()
    {
        this.SetInteractiveMode(false);
        this.PollControllerInput();
    }

    /// <summary>
    /// Returns to interactive mode with a fresh activity timestamp, pushes the final transform and
    /// pulses haptics.
    /// </summary>
    private void OnEndGrabbing()
    {
        this.isGrabbing = false;
        this.SetInteractiveMode(true);
        this.interactiveLastActivity = DateTime.UtcNow;

        this.EndGrabbingCleanup();
    }

    // Cleanup performed when exiting grab mode (either via loss of input
    // or explicit end-grab detection) to ensure consistent state.
    private void EndGrabbingCleanup()
    {
        // When grabbing ends we may want to keep the applied rotation.
        // Ensure the overlay transform is pushed one final time.
        this.UpdatePosition();

        // Provide a subtle haptic confirmation when finishing a grab
        this.TryHapticPulse();
    }

    /// <summary>
    /// Example for 800x480 (vMin 0.4): u 0.5, v 0.7 give relative 0.5 and 0.5, so x =
    /// (int)(0.5*799) = 399 and y = (int)(0.5*479) = 239. v is flipped, so vMax lands on row 0. Any
    /// coordinate outside the bounds returns (-1, -1).
    /// </summary>
    private Point CalculateMousePointFromEvent(ref VREvent_Mouse_t mouseData)
    {
        float u = mouseData.x;
        float v = mouseData.y;

        if (u < this.textureBounds.uMin || u > this.textureBounds.uMax ||
            v < this.textureBounds.vMin || v > this.textureBounds.vMax)
        {
            return new Point(-1, -1);
        }

        float relativeU = (u - this.textureBounds.uMin) / (this.textureBounds.uMax - this.textureBounds.uMin);
        float relativeV = (v - this.textureBounds.vMin) / (this.textureBounds.vMax - this.textureBounds.vMin);

        // A zero-width UV range would divide by zero. NaN or infinity is replaced with 0, and the
        // result is then clamped to 0..1.
        if (float.IsNaN(relativeU) || float.IsInfinity(relativeU)) relativeU = 0f;
        if (float.IsNaN(relativeV) || float.IsInfinity(relativeV)) relativeV = 0f;

        relativeU = Math.Max(0f, Math.Min(1f, relativeU));
        relativeV = Math.Max(0f, Math.Min(1f, relativeV));

        int x = (int)(relativeU * (this.Width - 1));
        int y = (int)((1 - relativeV) * (this.Height - 1));

        return new Point(x, y);
    }

    /// <summary>
    /// Order matters here. It saves the size and active screen, builds the monitor placement, swaps
    /// the screen set for a mirror screen, switches to monitor mode, resizes the textures and
    /// activates the mirror only once the new render target exists.
    /// </summary>
    private void EnterMonitorMode()
    {
        // Running animations are cancelled before the screens they belong to are stashed.
        this.CancelActiveAnimations();

        // Save current dimensions
        this.savedWidth = this.Width;
        this.savedHeight = this.Height;
        float widthMeters = this.options.MonitorModeWidthMeters;
        float distanceMeters = this.options.MonitorModeDistanceMeters;
        Vector3 head = this.GetHeadPosition();
        // Height is derived from the aspect ratio before the resize. Example: 800x480 at 1.0 m
        // wide gives 0.6 m, so the centre is placed at a y of 1.5 - 0.3 = 1.2 m, distanceMeters in
        // front of the origin.
        float heightMeters = (float)this.Height / this.Width * widthMeters;

        this.monitorTransform.Position = new Vector3(
            x: 0f,
            y: head.Y - heightMeters / 2f,
            z: -distanceMeters
        );
        this.monitorTransform.WidthMeters = widthMeters;
        this.monitorTransform.Rotation = Vector3.Zero;

        // Save BEFORE deactivating — Deactivate() calls DisplayManager.SetLastScreen()
        this.savedActiveScreenName = this.ActiveScreen?.Name;

        // Swap screens
        this.stashedScreens = new Dictionary<string, IScreen>(this.Screens);
        this.Screens.Clear();

        MonitorMirrorOptions monitorOptions = new();
        MonitorMirrorScreen mirrorScreen = new MonitorMirrorScreen(this, monitorOptions);
        this.Screens.Add(mirrorScreen.Name, mirrorScreen);

        this.ActiveScreen?.Deactivate();
        this.ActiveScreen = mirrorScreen;

        // Restore saved name after Deactivate()
        if (!string.IsNullOrEmpty(this.savedActiveScreenName))
        {
            // Puts the remembered screen name back into options, because deactivating the old
            // screen can overwrite it.
            this.options.ActiveScreen = this.savedActiveScreenName;
        }

        this.isMonitorMode = true;
        this.ResetSuppressionState();

        // Resize
        this.ResizeTextures(this.options.MonitorModeWidth, this.options.MonitorModeHeight);

        mirrorScreen.Activate();
        this.ResetSuppressionState();

        // Reposition
        this.UpdatePosition();

        // Monitor mode changes the toolbar, so a toolbar publication and a redraw are forced.
        this.hasUnprocessedToolbarInteractionChange = true;
        this.RequestRedraw();
    }

    /// <summary>
    /// Leaves monitor mode first, so the resize and the transform push use CurrentTransform. It
    /// disposes the mirror, restores the stashed screens, resizes back and reactivates a screen,
    /// then asks the screen manager to focus the game window.
    /// </summary>
    private void ExitMonitorMode()
    {
        this.isMonitorMode = false;
        this.ResetSuppressionState();

        // Restore screens
        if (this.stashedScreens != null)
        {
            if (this.ActiveScreen is MonitorMirrorScreen mirror)
            {
                mirror.Deactivate();
                mirror.Dispose();
                this.ActiveScreen = null;  // suppress SetLastScreen overwrite
            }

            this.Screens.Clear();
            foreach (var kvp in this.stashedScreens)
            {
                this.Screens.Add(kvp.Key, kvp.Value);
            }

            this.stashedScreens = null;
            // Screens are told about the render target here. If the resize below succeeds,
            // FinishTextureInitialization notifies them again for the new target.
            this.NotifyScreensRenderTargetRecreated();
        }

        // Restore dimensions
        this.ResizeTextures(this.savedWidth, this.savedHeight);

        // Reactivate previous screen
        IScreen? savedScreen = null;
        // Falls back from the saved name to a screen named Status, then to any remaining screen.
        // With an empty set, no screen is activated.
        if (!string.IsNullOrEmpty(this.savedActiveScreenName) && this.Screens.TryGetValue(this.savedActiveScreenName, out var s))
        {
            savedScreen = s;
        }
        else if (this.Screens.TryGetValue("Status", out var statusScreen))
        {
            savedScreen = statusScreen;
        }
        else if (this.Screens.Count > 0)
        {
            savedScreen = this.Screens.Values.First();
        }

        if (savedScreen != null)
        {
            this.ActiveScreen = savedScreen;
            savedScreen.Activate();
        }

        this.UpdatePosition();
        this.hasUnprocessedToolbarInteractionChange = true;
        this.RequestRedraw();
        this.ResetSuppressionState();
        this.ScreenManager.FocusEliteWindowAsync(3, 1).FireAndForget();
    }

    /// <summary>
    /// Goes through ExecuteSynchronized only when monitor mode is active. Otherwise it does
    /// nothing.
    /// </summary>
    public void TryExitMonitorMode()
    {
        if (this.isMonitorMode)
            this.ExecuteSynchronized(this.ExitMonitorMode);
    }

    /// <summary>
    /// Skips both the OpenVR call and the flag changes when the state already matches. A flag
    /// failure is logged, but the local state still changes.
    /// </summary>
    private void SetInteractiveMode(bool interactive)
    {
        if (this.isInteractive == interactive)
            return;

        this.isInteractive = interactive;
        var error = OpenVR.Overlay.SetOverlayFlag(this.overlayHandle, VROverlayFlags.MakeOverlaysInteractiveIfVisible, interactive);
        if (error != EVROverlayError.None)
        {
            Trace.TraceWarning($"SetOverlayFlag MakeOverlaysInteractiveIfVisible to {interactive} failed: {OpenVR.Overlay.GetOverlayErrorNameFromEnum(error)}");
        }

        // Reset trigger state when transitioning to/from interactive mode
        this.lastTriggerPressed = false;

        // Force toolbar to re-evaluate visibility and stop attempting to draw/hook
        this.interactiveModeChanged = true;
    }

    /// <summary>
    /// Interactive mode is turned off so laser mouse events stop while the controller drives the
    /// overlay. The pose capture waits for UpdateLogic through pendingInteractionStart.
    /// </summary>
    private void BeginModeInteraction(SteamVRInteractionMode mode, uint controllerIndex = uint.MaxValue)
    {
        this.activeMode = mode;
        this.SetInteractiveMode(false);
        this.toolbar?.NotifyModeStarted();
        this.lastTriggerPressed = false;
        this.pendingInteractionStart = true;
        this.pendingInteractionControllerIndex = controllerIndex;
        this.hasUnprocessedToolbarInteractionChange = true;
        this.RequestRedraw();
    }

    /// <summary>
    /// Chooses the controller in order: the one the toolbar named, else the current active one,
    /// else whichever one CheckActiveController detects moving. If none yields a valid pose, the
    /// interaction is cancelled through EndModeInteraction.
    /// </summary>
    private void CompleteBeginModeInteraction()
    {
        this.pendingInteractionStart = false;

        uint targetControllerIndex = this.pendingInteractionControllerIndex;
        uint controllerIndex = targetControllerIndex != uint.MaxValue
            ? targetControllerIndex
            : this.activeControllerIndex;

        TrackedDevicePose_t pose = new TrackedDevicePose_t();
        VRControllerState_t state = new VRControllerState_t();
        bool gotState = false;

        if (controllerIndex != uint.MaxValue)
        {
            gotState = OpenVR.System.GetControllerStateWithPose(
                ETrackingUniverseOrigin.TrackingUniverseStanding,
                controllerIndex,
                ref state,
                (uint)Marshal.SizeOf<VRControllerState_t>(),
                ref pose);
        }

        if (!gotState || !pose.bPoseIsValid)
        {
            this.CheckActiveController();
            controllerIndex = this.activeControllerIndex;
            if (controllerIndex != uint.MaxValue)
            {
                gotState = OpenVR.System.GetControllerStateWithPose(
                    ETrackingUniverseOrigin.TrackingUniverseStanding,
                    controllerIndex,
                    ref state,
                    (uint)Marshal.SizeOf<VRControllerState_t>(),
                    ref pose);
            }
        }

        if (!gotState || !pose.bPoseIsValid)
        {
            Trace.TraceWarning($"SteamVR interaction mode {this.activeMode} could not start because no valid controller pose was available; cancelling the interaction.");
            this.EndModeInteraction();
            return;
        }

        this.activeControllerIndex = controllerIndex;
        // The base rotation is captured here as well as in StartGrabbingWithPose, so rotation
        // modes start from the transform as it is now.
        this.grabStartOptionsRotation = this.CurrentTransform.Rotation;
        this.StartGrabbingWithPose(this.activeControllerIndex, pose, state);
    }

    /// <summary>
    /// Fully resets the mode and grab state, restores interactive mode, pushes the final transform
    /// with a haptic pulse and commits the transform outside monitor mode. Orbit also calls it when
    /// anchor or tracking is lost.
    /// </summary>
    private void EndModeInteraction()
    {
        this.activeMode = SteamVRInteractionMode.None;
        this.SetInteractiveMode(true);
        this.interactiveLastActivity = DateTime.UtcNow;
        this.pendingInteractionStart = false;
        this.pendingInteractionControllerIndex = uint.MaxValue;
        this.isGrabbing = false;
        this.grabbingController = uint.MaxValue;
        this.lastTriggerPressed = false;
        this.triggerPressSeen = false;
        this.toolbar?.NotifyModeEnded();
        this.EndGrabbingCleanup();
        this.CommitInteractiveTransform();
        this.hasUnprocessedToolbarInteractionChange = true;
        this.RequestRedraw();
    }

    /// <summary>
    /// Snapshots everything later deltas are measured against: controller pose, overlay matrix and
    /// rotation, head-relative spherical positions, the rotation relative to look-at, width and
    /// opacity. It also converts the toolbar's anchor UV into a controller-local ray for Orbit.
    /// </summary>
    private void StartGrabbingWithPose(uint controllerIndex, TrackedDevicePose_t pose, VRControllerState_t state)
    {
        this.isGrabbing = true;
        this.grabbingController = controllerIndex;
        this.grabStartControllerPose = pose;
        this.hasUnprocessedToolbarInteractionChange = true;
        this.RequestRedraw();
        this.grabStartOverlayTransform = this.CreateTransformMatrix(this.CurrentTransform);
        this.grabStartOverlayRotationQ = OpenVRTransformHelpers.QuaternionFromHmdMatrix(this.grabStartOverlayTransform);

        // Overlay centre taken from the matrix just built, which is the same as
        // CurrentTransform.Position.
        Vector3 overlayPos = this.ExtractTranslation(this.grabStartOverlayTransform);
        Vector3 headPos = this.GetHeadPosition();

        // Store spherical coordinates of overlay relative to head
        this.grabStartOverlaySpherical = OpenVRTransformHelpers.ToSpherical(overlayPos - headPos);

        // Ensure overlay looks at head
        Vector3 vecHeadToOverlay = headPos - overlayPos;
        Quaternion lookRotation = OpenVRTransformHelpers.LookRotation(vecHeadToOverlay, Vector3.UnitY);
        Quaternion invLook = lookRotation;
        invLook.Invert();
        // inverse(look) times the actual rotation isolates the user's tilt from the pure
        // face-the-head rotation.
        this.grabRelativeRotation = Quaternion.Multiply(invLook, this.grabStartOverlayRotationQ);
        this.grabStartLookAtQ = lookRotation;

        // Store controller position and rotation at grab start
        HmdMatrix34_t controllerMatrix = pose.mDeviceToAbsoluteTracking;
        Vector3 controllerPos = new(controllerMatrix.m3, controllerMatrix.m7, controllerMatrix.m11);
        this.grabStartControllerSpherical = OpenVRTransformHelpers.ToSpherical(controllerPos - headPos);
        this.grabStartControllerRotationQ = OpenVRTransformHelpers.QuaternionFromHmdMatrix(pose.mDeviceToAbsoluteTracking);

        // Compute grab anchor (UV on overlay surface + controller local ray at grab time)
        // so subsequent motion maps controller motion to overlay exactly (rubber-band anchor).
        this.hasGrabAnchor = false;
        try
        {
            // Convert stored UV to overlay-local point (meters) using current transform dimensions
            this.grabAnchorLocal = this.OverlayUVToLocalPoint(new Vector2(this.pendingGrabAnchorUV.X, this.pendingGrabAnchorUV.Y));

            // Capture controller position and forward ray at grab time, store in controller-local coordinates
            HmdMatrix34_t ctrlHmd = pose.mDeviceToAbsoluteTracking;
            // The translation column of the controller pose matrix gives its world position.
            Vector3 ctrlPos = new(ctrlHmd.m3, ctrlHmd.m7, ctrlHmd.m11);

            // Use current overlay rotation (grabStartOverlayRotationQ) to compute target world point
            Quaternion startRot = this.grabStartOverlayRotationQ;
            // World point under the anchor: the overlay centre plus the local anchor offset
            // rotated by the inverse start rotation. ApplyOrbitDelta uses the same convention.
            Vector3 worldTarget = overlayPos + Vector3.Transform(this.grabAnchorLocal, Quaternion.Invert(startRot));
            Vector3 delta = worldTarget - ctrlPos;
            float dist = delta.Length();
            // If the controller sits on the anchor point there is no direction, no anchor is
            // stored, and Orbit then ends the interaction.
            if (dist > 1e-6f)
            {
                Vector3 worldRay = Vector3.Divide(delta, dist);

                // Transform world ray into controller-local space using controller rotation at grab time
                Quaternion ctrlRotStart = this.grabStartControllerRotationQ;
                // Rotating the world ray by the controller rotation stores it in controller space.
                // ApplyOrbitDelta applies the inverse of the current rotation, so the ray follows
                // the controller as it turns.
                this.grabInitialControllerLocalRay = Vector3.Transform(worldRay, ctrlRotStart);
                this.grabInitialControllerLocalRay = Vector3.Normalize(this.grabInitialControllerLocalRay);
                this.hasGrabAnchor = true;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Failed to compute grab anchor: " + ex.Message);
            this.hasGrabAnchor = false;
        }

        this.smoothedDeltaRadius = 0f;

        // Reset delta tracking
        this.grabStartWidthMeters = this.CurrentTransform.WidthMeters;
        // Opacity and width baselines make the Opacity and Size modes absolute offsets from grab
        // start instead of accumulating frame over frame.
        this.grabStartOpacity = this.GetClampedOpacity(this.CurrentTransform);
        this.grabStartOptionsRotation = this.CurrentTransform.Rotation;
    }

    /// <summary>
    /// Returns early while interactive. Otherwise it picks or keeps a controller and reads its
    /// state, switches to interactive on activity when no grab runs, and during a grab either ends
    /// the mode on a trigger release or applies the mode input.
    /// </summary>
    private void PollControllerInput()
    {
        if (!this.IsAvailable)
        {
            this.lastTriggerPressed = false;
            this.triggerPressSeen = false;
            return;
        }

        // Block controller movement when in interactive mode
        if (this.isInteractive)
            return;

        TrackedDevicePose_t poseState = new TrackedDevicePose_t();
        VRControllerState_t state = new VRControllerState_t();

        // Only search for the active controller when not in a grabbing session
        if (!this.isGrabbing)
        {
            // The controller search runs only outside a grab, so a grab stays bound to the
            // controller that started it.
            uint previousControllerIndex = this.activeControllerIndex;
            this.CheckActiveController();

            // CheckActiveController can force non-interactive mode for an old
            // rotation-state path; keep the current controller alive for SteamVR groups.
            if (this.isInteractive && this.activeControllerIndex == uint.MaxValue && previousControllerIndex != uint.MaxValue)
            {
                this.activeControllerIndex = previousControllerIndex;
            }

            if (this.activeControllerIndex == uint.MaxValue)
                return; // no active controller yet; wait until movement detected
        }

        // Use the active controller index directly
        bool gotState = OpenVR.System.GetControllerStateWithPose(
            ETrackingUniverseOrigin.TrackingUniverseStanding,
            this.activeControllerIndex,
            ref state,
            (uint)Marshal.SizeOf<VRControllerState_t>(),
            ref poseState);

        // A failed state read ends the grab flag and the press tracking without running
        // EndModeInteraction's cleanup.
        if (!gotState)
        {
            // Lost tracking on this controller
            this.isGrabbing = false;
            this.triggerPressSeen = false;
            return;
        }

        // Detect motion using velocity or angular velocity so passive motion is ignored
        float lin = (float)Math.Sqrt(
            poseState.vVelocity.v0 * poseState.vVelocity.v0 +
            poseState.vVelocity.v1 * poseState.vVelocity.v1 +
            poseState.vVelocity.v2 * poseState.vVelocity.v2);

        // Magnitude of angular velocity. A controller at rest reads near zero on both measures.
        float ang = (float)Math.Sqrt(
            poseState.vAngularVelocity.v0 * poseState.vAngularVelocity.v0 +
            poseState.vAngularVelocity.v1 * poseState.vAngularVelocity.v1 +
            poseState.vAngularVelocity.v2 * poseState.vAngularVelocity.v2);

        const float linThreshold = ControllerLinearSpeedThreshold; // meters/sec
        const float angThreshold = ControllerAngularSpeedThreshold; // rad/sec

        // Motion means more than 0.02 m/s or 0.1 rad/s.
        bool motion = lin > linThreshold || ang > angThreshold;
        // Any pressed button counts as activity. The trigger bit alone drives grab ending, and
        // grip is bit 2 or the second axis at 0.25 or more.
        bool triggerPressed = state.ulButtonPressed != 0UL;
        bool triggerButtonPressed = (state.ulButtonPressed & (1UL << (int)EVRButtonId.k_EButton_SteamVR_Trigger)) != 0UL;
        bool controllerGripPressed = (state.ulButtonPressed & (1UL << 2)) != 0UL
            || state.rAxis2.x >= GripButtonThreshold;

        // The button state is compared per controller so a trigger or grip change forces a
        // publication.
        this.MarkControllerButtonPressure(this.activeControllerIndex, triggerButtonPressed, controllerGripPressed);

        // If motion occurs while not interactive, make overlay interactive
        if ((motion || triggerPressed) || this.isGrabbing)
        {
            // Reset inactivity timer whenever any activity occurs
            this.interactiveLastActivity = DateTime.UtcNow;

            // The first activity outside a grab only makes the overlay interactive. The frame
            // stops there, and the interactive early return then blocks polling until inactivity
            // ends it.
            if (!this.isInteractive && !this.isGrabbing)
            {
                this.SetInteractiveMode(true);
                // Don't process this frame - we just entered interactive mode
                return;
            }
        }

        // Grab input applies only to the grabbing controller, and only while it is connected with
        // a valid pose.
        if (this.isGrabbing && this.grabbingController == this.activeControllerIndex && poseState.bDeviceIsConnected && poseState.bPoseIsValid)
        {
            if (triggerButtonPressed && !this.lastTriggerPressed)
            {
                this.triggerPressSeen = true;
            }

            // Detect release of trigger: previously pressed, now released, and
            // require that we actually observed the press go down while we were
            // polling. This prevents the initial toolbar button-up event (which
            // hasn't been released yet physically) from immediately ending the
            // grab session.
            if (this.lastTriggerPressed && !triggerButtonPressed && this.triggerPressSeen)
            {
                // A release ends the mode only after a press was seen during this grab, which
                // needs the sequence press then release.
                this.lastTriggerPressed = false;
                this.triggerPressSeen = false;
                this.EndModeInteraction();
                return;
            }

            // Update trigger state for next poll
            this.lastTriggerPressed = triggerButtonPressed;

            // Deltas are always taken against the grab-start pose, not the previous frame, so
            // errors do not accumulate.
            this.ApplyModeInput(
                this.activeMode,
                this.grabStartControllerPose,
                poseState,
                state);
        }
    }

    /// <summary>
    /// The first sample for a device index only records a baseline. Later samples request a redraw
    /// when trigger or grip differs. Indices outside the 64 slots are ignored.
    /// </summary>
    private void MarkControllerButtonPressure(uint controllerIndex, bool triggerPressed, bool gripPressed)
    {
        if (controllerIndex == uint.MaxValue || controllerIndex >= this.hasLastControllerButtonState.Length)
        {
            return;
        }

        int slot = (int)controllerIndex;
        if (this.hasLastControllerButtonState[slot])
        {
            bool changed = this.lastControllerTriggerPressed[slot] != triggerPressed
                || this.lastControllerGripPressed[slot] != gripPressed;
            if (changed)
            {
                this.hasUnprocessedControllerInteractionChange = true;
                this.RequestRedraw();
            }
        }

        this.hasLastControllerButtonState[slot] = true;
        this.lastControllerTriggerPressed[slot] = triggerPressed;
        this.lastControllerGripPressed[slot] = gripPressed;
    }

    /// <summary>
    /// Negative coordinates (outside the visible area) are ignored. A redraw is requested only when
    /// the visible point actually moves or is the first one seen.
    /// </summary>
    private void MarkVisibleMousePointPressure(Point point)
    {
        if (point.X < 0 || point.Y < 0)
        {
            return;
        }

        if (!this.hasLastVisibleMousePoint || this.lastVisibleMouseX != point.X || this.lastVisibleMouseY != point.Y)
        {
            this.hasUnprocessedScreenInteractionChange = true;
            this.RequestRedraw();
        }

        this.hasLastVisibleMousePoint = true;
        this.lastVisibleMouseX = point.X;
        this.lastVisibleMouseY = point.Y;
    }

    private void MarkVisibleMouseActionPressure()
    {
        this.hasUnprocessedScreenInteractionChange = true;
        this.RequestRedraw();
    }

    /// <summary>
    /// Compares the toolbar's snapshot with the previous one and requests a publication on any
    /// difference. A missing toolbar yields the default snapshot. The first call only records.
    /// </summary>
    private void MarkToolbarRedrawPressure()
    {
        SteamVRToolbarRenderState renderState = this.toolbar?.CaptureRenderState() ?? default;
        if (this.hasLastToolbarRenderState && renderState != this.lastToolbarRenderState)
        {
            this.hasUnprocessedToolbarInteractionChange = true;
            this.RequestRedraw();
        }

        this.lastToolbarRenderState = renderState;
        this.hasLastToolbarRenderState = true;
    }

    /// <summary>
    /// Publishes both hands' buttons for macros. When OpenVR is unavailable the shared surface is
    /// reset, and during a grab or mode no new snapshot is applied.
    /// </summary>
    private void PublishControllerButtonsForMacros()
    {
        if (!this.IsAvailable)
        {
            OpenXRControllerInputSurface.Shared.ResetAll();
            return;
        }

        if (this.isGrabbing || this.activeMode != SteamVRInteractionMode.None)
        {
            return;
        }

        uint leftControllerIndex = OpenVR.System.GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole.LeftHand);
        uint rightControllerIndex = OpenVR.System.GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole.RightHand);

        this.PublishControllerSnapshot(leftControllerIndex, OpenXRControllerHand.Left);
        this.PublishControllerSnapshot(rightControllerIndex, OpenXRControllerHand.Right);
    }

    /// <summary>
    /// An unassigned role or a disconnected or unreadable controller publishes an empty snapshot
    /// for that hand, so its buttons read as released.
    /// </summary>
    private void PublishControllerSnapshot(uint controllerIndex, OpenXRControllerHand hand)
    {
        if (controllerIndex == uint.MaxValue)
        {
            OpenXRControllerInputSurface.Shared.ApplySnapshot(hand, default);
            return;
        }

        VRControllerState_t state = new VRControllerState_t();
        TrackedDevicePose_t pose = new TrackedDevicePose_t();
        bool gotState = OpenVR.System.GetControllerStateWithPose(
            ETrackingUniverseOrigin.TrackingUniverseStanding,
            controllerIndex,
            ref state,
            (uint)Marshal.SizeOf<VRControllerState_t>(),
            ref pose);

        if (!gotState || !pose.bDeviceIsConnected)
        {
            OpenXRControllerInputSurface.Shared.ApplySnapshot(hand, default);
            return;
        }

        // Unlike PollControllerInput, which tests the trigger bit, this uses the analog trigger at
        // 0.6 or more.
        bool triggerPressed = state.rAxis1.x >= TriggerButtonThreshold;
        bool gripPressed = (state.ulButtonPressed & (1UL << 2)) != 0UL;

        // Change tracking also counts an analog grip of 0.25 or more, while the published grip
        // uses only the button bit.
        this.MarkControllerButtonPressure(
            controllerIndex,
            triggerPressed,
            gripPressed || state.rAxis2.x >= GripButtonThreshold);

        float thumbstickX = state.rAxis0.x;
        float thumbstickY = state.rAxis0.y;
        bool joystickPressed = (state.ulButtonPressed & (1UL << (int)EVRButtonId.k_EButton_Axis0)) != 0UL;
        bool applicationMenuPressed = (state.ulButtonPressed & (1UL << (int)EVRButtonId.k_EButton_ApplicationMenu)) != 0UL;

        // Directions in order up, down, left, right, each requiring 0.5 deflection. Example: a
        // stick reading x -0.7, y 0.2 reports only left. The analog trigger value and a grip of 1
        // or 0 follow.
        OpenXRControllerButtonSnapshot snapshot = new OpenXRControllerButtonSnapshot(
            thumbstickY >= ThumbstickDirectionThreshold,
            thumbstickY <= -ThumbstickDirectionThreshold,
            thumbstickX <= -ThumbstickDirectionThreshold,
            thumbstickX >= ThumbstickDirectionThreshold,
            triggerPressed,
            gripPressed,
            joystickPressed,
            applicationMenuPressed,
            state.rAxis1.x,
            gripPressed ? 1f : 0f);

        OpenXRControllerInputSurface.Shared.ApplySnapshot(hand, snapshot);
    }

    // ControllerMotionSamplesRequired: consecutive motion samples required
    // before selecting a controller as active (hysteresis)
    // Controller motion heuristics
    private const float ControllerLinearSpeedThreshold = 0.02f; // meters/second
    private const float ControllerAngularSpeedThreshold = 0.1f; // radians/second
    private const int ControllerMotionSamplesRequired = 2; // consecutive motion samples required
    private const float ThumbstickDirectionThreshold = 0.5f;
    private const float TriggerButtonThreshold = 0.6f;
    private const float GripButtonThreshold = 0.25f;
    /// <summary>
    /// Consecutive-motion counts per tracked device index.
    /// </summary>
    private int[] controllerMotionSamples = new int[64];

    /// <summary>
    /// Selects the active controller by motion with hysteresis. A device must show motion on two
    /// consecutive polls, and any still, disconnected, non-controller or invalid poll resets its
    /// count to 0.
    /// </summary>
    private void CheckActiveController()
    {
        // Helper local function to test a specific device index
        bool TestIndex(uint idx)
        {
            // uint.MaxValue marks an unassigned role.
            if (idx == uint.MaxValue)
                return false;
            if (!OpenVR.System.IsTrackedDeviceConnected(idx))
            {
                this.controllerMotionSamples[idx] = 0;
                return false;
            }

            var deviceClass = OpenVR.System.GetTrackedDeviceClass(idx);
            if (deviceClass != ETrackedDeviceClass.Controller)
            {
                this.controllerMotionSamples[idx] = 0;
                return false;
            }

            TrackedDevicePose_t pose = new TrackedDevicePose_t();
            VRControllerState_t state = new VRControllerState_t();
            bool got = OpenVR.System.GetControllerStateWithPose(
                ETrackingUniverseOrigin.TrackingUniverseStanding,
                idx,
                ref state,
                (uint)Marshal.SizeOf<VRControllerState_t>(),
                ref pose);

            if (!got || !pose.bPoseIsValid)
            {
                this.controllerMotionSamples[idx] = 0;
                return false;
            }

            float lin = (float)Math.Sqrt(
                pose.vVelocity.v0 * pose.vVelocity.v0 +
                pose.vVelocity.v1 * pose.vVelocity.v1 +
                pose.vVelocity.v2 * pose.vVelocity.v2);

            float ang = (float)Math.Sqrt(
                pose.vAngularVelocity.v0 * pose.vAngularVelocity.v0 +
                pose.vAngularVelocity.v1 * pose.vAngularVelocity.v1 +
                pose.vAngularVelocity.v2 * pose.vAngularVelocity.v2);

            bool motion = lin > ControllerLinearSpeedThreshold || ang > ControllerAngularSpeedThreshold;

            if (motion)
            {
                // Increase consecutive count (cap at const)
                this.controllerMotionSamples[idx] = Math.Min(ControllerMotionSamplesRequired, this.controllerMotionSamples[idx] + 1);
            }
            else
            {
                this.controllerMotionSamples[idx] = 0;
            }

            if (this.controllerMotionSamples[idx] >= ControllerMotionSamplesRequired)
            {
                this.activeControllerIndex = idx;
                this.interactiveLastActivity = DateTime.UtcNow;
                return true;
            }

            return false;
        }

        // Check controllers in priority order: left, right
        uint rightIndex = OpenVR.System.GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole.RightHand);
        uint leftIndex = OpenVR.System.GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole.LeftHand);

        // First, honor an existing active controller if it still has motion
        if (this.activeControllerIndex != uint.MaxValue && TestIndex(this.activeControllerIndex))
        {
            // Keep using current active controller
            return;
        }

        if (this.activeControllerIndex != leftIndex && TestIndex(leftIndex))
            return;

        if (this.activeControllerIndex != rightIndex && TestIndex(rightIndex))
            return;

        // If no controller currently shows motion, clear the active controller.
        this.activeControllerIndex = uint.MaxValue;
    }

    /// <summary>
    /// Zeroes the rotation offsets and keeps position and width, so the overlay faces the fixed
    /// head point again. Outside monitor mode the result is committed.
    /// </summary>
    private void ResetTransform()
    {
        // Reset to a sensible default orientation facing the user
        this.CurrentTransform.Rotation = Vector3.Zero;
        this.UpdatePosition();
        this.CommitInteractiveTransform();
    }

    internal override void GiveHapticFeedback()
    {
        this.TryHapticPulse();
    }

    /// <summary>
    /// Skipped when controller input is off or no controller is active. The pulse goes on axis 0,
    /// where OpenVR takes the duration in microseconds.
    /// </summary>
    private void TryHapticPulse()
    {
        if (!this.controllerInputEnabled || this.activeControllerIndex == uint.MaxValue)
        {
            return;
        }

        OpenVR.System.TriggerHapticPulse(this.activeControllerIndex, 0, 500);
    }

    // Sensitivity knobs
    private const float rotationSensitivity_PitchRoll = 0.25f; // radians per meter
    /// <summary>
    /// Radians of head-relative controller yaw are multiplied by this value to form the lateral
    /// delta.
    /// </summary>
    private const float lateralSensitivity = 1.5f;
    // Anchor UV provided by OpenVROverlayToolbar when entering modes (0..1 overlay-space)
    private SharpDX.Vector2 pendingGrabAnchorUV = new SharpDX.Vector2(0f, 0f);
    // Stored anchor in overlay-local coordinates (meters) measured at grab time
    private SharpDX.Vector3 grabAnchorLocal = new SharpDX.Vector3(0f, 0f, 0f);
    // Controller-local ray (returned to world each frame) representing the initial forward ray
    private SharpDX.Vector3 grabInitialControllerLocalRay = new SharpDX.Vector3(0f, 0f, 1f); private readonly RawColor4 transparentColor = new RawColor4(0, 0, 0, 0);
    /// <summary>
    /// Height of the fixed head point used for all overlay placement.
    /// </summary>
    private const float FixedHeadHeight = 1.5f;
    /// <summary>
    /// Example: with a constant raw delta of -0.3, the smoothed value goes -0.09, -0.153, -0.197
    /// and keeps approaching -0.3.
    /// </summary>
    private const float radialSmoothing = 0.7f; // 0..1 (higher = more smoothing)
    private float grabStartOpacity = 1f;
    /// <summary>
    /// Size mode clamps widths to this 0.25 to 3.0 m range.
    /// </summary>
    private float minOverlayWidthMeters = 0.25f;
    private float maxOverlayWidthMeters = 3.0f;
    private Vector3 grabStartOptionsRotation = Vector3.Zero; // Rotation at the time the grab started
    private uint activeControllerIndex = uint.MaxValue;
    private int lastVisibleMouseX = -1;
    private int lastVisibleMouseY = -1;
    private readonly bool[] hasLastControllerButtonState = new bool[64];
    private readonly bool[] lastControllerTriggerPressed = new bool[64];
    private readonly bool[] lastControllerGripPressed = new bool[64];
    private DateTime _lastHmdPresentCheck = DateTime.MinValue;
    private uint pendingInteractionControllerIndex = uint.MaxValue;

    /// <summary>
    /// Dispatches the active mode. Reset makes no change here. Every mode ends by pushing the
    /// transform, including orbit, which has already set its pose directly.
    /// </summary>
    private void ApplyModeInput(SteamVRInteractionMode mode, TrackedDevicePose_t grabStartPose, TrackedDevicePose_t currentPose, VRControllerState_t currentState)
    {
        switch (mode)
        {
            case SteamVRInteractionMode.Orbit:
                this.ApplyOrbitDelta(grabStartPose, currentPose);
                break;
            case SteamVRInteractionMode.Opacity:
                this.ApplyOpacityDelta(grabStartPose, currentPose);
                break;
            case SteamVRInteractionMode.Size:
                this.ApplySizeDelta(grabStartPose, currentPose);
                break;
            case SteamVRInteractionMode.TiltVertical:
                this.ApplyRotationPitch(grabStartPose, currentPose);
                break;
            case SteamVRInteractionMode.Rotate:
                this.ApplyRotationRoll(grabStartPose, currentPose);
                break;
            case SteamVRInteractionMode.TiltHorizontal:
                this.ApplyRotationYaw(grabStartPose, currentPose);
                break;
            case SteamVRInteractionMode.Reset:
                break;
        }

        this.UpdatePositionTransformOnly();
    }

    /// <summary>
    /// Measures how far the controller has swung around the fixed head since grab start, as a
    /// change in head-relative yaw. The result is scaled, cut to zero inside a dead zone, and
    /// smoothed.
    /// </summary>
    private float ComputeLateralDelta(TrackedDevicePose_t startPose, TrackedDevicePose_t currentPose)
    {
        Vector3 headPos = this.GetHeadPosition();

        HmdMatrix34_t startMatrix = startPose.mDeviceToAbsoluteTracking;
        HmdMatrix34_t currentMatrix = currentPose.mDeviceToAbsoluteTracking;

        Vector3 startControllerPos = new(startMatrix.m3, startMatrix.m7, startMatrix.m11);
        Vector3 currentControllerPos = new(currentMatrix.m3, currentMatrix.m7, currentMatrix.m11);

        float startYaw = OpenVRTransformHelpers.ToSpherical(startControllerPos - headPos).Y;
        float currentYaw = OpenVRTransformHelpers.ToSpherical(currentControllerPos - headPos).Y;

        // Before scaling, the difference is wrapped into -pi..pi, so crossing the seam behind the
        // head does not jump by 2 pi.
        float yawDiff = currentYaw - startYaw;
        while (yawDiff > MathF.PI) yawDiff -= 2f * MathF.PI;
        while (yawDiff < -MathF.PI) yawDiff += 2f * MathF.PI;

        // Example: a yaw change of +0.2 rad gives -0.3. Any value smaller than 0.02 in magnitude
        // is treated as no movement.
        float delta = -yawDiff * lateralSensitivity;
        if (Math.Abs(delta) < ControllerLinearSpeedThreshold) delta = 0f;

        this.smoothedDeltaRadius = radialSmoothing * this.smoothedDeltaRadius + (1f - radialSmoothing) * delta;
        return this.smoothedDeltaRadius;
    }

    /// <summary>
    /// Sets the Y component, which CreateTransformMatrix uses as pitch, to its grab-start value
    /// plus the negated lateral delta. The other axes keep their grab-start values.
    /// </summary>
    private void ApplyRotationPitch(TrackedDevicePose_t grabStartPose, TrackedDevicePose_t currentPose)
    {
        float deltaYaw = -this.ComputeLateralDelta(grabStartPose, currentPose);
        float rotateY = deltaYaw;

        float newY = this.grabStartOptionsRotation.Y + rotateY;
        this.CurrentTransform.Rotation = new Vector3(this.grabStartOptionsRotation.X, newY, this.grabStartOptionsRotation.Z);
    }

    /// <summary>
    /// Adjusts only the Z component, which CreateTransformMatrix uses as roll. Example: a smoothed
    /// delta of 0.4 adds 0.1 rad.
    /// </summary>
    private void ApplyRotationRoll(TrackedDevicePose_t grabStartPose, TrackedDevicePose_t currentPose)
    {
        float deltaYaw = this.ComputeLateralDelta(grabStartPose, currentPose);
        float rotateZ = deltaYaw * rotationSensitivity_PitchRoll;

        float newZ = this.grabStartOptionsRotation.Z + rotateZ;
        this.CurrentTransform.Rotation = new Vector3(this.grabStartOptionsRotation.X, this.grabStartOptionsRotation.Y, newZ);
    }

    /// <summary>
    /// Sets the X component, which CreateTransformMatrix uses as yaw, to its grab-start value plus
    /// the negated delta.
    /// </summary>
    private void ApplyRotationYaw(TrackedDevicePose_t grabStartPose, TrackedDevicePose_t currentPose)
    {
        float deltaYaw = -this.ComputeLateralDelta(grabStartPose, currentPose);
        float rotateX = deltaYaw;

        float newX = this.grabStartOptionsRotation.X + rotateX;
        this.CurrentTransform.Rotation = new Vector3(newX, this.grabStartOptionsRotation.Y, this.grabStartOptionsRotation.Z);
    }

    /// <summary>
    /// Moves the overlay around the head so the grabbed anchor follows the controller's ray. It
    /// intersects the ray with a sphere around the head through the anchor, then refines the centre
    /// so the anchor lands on that point with the grab-time tilt kept.
    /// </summary>
    private void ApplyOrbitDelta(TrackedDevicePose_t grabStartPose, TrackedDevicePose_t currentPose)
    {
        // Require a grab anchor computed at grab start. If missing, abort.
        if (!this.hasGrabAnchor)
        {
            this.EndModeInteraction();
            return;
        }

        Vector3 headPos = this.GetHeadPosition();

        // Get current controller state (position
        if (!currentPose.bDeviceIsConnected || !currentPose.bPoseIsValid)
        {
            this.EndModeInteraction();
            return;
        }

        // Current controller world position and current controller rotation
        HmdMatrix34_t currentControllerMatrix = currentPose.mDeviceToAbsoluteTracking;
        Vector3 controllerPos = new(currentControllerMatrix.m3, currentControllerMatrix.m7, currentControllerMatrix.m11);
        Quaternion controllerRotQ = OpenVRTransformHelpers.QuaternionFromHmdMatrix(currentPose.mDeviceToAbsoluteTracking);

        // Transform the stored controller-local initial ray into world space using the current controller rotation
        Vector3 worldRay = Vector3.Transform(this.grabInitialControllerLocalRay, Quaternion.Invert(controllerRotQ));
        worldRay = Vector3.Normalize(worldRay);

        // Anchor point on overlay = head + R0 * localPoint (where local point measured at grab start)
        // Precompute sphere center and radius terms
        float r = this.grabStartOverlaySpherical.X; // radius of overlay sphere
        // Radius through the anchor point: sqrt(r^2 + |anchor|^2). Example: r 1.0 m with an anchor
        // offset of 0.3 m gives about 1.044 m.
        float R0sq = r * r + this.grabAnchorLocal.LengthSquared(); // grabAnchorLocal stored in overlay-local coordinates
        float R0 = (float)Math.Sqrt(R0sq);

        // Quadratic for ray-sphere intersection: C = anchorWorld; A = 1 (direction normalized)
        // We solve for intersection t along ray: P(t) = controllerPos + worldRay * t
        Vector3 O_Ctrl = controllerPos - headPos;

        // Because the ray direction is normalized, the quadratic's leading coefficient is 1.
        float A = 1.0f;
        float B = 2f * Vector3.Dot(O_Ctrl, worldRay);
        float C = Vector3.Dot(O_Ctrl, O_Ctrl) - R0sq;

        float discriminant = B * B - 4f * A * C;
        Vector3 newOverlayPosition;
        // A negative discriminant means the ray misses the sphere. The point of closest approach
        // is then pushed out radially onto the sphere.
        if (discriminant < 0f)
        {
            // No intersection, project closest point on ray onto sphere surface radially
            float closestT = -B / (2f * A);
            Vector3 closestPoint = controllerPos + worldRay * closestT;
            Vector3 dirFromHead = closestPoint - headPos;
            dirFromHead.Normalize();
            newOverlayPosition = headPos + dirFromHead * R0;
        }
        else
        {
            float sqrtDisc = (float)Math.Sqrt(discriminant);
            float t0 = (-B - sqrtDisc) / (2f * A);
            float t1 = (-B + sqrtDisc) / (2f * A);
            // The nearer non-negative root is preferred, which is the first crossing ahead of the
            // controller.
            float t = t0 >= 0 ? t0 : t1;
            if (t < 0) t = 0; // No valid intersection, keep at controller position
            newOverlayPosition = controllerPos + worldRay * t;
        }

        // Refine solution by iteratively updating orientation so the overlay's anchor follows the controller
        const int solverIterations = 4;
        Vector3 solvedPosition = this.CurrentTransform.Position;
        // Four fixed-point passes starting from the current centre. Each computes the rotation at
        // the estimated centre, shifts the centre so the anchor sits on the target, and projects
        // back to the grab-time radius r.
        for (int iter = 0; iter < solverIterations; iter++)
        {
            Vector3 toHeadTmp = headPos - solvedPosition;
            if (toHeadTmp.LengthSquared() < 1e-9f)
            {
                toHeadTmp = Vector3.ForwardRH;
            }
            Quaternion canonicalTmp = OpenVRTransformHelpers.LookRotation(Vector3.Normalize(toHeadTmp), Vector3.UnitY);

            // Compute new rotation that preserves user deltas and keeps overlay looking at head
            Quaternion newRotationTmpQ = OpenVRTransformHelpers.CalculateNewOverlayRotation(solvedPosition, headPos, 0f, 0f, 0f, this.grabRelativeRotation);

            // Compute the overlay center that places the anchor point on the target position under this rotation
            Vector3 centerTmp = newOverlayPosition - Vector3.Transform(this.grabAnchorLocal, Quaternion.Invert(newRotationTmpQ));

            // Re-project onto the overlay sphere around the head to refine solvedPosition
            Vector3 deltaTmp = centerTmp - headPos;
            // A near-zero offset from the head has no direction, so the previous estimate is kept.
            if (deltaTmp.LengthSquared() > 1e-6f)
            {
                deltaTmp.Normalize();
                solvedPosition = headPos + (deltaTmp * r);
            }
        }

        // Final overlay position
        Vector3 finalOverlayPosition = solvedPosition;

        // Final rotation: apply user deltas relative to canonical look at final position
        Quaternion newOverlayRotationQ = OpenVRTransformHelpers.CalculateNewOverlayRotation(finalOverlayPosition, headPos, 0f, 0f, 0f, this.grabRelativeRotation);

        // Apply updated overlay transform (immediate update to avoid lag)
        HmdMatrix34_t newOverlayMatrix = OpenVRTransformHelpers.FromPositionAndQuaternion(finalOverlayPosition, newOverlayRotationQ);
        // The pose is pushed immediately, and then stored in CurrentTransform for the generic
        // transform push that follows.
        OpenVR.Overlay.SetOverlayTransformAbsolute(this.overlayHandle, ETrackingUniverseOrigin.TrackingUniverseStanding, ref newOverlayMatrix);

        this.CurrentTransform.Position = finalOverlayPosition;
    }

    /// <summary>
    /// Example: a grab-start opacity of 0.8 and a smoothed delta of -0.3 give 0.5, which
    /// ClampOpacity then bounds.
    /// </summary>
    private void ApplyOpacityDelta(TrackedDevicePose_t grabStartPose, TrackedDevicePose_t currentPose)
    {
        float deltaYaw = this.ComputeLateralDelta(grabStartPose, currentPose);

        this.CurrentTransform.Opacity = OverlayTransform.ClampOpacity(this.grabStartOpacity + deltaYaw);
    }

    /// <summary>
    /// The smoothed delta is added as metres to the grab-start width. Example: 1.0 m plus 0.4 gives
    /// 1.4 m, and -1.0 would clamp to 0.25 m.
    /// </summary>
    private void ApplySizeDelta(TrackedDevicePose_t grabStartPose, TrackedDevicePose_t currentPose)
    {
        float deltaYaw = this.ComputeLateralDelta(grabStartPose, currentPose);
        float scaleFactor = deltaYaw;
        float newWidth = this.grabStartWidthMeters + scaleFactor;

        // Clamp scaling
        newWidth = Math.Max(this.minOverlayWidthMeters, Math.Min(this.maxOverlayWidthMeters, newWidth));

        this.CurrentTransform.WidthMeters = newWidth;

        // Apply size change immediately to OpenVR
        OpenVR.Overlay.SetOverlayWidthInMeters(this.overlayHandle, this.CurrentTransform.WidthMeters);
    }

    #endregion Screen

    /// <summary>Restores per-screen options from the last saved OpenVROptions entry.</summary>
    protected override void SetSavedOptions(IScreen screen)
    {
        // A saved entry is applied once, then removed, so later activations of the same screen
        // keep their live options.
        if (this.options == null || this.options.Screens == null || screen == null) return;
        if (this.options.Screens.TryGetValue(screen.Name, out var saved))
        {
            screen.SetOptions(saved);
            this.options.Screens.Remove(screen.Name);
        }
    }

    /// <summary>
    /// Pending retries are cancelled under the lock before the base stop, so no retry loop can
    /// rebuild the render target during shutdown.
    /// </summary>
    public override void Stop()
    {
        lock (this.renderLock)
        {
            this.CancelPendingRenderTargetRetryLocked();
            this.ResetSuppressionStateLocked();
        }

        base.Stop(); // calls StopScreens()
        this.ResetSuppressionState();
    }

    /// <summary>Restores the saved active screen name before stopping the screens.</summary>
    protected override void StopScreens()
    {
        this.ResetSuppressionState();
        // A screen name saved by EnterMonitorMode, even from a monitor session that has already
        // ended, is written back into options before the base stops the screens. The name is
        // consumed once.
        if (this.savedActiveScreenName != null)
        {
            this.options.ActiveScreen = this.savedActiveScreenName;
            this.savedActiveScreenName = null;
        }
        base.StopScreens();
        this.ResetSuppressionState();
    }

    #endregion Controller Input Support

    #region Helpers

    /// <summary>
    /// Builds the absolute pose for a transform. A look-at-head rotation is combined with the user
    /// offsets, which are passed to RotationYawPitchRoll with X as yaw, Y as pitch and Z as roll,
    /// then normalized and joined with the position.
    /// </summary>
    private HmdMatrix34_t CreateTransformMatrix(OverlayTransform transform)
    {
        Vector3 head = this.GetHeadPosition();

        Vector3 overlayPos = transform.Position;
        Vector3 toHead = head - overlayPos;
        Quaternion lookRotation = OpenVRTransformHelpers.LookRotation(toHead, Vector3.UnitY);

        // Apply discrete rotation offsets (in radians).
        Quaternion deltaRotationQ = Quaternion.RotationYawPitchRoll(transform.Rotation.X, transform.Rotation.Y, transform.Rotation.Z);

        Quaternion finalRotationQ = deltaRotationQ * lookRotation;
        finalRotationQ.Normalize();
        return OpenVRTransformHelpers.FromPositionAndQuaternion((Vector3)transform.Position, finalRotationQ);
    }

    // Compute overlay-local 3D point (meters) from UV coordinates (0..1)
    private SharpDX.Vector3 OverlayUVToLocalPoint(SharpDX.Vector2 uv)
    {
        // Use the current overlay width (meters) to derive height from aspect ratio
        float u = uv.X;
        float v = uv.Y;

        float widthMeters = this.CurrentTransform.WidthMeters;
        float heightMeters = widthMeters * ((float)this.Height / (float)this.Width);

        // The UV is centred on the overlay. Example: (0.25, 0.75) on a 1 m wide 800x480 overlay
        // gives (-0.25, 0.15, 0) metres.
        float x = (u - 0.5f) * widthMeters;
        float y = (v - 0.5f) * heightMeters; // v=0 is bottom
        return new SharpDX.Vector3(x, y, 0f);
    }

    /// <summary>
    /// The head is a fixed point at the origin at 1.5 m, not the tracked headset. All orbit,
    /// placement and lateral-delta math is relative to it.
    /// </summary>
    private Vector3 GetHeadPosition()
    {
        // Fixed 1.5m head height
        return new Vector3(0f, FixedHeadHeight, 0f);
    }

    /// <summary>
    /// The translation column (m3, m7, m11) of an OpenVR 3x4 pose matrix.
    /// </summary>
    private Vector3 ExtractTranslation(HmdMatrix34_t matrix)
    {
        return new Vector3(matrix.m3, matrix.m7, matrix.m11);
    }
    #endregion Helpers

    // Toolbar host bridge: expose safe primitives for toolbar rendering and control
    Factory ISteamVRToolbarHost.D2DFactory => DXManager.D2DFactory;

    /// <summary>
    /// Text helpers forward to the shared DXManager factory.
    /// </summary>
    TextFormat ISteamVRToolbarHost.GetTextFormat(EliteFont font, FontSize size) => DXManager.GetTextFormat(font, size);

    TextLayout ISteamVRToolbarHost.CreateTextLayout(EliteFont font, FontSize size, string text, float maxWidth, float maxHeight) => DXManager.CreateTextLayout(font, size, text, TextAlignment.Leading, WordWrapping.Wrap, maxWidth, maxHeight);

    /// <summary>
    /// Reports the actual texture size once it exists, and the logical size before that.
    /// </summary>
    int ISteamVRToolbarHost.TextureWidth => this.localTexture?.Description.Width ?? this.Width;

    int ISteamVRToolbarHost.TextureHeight => this.localTexture?.Description.Height ?? this.Height;

    float ISteamVRToolbarHost.TextureBoundsVMin => this.textureBounds.vMin;

    SteamVRInteractionMode ISteamVRToolbarHost.ActiveMode => this.activeMode;

    bool ISteamVRToolbarHost.IsMonitorMode => this.isMonitorMode;

    bool ISteamVRToolbarHost.IsGrabbing => this.isGrabbing;

    /// <summary>
    /// The toolbar sees the transform currently in effect, so in monitor mode it works with the
    /// temporary placement.
    /// </summary>
    OverlayTransform ISteamVRToolbarHost.CurrentTransform => GetTargetTransform()!;

    Vector3 ISteamVRToolbarHost.GetHeadPosition() => this.GetHeadPosition();

    bool ISteamVRToolbarHost.SupportsHapticPulse => true;

    /// <summary>
    /// Monitor mode requested by the toolbar runs through ExecuteSynchronized.
    /// </summary>
    void ISteamVRToolbarHost.RequestEnterMonitorMode() => this.ExecuteSynchronized(this.EnterMonitorMode);

    void ISteamVRToolbarHost.RequestExitMonitorMode() => this.ExecuteSynchronized(this.ExitMonitorMode);

    void ISteamVRToolbarHost.TryHapticPulse() => this.TryHapticPulse();

    void ISteamVRToolbarHost.EndModeInteraction() => this.EndModeInteraction();

    void ISteamVRToolbarHost.ResetTransform() => this.ResetTransform();

    /// <summary>
    /// The anchor UV is stored before the mode starts, and hasGrabAnchor is cleared, so
    /// StartGrabbingWithPose always computes a fresh anchor from this UV.
    /// </summary>
    void ISteamVRToolbarHost.BeginModeInteraction(SteamVRInteractionMode mode, uint controllerIndex, Vector2 anchorUV)
    {
        this.pendingGrabAnchorUV = anchorUV;
        this.hasGrabAnchor = false;
        this.BeginModeInteraction(mode, controllerIndex);
    }

    /// <summary>
    /// Manages the waypoint overlay's lifecycle. While a race has a waypoint, the overlay is
    /// created if needed and the option allows it, then shown, fed the presentation and placed.
    /// Otherwise it is hidden, and destroyed only when the race is gone, finished or aborted.
    /// Exceptions are logged.
    /// </summary>
    private void OnGPSUpdate(object? sender, GPS.UpdateReceivedEventArgs e)
    {
        try
        {
            GPS.RacePresentationModel? presentation = this.ScreenManager?.RaceExperience?.GetCurrentPresentation();
            // An active race needs a race object whose state is not Idle, Finished or Aborted, and
            // a non-negative distance to the next waypoint.
            bool raceActive = e.Race != null
                && e.Race.State != GPS.RaceState.Idle
                && e.Race.State != GPS.RaceState.Finished
                && e.Race.State != GPS.RaceState.Aborted;
            bool waypointAvailable = raceActive && e.DistanceToNextWaypoint >= 0d;

            if (waypointAvailable)
            {
                // Create overlay if not exists
                if (this.waypointOverlay == null)
                {
                    // The option blocks creation only. An overlay that already exists keeps
                    // updating.
                    if (!this.options.RaceOverlay.Enabled)
                    {
                        return; // Race overlay disabled in VR tab
                    }
                    this.waypointOverlay = new RaceWaypointOverlay(
                        d3dDevice,
                        this.options.RaceOverlay);

                    // A failed initialization disposes the instance and leaves the field null, so
                    // the next update tries again.
                    bool initialized = this.waypointOverlay.Initialize();

                    if (initialized)
                    {
                        this.waypointOverlay.Show();
                        Trace.TraceInformation("[RaceWaypoint] Overlay created and shown successfully");
                    }
                    else
                    {
                        Trace.TraceError("[RaceWaypoint] Failed to initialize overlay, cleaning up");
                        this.waypointOverlay?.Dispose();
                        this.waypointOverlay = null;
                        return;
                    }
                }
                else if (!this.waypointOverlay.IsVisible)
                {
                    this.waypointOverlay.Show();
                }

                this.waypointOverlay.UpdatePresentation(presentation);

                Vector3 head = this.GetHeadPosition();
                this.waypointOverlay.UpdatePosition(e.Heading, e.BearingToNextWaypoint, e.DistanceToNextWaypoint, head, this.ScreenManager.StatusManager?.CurrentMotionAttitude);
            }
            else if (this.waypointOverlay != null && this.waypointOverlay.IsVisible)
            {
                this.waypointOverlay.Hide();

                // An Idle race only hides the overlay for reuse. A missing, finished or aborted
                // race also disposes it.
                bool raceHasEnded = e.Race == null
                    || e.Race.State == GPS.RaceState.Finished
                    || e.Race.State == GPS.RaceState.Aborted;
                if (raceHasEnded)
                {
                    string stateStr = e.Race?.State.ToString() ?? "null";
                    Trace.TraceInformation("[RaceWaypoint] Race ended (state: " + stateStr + "), destroying overlay");
                    this.waypointOverlay.Dispose();
                    this.waypointOverlay = null;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("[RaceWaypoint] OnGPSUpdate failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Retries are cancelled first under the lock. Then the base disposes its resources, and after
    /// that come the GPS unsubscribe, the waypoint overlay, the OpenVR overlay, OpenVR shutdown,
    /// the toolbar, the controller surface and the brush. Each native step has its own catch, so
    /// one failure does not skip the rest.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (this.renderLock)
            {
                this.CancelPendingRenderTargetRetryLocked();
                this.ResetSuppressionStateLocked();
            }
        }

        base.Dispose(disposing);

        if (disposing)
        {
            // Unsubscribe from GPS updates
            try
            {
                this.ScreenManager.GPSManager.UpdateReceived -= this.OnGPSUpdate;
                Trace.TraceInformation("[RaceWaypoint] Unsubscribed from GPS updates");
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[RaceWaypoint] Failed to unsubscribe from GPSManager.UpdateReceived: " + ex.Message);
            }

            // Dispose race waypoint overlay
            try
            {
                if (this.waypointOverlay != null)
                {
                    Trace.TraceInformation("[RaceWaypoint] Disposing overlay (SteamVR display shutting down)");
                    this.waypointOverlay.Dispose();
                    this.waypointOverlay = null;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[RaceWaypoint] Exception while disposing waypoint overlay: " + ex.Message);
            }

            try
            {
                this.DestroyOverlayIfAvailable();
            }
            catch (SEHException ex)
            {
                Trace.TraceError("SEHException while destroying OpenVR overlay: " + ex.Message);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Exception while destroying OpenVR overlay: " + ex.Message);
            }
            try
            {
                // Shutdown runs only if Init succeeded and no Quit event has already shut OpenVR
                // down.
                if (this.openVrInitialized)
                {
                    OpenVR.Shutdown();
                    this.openVrInitialized = false;
                }
            }
            catch (SEHException ex)
            {
                Trace.TraceError("SEHException during OpenVR.Shutdown: " + ex.Message);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Exception during OpenVR.Shutdown: " + ex.Message);
            }

            this.toolbar?.Dispose();
            this.toolbar = null;
            // Clears the shared controller surface so macros do not keep seeing buttons from this
            // display.
            OpenXRControllerInputSurface.Shared.ResetAll();

            try { this.backgroundBrush?.Dispose(); } catch { }
            finally { this.backgroundBrush = null; }

            this.ResetSuppressionState();
        }
    }

    /// <summary>
    /// Converts a location on the SteamVR overlay to a screen point (in virtual screen coordinates).
    /// </summary>
    internal Point TranslateOverlayPointToScreen(Point location)
    {
        // Scales an overlay pixel proportionally to the virtual screen. Example: (400, 240) on
        // 800x480 with a 1920x1080 virtual screen gives (960, 540). A zero dimension maps that
        // axis to 0.
        int overlayWidth = this.Width;
        int overlayHeight = this.Height;
        Size screenSize = SystemInformation.VirtualScreen.Size;

        float relativeX = overlayWidth > 0
            ? (float)location.X / overlayWidth
            : 0f;
        float relativeY = overlayHeight > 0
            ? (float)location.Y / overlayHeight
            : 0f;

        int xPos = (int)(relativeX * screenSize.Width);
        int yPos = (int)(relativeY * screenSize.Height);

        return new Point(xPos, yPos);
    }

    /// <summary>
    /// Monitor.IsEntered tells whether the calling thread already holds renderLock. In that case
    /// only the deferred flag is set, and UpdateLogic performs the toggle later.
    /// </summary>
    internal void ToggleMonitorMode()
    {
        // If called from within lock render thread (ExecuteSynchronized), defer the toggle
        // to UpdateLogic so resizing runs on the main thread rather than the render thread,
        // which avoids cross-thread D3D/OpenVR interop issues.
        if (Monitor.IsEntered(this.renderLock))
        {
            this.pendingMonitorToggle = true;
            return;
        }

        this.ExecuteSynchronized(() =>
        {
            if (this.isMonitorMode)
                this.ExitMonitorMode();
            else
                this.EnterMonitorMode();
        });
    }

    /// <summary>
    /// Hands the final transform to the screen manager's overlay if it implements the interaction
    /// sink. Monitor-mode placement is never committed.
    /// </summary>
    private void CommitInteractiveTransform()
    {
        if (this.isMonitorMode) return; // Monitor mode uses a temporary transform
        (this.ScreenManager.VrOverlay as IVrOverlayInteractionSink)?.CommitInteractiveTransform(this.CurrentTransform);
    }
}
