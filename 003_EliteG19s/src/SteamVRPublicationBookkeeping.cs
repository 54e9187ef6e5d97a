namespace EliteG19s;

/// <summary>
/// Owns the last successful publication: the render state handed to SteamVR
/// and the time it was accepted.
/// </summary>
internal sealed class SteamVRPublicationBookkeeping
{
    /// <summary>
    /// MinValue marks that nothing has been published since construction or Reset.
    /// </summary>
    internal DateTime LastPublishedUtc { get; private set; } = DateTime.MinValue;

    internal SteamVRRenderState LastPublishedRenderState { get; private set; } = SteamVRRenderState.Empty;

    /// <summary>True while the next candidate is required to publish.</summary>
    internal bool ForceFreshPublication { get; private set; } = true;

    internal void MarkDirty()
    {
        ForceFreshPublication = true;
    }

    internal void Reset()
    {
        LastPublishedUtc = DateTime.MinValue;
        LastPublishedRenderState = SteamVRRenderState.Empty;
        ForceFreshPublication = true;
    }

    internal bool TryRecordPublication(
        bool isAvailable,
        bool hasUsableRenderTarget,
        bool hasValidSharedTexture,
        bool overlayAccepted,
        SteamVRRenderState renderedState,
        DateTime publishedUtc)
    {
        // Any unmet condition leaves the previous record and a pending forced publication
        // untouched, so the next candidate still has to publish.
        if (!isAvailable || !hasUsableRenderTarget || !hasValidSharedTexture || !overlayAccepted)
        {
            return false;
        }

        LastPublishedUtc = publishedUtc;
        LastPublishedRenderState = renderedState;
        ForceFreshPublication = false;
        return true;
    }
}
