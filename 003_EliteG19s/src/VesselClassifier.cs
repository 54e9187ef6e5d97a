/*
 * Decides how the lifecycle state of a launched craft changes in response to launch, status,
 * embark, disembark, dock and taxi events, without side effects of its own. Each event maps to a
 * static function that takes the current state and returns a VesselTransition. The transition
 * holds the previous and next state, an effect for the caller to carry out, and optionally an
 * identity to remember and a VR context key. Instance methods forward to those statics with the
 * stored state, which never changes, and WithState builds the classifier for the next state.
 */
namespace EliteG19s;

/// <summary>
/// Pure lifecycle classification for launched vehicles.
///
/// The classifier consumes normalized evidence and returns the next state plus a small side effect.
/// VR drawing, resource creation, logging, and native window handling stay in VRDisplay/callers.
/// </summary>
internal sealed class VesselClassifier
{
    /// <summary>
    /// Readonly, so an instance always reports the state it was built with.
    /// </summary>
    private readonly VesselClassificationState _state;

    public VesselClassifier()
        : this(VesselClassificationState.None)
    {
    }

    public VesselClassifier(VesselClassificationState state)
    {
        _state = state;
    }

    public VesselClassificationState State => _state;

    /// <summary>
    /// Returns a fresh classifier rather than altering this one; use it to apply the next state
    /// from a transition.
    /// </summary>
    public VesselClassifier WithState(VesselClassificationState state)
    {
        return new VesselClassifier(state);
    }

    public VesselTransition OnPlayerControlledLaunch(VesselLaunchDescriptor launch, bool isKnown)
    {
        return OnPlayerControlledLaunch(_state, launch, isKnown);
    }

    public VesselTransition OnPlayerControlledVesselLaunch(VesselLaunchDescriptor launch)
    {
        return OnPlayerControlledVesselLaunch(_state, launch);
    }

    public VesselTransition OnNonPlayerControlledLaunch()
    {
        return NoOp(_state);
    }

    public VesselTransition OnStatus(bool inSrv, bool inFighter)
    {
        return OnStatus(_state, inSrv, inFighter);
    }

    public VesselTransition OnDisembark(bool srv, bool taxi, long vehicleId)
    {
        return OnDisembark(_state, srv, taxi, vehicleId);
    }

    public VesselTransition OnEmbark(bool srv, bool taxi, long vehicleId)
    {
        return OnEmbark(_state, srv, taxi, vehicleId, null);
    }

    public VesselTransition OnEmbark(bool srv, bool taxi, long vehicleId, VesselLaunchDescriptor? knownVesselLaunch)
    {
        return OnEmbark(_state, srv, taxi, vehicleId, knownVesselLaunch);
    }

    public VesselTransition OnDock(long vehicleId)
    {
        return OnDock(_state, vehicleId);
    }

    public VesselTransition OnRegularSrvLaunch()
    {
        return OnRegularSrvLaunch(_state);
    }

    /// <summary>
    /// Gives the same result as OnRegularSrvLaunch.
    /// </summary>
    public VesselTransition OnLaunchSRV()
    {
        return OnRegularSrvLaunch(_state);
    }

    public VesselTransition OnTaxi()
    {
        return Clear(_state, VesselLifecycleBoundary.Taxi);
    }

    public VesselTransition Clear(VesselLifecycleBoundary boundary)
    {
        return Clear(_state, boundary);
    }

    /// <summary>
    /// A launch that is already known and has an identity becomes active at once, with a context
    /// key and no identity to remember. Any other launch is held as Pending until a status update
    /// shows whether the player is in an SRV or a fighter.
    /// </summary>
    public static VesselTransition OnPlayerControlledLaunch(VesselClassificationState state, VesselLaunchDescriptor launch, bool isKnown)
    {
        if (isKnown && launch.TryGetIdentity(out _))
        {
            return Transition(state,
                new VesselClassificationState(VesselClassificationKind.ActiveVessel, launch),
                VesselTransitionEffect.ActivateVessel,
                null,
                ContextKeyFor(launch));
        }

        return Transition(state,
            new VesselClassificationState(VesselClassificationKind.Pending, launch),
            VesselTransitionEffect.None);
    }

    /// <summary>
    /// Always activates the vessel. The identity is returned to remember when present; without one,
    /// both it and the context key are null.
    /// </summary>
    public static VesselTransition OnPlayerControlledVesselLaunch(VesselClassificationState state, VesselLaunchDescriptor launch)
    {
        VesselIdentity? identityToRemember = launch.TryGetIdentity(out VesselIdentity identity) ? identity : null;
        return Transition(state,
            new VesselClassificationState(VesselClassificationKind.ActiveVessel, launch),
            VesselTransitionEffect.ActivateVessel,
            identityToRemember,
            ContextKeyFor(launch));
    }

    public static VesselTransition OnNonPlayerControlledLaunch(VesselClassificationState state)
    {
        return NoOp(state);
    }

    public static VesselTransition OnStatus(VesselClassificationState state, bool inSrv, bool inFighter)
    {
        // Only a Pending launch is resolved by status; every other state ignores status updates.
        if (state.Kind != VesselClassificationKind.Pending)
            return NoOp(state);

        // Both flags set, or both clear, cannot decide between the two, so the state stays Pending
        // and a later status can still resolve it.
        if (inSrv == inFighter)
            return NoOp(state);

        // In an SRV, the pending launch becomes the active vessel and its identity is remembered
        // if it has one. Otherwise it becomes a fighter with ActivateFighter and no context key.
        if (inSrv)
        {
            VesselIdentity? identityToRemember = state.Launch.TryGetIdentity(out VesselIdentity identity) ? identity : null;
            return Transition(state,
                new VesselClassificationState(VesselClassificationKind.ActiveVessel, state.Launch),
                VesselTransitionEffect.ActivateVessel,
                identityToRemember,
                ContextKeyFor(state.Launch));
        }

        return Transition(state,
            new VesselClassificationState(VesselClassificationKind.GenuineFighter, state.Launch),
            VesselTransitionEffect.ActivateFighter);
    }

    public static VesselTransition OnDisembark(VesselClassificationState state, bool srv, bool taxi, long vehicleId)
    {
        // Only a taxi disembark ends tracking; any other disembark keeps the current state.
        if (taxi)
            return Clear(state, VesselLifecycleBoundary.Taxi);

        return NoOp(state);
    }

    public static VesselTransition OnEmbark(VesselClassificationState state, bool srv, bool taxi, long vehicleId)
    {
        return OnEmbark(state, srv, taxi, vehicleId, null);
    }

    public static VesselTransition OnEmbark(VesselClassificationState state, bool srv, bool taxi, long vehicleId, VesselLaunchDescriptor? knownVesselLaunch)
    {
        // Order matters: a taxi clears before any other check, and a non-SRV embark changes
        // nothing.
        if (taxi)
            return Clear(state, VesselLifecycleBoundary.Taxi);

        if (!srv)
            return NoOp(state);

        // Re-embarking the tracked active craft keeps the state and emits Restore. Example: state
        // ActiveVessel with LaunchId 42 and vehicleId 42 gives Restore with an unchanged state.
        if (state.Kind == VesselClassificationKind.ActiveVessel && MatchesTrackedCraft(state, vehicleId))
        {
            return Transition(state,
                state,
                VesselTransitionEffect.Restore,
                null,
                ContextKeyFor(state.Launch));
        }

        // A tracked deployed craft becomes active again, also with Restore.
        if (state.Kind == VesselClassificationKind.DeployedVessel && MatchesTrackedCraft(state, vehicleId))
        {
            return Transition(state,
                new VesselClassificationState(VesselClassificationKind.ActiveVessel, state.Launch),
                VesselTransitionEffect.Restore,
                null,
                ContextKeyFor(state.Launch));
        }

        // With no tracked match, a known launch with the same id and an identity is activated. Any
        // other SRV embark clears tracking at the RegularSrvLaunch boundary.
        if (knownVesselLaunch is { } launch && MatchesKnownVessel(launch, vehicleId))
        {
            return Transition(state,
                new VesselClassificationState(VesselClassificationKind.ActiveVessel, launch),
                VesselTransitionEffect.ActivateVessel,
                null,
                ContextKeyFor(launch));
        }

        return Clear(state, VesselLifecycleBoundary.RegularSrvLaunch);
    }

    public static VesselTransition OnDock(VesselClassificationState state, long vehicleId)
    {
        // Docking a different vehicle, docking while nothing is tracked, or docking with an id of
        // zero or less leaves the state alone. Example: with tracked LaunchId 42, OnDock(42)
        // clears and OnDock(7) does nothing.
        if (!MatchesTrackedCraft(state, vehicleId))
            return NoOp(state);

        return Clear(state, VesselLifecycleBoundary.Dock);
    }

    public static VesselTransition Clear(VesselClassificationState state, VesselLifecycleBoundary boundary)
    {
        // Clearing an already empty state is a no-op, so repeated boundaries never emit a second
        // Clear effect.
        if (state.Kind != VesselClassificationKind.None)
            return Transition(state, VesselClassificationState.None, VesselTransitionEffect.Clear);

        return NoOp(state);
    }

    public static VesselTransition OnRegularSrvLaunch(VesselClassificationState state)
    {
        return Clear(state, VesselLifecycleBoundary.RegularSrvLaunch);
    }

    public static VesselTransition OnLaunchSRV(VesselClassificationState state)
    {
        return OnRegularSrvLaunch(state);
    }

    public static VesselTransition OnTaxi(VesselClassificationState state)
    {
        return Clear(state, VesselLifecycleBoundary.Taxi);
    }

    private static string? ContextKeyFor(VesselLaunchDescriptor launch)
    {
        // Without an identity there is no context key, so only identified launches get a VR
        // context key.
        return launch.TryGetIdentity(out _)
            ? VesselContextKey.ForLoadout(launch.LaunchLoadout)
            : null;
    }

    private static bool MatchesTrackedCraft(VesselClassificationState state, long vehicleId)
    {
        // An id of zero or below never matches, and neither does the None state, even when its
        // launch id equals vehicleId.
        return vehicleId > 0
            && state.Launch.LaunchId == vehicleId
            && state.Kind != VesselClassificationKind.None;
    }

    private static bool MatchesKnownVessel(VesselLaunchDescriptor launch, long vehicleId)
    {
        // Requires a positive, matching id and an identity on the launch itself; the current state
        // plays no part.
        return vehicleId > 0
            && launch.LaunchId == vehicleId
            && launch.TryGetIdentity(out _);
    }

    private static VesselTransition NoOp(VesselClassificationState state)
    {
        // Previous and current are the same state and the effect is None, so the caller has
        // nothing to apply.
        return new VesselTransition(state, state, VesselTransitionEffect.None);
    }

    private static VesselTransition Transition(VesselClassificationState previous,
        VesselClassificationState current,
        VesselTransitionEffect effect,
        VesselIdentity? identityToRemember = null,
        string? vrContextKey = null)
    {
        return new VesselTransition(previous, current, effect, identityToRemember, vrContextKey);
    }
}
