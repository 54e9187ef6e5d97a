/*
 * Builds a snapshot of everything that shapes the overlay's pixels and classifies how two
 * snapshots differ. The Capture methods blank out facts that cannot be seen, so record value
 * equality differs only when visible output would differ. Classify joins that comparison with two
 * caller-supplied conditions into one combined change value.
 */
namespace EliteG19s;

/// <summary>
/// Captures the overlay's state at the moment its pixels are generated. The
/// equality contract covers render-affecting facts only.
/// </summary>
internal readonly record struct SteamVRRenderState(
    int ActiveScreenIdentity,
    bool MenuVisible,
    int ActiveMenuIdentity,
    SteamVRPresentationState Message,
    SteamVRPresentationState Speech,
    bool ToolbarVisible,
    SteamVRInteractionMode ToolbarMode,
    bool MonitorMode,
    int Width,
    int Height,
    ulong RenderResourceGeneration,
    ulong DisplayInvalidationRevision)
{
    /// <summary>
    /// A hidden menu's identity is stored as 0, and an absent message or speech as Empty. For
    /// example, closing a menu with identity 7 and closing one with identity 3 give equal states,
    /// so neither counts as a visual change.
    /// </summary>
    internal static SteamVRRenderState Capture(
        int activeScreenIdentity,
        bool menuVisible,
        int activeMenuIdentity,
        SteamVRPresentationState message,
        SteamVRPresentationState speech,
        bool toolbarVisible,
        SteamVRInteractionMode toolbarMode,
        bool monitorMode,
        int width,
        int height,
        ulong renderResourceGeneration,
        ulong displayInvalidationRevision)
    {
        return new(
            activeScreenIdentity,
            menuVisible,
            menuVisible ? activeMenuIdentity : 0,
            message.IsPresent ? message : SteamVRPresentationState.Empty,
            speech.IsPresent ? speech : SteamVRPresentationState.Empty,
            toolbarVisible,
            toolbarMode,
            monitorMode,
            width,
            height,
            renderResourceGeneration,
            displayInvalidationRevision);
    }

    /// <summary>
    /// The default presentation values here hold the same all-zero, all-false fields as
    /// SteamVRPresentationState.Empty, so they compare equal to it.
    /// </summary>
    internal static SteamVRRenderState Empty { get; } = new(
        0,
        false,
        0,
        default,
        default,
        false,
        SteamVRInteractionMode.None,
        false,
        0,
        0,
        0,
        0);
}

/// <summary>
/// Describes the toolbar's interaction facts: visibility, hover, active mode,
/// monitor mode and the values of its info display.
/// </summary>
internal readonly record struct SteamVRToolbarRenderState(
    bool IsVisible,
    int HoveredIndex,
    SteamVRInteractionMode ActiveMode,
    bool IsMonitorMode,
    int InfoKind,
    int InfoValue1,
    int InfoValue2,
    int InfoValue3);

internal readonly record struct SteamVRPresentationState(
    int Identity,
    bool IsPresent,
    bool IsRunning,
    bool IsModal,
    bool IsFullScreen)
{
    /// <summary>
    /// When nothing is present, the identity and the other flags are discarded and Empty is
    /// returned, so any two absent presentations compare equal.
    /// </summary>
    internal static SteamVRPresentationState Capture(
        int identity,
        bool isPresent,
        bool isRunning,
        bool isModal,
        bool isFullScreen)
    {
        return isPresent
            ? new(identity, true, isRunning, isModal, isFullScreen)
            : Empty;
    }

    internal static SteamVRPresentationState Empty { get; } = new(0, false, false, false, false);
}

internal static class SteamVRRenderStateClassifier
{
    /// <summary>
    /// The comparison covers all twelve fields, including size, resource generation and
    /// invalidation revision. Bumping a revision therefore counts as a change even when the screen
    /// content is the same.
    /// </summary>
    internal static bool HasVisualChange(SteamVRRenderState previous, SteamVRRenderState current)
    {
        // Rendering produces a different surface only when one of the
        // retained identities actually changes.
        return previous != current;
    }

    /// <summary>
    /// Starts at Unchanged and ORs in one flag for each condition that holds. For example, a visual
    /// change together with continuous activity returns both flags, and no condition returns
    /// Unchanged.
    /// </summary>
    internal static SteamVRRenderStateChangeKind Classify(
        SteamVRRenderState previous,
        SteamVRRenderState current,
        bool hasMeaningfulInteractionChange,
        bool hasContinuousActivity)
    {
        SteamVRRenderStateChangeKind result = SteamVRRenderStateChangeKind.Unchanged;
        if (HasVisualChange(previous, current))
        {
            result |= SteamVRRenderStateChangeKind.VisualRenderStateChange;
        }

        if (hasMeaningfulInteractionChange)
        {
            result |= SteamVRRenderStateChangeKind.MeaningfulInteractionChange;
        }

        if (hasContinuousActivity)
        {
            result |= SteamVRRenderStateChangeKind.ContinuousActivity;
        }

        return result;
    }
}
