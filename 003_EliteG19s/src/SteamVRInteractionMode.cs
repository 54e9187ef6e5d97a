/*
 * Lists SteamVR interaction modes and a flags enum describing how render state changed.
 */
using System;

namespace EliteG19s
{
    internal enum SteamVRInteractionMode
    {
        None,
        TiltVertical,
        Rotate,
        TiltHorizontal,
        Orbit,
        Opacity,
        Size,
        Reset,
        Monitor
    }

    /// <summary>
    /// Flags combine; visual change plus continuous activity is 5.
    /// </summary>
    [Flags]
    internal enum SteamVRRenderStateChangeKind
    {
        Unchanged = 0,
        VisualRenderStateChange = 1,
        MeaningfulInteractionChange = 2,
        ContinuousActivity = 4
    }
}
