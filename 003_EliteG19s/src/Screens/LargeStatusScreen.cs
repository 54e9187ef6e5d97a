/*
 * Builds a four-card status page from state snapshots taken from the status manager, memory
 * manager, audio provider and Galnet feed, and updates a card only when a freshly captured
 * snapshot differs from the one last shown. The constructor lays out the cards once; event
 * handlers then recapture state on their own threads and route every card change through
 * Display.ExecuteSynchronized. OnLayoutRebuilt rebinds the cached card, scene and state fields, so
 * later comparisons test against what is on screen. A generation-counted one-shot timer undoes an
 * automatic switch to the route page, and StopScreen or Dispose set a stop flag and detach all
 * subscriptions.
 */
using AudioVisualization;
using EDDBInfo.Models.Spansh;
using EliteG19s.Animations;
using EliteG19s.Fonts;
using EliteG19s.GPS;
using EliteG19s.JournalHandlers;
using EliteG19s.Memories;
using EliteG19s.Orreries;
using EliteG19s.Properties;
using EliteG19s.Screens.GPS;
using EliteG19s.Screens.Status;
using EliteG19s.Screens.Ticker;
using EliteG19s.Utilities;
using RssReader;
using SpaceTrafficControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Display-rendered status page with a top status line, a system/station information card beside a paged right panel,
    /// and a market card at the bottom.
    /// LargeStatusScreen is designed to redraw content from state while keeping expensive shared resources stable.
    /// </summary>
    /// <remarks>
    /// <list type="number">
    /// <item><description>Top: system name, allegiance, and route/refuel hints.</description></item>
    /// <item><description>Middle left: station information when docked, otherwise system information.</description></item>
    /// <item><description>Middle right: paged panel for media, route, news, orrery and GPS content.</description></item>
    /// <item><description>Bottom: commodity market opportunities.</description></item>
    /// </list>
    /// <para>
    /// State is captured from events and applied to the existing panels; drawing changes run through
    /// <see cref="Display.ExecuteSynchronized"/> so device output remains synchronised.
    /// </para>
    /// </remarks>
    public class LargeStatusScreen : LayoutScreen
    {
        /// <summary>
        /// Screen registration name for the Large Status display.
        /// </summary>
        public const string NAME = "LargeStatus";

        /// <summary>
        /// Horizontal margin used for every card on this screen.
        /// </summary>
        private const float SharedMarginPercent = 1f;

        /// <summary>
        /// How long an automatically selected route page stays before the timer from
        /// ScheduleAutomaticRouteReturn tries to switch back; the timer period is infinite, so each
        /// timer fires at most once.
        /// </summary>
        internal static readonly TimeSpan AutomaticRoutePageDisplayDuration = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Fallback used when the memory manager or its average price table is missing, so market
        /// capture always receives a non-null dictionary; ordinal keys match commodity names
        /// exactly, case included.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, CommodityAveragePrice> EmptyCommodityAveragePrices =
            new Dictionary<string, CommodityAveragePrice>(StringComparer.Ordinal);

        /// <summary>
        /// Layout card, scene and state of the top line. SetTopPanelReferences and ReplaceTopPanel
        /// keep all three in step, and topPanelState is the value each new capture is compared with
        /// before a scene swap.
        /// </summary>
        private LayoutCard topPanelLayoutCard;
        private EliteG19s.Screens.Status.TopPanelScene topPanelScene;
        private LargeStatusScreen.TopPanelState topPanelState;
        /// <summary>
        /// The middle-left card hosts either a system scene or a station scene. leftInfoScene is
        /// whichever one is attached, and at most one of the typed scene/state pairs below is
        /// non-null; the replace methods clear the other pair on every swap.
        /// </summary>
        private LayoutCard systemInfoLayoutCard;
        private EliteG19s.Animations.AnimationScene leftInfoScene;
        private EliteG19s.Screens.Status.SystemInfoScene systemInfoScene;
        private LargeStatusScreen.SystemInfoState systemInfoState;
        private EliteG19s.Screens.Status.StationInfoScene stationInfoScene;
        private LargeStatusScreen.StationInfoState stationInfoState;
        /// <summary>
        /// Right panel card and the state the screen last applied; rightPanelState is read and
        /// written inside the synchronised section by UpdateRightPanelState,
        /// ReplaceRightPanelStateCore and the page selection methods.
        /// </summary>
        private LayoutCard rightPanelLayoutCard;
        private EliteG19s.Screens.Status.LargeStatusRightPanelState rightPanelState;
        /// <summary>
        /// Resolver handed to every right panel scene that gets built; a status update that
        /// supplies a new resolver replaces this field, and the stored one is reused for later
        /// scene rebuilds and page selections.
        /// </summary>
        private EliteG19s.Screens.Status.IOrreryModelResolver orreryModelResolver;
        /// <summary>
        /// Null when the screen manager has no space traffic manager; scenes then receive no flight
        /// visualisation source.
        /// </summary>
        private readonly ILargeStatusFlightVisualizationSource flightVisualizationSource;
        private LayoutCard marketPanelLayoutCard;
        private EliteG19s.Screens.Status.LargeStatusMarketPanelScene marketPanelScene;
        private EliteG19s.Screens.Status.LargeStatusMarketPanelState marketPanelState;
        /// <summary>
        /// Shared feed instance obtained from GalnetFeedProviderCache; the flag below prevents
        /// SnapshotChanged from being attached twice or detached when it was never attached.
        /// </summary>
        private readonly IGalnetFeedProvider galnetFeed;
        private bool galnetFeedSubscribed;
        /// <summary>
        /// Current audio provider; it is swapped when the screen manager reports a new one, and the
        /// flag tracks whether PlayStateChanged and MediaChanged are attached to it.
        /// </summary>
        private AudioProvider audioProvider;
        private bool audioProviderSubscribed;
        /// <summary>
        /// Guards the timer, generation and return-page fields below, which are touched from the
        /// timer callback thread as well as from status event threads.
        /// </summary>
        private readonly object automaticRouteReturnLock = new object();
        /// <summary>
        /// Set by StopScreen and Dispose; update paths, media handlers and the timer callback check
        /// it so a late event or timer does not alter panels after shutdown.
        /// </summary>
        private bool mediaUpdatesStopped;
        private System.Threading.Timer automaticRouteReturnTimer;
        /// <summary>
        /// Incremented on every schedule, cancel and clear. A timer callback acts only if the
        /// generation it was created with is still current, so a superseded timer does nothing even
        /// if its callback has already started.
        /// </summary>
        private long automaticRouteReturnGeneration;
        /// <summary>
        /// Page to restore when the automatic route display expires; null when no return is
        /// pending.
        /// </summary>
        private EliteG19s.Screens.Status.RightPanelPage? automaticRouteReturnPage;
        /// <summary>
        /// Pages remembered by BeginFsdJumpPageStatePreservation and restored by
        /// CompleteFsdJumpPageStatePreservation; the flag tells Complete whether a matching Begin
        /// happened.
        /// </summary>
        private bool fsdJumpPageStateCaptureActive;
        private EliteG19s.Screens.Status.RightPanelPage? fsdJumpRightPanelPage;
        private EliteG19s.Screens.Status.MarketPage? fsdJumpMarketPanelPage;

        #region Constructor

        /// <summary>
        /// Creates the Large Status screen, captures the initial panel state, builds the layout and subscribes to
        /// status, media and Galnet updates.
        /// </summary>
        /// <param name="display"></param>
        public LargeStatusScreen(Display display) : base(NAME, display)
        {
            // Keeps the shared header and footer shown on this screen.
            SuppressHeaderAndFooter = false;
            // The feed is subscribed here but refreshed only at the end of the constructor, so any
            // snapshot produced by that refresh reaches GalnetFeed_SnapshotChanged.
            galnetFeed = GalnetFeedProviderCache.Get(TickerScreen.GALNET_RSS_URL);
            SubscribeGalnetFeed();
            // Also registers for AudioProviderChanged, so a later provider swap rebinds the media
            // events to the new provider.
            audioProvider = ScreenManager.AudioProvider;
            SubscribeAudioProvider();
            // The cached orrery system seeds both the resolver, which always returns this model,
            // and the initial orrery snapshot of the right panel, so both start from the same
            // system.
            var initialOrrerySystem = ResolveCachedOrrerySystem(ScreenManager.StatusManager);
            orreryModelResolver = CreateOrreryModelResolver(initialOrrerySystem);
            var spaceTrafficManager = ScreenManager.SpaceTrafficManager;
            flightVisualizationSource = spaceTrafficManager is null
                ? null
                : new TrafficManagerFlightVisualizationSource(spaceTrafficManager);
            // State capture touches StatusManager/MemoryManager and must stay off the device drawing thread.
            marketPanelState = CaptureMarketPanelState(
                ScreenManager.StatusManager,
                ScreenManager.MemoryManager?.Memory,
                ScreenManager.MemoryManager?.CommodityAveragePrices ?? EmptyCommodityAveragePrices);
            // Right panel capture and layout creation run inside the display's synchronised
            // section because CreateLayout reads rightPanelState and starts the cards; the market
            // state above was captured outside it.
            Display.ExecuteSynchronized(() =>
            {
                rightPanelState = CaptureInitialRightPanelState(
                    ScreenManager.StatusManager,
                    galnetFeed.Snapshot,
                    audioProvider,
                    initialOrrerySystem);
                InitializeLayout(CreateLayout());
            });

            #region Events

            // Status handlers are attached only after the initial layout exists; StopScreen and
            // Dispose detach the same six handlers.
            ScreenManager.StatusManager.OnPositionUpdated += StatusManager_OnPositionUpdated;
            ScreenManager.StatusManager.Live += StatusManager_Live;
            ScreenManager.StatusManager.OrrerySystemChanged += StatusManager_OnOrrerySystemChanged;
            ScreenManager.StatusManager.OnStationPricesUpdated += StatusManager_OnStationPricesUpdated;
            ScreenManager.StatusManager.OnMarketUpdate += StatusManager_OnMarketUpdate;
            ScreenManager.StatusManager.OnNavRouteAnalysisUpdated += StatusManager_OnNavRouteAnalysisUpdated;
            // RefreshGalnetFeed is async void, so the constructor returns before the feed answers
            // and new headlines arrive later through SnapshotChanged.
            RefreshGalnetFeed();

            #endregion
        }

        /// <summary>
        /// Builds the first right panel state from independent snapshots: media from the provider,
        /// route and GPS availability from status, an orrery snapshot framed for live or replay
        /// mode, and headlines from the feed snapshot. The GPS trail page uses the same
        /// availability flag as the GPS page.
        /// </summary>
        internal static EliteG19s.Screens.Status.LargeStatusRightPanelState CaptureInitialRightPanelState(
            StatusManager status,
            EliteG19s.Screens.Ticker.GalnetFeedSnapshot galnetSnapshot,
            AudioProvider provider,
            OrrerySystem cachedOrrerySystem)
        {
            var gpsAvailable = CaptureGpsAvailability(status);
            var media = EliteG19s.Screens.Status.MediaSnapshot.Capture(provider);
            var route = NavigationRouteSnapshot.Capture(status);
            // status?.IsLive == true treats a null status as not live, so replay framing applies
            // until a live status is known.
            var orrery = CaptureOrrerySnapshot(status, cachedOrrerySystem, status?.IsLive == true, null);
            var headlines = CreateHeadlines(galnetSnapshot);
            return EliteG19s.Screens.Status.LargeStatusRightPanelState.Capture(
                media,
                route,
                orrery,
                headlines,
                null,
                gpsAvailable,
                gpsTrailAvailable: gpsAvailable);
        }

        /// <summary>
        /// True only when a status exists and the GPS controller accepts its lat/long flag,
        /// position, SRV state and on-foot-on-planet flag; a null status yields false without
        /// calling the controller.
        /// </summary>
        internal static bool CaptureGpsAvailability(StatusManager status)
        {
            return status is not null
                && GpsAutoShowController.IsGpsPageAvailable(
                    status.HasLatLong,
                    status.CurrentPosition,
                    status.IsInSrv,
                    status.MoreStatusFlags.HasFlag(EliteJournalReader.Events.MoreStatusFlags.OnFootOnPlanet));
        }

        /// <summary>
        /// Same test as CaptureGpsAvailability; the page and the trail share one availability rule
        /// here.
        /// </summary>
        internal static bool CaptureGpsPageAvailability(StatusManager status)
        {
            return CaptureGpsAvailability(status);
        }

        /// <summary>
        /// A StatusManager answers through GetCurrentOrrerySystem; other providers get the orrery
        /// of their current system with prefetched data allowed, and null when no system is
        /// current.
        /// </summary>
        internal static OrrerySystem ResolveCachedOrrerySystem(IStatusProvider status)
        {
            if (status is StatusManager manager)
            {
                return manager.GetCurrentOrrerySystem();
            }

            var system = status?.CurrentSystem;
            return system is null
                ? null
                : status.GetOrrerySystem(system, isUsePrefetched: true);
        }

        /// <summary>
        /// Uses the orrery carried by the position update only for a system change or a new body;
        /// otherwise, or when the update carries none, it falls back to the cached system. Example:
        /// IsNewBody true with OrrerySystem null still returns the cached model.
        /// </summary>
        internal static OrrerySystem ResolveOrrerySystem(
            IStatusProvider status,
            PositionUpdatedEventArgs positionUpdate)
        {
            if (!ShouldValidateOrreryModelForPositionUpdate(positionUpdate))
            {
                return ResolveCachedOrrerySystem(status);
            }

            return positionUpdate?.OrrerySystem ?? ResolveCachedOrrerySystem(status);
        }

        /// <summary>
        /// A null update counts as neither change, so it returns false.
        /// </summary>
        internal static bool ShouldValidateOrreryModelForPositionUpdate(PositionUpdatedEventArgs positionUpdate)
        {
            return positionUpdate?.IsSystemChange == true
                || positionUpdate?.IsNewBody == true;
        }

        /// <summary>
        /// The initial layout shows the station card only when docked and a closest station is
        /// known; in every other case the system card is captured instead.
        /// </summary>
        internal static bool ShouldCaptureStationInfoForInitialLayout(StatusManager status)
        {
            return status?.IsDocked == true
                && status.ClosestStation is not null;
        }

        /// <summary>
        /// Overload that passes only status and cached system to LargeStatusOrrerySnapshot.Capture;
        /// replay framing is not applied here.
        /// </summary>
        internal static EliteG19s.Screens.Status.LargeStatusOrrerySnapshot CaptureOrrerySnapshot(
            IStatusProvider status,
            OrrerySystem cachedOrrerySystem)
        {
            return EliteG19s.Screens.Status.LargeStatusOrrerySnapshot.Capture(
                status,
                cachedOrrerySystem);
        }

        /// <summary>
        /// Passes the previous snapshot through to Capture unchanged; replay framing is not applied
        /// at this level either.
        /// </summary>
        internal static EliteG19s.Screens.Status.LargeStatusOrrerySnapshot CaptureOrrerySnapshot(
            IStatusProvider status,
            OrrerySystem cachedOrrerySystem,
            EliteG19s.Screens.Status.LargeStatusOrrerySnapshot previous)
        {
            return EliteG19s.Screens.Status.LargeStatusOrrerySnapshot.Capture(
                status,
                cachedOrrerySystem,
                previous);
        }

        /// <summary>
        /// Every orrery capture in this class goes through this overload, so replay framing is
        /// always applied to the captured snapshot according to isLive.
        /// </summary>
        internal static EliteG19s.Screens.Status.LargeStatusOrrerySnapshot CaptureOrrerySnapshot(
            IStatusProvider status,
            OrrerySystem cachedOrrerySystem,
            bool isLive,
            EliteG19s.Screens.Status.LargeStatusOrrerySnapshot previous = null)
        {
            return CaptureOrrerySnapshot(status, cachedOrrerySystem, previous)
                .ApplyReplayFramingPolicy(isLive);
        }

        /// <summary>
        /// The resolver ignores its argument and always yields the captured model, so a new
        /// resolver must be created each time the model changes, as the position, live and orrery
        /// handlers do.
        /// </summary>
        private static EliteG19s.Screens.Status.IOrreryModelResolver CreateOrreryModelResolver(OrrerySystem model)
        {
            return new EliteG19s.Screens.Status.CachedOrreryModelResolver(_ => model);
        }

        /// <summary>
        /// A null snapshot or null item list gives an empty array; otherwise each RSS item is
        /// converted in order and materialised into an array.
        /// </summary>
        private static IReadOnlyList<EliteG19s.Screens.Status.NewsHeadlineSnapshot> CreateHeadlines(
            EliteG19s.Screens.Ticker.GalnetFeedSnapshot snapshot)
        {
            return snapshot?.Items is null
                ? Array.Empty<EliteG19s.Screens.Status.NewsHeadlineSnapshot>()
                : snapshot.Items.Select(EliteG19s.Screens.Status.NewsHeadlineSnapshot.FromRssItem).ToArray();
        }

        /// <summary>
        /// Returns the shared Empty state when the builder yields no context or an empty one, which
        /// skips all opportunity building. Otherwise cargo-sell, top-sell and top-buy lists are
        /// built from the same context and average prices, and the page list is derived from which
        /// of them are non-empty.
        /// </summary>
        private static EliteG19s.Screens.Status.LargeStatusMarketPanelState CaptureMarketPanelState(
            StatusManager status,
            Memory memory,
            IReadOnlyDictionary<string, CommodityAveragePrice> averagePrices)
        {
            var context = EliteG19s.Screens.Status.LargeStatusMarketPanelStateBuilder.Capture(
                status?.IsDocked == true,
                status?.CurrentSystem,
                status?.ClosestStation);
            // context?.IsEmpty != false is true both for a null context and for IsEmpty true.
            if (context?.IsEmpty != false)
            {
                return EliteG19s.Screens.Status.LargeStatusMarketPanelState.Empty;
            }

            var cargoOpportunities = EliteG19s.Screens.Status.LargeStatusMarketPanelStateBuilder.BuildCargoSellOpportunities(
                context,
                memory?.Cargo,
                averagePrices);
            var sellOpportunities = EliteG19s.Screens.Status.LargeStatusMarketPanelStateBuilder.BuildTopSellOpportunities(
                context,
                averagePrices);
            var buyOpportunities = EliteG19s.Screens.Status.LargeStatusMarketPanelStateBuilder.BuildTopBuyOpportunities(
                context,
                averagePrices);
            // Page order depends on cargo: with sellable cargo it is CargoSell, TopSell, TopBuy;
            // without it TopBuy comes before TopSell. Example: no cargo, 3 buys, 0 sells gives
            // just [TopBuy]; cargo 2, buys 3, sells 1 gives [CargoSell, TopSell, TopBuy]. The two
            // TopBuy checks exclude each other, so TopBuy is added at most once.
            var hasCargoOpportunities = cargoOpportunities.Count > 0;
            var availablePages = new List<MarketPage>();
            if (hasCargoOpportunities)
            {
                availablePages.Add(new MarketPage(MarketPageKind.CargoSell));
            }

            if (!hasCargoOpportunities && buyOpportunities.Count > 0)
            {
                availablePages.Add(new MarketPage(MarketPageKind.TopBuy));
            }

            if (sellOpportunities.Count > 0)
            {
                availablePages.Add(new MarketPage(MarketPageKind.TopSell));
            }

            if (hasCargoOpportunities && buyOpportunities.Count > 0)
            {
                availablePages.Add(new MarketPage(MarketPageKind.TopBuy));
            }

            return new EliteG19s.Screens.Status.LargeStatusMarketPanelState(
                context.ContextKind,
                context.ContextLabel,
                context.SystemId64,
                context.SystemName,
                context.StationId,
                context.StationName,
                cargoOpportunities,
                sellOpportunities,
                buyOpportunities,
                availablePages);
        }

        /// <summary>
        /// The title is the selected page's title when a page is selected, else the generic market
        /// header; icon, font, colour and the four trailing numeric arguments are the same for
        /// every market header this screen builds.
        /// </summary>
        private static DisplayCardHeaderConfiguration CreateMarketPanelHeader(
            EliteG19s.Screens.Status.MarketPage? selectedPage,
            EliteG19s.Screens.Status.LargeStatusMarketPanelState marketState)
        {
            return new DisplayCardHeaderConfiguration(
                selectedPage.HasValue
                    ? EliteG19s.Screens.Status.LargeStatusMarketPanelScene.GetPageTitle(selectedPage.Value, marketState)
                    : Resources.LargeStatus_MarketDataHeader,
                FontAwesome.shopping_cart,
                FontSize.Medium,
                EliteBrush.Orange,
                10f,
                5f,
                3f,
                4f);
        }

        /// <summary>
        /// Keeps the page remembered before the jump if the new state still offers it; otherwise
        /// returns the new state's own selection, or null when the state is null.
        /// </summary>
        internal static EliteG19s.Screens.Status.RightPanelPage? ResolveFsdJumpRightPanelSelection(
            EliteG19s.Screens.Status.RightPanelPage? rememberedPage,
            EliteG19s.Screens.Status.LargeStatusRightPanelState currentState)
        {
            return rememberedPage.HasValue
                && currentState?.IsPageAvailable(rememberedPage.Value) == true
                ? rememberedPage
                : currentState?.SelectedPage;
        }

        /// <summary>
        /// Same rule for the market panel, testing membership in AvailablePages; a null
        /// AvailablePages counts as not offering the page.
        /// </summary>
        internal static EliteG19s.Screens.Status.MarketPage? ResolveFsdJumpMarketPanelSelection(
            EliteG19s.Screens.Status.MarketPage? rememberedPage,
            EliteG19s.Screens.Status.LargeStatusMarketPanelState currentState)
        {
            return rememberedPage.HasValue
                && currentState?.AvailablePages?.Contains(rememberedPage.Value) == true
                ? rememberedPage
                : currentState?.SelectedPage;
        }

        /// <summary>
        /// Repeated calls leave a single subscription; a missing feed is ignored.
        /// </summary>
        private void SubscribeGalnetFeed()
        {
            if (galnetFeed == null || galnetFeedSubscribed)
            {
                return;
            }

            galnetFeed.SnapshotChanged += GalnetFeed_SnapshotChanged;
            galnetFeedSubscribed = true;
        }

        private void UnsubscribeGalnetFeed()
        {
            if (galnetFeed == null || !galnetFeedSubscribed)
            {
                return;
            }

            galnetFeed.SnapshotChanged -= GalnetFeed_SnapshotChanged;
            galnetFeedSubscribed = false;
        }

        /// <summary>
        /// Removing before adding the AudioProviderChanged handler keeps a single registration even
        /// when called repeatedly. Provider events are attached once per provider, guarded by
        /// audioProviderSubscribed, and nothing is attached once the screen has stopped.
        /// </summary>
        private void SubscribeAudioProvider()
        {
            if (mediaUpdatesStopped || ScreenManager == null)
            {
                return;
            }

            ScreenManager.AudioProviderChanged -= ScreenManager_AudioProviderChanged;
            ScreenManager.AudioProviderChanged += ScreenManager_AudioProviderChanged;

            if (audioProvider == null || audioProviderSubscribed)
            {
                return;
            }

            audioProvider.PlayStateChanged += AudioProvider_PlayStateChanged;
            audioProvider.MediaChanged += AudioProvider_MediaChanged;
            audioProviderSubscribed = true;
        }

        /// <summary>
        /// Always detaches from the screen manager; provider events are detached only if they were
        /// attached, and the flag is reset so SubscribeAudioProvider can attach to the next
        /// provider.
        /// </summary>
        private void UnsubscribeAudioProvider()
        {
            if (ScreenManager != null)
            {
                ScreenManager.AudioProviderChanged -= ScreenManager_AudioProviderChanged;
            }

            if (audioProvider == null || !audioProviderSubscribed)
            {
                return;
            }

            audioProvider.PlayStateChanged -= AudioProvider_PlayStateChanged;
            audioProvider.MediaChanged -= AudioProvider_MediaChanged;
            audioProviderSubscribed = false;
        }

        /// <summary>
        /// Order matters: unsubscribing from the old provider resets the flag before the new
        /// provider is stored, so SubscribeAudioProvider then attaches to the new one. The media
        /// snapshot is recaptured from the new provider afterwards.
        /// </summary>
        private void ScreenManager_AudioProviderChanged(object sender, AudioProviderChangedEventArgs e)
        {
            if (mediaUpdatesStopped || e == null)
            {
                return;
            }

            UnsubscribeAudioProvider();
            audioProvider = e.CurrentProvider;
            SubscribeAudioProvider();
            ReplaceMediaSnapshot(EliteG19s.Screens.Status.MediaSnapshot.Capture(audioProvider));
        }

        /// <summary>
        /// Events from a provider other than the current one are ignored, which discards late
        /// events from a provider that was already replaced.
        /// </summary>
        private void AudioProvider_PlayStateChanged(object sender, PlayStateChangedEventArgs e)
        {
            if (mediaUpdatesStopped || !ReferenceEquals(sender, audioProvider))
            {
                return;
            }

            ReplaceMediaSnapshot(EliteG19s.Screens.Status.MediaSnapshot.Capture(audioProvider));
        }

        private void AudioProvider_MediaChanged(object sender, EventArgs e)
        {
            if (mediaUpdatesStopped || !ReferenceEquals(sender, audioProvider))
            {
                return;
            }

            ReplaceMediaSnapshot(EliteG19s.Screens.Status.MediaSnapshot.Capture(audioProvider));
        }

        /// <summary>
        /// Media-only update; every other right panel input is left at its null default.
        /// </summary>
        private void ReplaceMediaSnapshot(EliteG19s.Screens.Status.MediaSnapshot media)
        {
            UpdateRightPanelState(media: media);
        }

        /// <summary>
        /// Central path for right panel changes: merges the supplied pieces into the current state
        /// inside the synchronised section and hands the result to ReplaceRightPanelStateCore.
        /// Returns the page to restore when detection was requested and this update moved the panel
        /// onto the route page, otherwise null; the caller schedules the timed return after the
        /// section ends.
        /// </summary>
        private EliteG19s.Screens.Status.RightPanelPage? UpdateRightPanelState(
            EliteG19s.Screens.Status.MediaSnapshot media = null,
            NavigationRouteSnapshot route = null,
            IEnumerable<EliteG19s.Screens.Status.NewsHeadlineSnapshot> headlines = null,
            EliteG19s.Screens.Status.LargeStatusOrrerySnapshot orrery = null,
            EliteG19s.Screens.Status.IOrreryModelResolver orreryModelResolver = null,
            bool? gpsAvailable = null,
            bool? gpsTrailAvailable = null,
            StatusManager gpsAvailabilityStatus = null,
            bool detectAutomaticRouteDisplay = false)
        {
            // Checked before and again inside the synchronised section, because StopScreen may run
            // while this call waits for the display.
            if (mediaUpdatesStopped)
            {
                return null;
            }

            EliteG19s.Screens.Status.RightPanelPage? automaticRouteReturnPage = null;

            Display.ExecuteSynchronized(() =>
            {
                if (mediaUpdatesStopped)
                {
                    return;
                }

                // When a status is supplied, GPS and trail availability are recomputed from it
                // inside the section and override any explicit flags passed in.
                if (gpsAvailabilityStatus is not null)
                {
                    var gpsPageAvailable = CaptureGpsAvailability(gpsAvailabilityStatus);
                    gpsAvailable = gpsPageAvailable;
                    gpsTrailAvailable = gpsPageAvailable;
                }

                // A supplied resolver replaces the field for all later scene builds; the parameter
                // shadows the field, hence the explicit this.
                if (orreryModelResolver is not null)
                {
                    this.orreryModelResolver = orreryModelResolver;
                }

                // Before any state exists the merge starts from the Empty state.
                var current = rightPanelState ?? EliteG19s.Screens.Status.LargeStatusRightPanelState.Empty;
                var next = EliteG19s.Screens.Status.LargeStatusRightPanelState.Update(
                    current,
                    media,
                    route,
                    orrery,
                    headlines,
                    gpsAvailable,
                    gpsTrailAvailable: gpsTrailAvailable);

                // Compares the states before and after the merge; only the transition into an
                // available and selected route page yields a return page.
                if (detectAutomaticRouteDisplay
                    && TryGetAutomaticRouteReturnPage(current, next, out var returnPage))
                {
                    automaticRouteReturnPage = returnPage;
                }

                // The merged state is applied whether or not a return page was found; the timer
                // only restores the earlier page later.
                ReplaceRightPanelStateCore(next);
            });

            return automaticRouteReturnPage;
        }

        /// <summary>
        /// An async void method gives callers no task to observe, so failures are handled here:
        /// cancellation is ignored silently, and any other exception is traced as a warning
        /// followed by its full text.
        /// </summary>
        private async void RefreshGalnetFeed()
        {
            if (galnetFeed == null)
            {
                return;
            }

            try
            {
                // ConfigureAwait(false) resumes off the caller's context; nothing after the await
                // touches the display.
                await galnetFeed.RefreshAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"LargeStatus Galnet refresh failed: {ex.Message}");
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// A null event args or snapshot produces an empty headline list, which replaces the
        /// current headlines with none.
        /// </summary>
        private void GalnetFeed_SnapshotChanged(object sender, GalnetFeedSnapshotChangedEventArgs e)
        {
            ReplaceGalnetHeadlines(CreateHeadlines(e?.Snapshot));
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Build the Large Status layout tree.
        /// </summary>
        /// <returns>The root vertical layout group.</returns>
        protected override LayoutGroup CreateLayout()
        {
            // Visibility comes from the current right panel state, and the flight visualisation
            // option is read through a delegate so scenes see later option changes without a
            // rebuild.
            return CreateLayoutTree(
                Display,
                rightPanelState,
                rightPanelState?.IsVisible ?? false,
                marketPanelState,
                orreryModelResolver,
                flightVisualizationSource: flightVisualizationSource,
                showFlightVisualization: () => ScreenManager.Options.OrreryOptions.ShowFlightVisualization);
        }

        /// <summary>
        /// Rebinds the cached card, scene and state fields to the new tree after every rebuild.
        /// </summary>
        protected override void OnLayoutRebuilt()
        {
            SetTopPanelReferences();
        }

        /// <summary>
        /// Builds a vertical tree: a top card at 10 percent height, a middle row at 50 percent with
        /// the info card and the optional right panel side by side, and a market card at 40
        /// percent. Without a display it returns the cards with headers only; with one it captures
        /// the top, system or station state, adds scenes and starts each card.
        /// </summary>
        internal static LayoutGroup CreateLayoutTree(
            Display display,
            EliteG19s.Screens.Status.LargeStatusRightPanelState rightPanelState,
            bool rightPanelVisible,
            EliteG19s.Screens.Status.LargeStatusMarketPanelState marketPanelState = null,
            EliteG19s.Screens.Status.IOrreryModelResolver orreryModelResolver = null,
            EliteG19s.Screens.Status.LargeStatusOrreryPageSessionFactory orrerySessionFactory = null,
            EliteG19s.Screens.Status.ILargeStatusFlightVisualizationSource flightVisualizationSource = null,
            Func<bool> showFlightVisualization = null)
        {
            var topPanelCard = new DisplayCard("Top", 0f, 0f, 100f, 10f) { MarginPercent = SharedMarginPercent };
            var leftInfoCard = new DisplayCard("MiddleLeft", 0f, 0f, 100f, 100f) { MarginPercent = SharedMarginPercent };
            leftInfoCard.SetHeader(new DisplayCardHeaderConfiguration(
                Resources.LargeStatus_SystemInfoHeader,
                EliteG19s.Screens.Status.LargeStatusInfoLayout.SystemHeaderIcon,
                FontSize.Medium,
                EliteBrush.Orange));
            var rightPanelCard = new DisplayCard("MiddleRight", 0f, 0f, 100f, 100f) { MarginPercent = SharedMarginPercent };
            // The right card gets a header here only when an initial page is selected;
            // AddDemoContent sets it again when the panel is visible.
            if (rightPanelState?.SelectedPage is EliteG19s.Screens.Status.RightPanelPage initialSelectedPage)
            {
                rightPanelCard.SetHeader(new DisplayCardHeaderConfiguration(
                    EliteG19s.Screens.Status.LargeStatusRightPanelScene.GetPageTitle(initialSelectedPage),
                    EliteG19s.Screens.Status.LargeStatusRightPanelScene.GetPageIcon(initialSelectedPage),
                    FontSize.Medium,
                    EliteBrush.Orange));
            }
            var marketPanelCard = new DisplayCard("Bottom", 0f, 0f, 100f, 40f) { MarginPercent = SharedMarginPercent };
            marketPanelCard.SetHeader(CreateMarketPanelHeader(marketPanelState?.SelectedPage, marketPanelState));

            // The right card stays in the row even when hidden, so later visibility changes only
            // toggle IsVisible and recalculate the layout instead of rebuilding the tree.
            var middleRow = new HorizontalGroup()
                .Add(new LayoutCard(leftInfoCard))
                .Add(new LayoutCard(rightPanelCard)
                {
                    IsVisible = rightPanelVisible
                });

            var root = new VerticalGroup()
                .Add(new LayoutCard(topPanelCard, heightPercent: 10))
                .Add(middleRow)
                .Add(new LayoutCard(marketPanelCard, heightPercent: 40));

            // The middle row starts below the 10 percent top card and takes 50 percent, leaving 40
            // for the market card: 10 + 50 + 40 = 100.
            middleRow.YPercent = 10;
            middleRow.HeightPercent = 50;

            if (display != null)
            {
                var status = display.ScreenManager?.StatusManager;
                // Reuses the route already held by the right panel state so the top line and the
                // right panel agree; only a missing state captures a fresh route.
                var route = rightPanelState?.Route ?? NavigationRouteSnapshot.Capture(status);
                var topState = CaptureNavigationRouteProjection(status, route).TopPanel;
                // Only one of station and system info is captured; the other stays null and
                // AddDemoContent picks the left scene by which one is set.
                var stationInfo = ShouldCaptureStationInfoForInitialLayout(status)
                    ? StationInfoState.Capture(status)
                    : null;
                var systemInfo = stationInfo is null ? SystemInfoState.Capture(status) : null;
                AddDemoContent(
                    root.Cards,
                    display,
                    topState,
                    systemInfo,
                    stationInfo,
                    rightPanelState,
                    rightPanelVisible,
                    marketPanelState,
                    orreryModelResolver,
                    orrerySessionFactory,
                    flightVisualizationSource,
                    showFlightVisualization);

                // Cards are started only after every scene has been attached.
                for (int index = 0; index < root.Cards.Count; index++)
                {
                    root.Cards[index].Start();
                }
            }

            return root;
        }

        /// <summary>
        /// Add explicit, purpose-specific scenes to each large-status card.
        /// </summary>
        private static void AddDemoContent(
            IReadOnlyList<DisplayCard> cards,
            Display display,
            TopPanelState topState,
            LargeStatusScreen.SystemInfoState systemInfoState,
            LargeStatusScreen.StationInfoState stationInfoState,
            EliteG19s.Screens.Status.LargeStatusRightPanelState rightPanelState,
            bool rightPanelVisible,
            EliteG19s.Screens.Status.LargeStatusMarketPanelState marketPanelState,
            EliteG19s.Screens.Status.IOrreryModelResolver orreryModelResolver,
            EliteG19s.Screens.Status.LargeStatusOrreryPageSessionFactory orrerySessionFactory,
            EliteG19s.Screens.Status.ILargeStatusFlightVisualizationSource flightVisualizationSource,
            Func<bool> showFlightVisualization)
        {
            // Cards are looked up by the names given in CreateLayoutTree; a missing card simply
            // gets no scene.
            var topPanel = FindCard(cards, "Top");
            var middleLeft = FindCard(cards, "MiddleLeft");
            var middleRight = FindCard(cards, "MiddleRight");
            var bottomPanel = FindCard(cards, "Bottom");

            if (bottomPanel != null)
            {
                // A null market state becomes Empty; the header is built from the scene's selected
                // page and state after construction rather than from the argument.
                var marketPanelScene = new EliteG19s.Screens.Status.LargeStatusMarketPanelScene(
                    display,
                    marketPanelState ?? EliteG19s.Screens.Status.LargeStatusMarketPanelState.Empty);
                bottomPanel.SetHeader(CreateMarketPanelHeader(marketPanelScene.SelectedPage, marketPanelScene.State));
                bottomPanel.AddScene(marketPanelScene);
            }

            // The top scene is created before the card check; without a Top card it is disposed at
            // once because no card takes it over.
            var topPanelScene = new EliteG19s.Screens.Status.TopPanelScene(display, topState);
            if (topPanel != null)
            {
                // The card's minimum height is taken from the scene so the layout reserves room
                // for the status line.
                topPanel.MinimumHeightPixels = topPanelScene.MinimumHeightPixels;
                topPanel.AddScene(topPanelScene);
            }
            else
            {
                topPanelScene.Dispose();
            }

            if (middleLeft != null)
            {
                // A station state wins over the system state; both scenes are told whether the
                // right panel is visible.
                if (stationInfoState != null)
                {
                    middleLeft.SetHeader(new DisplayCardHeaderConfiguration(
                        stationInfoState.StationName,
                        FontAwesome.building,
                        FontSize.Medium,
                        EliteBrush.Orange,
                        10,
                        5,
                        3,
                        2));
                    middleLeft.AddScene(new EliteG19s.Screens.Status.StationInfoScene(display, stationInfoState, rightPanelVisible));
                }
                else
                {
                    middleLeft.SetHeader(new DisplayCardHeaderConfiguration(
                        Resources.LargeStatus_SystemInfoHeader,
                        EliteG19s.Screens.Status.LargeStatusInfoLayout.SystemHeaderIcon,
                        FontSize.Medium,
                        EliteBrush.Orange));
                    middleLeft.AddScene(new EliteG19s.Screens.Status.SystemInfoScene(display, systemInfoState, rightPanelVisible));
                }
            }

            // A hidden panel gets no right scene; GetValueOrDefault falls back to the enum's
            // default page when no page is selected.
            if (middleRight != null && rightPanelState?.IsVisible == true)
            {
                var rightSelectedPage = rightPanelState.SelectedPage.GetValueOrDefault();
                middleRight.SetHeader(new DisplayCardHeaderConfiguration(
                    EliteG19s.Screens.Status.LargeStatusRightPanelScene.GetPageTitle(rightSelectedPage),
                    EliteG19s.Screens.Status.LargeStatusRightPanelScene.GetPageIcon(rightSelectedPage),
                    FontSize.Medium,
                    EliteBrush.Orange));
                middleRight.AddScene(new EliteG19s.Screens.Status.LargeStatusRightPanelScene(
                    display,
                    rightPanelState,
                    orreryModelResolver,
                    orrerySessionFactory,
                    flightVisualizationSource: flightVisualizationSource,
                    showFlightVisualization: showFlightVisualization));
            }
        }

        /// <summary>
        /// Maps English, French, Spanish and German security names, compared lower-case after
        /// trimming, to a resource key and looks it up in the requested language, then in English,
        /// then falls back to title case. Example: " Faible " becomes "faible" and yields the
        /// low-security text; "Contested" has no key and is returned as "Contested".
        /// </summary>
        internal static string FormatSecurity(string security, CultureInfo language)
        {
            if (string.IsNullOrWhiteSpace(security))
            {
                return security;
            }

            var normalized = security.Trim().ToLowerInvariant();
            var resourceKey = normalized switch
            {
                "anarchy" or "anarchie" or "anarquía" => "LargeStatus_SecurityAnarchy",
                "lawless" or "sin ley" or "sans loi" or "gesetzlos" => "LargeStatus_SecurityLawless",
                "low" or "low security" or "faible" or "baja" or "niedrig" => "LargeStatus_SecurityLow",
                "medium" or "medium security" or "moyenne" or "media" or "mittel" => "LargeStatus_SecurityMedium",
                "high" or "high security" or "haute" or "alta" or "hoch" => "LargeStatus_SecurityHigh",
                _ => null
            };

            return resourceKey is null
                ? FormatTitleCase(security)
                : Resources.ResourceManager.GetString(resourceKey, language)
                  ?? Resources.ResourceManager.GetString(resourceKey, CultureInfo.GetCultureInfo("en"))
                  ?? FormatTitleCase(security);
        }

        /// <summary>
        /// Unknown and independent both map to the independent text, imperial and empire to the
        /// empire text; anything else is trimmed and title-cased. Null or whitespace input is
        /// returned unchanged.
        /// </summary>
        internal static string FormatAllegiance(string allegiance)
        {
            if (string.IsNullOrWhiteSpace(allegiance))
            {
                return allegiance;
            }

            var normalized = allegiance.Trim();
            return normalized.ToLowerInvariant() switch
            {
                "alliance" => Resources.LargeStatus_AllegianceAlliance,
                "federation" => Resources.LargeStatus_AllegianceFederation,
                "imperial" or "empire" => Resources.LargeStatus_AllegianceEmpire,
                "independent" or "unknown" => Resources.LargeStatus_AllegianceIndependent,
                "pilots federation" => Resources.LargeStatus_AllegiancePilotsFederation,
                _ => FormatTitleCase(normalized)
            };
        }

        /// <summary>
        /// Leaves mixed-case text as written and only title-cases text that is entirely upper or
        /// lower case, so "HIGH TECH" and "high tech" become "High Tech" while "HighTech" stays.
        /// Text without letters counts as both and comes back trimmed.
        /// </summary>
        internal static string FormatTitleCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var normalized = value.Trim();
            var isAllUpper = string.Equals(normalized, normalized.ToUpperInvariant(), StringComparison.Ordinal);
            var isAllLower = string.Equals(normalized, normalized.ToLowerInvariant(), StringComparison.Ordinal);
            if (!isAllUpper && !isAllLower)
            {
                return normalized;
            }

            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(normalized.ToLowerInvariant());
        }

        /// <summary>
        /// Linear search by exact name; returns the first match, or null for a null list, an empty
        /// name or no match.
        /// </summary>
        private static DisplayCard FindCard(IReadOnlyList<DisplayCard> cards, string name)
        {
            if (cards == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            for (int index = 0; index < cards.Count; index++)
            {
                if (cards[index]?.Name == name)
                {
                    return cards[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Only the card's first scene is considered; returns null when the card is missing, empty
        /// or holds another scene type.
        /// </summary>
        private EliteG19s.Screens.Status.LargeStatusRightPanelScene GetRightPanelScene()
        {
            var card = rightPanelLayoutCard?.Card;
            return card?.Scenes.Count > 0
                ? card.Scenes[0] as EliteG19s.Screens.Status.LargeStatusRightPanelScene
                : null;
        }

        /// <summary>
        /// Records the pages selected just before a jump, preferring the live scene's selection and
        /// using the stored state when no scene exists. Nothing is recorded after the screen has
        /// stopped.
        /// </summary>
        internal void BeginFsdJumpPageStatePreservation()
        {
            Display.ExecuteSynchronized(() =>
            {
                if (mediaUpdatesStopped)
                {
                    return;
                }

                fsdJumpPageStateCaptureActive = true;
                fsdJumpRightPanelPage = GetRightPanelScene()?.SelectedPage ?? rightPanelState?.SelectedPage;
                fsdJumpMarketPanelPage = marketPanelScene?.SelectedPage ?? marketPanelState?.SelectedPage;
            });
        }

        /// <summary>
        /// Restores each remembered page only when the post-jump state still offers it; the resolve
        /// helpers return the remembered page exactly in that case, so the equality check separates
        /// a restore from a fallback. The finally block clears the remembered pages even if a
        /// selection throws.
        /// </summary>
        internal void CompleteFsdJumpPageStatePreservation()
        {
            Display.ExecuteSynchronized(() =>
            {
                if (!fsdJumpPageStateCaptureActive)
                {
                    return;
                }

                try
                {
                    var resolvedRightPanelPage = ResolveFsdJumpRightPanelSelection(
                        fsdJumpRightPanelPage,
                        rightPanelState);
                    if (fsdJumpRightPanelPage.HasValue
                        && resolvedRightPanelPage == fsdJumpRightPanelPage
                        && resolvedRightPanelPage.HasValue)
                    {
                        // Already inside the synchronised section, so the core selection is used;
                        // the pending automatic return is cancelled first so the timer cannot
                        // switch away from the restored page.
                        CancelAutomaticRouteReturn();
                        SelectRightPanelPageCore(resolvedRightPanelPage.Value);
                    }

                    var resolvedMarketPage = ResolveFsdJumpMarketPanelSelection(
                        fsdJumpMarketPanelPage,
                        marketPanelState);
                    if (fsdJumpMarketPanelPage.HasValue
                        && resolvedMarketPage == fsdJumpMarketPanelPage
                        && resolvedMarketPage.HasValue)
                    {
                        SelectMarketPanelPage(resolvedMarketPage.Value);
                    }
                }
                finally
                {
                    ClearFsdJumpPageStatePreservation();
                }
            });
        }

        private void ClearFsdJumpPageStatePreservation()
        {
            fsdJumpPageStateCaptureActive = false;
            fsdJumpRightPanelPage = null;
            fsdJumpMarketPanelPage = null;
        }

        /// <summary>
        /// Routes paging input to the right or market panel by card identity; other cards use the
        /// base behaviour.
        /// </summary>
        protected override bool TryMovePanelPage(DisplayCard panel, int direction)
        {
            if (ReferenceEquals(panel, rightPanelLayoutCard?.Card))
            {
                return TryMoveRightPanel(direction);
            }

            if (ReferenceEquals(panel, marketPanelLayoutCard?.Card))
            {
                return TryMoveMarketPanel(direction);
            }

            return base.TryMovePanelPage(panel, direction);
        }

        /// <summary>
        /// Clicks are tried in priority order: the selected page's own handling, right panel
        /// navigation, a news headline on the news page, market navigation, then the base screen.
        /// The first handler that reports a hit consumes the click.
        /// </summary>
        public override bool HandleMouseClick(int x, int y)
        {
            if (GetRightPanelScene()?.TryHandleSelectedPageClick(x, y) == true)
            {
                return true;
            }

            EliteG19s.Screens.Status.RightPanelPage page;
            if (GetRightPanelScene()?.TryHitNavigation(x, y, out page) == true)
            {
                SelectRightPanelPage(page);
                return true;
            }

            EliteG19s.Screens.Status.NewsPageScene newsScene;
            EliteG19s.Screens.Status.NewsHeadlineSnapshot headline;
            // The headline hit test runs only while the news page is shown; a hit highlights the
            // headline and then opens it.
            if (GetRightPanelScene()?.SelectedPage == EliteG19s.Screens.Status.RightPanelPage.News
                && (newsScene = GetRightPanelScene().SelectedPageScene as EliteG19s.Screens.Status.NewsPageScene)
                    ?.TryHitHeadline(x, y, out headline) == true)
            {
                newsScene.SelectHeadline(x, y);
                OpenNewsHeadline(headline);
                return true;
            }

            EliteG19s.Screens.Status.MarketPage marketPage;
            if (marketPanelScene?.TryHitNavigation(x, y, out marketPage) == true)
            {
                SelectMarketPanelPage(marketPage);
                return true;
            }

            return base.HandleMouseClick(x, y);
        }

        /// <summary>
        /// Switches to the RSS item screen, passing this screen's name in the options; a headline
        /// that converts to no item does nothing.
        /// </summary>
        private void OpenNewsHeadline(EliteG19s.Screens.Status.NewsHeadlineSnapshot headline)
        {
            var item = headline?.ToRssItem();
            if (item == null)
            {
                return;
            }

            ScreenManager.SwitchScreen(
                Display,
                "RssItem",
                new RssItemScreenOptions
                {
                    Item = item,
                    ScreenName = NAME
                },
                false);
        }

        public override bool HandleMouseMove(System.Drawing.Point location, System.Windows.Forms.MouseButtons buttons)
        {
            return base.HandleMouseMove(location, buttons);
        }

        /// <summary>
        /// Paging needs at least two navigation pages and an existing state; the result is true
        /// only if the next page was found and selected.
        /// </summary>
        private bool TryMoveRightPanel(int direction)
        {
            return rightPanelState != null
                && GetRightPanelScene() is { NavigationPages.Count: > 1 } rightPanelScene
                && rightPanelScene.GetNextPage(direction) is { } page
                && SelectRightPanelPage(page);
        }

        private bool TryMoveMarketPanel(int direction)
        {
            return marketPanelScene is { NavigationPages.Count: > 1 } scene
                && scene.GetNextPage(direction) is { } page
                && SelectMarketPanelPage(page);
        }

        /// <summary>
        /// Validates outside and again inside the synchronised section, since the scene or card can
        /// be replaced in between. Returns true whenever the outer checks pass, even if the inner
        /// ones then skip the change; selecting the page already shown causes no redraw.
        /// </summary>
        private bool SelectMarketPanelPage(EliteG19s.Screens.Status.MarketPage page)
        {
            if (marketPanelScene == null
                || marketPanelLayoutCard?.Card == null
                || !marketPanelScene.NavigationPages.Contains(page))
            {
                return false;
            }

            Display.ExecuteSynchronized(() =>
            {
                var currentScene = marketPanelScene;
                var card = marketPanelLayoutCard?.Card;
                if (!Display.IsAvailable
                    || currentScene == null
                    || card == null
                    || card.IsDisposed
                    || !currentScene.NavigationPages.Contains(page)
                    || currentScene.SelectedPage == page)
                {
                    return;
                }

                if (!currentScene.TrySelectPage(page))
                {
                    return;
                }

                // Header, stored state and redraw follow a successful selection, so
                // marketPanelState reflects the chosen page for later content comparisons and jump
                // preservation.
                card.SetHeader(CreateMarketPanelHeader(currentScene.SelectedPage, currentScene.State));
                marketPanelState = currentScene.State;
                Display.RequestRedraw();
            });
            return true;
        }

        /// <summary>
        /// Requests the GPS trail page through the normal selection path, which also cancels any
        /// pending automatic route return; false when the page cannot be selected.
        /// </summary>
        internal bool TrySelectAutomaticGpsPage()
        {
            return SelectRightPanelPage(EliteG19s.Screens.Status.RightPanelPage.GpsTrail);
        }

        /// <summary>
        /// Cancelling the pending route return first keeps a user or GPS selection from being
        /// reverted when the timer fires.
        /// </summary>
        private bool SelectRightPanelPage(EliteG19s.Screens.Status.RightPanelPage page)
        {
            CancelAutomaticRouteReturn();
            bool handled = false;
            Display.ExecuteSynchronized(() => handled = SelectRightPanelPageCore(page));
            return handled;
        }

        /// <summary>
        /// Every caller invokes this inside the synchronised section. A page is rejected when the
        /// display, card, state or scene is missing, or when the state or the scene's navigation
        /// does not offer it; the page already selected counts as success.
        /// </summary>
        private bool SelectRightPanelPageCore(EliteG19s.Screens.Status.RightPanelPage page)
        {
            var card = rightPanelLayoutCard?.Card;
            var currentScene = GetRightPanelScene();
            if (!Display.IsAvailable
                || card == null
                || card.IsDisposed
                || rightPanelState == null
                || !rightPanelState.IsPageAvailable(page)
                || currentScene == null
                || !currentScene.NavigationPages.Contains(page))
            {
                return false;
            }

            if (rightPanelState.SelectedPage == page)
            {
                return true;
            }

            // A new scene is built from the current one with the new selection, the header is
            // updated, and the card swaps the scenes.
            var nextState = rightPanelState.WithSelection(page);
            var nextScene = new EliteG19s.Screens.Status.LargeStatusRightPanelScene(
                Display,
                nextState,
                currentScene,
                orreryModelResolver,
                flightVisualizationSource: flightVisualizationSource,
                showFlightVisualization: () => ScreenManager.Options.OrreryOptions.ShowFlightVisualization);
            card.SetHeader(new DisplayCardHeaderConfiguration(
                EliteG19s.Screens.Status.LargeStatusRightPanelScene.GetPageTitle(page),
                EliteG19s.Screens.Status.LargeStatusRightPanelScene.GetPageIcon(page),
                FontSize.Medium,
                EliteBrush.Orange));
            card.ReplaceScene(currentScene, nextScene);
            // The state changes only after a successful swap, so a rejected page leaves both state
            // and scene as they were.
            rightPanelState = nextState;
            return true;
        }

        #endregion

        #region StopScreen

        /// <summary>
        /// The stop flag is set first so any update already in flight returns early; then jump
        /// preservation and the timer are cleared and every event source is detached before the
        /// base stops.
        /// </summary>
        public override void StopScreen()
        {
            mediaUpdatesStopped = true;
            ClearFsdJumpPageStatePreservation();
            CancelAutomaticRouteReturn();
            UnsubscribeAudioProvider();

            ScreenManager.StatusManager.OnPositionUpdated -= StatusManager_OnPositionUpdated;
            ScreenManager.StatusManager.Live -= StatusManager_Live;
            ScreenManager.StatusManager.OrrerySystemChanged -= StatusManager_OnOrrerySystemChanged;
            ScreenManager.StatusManager.OnStationPricesUpdated -= StatusManager_OnStationPricesUpdated;
            ScreenManager.StatusManager.OnMarketUpdate -= StatusManager_OnMarketUpdate;
            ScreenManager.StatusManager.OnNavRouteAnalysisUpdated -= StatusManager_OnNavRouteAnalysisUpdated;
            UnsubscribeGalnetFeed();

            base.StopScreen();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Repeats StopScreen's teardown for a screen disposed without being stopped; each step
        /// tolerates repetition, because the helpers check their flags and removing a handler that
        /// is not attached has no effect.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mediaUpdatesStopped = true;
                ClearFsdJumpPageStatePreservation();
                CancelAutomaticRouteReturn();
                UnsubscribeAudioProvider();

                ScreenManager.StatusManager.OnPositionUpdated -= StatusManager_OnPositionUpdated;
                ScreenManager.StatusManager.Live -= StatusManager_Live;
                ScreenManager.StatusManager.OrrerySystemChanged -= StatusManager_OnOrrerySystemChanged;
                ScreenManager.StatusManager.OnStationPricesUpdated -= StatusManager_OnStationPricesUpdated;
                ScreenManager.StatusManager.OnMarketUpdate -= StatusManager_OnMarketUpdate;
                ScreenManager.StatusManager.OnNavRouteAnalysisUpdated -= StatusManager_OnNavRouteAnalysisUpdated;
                UnsubscribeGalnetFeed();
            }

            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Reads back the first scene of each named card after a rebuild. The left card's scene is
        /// type-tested so only the matching scene/state pair is set, and the market state keeps the
        /// earlier capture when the bottom card holds no market scene.
        /// </summary>
        private void SetTopPanelReferences()
        {
            topPanelLayoutCard = FindLayoutCard("Top");
            var topCard = topPanelLayoutCard?.Card;
            topPanelScene = topCard?.Scenes.Count > 0 ? topCard.Scenes[0] as EliteG19s.Screens.Status.TopPanelScene : null;
            topPanelState = topPanelScene?.State;
            systemInfoLayoutCard = FindLayoutCard("MiddleLeft");
            var systemInfoCard = systemInfoLayoutCard?.Card;
            leftInfoScene = systemInfoCard?.Scenes.Count > 0 ? systemInfoCard.Scenes[0] : null;
            systemInfoScene = leftInfoScene as EliteG19s.Screens.Status.SystemInfoScene;
            systemInfoState = systemInfoScene?.State;
            stationInfoScene = leftInfoScene as EliteG19s.Screens.Status.StationInfoScene;
            stationInfoState = stationInfoScene?.State;
            rightPanelLayoutCard = FindLayoutCard("MiddleRight");
            marketPanelLayoutCard = FindLayoutCard("Bottom");
            var marketCard = marketPanelLayoutCard?.Card;
            marketPanelScene = marketCard?.Scenes.Count > 0
                ? marketCard.Scenes[0] as EliteG19s.Screens.Status.LargeStatusMarketPanelScene
                : null;
            marketPanelState = marketPanelScene?.State ?? marketPanelState;
        }

        /// <summary>
        /// A cancelled update is ignored. The top line is always recaptured, the left card only for
        /// system, body, dock or undock changes, and the market only for system, dock or undock
        /// changes. The right panel receives the new route, a live-framed orrery snapshot built
        /// with the previous one, a fresh resolver, and GPS availability recomputed from status.
        /// </summary>
        private void StatusManager_OnPositionUpdated(object sender, PositionUpdatedEventArgs e)
        {
            if (e?.CancellationToken.IsCancellationRequested == true)
            {
                return;
            }

            var status = ScreenManager.StatusManager;
            // Resolved before any panel changes so the orrery snapshot and the resolver use the
            // same model.
            var orrerySystem = ResolveOrrerySystem(status, e);
            var projection = CaptureNavigationRouteProjection(status);
            ReplaceTopPanel(projection.TopPanel);
            if (ShouldRefreshLeftInfoPanelForPositionUpdate(e))
            {
                ReplaceLeftInfoPanel(status);
            }

            var route = projection.Route;
            var orrery = CaptureOrrerySnapshot(
                status,
                orrerySystem,
                status.IsLive,
                rightPanelState?.Orrery);
            var resolver = CreateOrreryModelResolver(orrerySystem);
            // Explicit GPS flags are null so availability is derived from status inside
            // UpdateRightPanelState.
            ReplaceRightPanel(route, orrery, resolver, null, null, status);
            if (ShouldRefreshMarketPanelForPositionUpdate(e))
            {
                // Forced so a context switch rebuilds the market scene even when the captured
                // contents compare equal.
                ReplaceMarketPanel(status, forceReplacement: true);
            }
        }

        /// <summary>
        /// A change of live state alters the isLive argument, so the orrery is recaptured under the
        /// live framing policy together with a fresh resolver and GPS availability.
        /// </summary>
        private void StatusManager_Live(object sender, EventArgs e)
        {
            if (mediaUpdatesStopped)
            {
                return;
            }

            var status = ScreenManager.StatusManager;
            var cachedOrrery = ResolveCachedOrrerySystem(status);
            var currentOrrery = CaptureOrrerySnapshot(
                status,
                cachedOrrery,
                status.IsLive,
                rightPanelState?.Orrery);
            UpdateRightPanelState(
                orrery: currentOrrery,
                orreryModelResolver: CreateOrreryModelResolver(cachedOrrery),
                gpsAvailabilityStatus: status);
        }

        /// <summary>
        /// Notifications for any orrery other than the one currently cached, compared by reference,
        /// are dropped, so a result for another system or an outdated model does not replace the
        /// current view.
        /// </summary>
        private void StatusManager_OnOrrerySystemChanged(object sender, OrrerySystemChangedEventArgs e)
        {
            if (e?.OrrerySystem is null)
            {
                return;
            }

            var status = ScreenManager.StatusManager;
            var cachedOrrery = ResolveCachedOrrerySystem(status);
            if (!ReferenceEquals(cachedOrrery, e.OrrerySystem))
            {
                return;
            }

            var currentOrrery = CaptureOrrerySnapshot(
                status,
                cachedOrrery,
                status.IsLive,
                rightPanelState?.Orrery);
            UpdateRightPanelState(
                orrery: currentOrrery,
                orreryModelResolver: CreateOrreryModelResolver(cachedOrrery),
                gpsAvailabilityStatus: status);
        }

        /// <summary>
        /// Body changes refresh the left card but not the market, and a null update refreshes
        /// neither.
        /// </summary>
        internal static bool ShouldRefreshLeftInfoPanelForPositionUpdate(PositionUpdatedEventArgs positionUpdate)
        {
            return positionUpdate?.IsSystemChange == true
                || positionUpdate?.IsNewBody == true
                || positionUpdate?.IsJustDocked == true
                || positionUpdate?.IsJustUndocked == true;
        }

        internal static bool ShouldRefreshMarketPanelForPositionUpdate(PositionUpdatedEventArgs positionUpdate)
        {
            return positionUpdate?.IsSystemChange == true
                || positionUpdate?.IsJustDocked == true
                || positionUpdate?.IsJustUndocked == true;
        }

        /// <summary>
        /// Price updates matter only for the station the ship is docked at; they then refresh both
        /// the station card and the market.
        /// </summary>
        private void StatusManager_OnStationPricesUpdated(object sender, StationPricesUpdatedEventArgs e)
        {
            var status = ScreenManager.StatusManager;
            if (!ShouldRefreshMarketPanelForStationPrices(status, e?.Station))
            {
                return;
            }

            ReplaceStationInfo(StationInfoState.Capture(status));
            ReplaceMarketPanel(status);
        }

        /// <summary>
        /// Three cases in order: a market data clear forces a rebuild only for the current system;
        /// a cargo update refreshes regardless of system; any other update refreshes only when
        /// undocked in the matching system. A clear for another system returns without testing the
        /// later cases.
        /// </summary>
        private void StatusManager_OnMarketUpdate(object sender, MarketUpdateEventArgs e)
        {
            var status = ScreenManager.StatusManager;
            if (e?.IsMarketDataCleared == true)
            {
                if (!ShouldRefreshMarketPanelForMarketDataClear(status, e.StarSystem))
                {
                    return;
                }

                ReplaceMarketPanel(status, forceReplacement: true);
                return;
            }

            if (ShouldRefreshMarketPanelForCargoUpdate(status, e))
            {
                ReplaceMarketPanel(status);
                return;
            }

            if (!ShouldRefreshMarketPanelForMarketUpdate(status, e?.StarSystem))
            {
                return;
            }

            ReplaceMarketPanel(status);
        }

        /// <summary>
        /// Cargo updates need only a status; system and dock state are not checked.
        /// </summary>
        internal static bool ShouldRefreshMarketPanelForCargoUpdate(StatusManager status, MarketUpdateEventArgs update)
        {
            return status is not null
                && update?.IsCargoUpdate == true;
        }

        internal static bool ShouldRefreshMarketPanelForMarketDataClear(StatusManager status, StarSystem clearedSystem)
        {
            return status?.CurrentSystem is not null
                && clearedSystem?.Equals(status.CurrentSystem) == true;
        }

        /// <summary>
        /// While docked the market is refreshed through station price updates, so general market
        /// updates are ignored; otherwise the update must be for the current system.
        /// </summary>
        internal static bool ShouldRefreshMarketPanelForMarketUpdate(StatusManager status, StarSystem updatedSystem)
        {
            return status?.IsDocked != true
                && status?.CurrentSystem is not null
                && updatedSystem?.Equals(status.CurrentSystem) == true;
        }

        internal static bool ShouldRefreshMarketPanelForStationPrices(StatusManager status, Station updatedStation)
        {
            return status?.IsDocked == true
                && IsSameStation(status.ClosestStation, updatedStation);
        }

        /// <summary>
        /// Null on either side never counts as the same station.
        /// </summary>
        private static bool IsSameStation(Station first, Station second)
        {
            return first is not null
                && second is not null
                && first.Equals(second);
        }

        /// <summary>
        /// A null analysis still refreshes the top line and route but disables automatic route
        /// detection, so only a non-null analysis can schedule the timed return to the previous
        /// page.
        /// </summary>
        private void StatusManager_OnNavRouteAnalysisUpdated(object sender, NavRouteAnalysis analysis)
        {
            var status = ScreenManager.StatusManager;
            var projection = CaptureNavigationRouteProjection(status);
            ReplaceTopPanel(projection.TopPanel);
            var route = projection.Route;
            var detectAutomaticRouteDisplay = analysis is not null;
            var automaticRouteReturnPage = ReplaceRightPanel(
                route,
                detectAutomaticRouteDisplay: detectAutomaticRouteDisplay);
            if (automaticRouteReturnPage is not null)
            {
                ScheduleAutomaticRouteReturn(automaticRouteReturnPage.Value);
            }
        }

        /// <summary>
        /// Builds route and top state from one route snapshot so both panels show the same route; a
        /// null route is captured from status first.
        /// </summary>
        internal static NavigationRouteProjection CaptureNavigationRouteProjection(
            StatusManager status,
            NavigationRouteSnapshot route = null)
        {
            route = route ?? NavigationRouteSnapshot.Capture(status);
            return new NavigationRouteProjection(
                route,
                TopPanelState.Capture(status, route));
        }

        /// <summary>
        /// A null route becomes the Empty snapshot, so the route argument reaching
        /// UpdateRightPanelState is never null.
        /// </summary>
        private EliteG19s.Screens.Status.RightPanelPage? ReplaceRightPanel(
            NavigationRouteSnapshot route,
            EliteG19s.Screens.Status.LargeStatusOrrerySnapshot orrery = null,
            EliteG19s.Screens.Status.IOrreryModelResolver orreryModelResolver = null,
            bool? gpsAvailable = null,
            bool? gpsTrailAvailable = null,
            StatusManager gpsAvailabilityStatus = null,
            bool detectAutomaticRouteDisplay = false)
        {
            route = route ?? NavigationRouteSnapshot.Empty;
            return UpdateRightPanelState(
                route: route,
                orrery: orrery,
                orreryModelResolver: orreryModelResolver,
                gpsAvailable: gpsAvailable,
                gpsTrailAvailable: gpsTrailAvailable,
                gpsAvailabilityStatus: gpsAvailabilityStatus,
                detectAutomaticRouteDisplay: detectAutomaticRouteDisplay);
        }

        /// <summary>
        /// Null headlines become an empty array, the same as an empty feed.
        /// </summary>
        private void ReplaceGalnetHeadlines(
            IEnumerable<EliteG19s.Screens.Status.NewsHeadlineSnapshot> headlines)
        {
            UpdateRightPanelState(
                headlines: headlines ?? Array.Empty<EliteG19s.Screens.Status.NewsHeadlineSnapshot>());
        }

        /// <summary>
        /// Selects the GPS trail page once, when GPS turns from unavailable to available, and only
        /// if the trail page is available and not already selected. A null previous state counts as
        /// available, so the first state is never promoted, and later updates while GPS stays
        /// available keep the page the user chose.
        /// </summary>
        internal static EliteG19s.Screens.Status.LargeStatusRightPanelState PromoteGpsPageOnAvailabilityTransition(
            EliteG19s.Screens.Status.LargeStatusRightPanelState previousState,
            EliteG19s.Screens.Status.LargeStatusRightPanelState nextState)
        {
            if ((previousState?.Availability.GpsAvailable ?? true)
                || nextState?.Availability.GpsAvailable != true)
            {
                return nextState;
            }

            return nextState.Availability.GpsTrail
                && nextState.SelectedPage != EliteG19s.Screens.Status.RightPanelPage.GpsTrail
                    ? nextState.WithSelection(EliteG19s.Screens.Status.RightPanelPage.GpsTrail)
                    : nextState;
        }

        /// <summary>
        /// Reports a return page only when the route page has just become available and selected
        /// while the previous selection was another page. Example: previous Media with no route,
        /// next Route available and selected, gives Media; previous already on Route, or route
        /// already available before, gives false with returnPage left at Media.
        /// </summary>
        internal static bool TryGetAutomaticRouteReturnPage(
            EliteG19s.Screens.Status.LargeStatusRightPanelState previousState,
            EliteG19s.Screens.Status.LargeStatusRightPanelState nextState,
            out EliteG19s.Screens.Status.RightPanelPage returnPage)
        {
            returnPage = EliteG19s.Screens.Status.RightPanelPage.Media;
            if (previousState?.SelectedPage is not
                    { } selectedPage
                || selectedPage == EliteG19s.Screens.Status.RightPanelPage.Route
                || previousState.Availability.Route
                || nextState?.Availability.Route != true
                || nextState.SelectedPage != EliteG19s.Screens.Status.RightPanelPage.Route)
            {
                return false;
            }

            returnPage = selectedPage;
            return true;
        }

        /// <summary>
        /// Replaces any pending timer: the generation is bumped and the new timer carries it as
        /// state, so a callback of the old timer finds a stale generation. The old timer is
        /// disposed after the lock is released.
        /// </summary>
        private void ScheduleAutomaticRouteReturn(EliteG19s.Screens.Status.RightPanelPage returnPage)
        {
            System.Threading.Timer previousTimer;
            lock (automaticRouteReturnLock)
            {
                previousTimer = automaticRouteReturnTimer;
                long generation = ++automaticRouteReturnGeneration;
                automaticRouteReturnPage = returnPage;
                automaticRouteReturnTimer = new System.Threading.Timer(
                    AutomaticRouteReturnTimerElapsed,
                    generation,
                    AutomaticRoutePageDisplayDuration,
                    System.Threading.Timeout.InfiniteTimeSpan);
            }

            previousTimer?.Dispose();
        }

        /// <summary>
        /// Bumping the generation invalidates a callback that has already started; disposing the
        /// timer alone would not stop one in flight.
        /// </summary>
        private void CancelAutomaticRouteReturn()
        {
            System.Threading.Timer timer;
            lock (automaticRouteReturnLock)
            {
                automaticRouteReturnGeneration++;
                automaticRouteReturnPage = null;
                timer = automaticRouteReturnTimer;
                automaticRouteReturnTimer = null;
            }

            timer?.Dispose();
        }

        /// <summary>
        /// A return is pending only while both a timer and a return page are set.
        /// </summary>
        private bool HasAutomaticRouteReturnPending()
        {
            lock (automaticRouteReturnLock)
            {
                return automaticRouteReturnTimer is not null
                    && automaticRouteReturnPage.HasValue;
            }
        }

        /// <summary>
        /// Runs on a timer thread with the generation captured at scheduling. The generation is
        /// rechecked under the lock inside the synchronised section, and the earlier page is
        /// restored only if the panel still shows the route page and that page is still available.
        /// In every case the pending return for this generation is then cleared.
        /// </summary>
        private void AutomaticRouteReturnTimerElapsed(object state)
        {
            if (state is not long generation || mediaUpdatesStopped)
            {
                return;
            }

            Display.ExecuteSynchronized(() =>
            {
                EliteG19s.Screens.Status.RightPanelPage? returnPage;
                lock (automaticRouteReturnLock)
                {
                    // A stale generation means the return was cancelled or rescheduled after this
                    // timer was created.
                    if (generation != automaticRouteReturnGeneration || !automaticRouteReturnPage.HasValue)
                    {
                        return;
                    }

                    returnPage = automaticRouteReturnPage;
                }

                if (!mediaUpdatesStopped
                    && rightPanelState?.SelectedPage == EliteG19s.Screens.Status.RightPanelPage.Route
                    && rightPanelState.IsPageAvailable(returnPage.Value)
                    && SelectRightPanelPageCore(returnPage.Value))
                {
                    ClearAutomaticRouteReturn(generation);
                }
                else
                {
                    ClearAutomaticRouteReturn(generation);
                }
            });
        }

        /// <summary>
        /// Clears only if no newer schedule or cancel happened since; a newer timer is left intact.
        /// </summary>
        private void ClearAutomaticRouteReturn(long generation)
        {
            System.Threading.Timer timer = null;
            lock (automaticRouteReturnLock)
            {
                if (generation != automaticRouteReturnGeneration)
                {
                    return;
                }
                automaticRouteReturnGeneration++;
                automaticRouteReturnPage = null;
                timer = automaticRouteReturnTimer;
                automaticRouteReturnTimer = null;
            }
            timer?.Dispose();
        }

        /// <summary>
        /// Applies a merged state to the card with the smallest change that fits: nothing when
        /// state and page list are unchanged, a layout recalculation on visibility change, scene
        /// removal when hidden, an in-place UpdateState when the selection is unchanged and the
        /// selected page scene can be kept, or otherwise a new scene. Runs inside the synchronised
        /// section.
        /// </summary>
        private void ReplaceRightPanelStateCore(
            EliteG19s.Screens.Status.LargeStatusRightPanelState nextState)
        {
            if (nextState == null)
            {
                return;
            }

            // GPS promotion happens before every comparison, so the promoted selection is what
            // gets stored and shown.
            nextState = PromoteGpsPageOnAvailabilityTransition(
                rightPanelState,
                nextState);
            // Any state that ends off the route page cancels a pending return, since there is then
            // nothing to return from.
            if (HasAutomaticRouteReturnPending()
                && nextState.SelectedPage != EliteG19s.Screens.Status.RightPanelPage.Route)
            {
                CancelAutomaticRouteReturn();
            }

            var currentScene = GetRightPanelScene();
            // The scene's navigation list is compared with the state's available pages separately,
            // and a difference there forces an update even when the states compare equal.
            bool availablePagesChanged = currentScene is null
                || !currentScene.NavigationPages.SequenceEqual(nextState.AvailablePages);
            // Evaluated before rightPanelState is overwritten: true when the media page is shown
            // and the media differs without changing displayed content; such a change still
            // requests a redraw after the in-place update.
            var fullMediaUpdate = currentScene?.SelectedPage
                    == EliteG19s.Screens.Status.RightPanelPage.Media
                && rightPanelState?.Media.DisplayContentEquals(nextState.Media) == true
                && !rightPanelState.Media.Equals(nextState.Media);
            if (nextState.Equals(rightPanelState) && !availablePagesChanged)
            {
                return;
            }

            var previousState = rightPanelState;
            var visibilityChanged = nextState.IsVisible != (previousState?.IsVisible ?? false);
            var selectedPageChanged = currentScene?.SelectedPage
                != nextState.SelectedPage;
            var canMutateSelectedPageScene = currentScene != null
                && EliteG19s.Screens.Status.LargeStatusRightPanelState.CanPreserveSelectedPageScene(
                    previousState,
                    nextState);
            var replaceSelectedPageScene = !canMutateSelectedPageScene;

            // Stored before the card checks, so the state stays current even when the card is
            // unavailable.
            rightPanelState = nextState;
            var card = rightPanelLayoutCard?.Card;
            // Visibility changes resize the middle row before any scene work.
            if (visibilityChanged && rightPanelLayoutCard != null)
            {
                rightPanelLayoutCard.IsVisible = nextState.IsVisible;
                RecalculateLayout(true);
            }

            if (!Display.IsAvailable || card == null || card.IsDisposed)
            {
                return;
            }

            if (!nextState.IsVisible)
            {
                // Hiding removes the scene; showing again later builds a new one because
                // GetRightPanelScene then returns null.
                card.ReplaceScene(GetRightPanelScene(), null);
                return;
            }

            // In-place path: the same page stays selected and its scene may be preserved.
            if (currentScene != null && !selectedPageChanged && !replaceSelectedPageScene)
            {
                currentScene.UpdateState(nextState, orreryModelResolver);
                if (fullMediaUpdate)
                {
                    Display.RequestRedraw();
                }
                return;
            }

            // The current scene is passed to the new scene only when its selected page scene may
            // be preserved; otherwise the new scene starts without it.
            var nextScene = new EliteG19s.Screens.Status.LargeStatusRightPanelScene(
                Display,
                nextState,
                canMutateSelectedPageScene ? currentScene : null,
                orreryModelResolver,
                flightVisualizationSource: flightVisualizationSource,
                showFlightVisualization: () => ScreenManager.Options.OrreryOptions.ShowFlightVisualization);
            // A visible state without a selection falls back to the route page's header.
            var selectedPage = nextState.SelectedPage ?? EliteG19s.Screens.Status.RightPanelPage.Route;
            card.SetHeader(new DisplayCardHeaderConfiguration(
                EliteG19s.Screens.Status.LargeStatusRightPanelScene.GetPageTitle(selectedPage),
                EliteG19s.Screens.Status.LargeStatusRightPanelScene.GetPageIcon(selectedPage),
                FontSize.Medium,
                EliteBrush.Orange));
            card.ReplaceScene(currentScene, nextScene);
        }

        /// <summary>
        /// Equality is checked before and again inside the synchronised section, so two captures of
        /// the same state do not swap scenes twice.
        /// </summary>
        private void ReplaceTopPanel(TopPanelState state)
        {
            if (state == null || state.Equals(topPanelState))
            {
                return;
            }

            Display.ExecuteSynchronized(() =>
            {
                var card = topPanelLayoutCard?.Card;
                if (!Display.IsAvailable || card == null || card.IsDisposed || state.Equals(topPanelState))
                {
                    return;
                }

                var nextScene = new EliteG19s.Screens.Status.TopPanelScene(Display, state);
                // The previous scene is replaced by reference, and the field then tracks the new
                // scene so the next swap targets it.
                card.ReplaceScene(topPanelScene, nextScene);
                topPanelScene = nextScene;
                topPanelState = state;
            });
        }

        /// <summary>
        /// Station info exists only when docked at a known station; otherwise the system card is
        /// shown.
        /// </summary>
        private void ReplaceLeftInfoPanel(StatusManager status)
        {
            var stationInfo = StationInfoState.Capture(status);
            if (stationInfo != null)
            {
                ReplaceStationInfo(stationInfo);
            }
            else
            {
                ReplaceSystemInfo(SystemInfoState.Capture(status));
            }
        }

        /// <summary>
        /// A null status falls back to the screen manager's. The state is captured inside the
        /// synchronised section, and unless forced, equal content with an existing scene skips the
        /// swap; a null marketPanelScene always leads to a new scene.
        /// </summary>
        private void ReplaceMarketPanel(StatusManager status, bool forceReplacement = false)
        {
            status ??= ScreenManager.StatusManager;

            Display.ExecuteSynchronized(() =>
            {
                var card = marketPanelLayoutCard?.Card;
                if (!Display.IsAvailable || card == null || card.IsDisposed)
                {
                    return;
                }

                var nextState = CaptureMarketPanelState(
                    status,
                    ScreenManager.MemoryManager?.Memory,
                    ScreenManager.MemoryManager?.CommodityAveragePrices ?? EmptyCommodityAveragePrices);
                if (!forceReplacement && MarketPanelStateContentEquals(nextState, marketPanelState) && marketPanelScene != null)
                {
                    return;
                }

                var nextScene = new EliteG19s.Screens.Status.LargeStatusMarketPanelScene(
                    Display,
                    nextState,
                    marketPanelScene);
                // The header is built from the new scene after construction, since the scene
                // receives the previous one and reports its own selected page.
                card.SetHeader(CreateMarketPanelHeader(nextScene.SelectedPage, nextScene.State));
                card.ReplaceScene(marketPanelScene, nextScene);
                marketPanelScene = nextScene;
                marketPanelState = nextScene.State;
            });
        }

        /// <summary>
        /// Compares context fields ordinally and the three opportunity lists element by element in
        /// order; AvailablePages and selection are not compared, since the page list is derived
        /// from those three lists. Null on either side compares unequal.
        /// </summary>
        private static bool MarketPanelStateContentEquals(
            EliteG19s.Screens.Status.LargeStatusMarketPanelState first,
            EliteG19s.Screens.Status.LargeStatusMarketPanelState second)
        {
            return first is not null
                && second is not null
                && first.ContextKind == second.ContextKind
                && string.Equals(first.ContextLabel, second.ContextLabel, StringComparison.Ordinal)
                && first.SystemId64 == second.SystemId64
                && string.Equals(first.SystemName, second.SystemName, StringComparison.Ordinal)
                && first.StationId == second.StationId
                && string.Equals(first.StationName, second.StationName, StringComparison.Ordinal)
                && first.CargoOpportunities.SequenceEqual(second.CargoOpportunities)
                && first.SellOpportunities.SequenceEqual(second.SellOpportunities)
                && first.BuyOpportunities.SequenceEqual(second.BuyOpportunities);
        }

        /// <summary>
        /// Skips when the state is equal and a station scene is already shown. After the swap the
        /// system pair is cleared, so the next system capture is not mistaken for unchanged.
        /// </summary>
        private void ReplaceStationInfo(StationInfoState state)
        {
            if (state == null || (state.Equals(stationInfoState) && stationInfoScene != null))
            {
                return;
            }

            Display.ExecuteSynchronized(() =>
            {
                var card = systemInfoLayoutCard?.Card;
                if (!Display.IsAvailable || card == null || card.IsDisposed || (state.Equals(stationInfoState) && stationInfoScene != null))
                {
                    return;
                }

                var rightPanelVisible = rightPanelState?.IsVisible ?? false;
                var nextScene = new EliteG19s.Screens.Status.StationInfoScene(
                    Display,
                    state,
                    rightPanelVisible);
                card.SetHeader(new DisplayCardHeaderConfiguration(
                    state.StationName,
                    FontAwesome.building,
                    FontSize.Medium,
                    EliteBrush.Orange,
                    10,
                    5,
                    3,
                    2));
                // Replaces whichever left scene is attached, system or station.
                card.ReplaceScene(leftInfoScene, nextScene);
                leftInfoScene = nextScene;
                systemInfoScene = null;
                systemInfoState = null;
                stationInfoScene = nextScene;
                stationInfoState = state;
            });
        }

        /// <summary>
        /// Mirror of ReplaceStationInfo: switches the left card to the system scene and header and
        /// clears the station pair.
        /// </summary>
        private void ReplaceSystemInfo(SystemInfoState state)
        {
            if (state == null || (state.Equals(systemInfoState) && systemInfoScene != null))
            {
                return;
            }

            Display.ExecuteSynchronized(() =>
            {
                var card = systemInfoLayoutCard?.Card;
                if (!Display.IsAvailable || card == null || card.IsDisposed || (state.Equals(systemInfoState) && systemInfoScene != null))
                {
                    return;
                }

                var rightPanelVisible = rightPanelState?.IsVisible ?? false;
                var nextScene = new EliteG19s.Screens.Status.SystemInfoScene(
                    Display,
                    state,
                    rightPanelVisible);
                card.SetHeader(new DisplayCardHeaderConfiguration(
                    Resources.LargeStatus_SystemInfoHeader,
                    EliteG19s.Screens.Status.LargeStatusInfoLayout.SystemHeaderIcon,
                    FontSize.Medium,
                    EliteBrush.Orange));
                card.ReplaceScene(leftInfoScene, nextScene);
                leftInfoScene = nextScene;
                systemInfoScene = nextScene;
                systemInfoState = state;
                stationInfoScene = null;
                stationInfoState = null;
            });
        }

        /// <summary>
        /// Assumes the right panel is visible, giving the half-width value.
        /// </summary>
        internal static float GetMiddleLeftCardWidth(Display display)
        {
            return GetMiddleLeftCardWidth(display, rightPanelVisible: true);
        }

        /// <summary>
        /// Pixel width of the middle-left card: half or full display width minus the shared margin
        /// on both sides. Example: if 50 percent of the width maps to 160 pixels and 1 percent to
        /// 3.2, the result is 160 - 6.4 = 153.6. A null display gives 0.
        /// </summary>
        internal static float GetMiddleLeftCardWidth(Display display, bool rightPanelVisible)
        {
            if (display == null)
            {
                return 0;
            }

            var middleCardPercent = rightPanelVisible ? 50f : 100f;
            var middleCardSharedMarginPixels = DisplayCard.PercentToPixels(SharedMarginPercent, display.Width);
            return DisplayCard.PercentToPixels(middleCardPercent, display.Width) - (2 * middleCardSharedMarginPixels);
        }

        /// <summary>
        /// Immutable rows for the system card; equality compares the flags and the rows in order,
        /// which lets ReplaceSystemInfo skip unchanged captures.
        /// </summary>
        internal sealed class SystemInfoState : IEquatable<SystemInfoState>
        {
            /// <summary>
            /// Journal signal keys looked up in each body's signal map when counting.
            /// </summary>
            private const string BiologicalSignal = "$SAA_SignalType_Biological;";
            private const string GeologicalSignal = "$SAA_SignalType_Geological;";

            internal SystemInfoState(bool isKnown, bool isPopulated, IReadOnlyList<SystemInfoRow> rows)
            {
                IsKnown = isKnown;
                IsPopulated = isPopulated;
                // Rows are copied into a read-only collection, so later changes to the caller's
                // list do not affect the state.
                Rows = new ReadOnlyCollection<SystemInfoRow>(rows?.ToArray() ?? Array.Empty<SystemInfoRow>());
            }

            public bool IsKnown { get; }

            public bool IsPopulated { get; }

            public IReadOnlyList<SystemInfoRow> Rows { get; }

            /// <summary>
            /// A missing current system gives the unknown rows. A system counts as populated if it
            /// has population, government, economy, security, any faction or any station; populated
            /// systems show government, economy, population, security, faction, power and stations,
            /// the others show bodies, planets, signals, stations and primary star.
            /// </summary>
            public static SystemInfoState Capture(StatusManager status)
            {
                // Language falls back from the status language to the resource culture to English.
                var language = status?.Language ?? Resources.Culture ?? CultureInfo.GetCultureInfo("en");
                var system = status?.CurrentSystem;
                if (system == null)
                {
                    return CreateUnknown(language);
                }

                // Null entries are removed; a null station list stays null and later shows as
                // unknown.
                var stations = system.GetAllStations()?.Where(station => station != null).ToList();
                var factions = system.Factions?.Where(faction => faction != null).ToList();
                var isPopulated = (system.Population ?? 0) > 0 ||
                    !string.IsNullOrWhiteSpace(system.Government) ||
                    !string.IsNullOrWhiteSpace(system.PrimaryEconomy) ||
                    !string.IsNullOrWhiteSpace(system.Security) ||
                    factions?.Count > 0 ||
                    stations?.Count > 0;

                return isPopulated ? CreatePopulated(system, factions, stations, language) : CreateUnpopulated(system, stations, language);
            }

            private static SystemInfoState CreateUnknown(CultureInfo language)
            {
                var unknown = Resources.LargeStatus_UnknownValue;
                return new SystemInfoState(false, false, new SystemInfoRow[]
                {
                    new(FontAwesome.legal, FormatSystemLabel(Resources.LargeStatus_GovernmentLabel, language), unknown),
                    new(FontAwesome.bar_chart_o, FormatSystemLabel(Resources.LargeStatus_EconomyLabel, language), unknown),
                    new(FontAwesome.group, FormatSystemLabel(Resources.LargeStatus_PopulationLabel, language), unknown),
                    new(FontAwesome.shield, FormatSystemLabel(Resources.LargeStatus_SecurityLabel, language), unknown),
                    new(FontAwesome.bar_chart_o, FormatSystemLabel(Resources.LargeStatus_FactionLabel, language), unknown),
                    new(FontAwesome.power_off, FormatSystemLabel(Resources.LargeStatus_PowerLabel, language), unknown),
                    new(FontAwesome.building, FormatSystemLabel(Resources.LargeStatus_StationsLabel, language), unknown)
                });
            }

            private static SystemInfoState CreatePopulated(
                StarSystem system,
                List<Faction> factions,
                List<Station> stations,
                CultureInfo language)
            {
                // The declared controlling faction wins; otherwise the faction with the highest
                // influence, treating missing influence as 0.
                var controllingFaction = system.ControllingFaction ?? factions?.OrderByDescending(faction => faction.Influence ?? 0).FirstOrDefault();
                var factionInfluence = controllingFaction?.Influence.HasValue == true
                    ? controllingFaction.Influence.Value.ToString("P0", language)
                    : Resources.LargeStatus_UnknownValue;
                var factionName = ValueOrUnknown(controllingFaction?.Name);
                // Name and influence are combined through the resource format when both exist, the
                // influence alone is shown when the name is blank, else the name or the unknown
                // text. Influence uses the P0 percent format, so 0.4567 rounds to 46 percent.
                if (controllingFaction != null)
                {
                    if (controllingFaction.Influence.HasValue && !string.IsNullOrWhiteSpace(controllingFaction.Name))
                    {
                        factionName = string.Format(language, Resources.LargeStatus_FactionInfluenceFormat, factionName, factionInfluence);
                    }
                    else if (string.IsNullOrWhiteSpace(controllingFaction.Name))
                    {
                        factionName = factionInfluence;
                    }
                }

                return new SystemInfoState(true, true, new SystemInfoRow[]
                {
                    new(
                        FontAwesome.legal,
                        FormatSystemLabel(Resources.LargeStatus_GovernmentLabel, language),
                        FormatTitleCase(ValueOrUnknown(Speech.TranslateGovernment(system.Government, language)))),
                    new(
                        FontAwesome.bar_chart_o,
                        FormatSystemLabel(Resources.LargeStatus_EconomyLabel, language),
                        FormatTitleCase(ValueOrUnknown(Speech.FormatEconomy(system.PrimaryEconomy, system.SecondaryEconomy, language)))),
                    new(
                        FontAwesome.group,
                        FormatSystemLabel(Resources.LargeStatus_PopulationLabel, language),
                        system.Population is > 0 ? Speech.FormatCompactPopulation(system.Population.Value, language) : Resources.LargeStatus_UnknownValue),
                    new(
                        FontAwesome.shield,
                        FormatSystemLabel(Resources.LargeStatus_SecurityLabel, language),
                        ValueOrUnknown(FormatSecurity(system.Security, language))),
                    new(
                        FontAwesome.bar_chart_o,
                        FormatSystemLabel(Resources.LargeStatus_FactionLabel, language),
                        factionName),
                    new(
                        FontAwesome.power_off,
                        FormatSystemLabel(Resources.LargeStatus_PowerLabel, language),
                        ValueOrUnknown(system.ControllingPower)),
                    new(
                        FontAwesome.building,
                        FormatSystemLabel(Resources.LargeStatus_StationsLabel, language),
                        FormatStationCount(stations, language))
                });
            }

            private static SystemInfoState CreateUnpopulated(
                StarSystem system,
                List<Station> stations,
                CultureInfo language)
            {
                var bodies = system.Bodies;
                // The declared body count wins over the number of loaded bodies, while planets are
                // counted from loaded bodies only.
                var bodyCount = system.BodyCount ?? bodies?.Count;
                var planetCount = bodies?.Count(body => body?.IsPlanet == true);
                // Primary star: the body flagged as main star, else the first star; its subtype,
                // or spectral class when absent, is translated.
                var primaryBody = bodies?.FirstOrDefault(body => body?.MainStar == true && body.IsStar)
                    ?? bodies?.FirstOrDefault(body => body?.IsStar == true);
                return new SystemInfoState(true, false, new SystemInfoRow[]
                {
                    new(FontAwesome.globe, FormatSystemLabel(Resources.LargeStatus_StellarBodiesLabel, language), FormatCount(bodyCount, language)),
                    new(FontAwesome.globe, FormatSystemLabel(Resources.LargeStatus_PlanetsLabel, language), FormatCount(planetCount, language)),
                    new(FontAwesome.leaf, FormatSystemLabel(Resources.LargeStatus_BioSignalsLabel, language), FormatCount(CountSignals(system, BiologicalSignal), language)),
                    new(FontAwesome.flask, FormatSystemLabel(Resources.LargeStatus_GeoSignalsLabel, language), FormatCount(CountSignals(system, GeologicalSignal), language)),
                    new(FontAwesome.building, FormatSystemLabel(Resources.LargeStatus_StationsLabel, language), FormatStationCount(stations, language)),
                    new(FontAwesome.star, FormatSystemLabel(Resources.LargeStatus_PrimaryStarLabel, language), ValueOrUnknown(Speech.TranslateStarType(
                            primaryBody?.SubType ?? primaryBody?.SpectralClass,
                            Speech.StarType.Body,
                            language)))
                });
            }

            /// <summary>
            /// Sums signal counts for one key across all bodies, skipping bodies without a map or
            /// the key; no bodies gives 0, which shows as 0 rather than unknown.
            /// </summary>
            private static long CountSignals(StarSystem system, string signalType)
            {
                long count = 0;
                if (system?.Bodies == null)
                {
                    return count;
                }

                foreach (var body in system.Bodies)
                {
                    if (body?.Signals?.SignalsMap != null
                        && body.Signals.SignalsMap.TryGetValue(signalType, out var value))
                    {
                        count += value;
                    }
                }

                return count;
            }

            /// <summary>
            /// A null count shows the unknown text; numbers use the language's group separators.
            /// </summary>
            private static string FormatCount(long? value, CultureInfo language)
            {
                return value?.ToString("N0", language) ?? Resources.LargeStatus_UnknownValue;
            }

            /// <summary>
            /// A null station list means unknown; otherwise the count, with the nearest known
            /// arrival distance appended when it is above 0. Example: distances 1200 and 350 give
            /// count 2 with 350; with no distances FirstOrDefault gives 0 and only the count is
            /// shown.
            /// </summary>
            private static string FormatStationCount(List<Station> stations, CultureInfo language)
            {
                if (stations == null)
                {
                    return Resources.LargeStatus_UnknownValue;
                }

                var count = stations.Count.ToString("N0", language);
                var nearestDistance = stations.Where(station => station.DistanceToArrival.HasValue).Select(station => station.DistanceToArrival.Value).OrderBy(distance => distance).FirstOrDefault();
                return nearestDistance > 0 ? string.Format(language, Resources.LargeStatus_StationCountDistanceFormat, count, nearestDistance.ToString("N0", language)) : count;
            }

            /// <summary>
            /// Labels are upper-cased in the display language, invariant when none; null becomes
            /// empty.
            /// </summary>
            private static string FormatSystemLabel(string value, CultureInfo language)
            {
                return (value ?? string.Empty).ToUpper(language ?? CultureInfo.InvariantCulture);
            }

            private static string ValueOrUnknown(string value)
            {
                return string.IsNullOrWhiteSpace(value) ? Resources.LargeStatus_UnknownValue : value;
            }

            /// <summary>
            /// Ordinal, element-wise row comparison in order.
            /// </summary>
            public bool Equals(SystemInfoState other)
            {
                if (other == null || IsKnown != other.IsKnown || IsPopulated != other.IsPopulated || Rows.Count != other.Rows.Count)
                {
                    return false;
                }

                for (var index = 0; index < Rows.Count; index++)
                {
                    if (!Rows[index].Equals(other.Rows[index]))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// One label/value line with optional icons, tooltips and an overflow count; null text
        /// becomes empty and null lists become empty collections, so equality never sees null.
        /// </summary>
        internal sealed class SystemInfoRow : IEquatable<SystemInfoRow>
        {
            public SystemInfoRow(
                FontAwesome icon,
                string label,
                string value,
                IReadOnlyList<IconType> valueIcons = null,
                string valueIconText = null,
                IReadOnlyList<string> valueIconTooltips = null,
                int valueIconRemainingCount = 0,
                string valueIconRemainingFormat = null)
            {
                Icon = icon;
                Label = label ?? string.Empty;
                Value = value ?? string.Empty;
                ValueIcons = new ReadOnlyCollection<IconType>(valueIcons?.ToArray() ?? Array.Empty<IconType>());
                ValueIconText = valueIconText ?? string.Empty;
                ValueIconTooltips = new ReadOnlyCollection<string>(valueIconTooltips?.ToArray() ?? Array.Empty<string>());
                // Negative remaining counts clamp to 0.
                ValueIconRemainingCount = Math.Max(0, valueIconRemainingCount);
                ValueIconRemainingFormat = valueIconRemainingFormat ?? string.Empty;
            }

            public FontAwesome Icon { get; }

            public string Label { get; }

            public string Value { get; }

            public IReadOnlyList<IconType> ValueIcons { get; }

            public string ValueIconText { get; }

            public IReadOnlyList<string> ValueIconTooltips { get; }

            public int ValueIconRemainingCount { get; }

            public string ValueIconRemainingFormat { get; }

            /// <summary>
            /// Compares every field ordinally, icon and tooltip lists in order.
            /// </summary>
            public bool Equals(SystemInfoRow other)
            {
                return other != null
                    && Icon == other.Icon
                    && string.Equals(Label, other.Label, StringComparison.Ordinal)
                    && string.Equals(Value, other.Value, StringComparison.Ordinal)
                    && string.Equals(ValueIconText, other.ValueIconText, StringComparison.Ordinal)
                    && string.Equals(
                        ValueIconRemainingFormat,
                        other.ValueIconRemainingFormat,
                        StringComparison.Ordinal)
                    && ValueIconRemainingCount == other.ValueIconRemainingCount
                    && ValueIcons.SequenceEqual(other.ValueIcons)
                    && ValueIconTooltips.SequenceEqual(other.ValueIconTooltips);
            }
        }

        /// <summary>
        /// Rows for the docked station card; a blank station name falls back to the unknown-station
        /// text.
        /// </summary>
        internal sealed class StationInfoState : IEquatable<StationInfoState>
        {
            internal StationInfoState(IconType stationIconType, string stationName, IReadOnlyList<SystemInfoRow> rows)
            {
                StationIconType = stationIconType;
                StationName = string.IsNullOrWhiteSpace(stationName) ? Resources.LargeStatus_UnknownStation : stationName;
                Rows = new ReadOnlyCollection<SystemInfoRow>(rows?.ToArray() ?? Array.Empty<SystemInfoRow>());
            }

            public IconType StationIconType { get; }

            public string StationName { get; }

            public IReadOnlyList<SystemInfoRow> Rows { get; }

            /// <summary>
            /// Returns null unless docked at a known closest station, which callers use to choose
            /// between station and system cards. The secondary economy is the first economy key
            /// that differs from the primary, ignoring case. Services appear as text and as icons,
            /// and the count of services without an icon feeds the additional-count format.
            /// </summary>
            public static StationInfoState Capture(StatusManager status)
            {
                if (status?.IsDocked != true || status.ClosestStation == null)
                {
                    return null;
                }

                var station = status.ClosestStation;
                var language = status.Language ?? Resources.Culture ?? CultureInfo.GetCultureInfo("en");
                var secondaryEconomy = station.Economies?.Keys.FirstOrDefault(economy =>
                    !string.Equals(economy, station.PrimaryEconomy, StringComparison.OrdinalIgnoreCase));
                var serviceEntries = StationServiceCatalog.GetServices(station);
                var iconEntries = StationServiceCatalog.GetIconEntries(serviceEntries);
                var serviceIcons = iconEntries.Select(service => service.IconType).ToArray();
                var serviceTooltips = iconEntries.Select(service => service.Tooltip).ToArray();
                // Services beyond the icon entries are counted, never negative. Example: 9
                // services with 6 icons gives 3.
                var remainingServiceCount = Math.Max(0, serviceEntries.Count - serviceIcons.Length);
                var serviceRemainingFormat = remainingServiceCount > 0
                    ? string.Format(language, Resources.LargeStatus_AdditionalCountFormat, remainingServiceCount)
                    : string.Empty;
                // DisplayName is preferred over Name.
                return new StationInfoState(
                    StatusIconResolver.GetStationIconType(station),
                    station.DisplayName ?? station.Name,
                    new SystemInfoRow[]
                    {
                        new(
                            FontAwesome.building,
                            Resources.LargeStatus_StationTypeLabel,
                            FormatTitleCase(ValueOrUnknown(station.Type))),
                        new(
                            FontAwesome.flag,
                            Resources.LargeStatus_StationAllegianceLabel,
                            FormatAllegiance(ValueOrUnknown(station.Allegiance))),
                        new(
                            FontAwesome.legal,
                            Resources.LargeStatus_GovernmentLabel,
                            FormatTitleCase(ValueOrUnknown(Speech.TranslateGovernment(station.Government, language)))),
                        new(
                            FontAwesome.bar_chart_o,
                            Resources.LargeStatus_EconomyLabel,
                            FormatTitleCase(ValueOrUnknown(Speech.FormatEconomy(station.PrimaryEconomy, secondaryEconomy, language)))),
                        new(
                            FontAwesome.group,
                            Resources.LargeStatus_FactionLabel,
                            ValueOrUnknown(station.ControllingFaction)),
                        new(
                            FontAwesome.road,
                            Resources.LargeStatus_StationDistanceLabel,
                            FormatDistance(station.DistanceToArrival, language)),
                        new(
                            FontAwesome.gears,
                            Resources.LargeStatus_StationServicesLabel,
                            FormatServices(serviceEntries, language),
                            serviceIcons,
                            serviceRemainingFormat,
                            serviceTooltips,
                            remainingServiceCount,
                            Resources.LargeStatus_AdditionalCountFormat),
                        new(
                            FontAwesome.shopping_cart,
                            Resources.LargeStatus_StationMarketLabel,
                            FormatMarket(station, language))
                    });
            }

            private static string ValueOrUnknown(string value)
            {
                return string.IsNullOrWhiteSpace(value) ? Resources.LargeStatus_UnknownValue : value;
            }

            /// <summary>
            /// Distance is shown with no decimals and group separators; a missing distance shows
            /// the unknown text.
            /// </summary>
            private static string FormatDistance(double? distance, CultureInfo language)
            {
                return distance.HasValue
                    ? string.Format(language, Resources.LargeStatus_LightSecondsFormat, distance.Value.ToString("N0", language))
                    : Resources.LargeStatus_UnknownValue;
            }
            /// <summary>
            /// Fits the joined names into 32 characters: a list that fits is returned whole;
            /// otherwise names are added while running length plus 5 stays within 32, and the rest
            /// are reported as a count through the overflow format. Example, separator length 2,
            /// names of 10, 12 and 9: joined 35; second gives 10+2+12+5=29, kept; third gives
            /// 22+4+9+5=40, stop; one remains.
            /// </summary>
            private static string FormatServices(IReadOnlyList<StationServiceEntry> services, CultureInfo language)
            {
                if (services == null || services.Count == 0)
                {
                    return Resources.LargeStatus_UnknownValue;
                }

                var displayNames = services.Select(service => FormatTitleCase(service.Name)).ToList();
                var separator = Resources.LargeStatus_ServiceSeparator;
                var value = string.Join(separator, displayNames);
                const int stationServicesMaxWidthChars = 32;
                if (value.Length <= stationServicesMaxWidthChars)
                {
                    return value;
                }

                var fittedServices = new List<string>();
                foreach (var service in displayNames)
                {
                    var nextValueLength = fittedServices.Sum(item => item.Length)
                        + (fittedServices.Count * separator.Length)
                        + service.Length;
                    // The first service is always kept, even when it alone exceeds the limit.
                    if (fittedServices.Count > 0 && nextValueLength + 5 > stationServicesMaxWidthChars)
                    {
                        break;
                    }

                    fittedServices.Add(service);
                }

                return string.Format(
                    language,
                    Resources.LargeStatus_ServiceOverflowFormat,
                    string.Join(separator, fittedServices),
                    displayNames.Count - fittedServices.Count);
            }

            /// <summary>
            /// Shows the commodity count when the market lists any; otherwise a generic available
            /// text if the station has a Market service or a market object, else unknown.
            /// </summary>
            private static string FormatMarket(Station station, CultureInfo language)
            {
                var commodityCount = station.Market?.Commodities?.Count;
                if (commodityCount > 0)
                {
                    return string.Format(language, Resources.LargeStatus_MarketAvailableCountFormat, commodityCount.Value.ToString("N0", language));
                }

                return station.HasService("Market") || station.Market != null
                    ? Resources.LargeStatus_MarketAvailableFormat
                    : Resources.LargeStatus_UnknownValue;
            }

            /// <summary>
            /// Icon type, name and rows are compared ordinally and in order.
            /// </summary>
            public bool Equals(StationInfoState other)
            {
                if (other == null || StationIconType != other.StationIconType || !string.Equals(StationName, other.StationName, StringComparison.Ordinal) || Rows.Count != other.Rows.Count)
                {
                    return false;
                }

                for (var index = 0; index < Rows.Count; index++)
                {
                    if (!Rows[index].Equals(other.Rows[index]))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Pairs one route snapshot with the top state derived from it; a null route is replaced by
        /// Empty.
        /// </summary>
        internal readonly struct NavigationRouteProjection
        {
            internal NavigationRouteProjection(
                NavigationRouteSnapshot route,
                TopPanelState topPanel)
            {
                Route = route ?? NavigationRouteSnapshot.Empty;
                TopPanel = topPanel;
            }

            internal NavigationRouteSnapshot Route { get; }

            internal TopPanelState TopPanel { get; }
        }

        /// <summary>
        /// Top line content: blank names fall back to resource texts, route names are trimmed, and
        /// refuel jumps are clamped to 0 or more.
        /// </summary>
        internal sealed class TopPanelState : IEquatable<TopPanelState>
        {
            public TopPanelState(string systemName, string allegiance, bool hasRoute, string nextSystem, string destination, bool showRefuel, int refuelJumps)
            {
                SystemName = string.IsNullOrWhiteSpace(systemName) ? Resources.LargeStatus_UnknownSystem : systemName;
                Allegiance = allegiance ?? string.Empty;
                HasRoute = hasRoute;
                NextSystem = string.IsNullOrWhiteSpace(nextSystem) ? Resources.LargeStatus_NextSystem : nextSystem.Trim();
                Destination = string.IsNullOrWhiteSpace(destination) ? Resources.LargeStatus_DestinationFallback : destination.Trim();
                ShowRefuel = showRefuel;
                RefuelJumps = Math.Max(0, refuelJumps);
            }

            public string SystemName { get; }

            public string Allegiance { get; }

            public bool HasRoute { get; }

            public string NextSystem { get; }

            public string Destination { get; }

            public bool ShowRefuel { get; }

            public int RefuelJumps { get; }

            /// <summary>
            /// A null status yields a fallback state with no route. Refuel shows only when the
            /// route needs fuel, has a refuel stop and that stop is not the destination; the jump
            /// count is 0 whenever refuel is hidden. Example: a stop 3 jumps away, not at the
            /// destination, gives ShowRefuel true and 3.
            /// </summary>
            public static TopPanelState Capture(StatusManager status, NavigationRouteSnapshot route = null)
            {
                if (status == null)
                {
                    return new TopPanelState(null, null, false, null, null, false, 0);
                }

                route = route ?? NavigationRouteSnapshot.Capture(status);
                var showRefuel = route.NeedsRefuel && route.RefuelStop.HasValue && !route.RefuelStop.Value.IsAtDestination;

                return new TopPanelState(
                    status.CurrentSystem?.Name,
                    status.CurrentSystem?.Allegiance,
                    route.IsAvailable,
                    route.NextTarget,
                    route.Destination,
                    showRefuel,
                    showRefuel ? route.RefuelStop.Value.JumpsAway : 0);
            }

            /// <summary>
            /// Compares every field ordinally; ReplaceTopPanel uses it to skip redundant scene
            /// swaps.
            /// </summary>
            public bool Equals(TopPanelState other)
            {
                return other != null &&
                    string.Equals(SystemName, other.SystemName, StringComparison.Ordinal) &&
                    string.Equals(Allegiance, other.Allegiance, StringComparison.Ordinal) &&
                    HasRoute == other.HasRoute &&
                    string.Equals(NextSystem, other.NextSystem, StringComparison.Ordinal) &&
                    string.Equals(Destination, other.Destination, StringComparison.Ordinal) &&
                    ShowRefuel == other.ShowRefuel &&
                    RefuelJumps == other.RefuelJumps;
            }
        }
    }
}
