/*
 * Turns an OrrerySystem model into the root of a draw-body tree, after checking its arguments and
 * display availability. The tree is created inside the callback passed to model.Read, from the
 * model instance that callback receives. The private overload constructs the root with no parent
 * and a sanitized radius scale, then calls Initialize on it.
 */
using EliteG19s.Utilities;

namespace EliteG19s.Orreries {
    internal static class OrreryDrawTreeBuilder {
        internal static OrreryDrawBody Build(OrrerySystem model, IOrreryGraphicsProvider graphicsProvider, IOrreryClock clock = null, float radiusScale = 1f) {
            if (model == null) {
                throw new System.ArgumentNullException(nameof(model));
            }
            if (graphicsProvider == null) {
                throw new System.ArgumentNullException(nameof(graphicsProvider));
            }
            // A null return here, like a missing root body or celestial body below, means there is
            // nothing to draw.
            if (!graphicsProvider.IsDisplayAvailable) {
                return null;
            }
            IOrreryClock resolvedClock = clock;
            if (resolvedClock == null) {
                resolvedClock = SystemOrreryClock.Instance;
            }
            IOrreryClock renderClock = resolvedClock;
            return model.Read(delegate (OrrerySystem currentModel)
            {
                if (currentModel.RootBody?.CelestialBody == null) {
                    return null;
                }
                return Build(currentModel.RootBody, graphicsProvider, renderClock, radiusScale);
            });
        }

        private static OrreryDrawBody Build(OrreryBody rootBody, IOrreryGraphicsProvider graphicsProvider, IOrreryClock clock, float radiusScale) {
            OrreryDrawBody rootDrawBody = new OrreryDrawBody(rootBody, null, graphicsProvider, clock, true, OrreryDrawBody.SanitizeRadiusScale(radiusScale));
            rootDrawBody.Initialize();
            return rootDrawBody;
        }
    }
}
