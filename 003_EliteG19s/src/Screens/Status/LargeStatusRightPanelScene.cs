/*
 * Holds the right panel of the large status screen, which shows one page at a time: media, route,
 * orrery, news, GPS compass or GPS trail. A paginated animation base keeps the page list and the
 * live selection, and asks a page factory for the scene of the selected page. Each constructor can
 * take a previous scene. Dependencies it is not given, the GPS zoom state and the media scroll
 * position then carry over when the panel is rebuilt. UpdateState installs a new
 * LargeStatusRightPanelState under the display's synchronization and decides whether to keep the
 * selected page scene, update an orrery scene in place, or build a new one. The media scroll
 * position reaches the new scene through a one-shot field that the factory reads and clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EliteG19s.Animations;
using EliteG19s.GPS;
using EliteG19s.Screens.GPS;
using EliteG19s.Properties;
using SharpDX;

namespace EliteG19s.Screens.Status
{
    internal sealed class LargeStatusRightPanelScene : PaginatedAnimationScene<RightPanelPage>
    {
        /// <summary>
        /// Applied on both sides of the title row in GetPageTitleWidth, so it removes 16 pixels
        /// from the width.
        /// </summary>
        private const float ContentPadding = 8f;
        /// <summary>
        /// Lower bound for the panel width when the middle-left card width comes out smaller.
        /// </summary>
        private const float MinimumPanelWidth = 40f;

        /// <summary>
        /// Never null after construction. Its SelectedPage is only resynchronized with the base
        /// class's SelectedPage in UpdateStateCore, so the State property combines the two.
        /// </summary>
        private LargeStatusRightPanelState state;
        /// <summary>
        /// Not readonly because UpdateStateCore replaces it when a new resolver is passed.
        /// </summary>
        private IOrreryModelResolver orreryModelResolver;
        private readonly LargeStatusOrreryPageSessionFactory orrerySessionFactory;
        private readonly ILargeStatusFlightVisualizationSource flightVisualizationSource;
        private readonly Func<bool> showFlightVisualization;
        private readonly GpsPageSceneDependencies gpsPageDependencies;
        /// <summary>
        /// Set in UpdateStateCore just before ReplacePages and read once by CreateCurrentPageScene.
        /// It is cleared again after ReplacePages, so a later page creation never receives a stale
        /// scroll position.
        /// </summary>
        private CompactMediaPlayerScrollState pendingMediaScrollState;

        internal static FontSize PageTitleFontSize => LargeStatusInfoLayout.HeaderFontSize;

        /// <summary>
        /// Nine arguments select the overload that takes a previous scene, passing null for it. GPS
        /// sources are therefore resolved only from the display's screen manager.
        /// </summary>
        internal LargeStatusRightPanelScene(
            Display display,
            LargeStatusRightPanelState state)
            : this(display, state, null, null, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Also chains with a null previous scene. Every dependency not given stays null, except
        /// the GPS bundle, which ResolveGpsPageDependencies builds from the display.
        /// </summary>
        internal LargeStatusRightPanelScene(
            Display display,
            LargeStatusRightPanelState state,
            IOrreryModelResolver orreryModelResolver,
            LargeStatusOrreryPageSessionFactory orrerySessionFactory,
            IGpsPathSnapshotSource gpsPathSource = null,
            GPS.IGpsRacePresentationSource gpsRaceSource = null,
            ILargeStatusFlightVisualizationSource flightVisualizationSource = null,
            Func<bool> showFlightVisualization = null)
            : this(display, state, null, orreryModelResolver, orrerySessionFactory, gpsPathSource, gpsRaceSource, flightVisualizationSource, showFlightVisualization)
        {
        }

        /// <summary>
        /// Resolves the GPS bundle before chaining. For each source, an explicit argument wins over
        /// the previous scene's value.
        /// </summary>
        internal LargeStatusRightPanelScene(
            Display display,
            LargeStatusRightPanelState state,
            LargeStatusRightPanelScene previousScene,
            IOrreryModelResolver orreryModelResolver = null,
            LargeStatusOrreryPageSessionFactory orrerySessionFactory = null,
            IGpsPathSnapshotSource gpsPathSource = null,
            GPS.IGpsRacePresentationSource gpsRaceSource = null,
            ILargeStatusFlightVisualizationSource flightVisualizationSource = null,
            Func<bool> showFlightVisualization = null)
            : this(
                display,
                state,
                previousScene,
                orreryModelResolver,
                orrerySessionFactory,
                ResolveGpsPageDependencies(display, previousScene, gpsPathSource, gpsRaceSource),
                flightVisualizationSource,
                showFlightVisualization)
        {
        }

        /// <summary>
        /// The base receives an initial factory lambda that captures the constructor arguments,
        /// because the instance fields below are only assigned after the base constructor returns.
        /// That lambda also takes the previous scene's media scroll position, so a rebuilt panel
        /// resumes scrolling where it was.
        /// </summary>
        private LargeStatusRightPanelScene(
            Display display,
            LargeStatusRightPanelState state,
            LargeStatusRightPanelScene previousScene,
            IOrreryModelResolver orreryModelResolver,
            LargeStatusOrreryPageSessionFactory orrerySessionFactory,
            GpsPageSceneDependencies gpsPageDependencies,
            ILargeStatusFlightVisualizationSource flightVisualizationSource,
            Func<bool> showFlightVisualization)
            : base(
                display,
                state?.AvailablePages ?? Array.Empty<RightPanelPage>(),
                state?.SelectedPage,
                PreserveSelection,
                LargeStatusRightPanelNavigation.Adapter,
                LargeStatusRightPanelNavigation.Style,
                page => CreatePageScene(
                    display,
                    state ?? LargeStatusRightPanelState.Empty,
                    page,
                    CaptureMediaScrollState(previousScene),
                    orreryModelResolver ?? previousScene?.orreryModelResolver,
                    orrerySessionFactory ?? previousScene?.orrerySessionFactory,
                    gpsPageDependencies,
                    flightVisualizationSource ?? previousScene?.flightVisualizationSource,
                    showFlightVisualization ?? previousScene?.showFlightVisualization),
                new RectangleF(
                    0f,
                    0f,
                    GetPanelWidth(display),
                    GetPanelHeight(display)))
        {
            // Null state becomes Empty, and each dependency that was not passed falls back to the
            // one the previous scene held.
            this.state = state ?? LargeStatusRightPanelState.Empty;
            this.orreryModelResolver = orreryModelResolver ?? previousScene?.orreryModelResolver;
            this.orrerySessionFactory = orrerySessionFactory ?? previousScene?.orrerySessionFactory;
            this.flightVisualizationSource = flightVisualizationSource ?? previousScene?.flightVisualizationSource;
            this.showFlightVisualization = showFlightVisualization ?? previousScene?.showFlightVisualization;
            // The public constructors always reach here with a bundle from
            // ResolveGpsPageDependencies, so the throw only guards this private path.
            this.gpsPageDependencies = gpsPageDependencies ?? throw new ArgumentNullException(nameof(gpsPageDependencies));
            // Switches to the field-reading factory, so page scenes created later follow the state
            // and resolver that UpdateState installs.
            SetPageFactory(CreateCurrentPageScene);
        }

        /// <summary>
        /// Selection rule handed to the base class: it rebuilds availability flags from the page
        /// list. The GPS flag is true when either the Gps or the GpsTrail page is listed. A null
        /// list makes every flag false.
        /// </summary>
        private static RightPanelPage? PreserveSelection(
            RightPanelPage? selectedPage,
            IReadOnlyList<RightPanelPage> availablePages)
        {
            var mediaAvailable = availablePages?.Contains(RightPanelPage.Media) == true;
            var routeAvailable = availablePages?.Contains(RightPanelPage.Route) == true;
            var orreryAvailable = availablePages?.Contains(RightPanelPage.Orrery) == true;
            var newsAvailable = availablePages?.Contains(RightPanelPage.News) == true;
            var gpsRacePageAvailable = availablePages?.Contains(RightPanelPage.Gps) == true;
            var trailAvailable = availablePages?.Contains(RightPanelPage.GpsTrail) == true;
            var gpsAvailable = gpsRacePageAvailable || trailAvailable;
            return LargeStatusRightPanelState.PreserveSelection(
                selectedPage,
                new RightPanelPageAvailability(
                    mediaAvailable,
                    routeAvailable,
                    orreryAvailable,
                    newsAvailable,
                    gpsAvailable,
                    trailAvailable));
        }

        /// <summary>
        /// The base class's SelectedPage can differ from state.SelectedPage between updates, so the
        /// selection reported here is the live one.
        /// </summary>
        internal LargeStatusRightPanelState State => state.WithSelection(SelectedPage);

        /// <summary>
        /// Returns true when the available structure or the selected page scene changed. The flag
        /// is written inside the synchronized action and read after it returns.
        /// </summary>
        internal bool UpdateState(LargeStatusRightPanelState nextState, IOrreryModelResolver nextOrreryModelResolver = null)
        {
            var changed = false;
            ExecuteSynchronized(() => changed = UpdateStateCore(nextState, nextOrreryModelResolver));
            return changed;
        }

        private bool UpdateStateCore(LargeStatusRightPanelState nextState, IOrreryModelResolver nextOrreryModelResolver)
        {
            // A null state is treated as Empty, which clears the panel instead of failing.
            nextState ??= LargeStatusRightPanelState.Empty;
            var previousState = state;
            // Taken from the base class, so a page chosen after the last update counts as the
            // previous selection.
            var previousSelectedPage = SelectedPage;
            // True only if the selection is the same and that page's content compares equal. For
            // media, progress and version are ignored.
            var selectedPageState = LargeStatusRightPanelState.CanPreserveSelectedPageState(previousState, nextState);
            var selectionChanged = previousSelectedPage != nextState.SelectedPage;
            // An in-place orrery update is attempted only when the orrery page stays selected, its
            // snapshot changed, and the model identity is unchanged.
            var orreryIdentityChanged = !selectionChanged
                && previousSelectedPage == RightPanelPage.Orrery
                && !Equals(previousState?.Orrery, nextState.Orrery)
                && LargeStatusRightPanelState.CanUpdateSelectedOrreryPageInPlace(previousState, nextState);
            // TryUpdateSelectedOrreryPage can still return false, and the scene is then rebuilt.
            var orreryPageUpdatedInPlace = orreryIdentityChanged
                && TryUpdateSelectedOrreryPage(previousState, nextState);
            // && binds before ||, so this reads (!selectedPageState && !orreryPageUpdatedInPlace)
            // || selectionChanged. Example: media stays selected and only playback time moved;
            // selectedPageState is true and the scene is kept. Any change of selection always
            // forces a rebuild.
            var replacePageScene = !selectedPageState
                && !orreryPageUpdatedInPlace
                || selectionChanged;
            // The base class's own page list is also compared, because the base class may have
            // diverged from the old state's list.
            var structureChanged = !nextState.Equals(previousState)
                || !NavigationPages.SequenceEqual(nextState.AvailablePages);
            // Captured only when the media scene is about to be discarded. CreatePageScene uses
            // the value only if the replacement page is Media.
            pendingMediaScrollState = replacePageScene && previousSelectedPage == RightPanelPage.Media
                ? CaptureMediaScrollState(this)
                : null;

            // Assigned before ReplacePages because the page factory reads this field while
            // building the new scene.
            state = nextState;
            if (nextOrreryModelResolver != null)
                orreryModelResolver = nextOrreryModelResolver;

            SetPageFactory(CreateCurrentPageScene);
            ReplacePages(
                nextState.AvailablePages,
                nextState.SelectedPage,
                replacePageScene);
            // ReplacePages runs the selection rule and may pick a different page than requested,
            // so the stored state takes the base class's final choice.
            state = state.WithSelection(SelectedPage);
            pendingMediaScrollState = null;
            return structureChanged || replacePageScene;
        }

        /// <summary>
        /// Clicks reach only a media page scene. On any other page, or when that page's scene does
        /// not handle the point, the result is false.
        /// </summary>
        internal bool TryHandleSelectedPageClick(float x, float y)
            => SelectedPage == RightPanelPage.Media
                && SelectedPageScene is MediaPageScene mediaPage
                && mediaPage.TryHandleClick(x, y);

        /// <summary>
        /// Returns false, which makes the caller rebuild, unless both snapshots exist, they share a
        /// model identity, and the live scene is an orrery scene. Only then does the scene's
        /// UpdateSnapshot decide.
        /// </summary>
        private bool TryUpdateSelectedOrreryPage(
            LargeStatusRightPanelState previousState,
            LargeStatusRightPanelState nextState)
        {
            if (previousState?.Orrery is not { } previousOrrery
                || nextState?.Orrery is not { } nextOrrery
                || !previousOrrery.HasSameModelIdentity(nextOrrery)
                || SelectedPageScene is not LargeStatusOrreryPageScene orreryPage)
            {
                return false;
            }

            return orreryPage.UpdateSnapshot(nextOrrery);
        }

        /// <summary>
        /// With no selected scene, no continuous redraw is requested.
        /// </summary>
        public override bool RequiresContinuousRedraw => SelectedPageScene?.RequiresContinuousRedraw == true;

        public override TimeSpan? RedrawInterval => SelectedPageScene?.RedrawInterval;

        /// <summary>
        /// Example: a panel 200 wide with a 20-wide icon gives 200 - 16 - 20 - 5 = 159. The result
        /// is clamped to at least 1 so narrow panels never produce zero or negative widths.
        /// </summary>
        internal static float GetPageTitleWidth(float panelWidth, float iconWidth)
        {
            const float horizontalPadding = ContentPadding * 2f;
            const float iconGap = 5f;
            return Math.Max(1f, panelWidth - horizontalPadding - iconWidth - iconGap);
        }

        internal static string FormatRoutePageContent(NavigationRouteSnapshot route)
            => RoutePageScene.FormatRoutePageContent(route);

        /// <summary>
        /// Any page value not listed falls back to the default title resource.
        /// </summary>
        internal static string GetPageTitle(RightPanelPage page)
            => page switch
            {
                RightPanelPage.Media => Resources.LargeStatus_RightPanelMediaTitle,
                RightPanelPage.Route => Resources.LargeStatus_RightPanelRouteTitle,
                RightPanelPage.Orrery => Resources.LargeStatus_RightPanelOrreryTitle,
                RightPanelPage.News => Resources.LargeStatus_RightPanelNewsTitle,
                RightPanelPage.Gps => Resources.LargeStatus_RightPanelGpsCompassTitle,
                RightPanelPage.GpsTrail => Resources.LargeStatus_RightPanelGpsTrailTitle,
                _ => Resources.LargeStatus_RightPanelDefaultTitle
            };

        internal static EliteG19s.Fonts.FontAwesome GetPageIcon(RightPanelPage page)
            => page switch
            {
                RightPanelPage.Media => EliteG19s.Fonts.FontAwesome.music,
                RightPanelPage.Route => EliteG19s.Fonts.FontAwesome.road,
                RightPanelPage.Orrery => EliteG19s.Fonts.FontAwesome.globe,
                RightPanelPage.News => EliteG19s.Fonts.FontAwesome.newspaper_o,
                RightPanelPage.Gps => EliteG19s.Fonts.FontAwesome.compass,
                RightPanelPage.GpsTrail => EliteG19s.Fonts.FontAwesome.map,
                _ => EliteG19s.Fonts.FontAwesome.info
            };

        /// <summary>
        /// Returns null unless the given scene currently shows the Media page with a
        /// MediaPageScene. A null scene therefore yields null.
        /// </summary>
        private static CompactMediaPlayerScrollState CaptureMediaScrollState(LargeStatusRightPanelScene previousScene)
            => previousScene?.SelectedPage == RightPanelPage.Media
                && previousScene.SelectedPageScene is MediaPageScene mediaPage
                ? mediaPage.CaptureScrollState()
                : null;

        /// <summary>
        /// Reads and clears the pending scroll position, so only the first scene built after an
        /// update receives it.
        /// </summary>
        private AnimationScene CreateCurrentPageScene(RightPanelPage page)
        {
            var mediaScrollState = pendingMediaScrollState;
            pendingMediaScrollState = null;
            return CreatePageScene(
                Display,
                state,
                page,
                mediaScrollState,
                orreryModelResolver,
                orrerySessionFactory,
                gpsPageDependencies,
                flightVisualizationSource,
                showFlightVisualization);
        }

        /// <summary>
        /// The GPS pages ignore the state and draw from the shared GPS bundle. An unknown page
        /// yields a null scene.
        /// </summary>
        private static AnimationScene CreatePageScene(
            Display display,
            LargeStatusRightPanelState state,
            RightPanelPage page,
            CompactMediaPlayerScrollState mediaScrollState,
            IOrreryModelResolver orreryModelResolver,
            LargeStatusOrreryPageSessionFactory orrerySessionFactory,
            GpsPageSceneDependencies gpsPageDependencies,
            ILargeStatusFlightVisualizationSource flightVisualizationSource,
            Func<bool> showFlightVisualization)
            => page switch
            {
                RightPanelPage.Media => new MediaPageScene(
                    display,
                    state.Media,
                    mediaScrollState),
                RightPanelPage.Route => new RoutePageScene(display, state.Route),
                RightPanelPage.Orrery => new LargeStatusOrreryPageScene(
                    display,
                    state.Orrery,
                    orreryModelResolver,
                    orrerySessionFactory,
                    flightVisualizationSource,
                    showFlightVisualization),
                RightPanelPage.News => new NewsPageScene(display, state.Headlines),
                RightPanelPage.Gps => CreateGpsCompassScene(display, gpsPageDependencies),
                RightPanelPage.GpsTrail => CreateGpsTrailScene(display, gpsPageDependencies),
                _ => null
            };

        /// <summary>
        /// The compass scene needs both the path source and the race source.
        /// </summary>
        private static AnimationScene CreateGpsCompassScene(
            Display display,
            GpsPageSceneDependencies gpsPageDependencies)
        {
            var dependencies = RequireGpsPageDependencies(gpsPageDependencies, requireRaceSource: true);
            return new GpsNavigationScene(
                display,
                dependencies.PathSource,
                dependencies.RaceSource,
                GpsNavigationLayoutProfile.LargeStatusCompass);
        }

        /// <summary>
        /// The trail scene needs only a path source; the race source may be null. Its zoom state is
        /// the one shared across rebuilds, so zoom persists.
        /// </summary>
        private static AnimationScene CreateGpsTrailScene(
            Display display,
            GpsPageSceneDependencies gpsPageDependencies)
        {
            var dependencies = RequireGpsPageDependencies(gpsPageDependencies, requireRaceSource: false);
            return new GpsTrailPageScene(
                display,
                dependencies.PathSource,
                dependencies.RaceSource,
                zoomState: dependencies.ZoomState);
        }

        /// <summary>
        /// Throws InvalidOperationException when the path source is missing, or when the race
        /// source is missing and required. The panel only fails when a GPS page is actually built.
        /// </summary>
        private static GpsPageSceneDependencies RequireGpsPageDependencies(
            GpsPageSceneDependencies gpsPageDependencies,
            bool requireRaceSource)
        {
            if (gpsPageDependencies?.PathSource == null
                || (requireRaceSource && gpsPageDependencies.RaceSource == null))
            {
                throw new InvalidOperationException(
                    "GPS page creation requires the shared GPS path and race sources.");
            }

            return gpsPageDependencies;
        }

        /// <summary>
        /// Each source is resolved in this order: the explicit argument, then the previous scene's
        /// source, then one built from the display's screen manager. The path source needs both
        /// GPSManager and StatusManager; the race source needs RaceExperience. A source with none
        /// of these stays null.
        /// </summary>
        private static GpsPageSceneDependencies ResolveGpsPageDependencies(
            Display display,
            LargeStatusRightPanelScene previousScene,
            IGpsPathSnapshotSource gpsPathSource,
            GPS.IGpsRacePresentationSource gpsRaceSource)
        {
            var resolvedPathSource = gpsPathSource
                                     ?? previousScene?.gpsPageDependencies?.PathSource;
            var resolvedRaceSource = gpsRaceSource
                                     ?? previousScene?.gpsPageDependencies?.RaceSource;
            var screenManager = display?.ScreenManager;
            resolvedPathSource ??= screenManager?.GPSManager != null && screenManager.StatusManager != null
                ? new GpsManagerPathSnapshotSource(screenManager.GPSManager, screenManager.StatusManager)
                : null;
            resolvedRaceSource ??= screenManager?.RaceExperience != null
                ? new RaceExperiencePresentationSource(screenManager.RaceExperience)
                : null;
            // The zoom state is reused whenever a previous scene exists, so the bundle always has
            // one even when both sources are null.
            var resolvedZoomState = previousScene?.gpsPageDependencies?.ZoomState ?? new GpsPathZoomState();

            return new GpsPageSceneDependencies(
                resolvedPathSource,
                resolvedRaceSource,
                resolvedZoomState);
        }

        private static float GetPanelWidth(Display display)
            => Math.Max(MinimumPanelWidth, LargeStatusScreen.GetMiddleLeftCardWidth(display, true));

        /// <summary>
        /// Half the display height, at least 1. A null display gives a height of 1.
        /// </summary>
        private static float GetPanelHeight(Display display)
            => Math.Max(1f, (display?.Height ?? 0f) * 0.5f);

        /// <summary>
        /// Without a display the action runs inline on the calling thread. Otherwise the display's
        /// synchronization wraps it.
        /// </summary>
        private void ExecuteSynchronized(Action action)
        {
            if (Display == null)
            {
                action();
                return;
            }

            Display.ExecuteSynchronized(action);
        }

        /// <summary>
        /// Bundle passed to the GPS page scenes. The sources may be null until a GPS page is
        /// created, but the zoom state is required.
        /// </summary>
        private sealed class GpsPageSceneDependencies
        {
            internal GpsPageSceneDependencies(
                IGpsPathSnapshotSource pathSource,
                GPS.IGpsRacePresentationSource raceSource,
                GpsPathZoomState zoomState)
            {
                PathSource = pathSource;
                RaceSource = raceSource;
                ZoomState = zoomState ?? throw new ArgumentNullException(nameof(zoomState));
            }

            internal IGpsPathSnapshotSource PathSource { get; }

            internal GPS.IGpsRacePresentationSource RaceSource { get; }

            internal GpsPathZoomState ZoomState { get; }
        }
    }
}
