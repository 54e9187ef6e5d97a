using System;

namespace EliteG19s.Orreries
{
    /// <summary>
    /// One deterministic optical stage in an orchestrated camera sequence.
    /// </summary>
    internal readonly struct OrreryCameraViewSequenceStep
    {
        /// <summary>
        /// Initializes a sequence stage.
        /// </summary>
        internal OrreryCameraViewSequenceStep(OrreryCameraViewSequenceStage stage, string? bodyName, OrreryFramingPreset framingPreset, long durationTicks, bool preserveCurrentTarget, bool isHold, bool followBodyPosition = false, bool useOrbitPlaneAwareCamera = false, string? previousBodyName = null, bool preserveDistanceAndDirection = false)
        {
            Stage = stage;
            BodyName = bodyName;
            FramingPreset = framingPreset;
            // Negative durations are clamped to zero, which makes callers treat them as instant.
            DurationTicks = Math.Max(0, durationTicks);
            PreserveCurrentTarget = preserveCurrentTarget;
            IsHold = isHold;
            FollowBodyPosition = followBodyPosition;
            UseOrbitPlaneAwareCamera = useOrbitPlaneAwareCamera;
            PreviousBodyName = previousBodyName;
            PreserveDistanceAndDirection = preserveDistanceAndDirection;
        }

        /// <summary>Gets the choreography stage.</summary>
        internal OrreryCameraViewSequenceStage Stage { get; }

        /// <summary>Gets the target body for this stage, or <see langword="null"/> for a whole-system stage.</summary>
        internal string? BodyName { get; }

        /// <summary>Gets the destination framing preset.</summary>
        internal OrreryFramingPreset FramingPreset { get; }

        /// <summary>Gets the transition duration in ticks; zero for a hold.</summary>
        internal long DurationTicks { get; }

        /// <summary>Gets whether this stage keeps the current camera target.</summary>
        internal bool PreserveCurrentTarget { get; }

        /// <summary>Gets whether this stage performs no transition.</summary>
        internal bool IsHold { get; }

        /// <summary>Gets whether the target follows the evaluated body position.</summary>
        internal bool FollowBodyPosition { get; }

        /// <summary>Gets whether the fit is projected through the body's preferred orbit plane.</summary>
        internal bool UseOrbitPlaneAwareCamera { get; }

        /// <summary>Gets the source body for travel-aware staging.</summary>
        internal string? PreviousBodyName { get; }

        /// <summary>Gets whether this stage also preserves the current view direction and distance.</summary>
        internal bool PreserveDistanceAndDirection { get; }
    }

    /// <summary>
    /// Owns deterministic camera-only choreography for newly selected bodies and system jumps.
    /// </summary>
    internal sealed class OrreryCameraViewSequence
    {
        /// <summary>
        /// Only kind is mutable besides the stage fields, because Cancel resets it to None.
        /// </summary>
        private OrreryCameraViewSequenceKind kind;
        private readonly string? bodyName;
        private readonly string? previousBodyName;
        private readonly OrreryFramingPreset fitPreset;
        private readonly OrreryFramingPreset finalPreset;
        private readonly long fitDurationTicks;
        private readonly long focusDurationTicks;
        private readonly long panDurationTicks;
        private readonly long jumpFramingDurationTicks;
        private readonly long jumpHoldDurationTicks;
        private readonly long jumpReturnDurationTicks;

        private OrreryCameraViewSequenceStage stage;
        private long holdUntilTicks;

        private OrreryCameraViewSequence(OrreryCameraViewSequenceKind kind, string? bodyName, OrreryFramingPreset fitPreset, OrreryFramingPreset finalPreset, long fitDurationTicks, long focusDurationTicks, long panDurationTicks, long jumpFramingDurationTicks, long jumpHoldDurationTicks, long jumpReturnDurationTicks, OrreryCameraViewSequenceStage stage, string? previousBodyName = null)
        {
            this.kind = kind;
            this.bodyName = bodyName;
            this.previousBodyName = previousBodyName;
            this.fitPreset = fitPreset;
            this.finalPreset = finalPreset;
            // All durations are clamped to zero or more, so the hold deadline never moves
            // backwards.
            this.fitDurationTicks = Math.Max(0, fitDurationTicks);
            this.focusDurationTicks = Math.Max(0, focusDurationTicks);
            this.panDurationTicks = Math.Max(0, panDurationTicks);
            this.jumpFramingDurationTicks = Math.Max(0, jumpFramingDurationTicks);
            this.jumpHoldDurationTicks = Math.Max(0, jumpHoldDurationTicks);
            this.jumpReturnDurationTicks = Math.Max(0, jumpReturnDurationTicks);
            this.stage = stage;
        }

        /// <summary>Gets the current sequence kind.</summary>
        internal OrreryCameraViewSequenceKind Kind => kind;

        /// <summary>Gets the current stage without advancing timing.</summary>
        internal OrreryCameraViewSequenceStage Stage => stage;

        /// <summary>Gets whether any orchestrated sequence is active.</summary>
        internal bool IsActive => kind != OrreryCameraViewSequenceKind.None;

        /// <summary>Gets whether the jump review hold is active.</summary>
        internal bool IsHolding => IsActive && stage == OrreryCameraViewSequenceStage.JumpHold;

        /// <summary>Gets whether a settled highlight hold is active.</summary>
        internal bool IsHighlightHolding => IsActive && stage == OrreryCameraViewSequenceStage.HighlightHold;

        /// <summary>Creates a sequence for a new body focus.</summary>
        internal static OrreryCameraViewSequence CreateNewBody(string? bodyName, OrreryFramingPreset fitPreset, long fitDurationTicks, long focusDurationTicks, OrreryFramingPreset finalPreset = OrreryFramingPreset.Optimal)
        {
            // NewBody begins at ZoomOut and uses only the fit and focus durations. The pan and
            // jump values stay zero.
            return new OrreryCameraViewSequence(OrreryCameraViewSequenceKind.NewBody, bodyName, fitPreset, finalPreset, fitDurationTicks, focusDurationTicks, 0, 0, 0, 0, OrreryCameraViewSequenceStage.ZoomOut);
        }

        /// <summary>Creates a sequence for the system-jump review arc.</summary>
        internal static OrreryCameraViewSequence CreateSystemJump(OrreryFramingPreset finalPreset, long jumpFramingDurationTicks, long jumpHoldDurationTicks, long jumpReturnDurationTicks)
        {
            // SystemJump has no body. It begins at JumpZoomIn and uses only the jump durations.
            return new OrreryCameraViewSequence(OrreryCameraViewSequenceKind.SystemJump, null, OrreryFramingPreset.Optimal, finalPreset, 0, 0, 0, jumpFramingDurationTicks, jumpHoldDurationTicks, jumpReturnDurationTicks, OrreryCameraViewSequenceStage.JumpZoomIn);
        }

        /// <summary>
        /// Creates a patient highlight arc that owns its target while enriched system data continues to update underneath it.
        /// </summary>
        internal static OrreryCameraViewSequence CreateHighlightTour(string bodyName, long zoomOutDurationTicks, long panDurationTicks, long focusDurationTicks, string? previousBodyName = null)
        {
            // The tour begins directly at HighlightFocus. Its steps use fixed presets, so the
            // presets passed here are not read by the highlight stages. The zoom-out duration is
            // stored as fitDurationTicks.
            return new OrreryCameraViewSequence(OrreryCameraViewSequenceKind.HighlightTour, bodyName, OrreryFramingPreset.FullSystem, OrreryFramingPreset.Default, zoomOutDurationTicks, focusDurationTicks, panDurationTicks, 0, 0, 0, OrreryCameraViewSequenceStage.HighlightFocus, previousBodyName);
        }

        /// <summary>
        /// Gets the immutable description of the current stage.
        /// </summary>
        internal OrreryCameraViewSequenceStep CurrentStep =>
            stage switch
            {
                OrreryCameraViewSequenceStage.ZoomOut => new OrreryCameraViewSequenceStep(stage, bodyName, fitPreset, fitDurationTicks, true, false),
                OrreryCameraViewSequenceStage.FocusBody => new OrreryCameraViewSequenceStep(stage, bodyName, finalPreset, focusDurationTicks, false, false),
                OrreryCameraViewSequenceStage.HighlightZoomOut => new OrreryCameraViewSequenceStep(stage, bodyName, OrreryFramingPreset.Optimal, fitDurationTicks, false, false, previousBodyName: previousBodyName),
                OrreryCameraViewSequenceStage.HighlightPan => new OrreryCameraViewSequenceStep(stage, bodyName, OrreryFramingPreset.Optimal, panDurationTicks, false, false, followBodyPosition: true, preserveDistanceAndDirection: true),
                OrreryCameraViewSequenceStage.HighlightFocus => new OrreryCameraViewSequenceStep(stage, bodyName, OrreryFramingPreset.Default, focusDurationTicks, false, false, followBodyPosition: true, useOrbitPlaneAwareCamera: true),
                OrreryCameraViewSequenceStage.HighlightHold => new OrreryCameraViewSequenceStep(stage, bodyName, OrreryFramingPreset.Default, 0, false, true, followBodyPosition: true, useOrbitPlaneAwareCamera: true),
                OrreryCameraViewSequenceStage.JumpZoomIn => new OrreryCameraViewSequenceStep(stage, null, fitPreset, jumpFramingDurationTicks, false, false),
                OrreryCameraViewSequenceStage.JumpHold => new OrreryCameraViewSequenceStep(stage, null, fitPreset, 0, false, true),
                OrreryCameraViewSequenceStage.JumpReturn => new OrreryCameraViewSequenceStep(stage, null, finalPreset, jumpReturnDurationTicks, false, false),
                _ => default
            };

        /// <summary>
        /// Advances after the current transition has reached its destination.
        /// </summary>
        internal void CompleteTransition(long ticks)
        {
            if (!IsActive)
            {
                return;
            }

            // Guarded cases must come before the plain NewBody and SystemJump cases, which end the
            // sequence. NewBody goes ZoomOut, then FocusBody, then done. SystemJump goes
            // JumpZoomIn, then JumpHold, and finishing JumpReturn ends it. HighlightTour never
            // ends here. It stays in HighlightHold until Cancel.
            switch (kind)
            {
                case OrreryCameraViewSequenceKind.NewBody when stage == OrreryCameraViewSequenceStage.ZoomOut:
                    stage = OrreryCameraViewSequenceStage.FocusBody;
                    break;
                case OrreryCameraViewSequenceKind.HighlightTour when stage == OrreryCameraViewSequenceStage.HighlightFocus:
                    stage = OrreryCameraViewSequenceStage.HighlightHold;
                    break;
                case OrreryCameraViewSequenceKind.SystemJump when stage == OrreryCameraViewSequenceStage.JumpZoomIn:
                    stage = OrreryCameraViewSequenceStage.JumpHold;
                    // The deadline counts from the completion tick. For example, completing at 100
                    // with a 50-tick hold releases at 150.
                    holdUntilTicks = ticks + jumpHoldDurationTicks;
                    break;
                case OrreryCameraViewSequenceKind.NewBody:
                case OrreryCameraViewSequenceKind.SystemJump:
                    Cancel();
                    break;
            }
        }

        /// <summary>
        /// Advances the jump hold once its review duration has elapsed.
        /// </summary>
        internal bool AdvanceHold(long ticks)
        {
            // The hold ends once ticks reach the deadline, inclusive.
            if (!IsHolding || ticks < holdUntilTicks)
            {
                return false;
            }

            // Only the stage changes. The caller must request the JumpReturn transition itself.
            stage = OrreryCameraViewSequenceStage.JumpReturn;
            return true;
        }

        /// <summary>
        /// Abandons the unfinished sequence while leaving the current pose active.
        /// </summary>
        internal void Cancel()
        {
            kind = OrreryCameraViewSequenceKind.None;
            // ZoomOut is only a neutral value here. With kind None, IsActive, IsHolding and
            // IsHighlightHolding all read false.
            stage = OrreryCameraViewSequenceStage.ZoomOut;
            holdUntilTicks = 0;
        }
    }
}
