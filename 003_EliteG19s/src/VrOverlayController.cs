/*
 * Resolves which VR overlay transform should be shown, keeps it as the controller's state, pushes
 * it to the display manager and writes interactive edits back to the stored transform that owns
 * them. Resolution first picks a base transform: the requested one, the default after a reset, the
 * retained base, or the default. The SteamVR display options then choose a GUI-focus-specific
 * transform and a persistence target from that base. ApplyResolvedTransform always updates the
 * retained base and current transforms, but it only pushes to the display when forced, or when the
 * status manager is live and the result differs from the copies of what was last applied. Status
 * manager focus and live events drive re-resolution, and Enable/Disable keep the OpenXR API layer
 * registration in step with the overlay.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace EliteG19s
{
    /// <summary>
    /// Exposes VR actions without leaking overlay implementation details to the core manager.
    /// </summary>
    internal sealed class VrOverlayController : IVrOverlayBoundary, IVrOverlayInteractionSink
    {

        private readonly ScreenManager screenManager;
        private readonly DisplayManager displayManager;

        /// <summary>
        /// Base chosen by the last resolution; it is passed back in as the existing base, so later
        /// refreshes keep it until a request or a reset replaces it.
        /// </summary>
        private Options.OverlayTransform? currentBaseTransform;
        /// <summary>
        /// Focus-resolved transform from the last resolution, used by Enable; it is updated even
        /// when the result was not pushed to the display.
        /// </summary>
        private Options.OverlayTransform? currentTransform;
        /// <summary>
        /// Copies made with OverlayTransform.CreateCopy, set only after a push;
        /// AreEquivalentTransforms compares them field by field against each new resolution to
        /// decide whether anything changed.
        /// </summary>
        private Options.OverlayTransform? lastAppliedBaseTransformSnapshot;
        private Options.OverlayTransform? lastAppliedCurrentTransformSnapshot;
        /// <summary>
        /// Signatures of the last emitted debug traces, used so an identical resolution or commit
        /// is logged only once in a row.
        /// </summary>
        private string? lastTransformDiagnosticSignature;
        private string? lastInteractiveCommitSignature;
        /// <summary>
        /// May be null; the transform is then resolved with no status manager, and the live check
        /// fails, so only forced applications reach the display.
        /// </summary>
        private StatusManager? statusManager;

        internal VrOverlayController(ScreenManager screenManager, DisplayManager displayManager)
        {
            // Both managers are required, and a null argument throws ArgumentNullException at
            // construction.
            this.screenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));
            this.displayManager = displayManager ?? throw new ArgumentNullException(nameof(displayManager));
        }

        public bool IsEnabled => displayManager.IsVROverlayEnabled();

        internal bool IsActivelyPresenting => displayManager.IsVRActivelyPresenting();

        /// <summary>
        /// Observes GUI focus transitions so the effective stored overlay transform can be applied locally.
        /// </summary>
        internal void AttachStatusManager(StatusManager statusManager)
        {
            // Attaching the same instance again returns early so the handlers are not subscribed
            // twice.
            if (ReferenceEquals(this.statusManager, statusManager))
            {
                return;
            }

            // Unsubscribing from the previous manager stops it from triggering refreshes on this
            // controller after it is replaced.
            if (this.statusManager != null)
            {
                this.statusManager.GuiFocusChanged -= OnGuiFocusChanged;
                this.statusManager.Live -= OnStatusManagerLive;
            }

            // Passing null detaches the controller, leaving no event subscriptions.
            this.statusManager = statusManager;

            if (this.statusManager != null)
            {
                // Any focus change re-resolves the transform, and the Live event forces one push
                // of the retained transform.
                this.statusManager.GuiFocusChanged += OnGuiFocusChanged;
                this.statusManager.Live += OnStatusManagerLive;

                // A window can request VR activation before journal ingestion starts.
                // Keep that startup transition local by awaiting the explicit Live signal.
                if (this.statusManager.IsLive)
                    ApplyResolvedTransform(requestedTransform: null, VRTransformResetMode.PreserveBaseTransform, forceFanOut: true);
            }
        }

        public void Enable()
        {
            // Registration is synced before the overlay is enabled, and in Disable it is synced
            // after, so it is updated around each state change.
            screenManager.SyncOpenXRApiLayerRegistration();
            // The transform passed here is whatever the last resolution produced and is null if
            // nothing has been resolved yet.
            displayManager.EnableVROverlay(currentTransform);
        }

        public void Disable()
        {
            displayManager.DisableVROverlay();
            screenManager.SyncOpenXRApiLayerRegistration();
        }

        /// <summary>
        /// Re-reads the stored transform for the current GUI focus and pushes it live.
        /// </summary>
        public void Refresh(VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform)
        {
            // Passing no request keeps the retained base unless resetMode asks for a reset; the
            // display only changes if the status manager is live and the result differs from the
            // last push.
            ApplyResolvedTransform(requestedTransform: null, resetMode);
        }

        /// <summary>
        /// Applies the transform stored for the ship exactly as shown by the VR profile context labels.
        /// </summary>
        public void ApplyShipContextTransform(
            string shipKey,
            VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform)
        {
            // The ship key is normalised through the status manager before the stored transform is
            // looked up or created; MemoryManager may be null, in which case null memory is passed
            // on.
            Options.OverlayTransform shipTransform =
                OverlayTransformContextResolver.ResolveOrCreateTransform(
                    screenManager.MemoryManager?.Memory,
                    OverlayTransformContextResolver.ResolveShipKey(this.statusManager, shipKey),
                    screenManager.Options
                );

            ApplyResolvedTransform(shipTransform, resetMode);
        }

        /// <summary>
        /// Applies the transform stored for the profile/editor context key exactly.
        /// </summary>
        public void ApplyContextTransform(
            string contextKey,
            VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform)
        {
            // A blank or whitespace-only key is passed as null instead of being used as a lookup
            // key.
            Options.OverlayTransform contextTransform =
                OverlayTransformContextResolver.ResolveOrCreateTransform(
                    screenManager.MemoryManager?.Memory,
                    string.IsNullOrWhiteSpace(contextKey) ? null : contextKey,
                    screenManager.Options
                );

            ApplyResolvedTransform(contextTransform, resetMode);
        }

        public void ToggleMonitorMode()
        {
            // The overlay is enabled first so monitor mode is toggled on a running overlay.
            Enable();
            displayManager.ToggleVRMonitorMode();
        }

        public void ExitMonitorMode()
        {
            displayManager.ExitVRMonitorMode();
        }

        void IVrOverlayInteractionSink.CommitInteractiveTransform(Options.OverlayTransform transform)
        {
            // A null transform or a resolution with no persistence target is ignored, and nothing
            // is saved or pushed.
            if (transform == null)
            {
                return;
            }

            // The transform is resolved again without a request to find the stored object that
            // currently owns it, which can be a focus-specific entry and not the base.
            VRTransformResolution resolution = ResolveVRTransformDetailed(
                currentBaseTransform,
                requestedTransform: null,
                screenManager.Options,
                statusManager
            );
            Options.OverlayTransform? persistenceTarget = resolution.PersistenceTarget;
            if (persistenceTarget == null)
            {
                return;
            }

            // Values are copied into the existing stored object so every holder of that reference,
            // including the retained base, sees the edit.
            CopyTransformValues(transform, persistenceTarget);
            PersistTransform(persistenceTarget);
            // The push is forced so the committed values reach the display even when the status
            // manager is not live.
            ApplyResolvedTransform(requestedTransform: null, forceFanOut: true);
        }

        /// <summary>
        /// Tuple form of ResolveVRTransformDetailed for callers that only need the base and current
        /// transforms.
        /// </summary>
        internal static (Options.OverlayTransform? BaseTransform, Options.OverlayTransform? CurrentTransform) ResolveVRTransform(
            Options.OverlayTransform? existingBaseTransform,
            Options.OverlayTransform? requestedTransform,
            EliteG19sOptions? options,
            StatusManager? statusManager,
            VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform
        )
        {
            VRTransformResolution resolution = ResolveVRTransformDetailed(
                existingBaseTransform,
                requestedTransform,
                options,
                statusManager,
                resetMode
            );
            return (resolution.BaseTransform, resolution.CurrentTransform);
        }

        internal static VRTransformResolution ResolveVRTransformDetailed(
            Options.OverlayTransform? existingBaseTransform,
            Options.OverlayTransform? requestedTransform,
            EliteG19sOptions? options,
            StatusManager? statusManager,
            VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform
        )
        {
            Options.SteamVRDisplayOptions? steamVrOptions = options?.DisplayOptions?.SteamVRDisplay;
            Options.OverlayTransform? requestedBaseTransform;
            string baseSelection;

            // Precedence is requested transform, then the default after a reset, then the existing
            // base, then the default. For example, ResetBaseTransform with no configured default
            // gives a null base labelled "reset-cleared", even if an existing base was set.
            if (requestedTransform != null)
            {
                requestedBaseTransform = requestedTransform;
                baseSelection = "requested-transform";
            }
            else if (resetMode == VRTransformResetMode.ResetBaseTransform)
            {
                requestedBaseTransform = steamVrOptions?.DefaultTransform;
                baseSelection = requestedBaseTransform != null ? "default-transform-after-reset" : "reset-cleared";
            }
            else if (existingBaseTransform != null)
            {
                requestedBaseTransform = existingBaseTransform;
                baseSelection = "existing-base";
            }
            else
            {
                requestedBaseTransform = steamVrOptions?.DefaultTransform;
                baseSelection = requestedBaseTransform != null ? "default-transform" : "no-base-transform";
            }

            // With no SteamVR options, or when that resolution yields null values, the transform
            // and persistence target fall back to the base chosen above.
            Options.SteamVRDisplayOptions.GuiFocusTransformResolution? focusResolution = steamVrOptions?.ResolveTransformForGuiFocusWithDiagnostics(
                statusManager,
                requestedBaseTransform
            );
            Options.OverlayTransform? transform = focusResolution?.Transform
                ?? requestedBaseTransform;
            Options.OverlayTransform? persistenceTarget = focusResolution?.PersistenceTarget
                ?? requestedBaseTransform;
            // A selection path from the focus resolution takes priority; otherwise the label only
            // records whether any transform exists.
            string currentSelection = focusResolution?.SelectionPath
                ?? (transform != null ? "base-transform" : "no-current-transform");

            return new VRTransformResolution(
                requestedTransform,
                requestedBaseTransform,
                transform,
                persistenceTarget,
                baseSelection,
                currentSelection,
                focusResolution?.GuiFocus,
                focusResolution?.FellBackBecauseNotInMainShip ?? false
            );
        }

        internal static bool ShouldFanOutResolvedVRTransform(
            Options.OverlayTransform? existingBaseTransform,
            Options.OverlayTransform? existingCurrentTransform,
            VRTransformResolution resolution
        )
        {
            // True when either the base or the current transform differs by value from the given
            // pair, so a new instance with identical fields counts as unchanged.
            return !AreEquivalentTransforms(existingBaseTransform, resolution.BaseTransform)
                || !AreEquivalentTransforms(existingCurrentTransform, resolution.CurrentTransform);
        }

        internal static bool ShouldApplyResolvedVRTransform(
            bool isLive,
            bool forceFanOut,
            bool resolvedTransformChanged
        )
        {
            // Forced calls always apply; otherwise the status manager must be live and the result
            // must have changed. For example, isLive=false and forceFanOut=false gives false even
            // when the transform changed.
            return forceFanOut || (isLive && resolvedTransformChanged);
        }

        internal static bool AreEquivalentTransforms(
            Options.OverlayTransform? left,
            Options.OverlayTransform? right
        )
        {
            if (left == null || right == null)
            {
                // Two nulls are equal, and a null compared with a non-null is not.
                return ReferenceEquals(left, right);
            }

            // Five fields are compared, floating values with exact equality, so any tiny
            // difference counts as a change.
            return left.IsEnabled == right.IsEnabled
                && left.WidthMeters == right.WidthMeters
                && left.Position.Equals(right.Position)
                && left.Rotation.Equals(right.Rotation)
                && left.Opacity == right.Opacity;
        }

        internal string BuildRuntimeDiagnosticSummary()
        {
            // The resolution is fresh and has no request or reset, and no controller state is
            // changed.
            VRTransformResolution resolution = ResolveVRTransformDetailed(
                currentBaseTransform,
                requestedTransform: null,
                screenManager.Options,
                statusManager
            );

            return FormatRuntimeDiagnosticSummary(resolution) +
                   ", presentationActive=" + (IsActivelyPresenting ? "yes" : "no");
        }

        internal static string FormatRuntimeDiagnosticSummary(VRTransformResolution resolution)
        {
            return $"guiFocus={resolution.GuiFocus?.ToString() ?? "n/a"}, " +
                   $"baseSelection={resolution.BaseSelection}, currentSelection={resolution.CurrentSelection}, " +
                   $"fallbackBecauseNotInMainShip={(resolution.FellBackBecauseNotInMainShip ? "yes" : "no")}, " +
                   $"base={DescribeTransform(resolution.BaseTransform)}, " +
                   $"current={DescribeTransform(resolution.CurrentTransform)}, " +
                   $"persistenceTarget={DescribeTransform(resolution.PersistenceTarget)}";
        }

        internal static string DescribeTransform(Options.OverlayTransform? transform)
        {
            if (transform == null)
            {
                return "null";
            }

            // The identity prefix tells instances apart, and the width uses invariant culture with
            // up to three decimals, for example 1.5 gives "1.5" and 2 gives "2".
            return $"{GetTransformDiagnosticIdentity(transform)}(" +
                   $"enabled={(transform.IsEnabled ? "yes" : "no")}, " +
                   $"width={transform.WidthMeters.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}" +
                   ")";
        }

        private void ApplyResolvedTransform(
            Options.OverlayTransform? requestedTransform,
            VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform,
            bool forceFanOut = false)
        {
            VRTransformResolution resolution = ResolveVRTransformDetailed(
                currentBaseTransform,
                requestedTransform,
                screenManager.Options,
                this.statusManager,
                resetMode
            );
            // The comparison is against the last pushed snapshots, not the current fields, because
            // the current fields are updated even when nothing is pushed.
            bool resolvedTransformChanged = ShouldFanOutResolvedVRTransform(
                lastAppliedBaseTransformSnapshot,
                lastAppliedCurrentTransformSnapshot,
                resolution
            );

            // State is updated before the gate so Enable and later resolutions use the newest
            // result even when this call does not push it.
            currentBaseTransform = resolution.BaseTransform;
            currentTransform = resolution.CurrentTransform;

            if (!ShouldApplyResolvedVRTransform(
                this.statusManager?.IsLive == true,
                forceFanOut,
                resolvedTransformChanged))
            {
                return;
            }

            displayManager.ApplyVRTransform(currentTransform);
            // Snapshots are taken only after a push, so a skipped result is compared again on the
            // next call.
            lastAppliedBaseTransformSnapshot = CloneTransformOrNull(resolution.BaseTransform);
            lastAppliedCurrentTransformSnapshot = CloneTransformOrNull(resolution.CurrentTransform);
        }

        private void OnGuiFocusChanged(object? sender, GuiFocusChangedEventArgs args)
        {
            Refresh();
        }

        private void OnStatusManagerLive(object? sender, EventArgs args)
        {
            // Becoming live forces one push of the retained transform, which covers focus changes
            // that were resolved but not applied before the manager was live.
            ApplyResolvedTransform(requestedTransform: null, VRTransformResetMode.PreserveBaseTransform, forceFanOut: true);
        }

        private static Options.OverlayTransform? CloneTransformOrNull(Options.OverlayTransform? transform)
        {
            return transform != null
                ? Options.OverlayTransform.CreateCopy(transform)
                : null;
        }

        private static void CopyTransformValues(
            Options.OverlayTransform source,
            Options.OverlayTransform target)
        {
            // A null source or target leaves the target unchanged.
            if (source == null || target == null)
            {
                return;
            }

            target.IsEnabled = source.IsEnabled;
            target.WidthMeters = source.WidthMeters;
            target.Position = source.Position;
            target.Rotation = source.Rotation;
            target.Opacity = source.Opacity;
        }

        private void PersistTransform(Options.OverlayTransform transform)
        {
            // A memory-backed transform is saved through the memory manager and any other
            // transform through the options; a null manager or options object skips the save.
            if (transform is Memories.MemoryOverlayTransform)
            {
                screenManager.MemoryManager?.Save();
                return;
            }

            screenManager.Options?.Save();
        }

        /// <summary>
        /// With the Conditional attribute, calls to this method and the evaluation of their
        /// arguments are dropped from builds without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private void TraceVrTransformResolution(
            VRTransformResolution resolution,
            VRTransformResetMode resetMode)
        {
            const string diagnosticSeparator = "|";

            string signature = string.Join(
                diagnosticSeparator,
                resetMode,
                resolution.GuiFocus?.ToString() ?? "null",
                resolution.BaseSelection,
                resolution.CurrentSelection,
                resolution.FellBackBecauseNotInMainShip ? "fallback-main-ship" : "no-main-ship-fallback",
                GetTransformDiagnosticIdentity(resolution.RequestedTransform),
                GetTransformDiagnosticIdentity(resolution.BaseTransform),
                GetTransformDiagnosticIdentity(resolution.CurrentTransform),
                GetTransformDiagnosticIdentity(resolution.PersistenceTarget)
            );
            // An identical signature to the last one suppresses the trace, so repeated refreshes
            // with the same outcome log only once.
            if (string.Equals(lastTransformDiagnosticSignature, signature, StringComparison.Ordinal))
            {
                return;
            }

            lastTransformDiagnosticSignature = signature;
            System.Diagnostics.Trace.TraceInformation(
                $"[VRTransform] Resolved overlay transform: " +
                $"guiFocus={resolution.GuiFocus?.ToString() ?? "n/a"}, " +
                $"requestedTransform={(resolution.RequestedTransform == null ? "null" : "provided")} {DescribeTransform(resolution.RequestedTransform)}, " +
                $"resetMode={resetMode}, baseSelection={resolution.BaseSelection}, currentSelection={resolution.CurrentSelection}, " +
                $"base={DescribeTransform(resolution.BaseTransform)}, current={DescribeTransform(resolution.CurrentTransform)}, " +
                $"persistenceTarget={DescribeTransform(resolution.PersistenceTarget)}, " +
                $"fallbackBecauseNotInMainShip={(resolution.FellBackBecauseNotInMainShip ? "yes" : "no")}."
            );
        }

        [Conditional("DEBUG")]
        private void TraceGuiFocusTransformRefresh(
            EliteJournalReader.Events.StatusGuiFocus oldGuiFocus,
            EliteJournalReader.Events.StatusGuiFocus newGuiFocus,
            bool isLive)
        {
            System.Diagnostics.Trace.TraceInformation(
                $"[VRTransform] GuiFocusChanged fired: {oldGuiFocus} -> {newGuiFocus}; " +
                (isLive
                    ? "resolving VR transform after live transition."
                    : "deferring VR transform application until StatusManager.Live.")
            );
        }

        [Conditional("DEBUG")]
        private static void TraceLiveTransformApply()
        {
            System.Diagnostics.Trace.TraceInformation(
                "[VRTransform] StatusManager.Live fired; applying the retained VR transform once."
            );
        }

        [Conditional("DEBUG")]
        private void TraceInteractiveCommit(
            VRTransformResolution resolution,
            Options.OverlayTransform? persistenceTarget)
        {
            const string diagnosticSeparator = "|";

            // The described values are part of the signature, so a commit that changes the enabled
            // flag or the width is logged again even when it targets the same instance.
            string signature = string.Join(
                diagnosticSeparator,
                resolution.CurrentSelection,
                GetTransformDiagnosticIdentity(persistenceTarget),
                DescribeTransform(persistenceTarget)
            );
            if (string.Equals(lastInteractiveCommitSignature, signature, StringComparison.Ordinal))
            {
                return;
            }

            lastInteractiveCommitSignature = signature;
            System.Diagnostics.Trace.TraceInformation(
                $"[VRTransform] Interactive transform commit routed to {resolution.CurrentSelection}: {DescribeTransform(persistenceTarget)}."
            );
        }

        private static string GetTransformDiagnosticIdentity(Options.OverlayTransform? transform)
        {
            // RuntimeHelpers.GetHashCode gives the object's identity hash in hex, ignoring any
            // overridden GetHashCode, so logs show which instance is involved and not its values.
            return transform == null
                ? "null"
                : $"#{RuntimeHelpers.GetHashCode(transform):X}";
        }

        /// <summary>
        /// Immutable trace of VR runtime transform ownership.
        /// </summary>
        internal readonly record struct VRTransformResolution(
            Options.OverlayTransform? RequestedTransform,
            Options.OverlayTransform? BaseTransform,
            Options.OverlayTransform? CurrentTransform,
            Options.OverlayTransform? PersistenceTarget,
            string BaseSelection,
            string CurrentSelection,
            EliteJournalReader.Events.StatusGuiFocus? GuiFocus,
            bool FellBackBecauseNotInMainShip
        );

    }
}
