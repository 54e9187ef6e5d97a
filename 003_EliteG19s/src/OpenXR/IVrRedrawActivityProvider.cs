namespace EliteG19s.OpenXR
{
    /// <summary>
    /// Optional interface for OpenXR input that needs to force new VR frames even when no dynamic effect is active.
    /// </summary>
    internal interface IVrRedrawActivityProvider
    {
        /// <summary>
        /// True keeps VR frames redrawing even when nothing else changes.
        /// </summary>
        bool RequiresContinuousRedraw { get; }
    }
}
