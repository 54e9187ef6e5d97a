using EliteG19s.Options;

namespace EliteG19s
{
    /// <summary>
    /// Inert VR overlay boundary used when VR overlay support is disabled.
    /// </summary>
    public sealed class NullVrOverlayBoundary : IVrOverlayBoundary, IVrOverlayInteractionSink
    {
        /// <summary>
        /// Gets the shared inert boundary instance.
        /// </summary>
        public static NullVrOverlayBoundary Instance { get; } = new NullVrOverlayBoundary();

        private NullVrOverlayBoundary()
        {
        }

        /// <inheritdoc />
        public bool IsEnabled => false;

        /// <inheritdoc />
        public void Enable()
        {
            // VR overlay support is disabled.
        }

        /// <inheritdoc />
        public void Disable()
        {
            // VR overlay support is disabled.
        }

        /// <inheritdoc />
        public void Refresh(VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform)
        {
            // VR overlay support is disabled.
        }

        /// <inheritdoc />
        public void ApplyShipContextTransform(string shipKey, VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform)
        {
            // VR overlay support is disabled.
        }

        /// <inheritdoc />
        public void ApplyContextTransform(string contextKey, VRTransformResetMode resetMode = VRTransformResetMode.PreserveBaseTransform)
        {
            // VR overlay support is disabled.
        }

        /// <inheritdoc />
        public void ToggleMonitorMode()
        {
            // VR overlay support is disabled.
        }

        /// <inheritdoc />
        public void ExitMonitorMode()
        {
            // VR overlay support is disabled.
        }

        /// <summary>
        /// Explicit implementation so the commit is reachable only through the interaction sink
        /// interface, not on the public type.
        /// </summary>
        void IVrOverlayInteractionSink.CommitInteractiveTransform(OverlayTransform transform)
        {
            // VR overlay support is disabled.
        }
    }
}
