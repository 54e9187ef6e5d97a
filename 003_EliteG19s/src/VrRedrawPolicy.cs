/*
 * Provides timing and boolean gates for VR overlay redraws: the redraw interval, a recency test
 * for the last publication, and predicates that let costly work or an unchanged redraw be skipped.
 * Both predicates allow skipping only when a publication was recent and no interaction or scene
 * change is pending.
 */
namespace EliteG19s
{
    internal static class VrRedrawPolicy
    {
        /// <summary>
        /// Used when no positive interval is configured.
        /// </summary>
        internal static readonly TimeSpan DefaultUnchangedSceneRedrawInterval =
            TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Determines whether the last publication happened within the redraw interval.
        /// </summary>
        internal static bool HasRecentPublication(
            DateTime lastPublishTimeUtc,
            DateTime nowUtc,
            TimeSpan redrawInterval
        )
        {
            // MinValue means nothing has been published yet, and a clock that moved backwards is
            // treated as not recent, so a redraw goes ahead.
            if (lastPublishTimeUtc == DateTime.MinValue || nowUtc < lastPublishTimeUtc)
            {
                return false;
            }

            // The bound is strict: if the last publication was at 0 ms and the interval is 100 ms,
            // then now=50 ms is recent and now=100 ms is not.
            return nowUtc - lastPublishTimeUtc < redrawInterval;
        }

        /// <summary>
        /// Resolves the rendered-content redraw cadence. Omitted or invalid values
        /// retain the default.
        /// </summary>
        internal static TimeSpan ResolveUnchangedSceneRedrawInterval(TimeSpan? requestedInterval)
        {
            // Null, zero and negative values fall back to the default, so for example -5 ms
            // resolves to 100 ms.
            if (!requestedInterval.HasValue || requestedInterval.Value <= TimeSpan.Zero)
            {
                return DefaultUnchangedSceneRedrawInterval;
            }

            return requestedInterval.Value;
        }

        internal static bool ShouldDeferExpensiveRenderWorkForCadence(
            bool hasRecentPublicationAtCadence,
            bool hasActiveInteractionWindow,
            bool hasUnprocessedControllerInteractionChange,
            bool hasUnprocessedSceneChange,
            bool hasUnprocessedSceneRenderChange
        )
        {
            // Deferral needs a recent publication and no active interaction, controller change,
            // scene change or render change.
            return hasRecentPublicationAtCadence
                && !hasActiveInteractionWindow
                && !hasUnprocessedControllerInteractionChange
                && !hasUnprocessedSceneChange
                && !hasUnprocessedSceneRenderChange;
        }

        internal static bool ShouldSuppressUnchangedSceneRedraw(
            bool hasRecentPublication,
            bool hasUnprocessedSceneRenderChange,
            bool hasActiveInteractionWindow,
            bool hasUnprocessedControllerInteractionChange,
            bool hasUnprocessedSceneChange,
            bool hasContinuousRedrawContent
        )
        {
            // This gate has the same conditions and also requires that no content needs continuous
            // redrawing.
            return hasRecentPublication
                && !hasUnprocessedSceneRenderChange
                && !hasActiveInteractionWindow
                && !hasUnprocessedControllerInteractionChange
                && !hasUnprocessedSceneChange
                && !hasContinuousRedrawContent;
        }
    }
}
