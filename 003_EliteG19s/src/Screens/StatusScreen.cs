/*
 * Drives a status display that shows a pulsing title banner when no star system is known, a system
 * view (name, info, then stations and commodity prices or bodies), or a docked station view (name
 * and station prices). Three StatusManager events feed it, and each handler does its work through
 * Display.ExecuteSynchronized and under updateLock before rebuilding or updating the screen's
 * animation list. HandleResize sizes the banner, builds its colour ramp and rebuilds the current
 * view. The nav-route and exobiology animations, made only for displays taller than 270, live in
 * fields and are added back after a system rebuild clears the list. Cached station names let
 * position updates skip refreshing when the station list is unchanged.
 */
using EDDBInfo.Models;
using Spansh = EDDBInfo.Models.Spansh;
using EliteG19s.Fonts;
using EliteG19s.Screens.Status;
using EliteG19s.Utilities;
using Newtonsoft.Json;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EliteG19s.Screens
{
    public class StatusScreen : RegularScreen
    {
        public const string NAME = "Status";

        /// <summary>
        /// Height of one MediumLarge Sintony line, measured in HandleResize; the banner's starting
        /// size and its shrink step are both Display.Height divided by this value, times a factor.
        /// </summary>
        private float singleLineHeight;
        private DisplayText bannerText;
        /// <summary>
        /// Top-left corner that centres the banner on the display.
        /// </summary>
        Vector2 bannerPosition;
        /// <summary>
        /// Length of one colour step of the banner pulse, in the units returned by ToAppTicks.
        /// </summary>
        long stepDuration;
        private const int bannerPulseSteps = 20;
        /// <summary>
        /// One brush per pulse step, rebuilt by PrepareGradient; DrawScreen walks the array forward
        /// and then backward.
        /// </summary>
        private readonly Brush[] bannerPulseGradient = new Brush[bannerPulseSteps];

        public Spansh.StarSystem CurrentSystem { get; set; }

        public Spansh.Station CurrentStation { get; set; }

        /// <summary>
        /// The station price animation owned by this screen; only ReplaceStationPricesAnimation
        /// creates or releases it.
        /// </summary>
        private StationPricesInfoAnimation pricesAnimation;

        public NavRouteInfoAnimation NavRouteAnimation { get; private set; }

        private ExobiologyInfoAnimation _exobiologyAnimation;
        /// <summary>
        /// Display names of the stations last shown for CurrentSystem, in order; position updates
        /// compare against it to decide whether the station animation needs refreshing. An empty
        /// list means the system was shown with bodies instead.
        /// </summary>
        private List<string> _displayedTopLevelStationNames;

        /// <summary>
        /// Serialises the three event handlers and HandleResize, which all replace the animation
        /// list and the current system and station.
        /// </summary>
        private readonly object updateLock = new();

        public StatusScreen(Display display)
            : base(NAME, display)
        {
            // These handlers are removed again in StopScreen.
            ScreenManager.StatusManager.OnPositionUpdated += StatusManager_OnPositionUpdated;
            ScreenManager.StatusManager.OnStationPricesUpdated += StatusManager_OnStationPricesUpdated;
            ScreenManager.StatusManager.OnMarketUpdate += StatusManager_OnMarketUpdate;
            // Builds the banner, the gradient and the current view at once, so the screen can draw
            // before any event arrives.
            HandleResize();
        }

        public override void HandleResize()
        {
            // The long-lived animations are stopped and dropped so they are recreated below for
            // the new display size.
            ClearAnimations();
            if (NavRouteAnimation != null)
            {
                NavRouteAnimation.StopRunning();
                NavRouteAnimation = null;
            }
            if (_exobiologyAnimation != null)
            {
                _exobiologyAnimation.StopRunning();
                _exobiologyAnimation = null;
            }

            float pointSize;

            // Measuring "Gg", which has both an ascender and a descender, gives the height of a
            // full line.
            using (var singleLineText = Display.CreateText(EliteFont.Sintony, FontSize.MediumLarge, "Gg"))
            {
                singleLineHeight = singleLineText.Metrics.Height;
            }

            // The starting point size is six units of height divided by line height. Example: a
            // 240-high display with a 30-high line gives a unit of 8 and a start of 48.
            pointSize = Display.Height / singleLineHeight * 6f;

            // Shrinks the banner one unit at a time until it fits the width. The size is lowered
            // after each text is created, so the loop tests the text it just made. With the
            // example above it tries 48, 40, 32 and so on, and stops once the width fits or the
            // size falls to 1 or below, keeping the last text.
            do
            {
                try
                {
                    // The previous banner is released before a new one replaces it, and any error
                    // from disposing is ignored.
                    bannerText?.Dispose();
                }
                catch
                {
                }
                bannerText = Display.CreateText(EliteFont.EuroCaps, pointSize, "Elite G19s");
                pointSize -= Display.Height / singleLineHeight;
            } while (pointSize > 1f && bannerText.Metrics.Width > Display.Width);

            bannerPosition = new Vector2((Display.Width - bannerText.Metrics.Width) / 2f, (Display.Height - bannerText.Metrics.Height) / 2f);

            PrepareGradient(EliteColors.Yellow, EliteColors.Orange);

            // At 200 ms per step, 20 steps up and 20 down make an 8 s pulse cycle.
            stepDuration = TimeSpan.FromMilliseconds(200).ToAppTicks();

            lock (updateLock)
            {
                // When docked at a known station, the station view is rebuilt. Otherwise the
                // system view is rebuilt, forced so that the same system is drawn again at the new
                // size.
                if (ScreenManager.StatusManager.IsDocked && ScreenManager.StatusManager.ClosestStation != null)
                {
                    CurrentSystem = ScreenManager.StatusManager.CurrentSystem;
                    CreateStationAnimations(ScreenManager.StatusManager.ClosestStation, CancellationToken.None);
                }
                else
                {
                    UpdateSystem(ScreenManager.StatusManager.CurrentSystem, true);
                }

                // This only creates the animation when the rebuild above did not, for example when
                // there is no current system or when the station view was built.
                if (Display.Height > 270 && NavRouteAnimation == null)
                {
                    NavRouteAnimation = new NavRouteInfoAnimation(Display);
                    AddAnimation(NavRouteAnimation);
                    NavRouteAnimation.Start();
                }

                if (Display.Height > 270 && _exobiologyAnimation == null)
                {
                    _exobiologyAnimation = new ExobiologyInfoAnimation(Display);
                    AddAnimation(_exobiologyAnimation);
                    _exobiologyAnimation.Start();
                }
            }
        }

        protected override object CreateDefaultOptions()
        {
            return null;
        }

        /// <summary>
        /// Station price events only change the screen when they concern the station currently
        /// shown.
        /// </summary>
        private void StatusManager_OnStationPricesUpdated(object sender, StationPricesUpdatedEventArgs e)
        {
            Display.ExecuteSynchronized(() =>
            {
                if (!Display.IsAvailable)
                {
                    return;
                }

                lock (updateLock)
                {
                    // The stations are compared with Equals here, unlike the reference check in
                    // the position handler.
                    if (e?.Station == null || CurrentStation == null || !CurrentStation.Equals(e.Station))
                    {
                        return;
                    }

                    ApplyStationPricesUpdate(e.Station);
                }
            });
        }

        private void StatusManager_OnMarketUpdate(object sender, MarketUpdateEventArgs e)
        {
            // Cargo-only market changes are dropped before any work is queued.
            if (e?.IsCargoUpdate ?? false)
            {
                return;
            }

            Display.ExecuteSynchronized(() =>
            {
                if (!Display.IsAvailable)
                {
                    return;
                }

                lock (updateLock)
                {
                    if (e?.StarSystem == null)
                    {
                        return;
                    }

                    // While docked with a station view, prices arrive through the station price
                    // event instead.
                    if (CurrentStation != null && ScreenManager.StatusManager.IsDocked)
                    {
                        return;
                    }

                    // For the same system with a price animation already on screen, prices refresh
                    // in place. Anything else rebuilds the view, and a forced rebuild of the same
                    // system skips the faction zoom.
                    if (ShouldRefreshCommodityPricesInPlace(
                            e.StarSystem.Equals(CurrentSystem),
                            FindAnimation<CommodityPriceAnimation>().Any()))
                    {
                        UpdatePrices(e.StarSystem);
                    }
                    else
                    {
                        // Rebuild the system view from the new state.
                        UpdateSystem(e.StarSystem, forceUpdate: true);
                    }
                }
            });
        }

        public override void StopScreen()
        {
            ScreenManager.StatusManager.OnPositionUpdated -= StatusManager_OnPositionUpdated;
            ScreenManager.StatusManager.OnStationPricesUpdated -= StatusManager_OnStationPricesUpdated;
            ScreenManager.StatusManager.OnMarketUpdate -= StatusManager_OnMarketUpdate;
            base.StopScreen();
        }

        /// <summary>
        /// Only the banner is drawn here; the animations added to the screen draw the system and
        /// station views.
        /// </summary>
        protected override void DrawScreen(Vector2 startPosition, long ticks)
        {
            if (CurrentSystem == null)
            {
                // A triangle wave over 40 steps: ramps 0–19 map straight to the index, and ramps
                // 20–39 count back down. Example: ramp 25 gives index 39 − 25 = 14, and ramp 39
                // gives 0.
                var ramp = (int)(ticks / stepDuration % (bannerPulseSteps * 2));
                var idx = ramp < bannerPulseSteps ? ramp : (bannerPulseSteps * 2 - ramp - 1);
                bannerText.Draw(bannerPosition, bannerPulseGradient[idx]);
            }
         }

        private void PrepareGradient(Vector4 start, Vector4 end)
        {
            try
            {
                // Brushes from a previous resize are released first, and errors are ignored.
                foreach (var b in bannerPulseGradient)
                {
                    b?.Dispose();
                }
            }
            catch
            {
            }
            for (var g = 0; g < bannerPulseSteps; g++)
            {
                // Each step mixes the two colours. A gradient value of 0 yields the end colour and
                // 1 yields the start colour, with alpha fixed at 255.
                var gradient = EasingFunctions.LinearTween(g, 0f, 1f, bannerPulseSteps);
                var r = ((start.X - end.X) * gradient) + end.X;
                var gg = ((start.Y - end.Y) * gradient) + end.Y;
                var b = ((start.Z - end.Z) * gradient) + end.Z;
                var color = new Vector4(r, gg, b, 255f);
                bannerPulseGradient[g] = Display.CreateBrush(color);
            }
        }

        private void StatusManager_OnPositionUpdated(object sender, PositionUpdatedEventArgs e)
        {
            Display.ExecuteSynchronized(() =>
            {
                if (!Display.IsAvailable)
                {
                    return;
                }

                lock (updateLock)
                {
                    // Cancellation is checked between stages so a superseded update stops partway,
                    // and each return ends the whole handler.
                    if (e.CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Rebuilds on an undocked system change, or when nothing is showing for a
                    // known system. The same system is skipped unless the screen is empty.
                    if ((e.IsSystemChange && !e.IsDocked) || AnimationCount == 0 && CurrentSystem != null)
                    {
                        // Forcing only when nothing is shown means an empty screen for the same
                        // system gets rebuilt. A real system change rebuilds anyway because the
                        // system differs.
                        UpdateSystem(e.StarSystem, forceUpdate: AnimationCount == 0);
                    }

                    if (e.CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (!e.IsDocked)
                    {
                        //Recalculate StarSystemAnimations with Stations
                        if (e.StarSystem?.Equals(CurrentSystem) == true)
                        {
                            // The comparison is order-sensitive: ["A","B"] against a cached
                            // ["B","A"] counts as a change.
                            var stations = e.StarSystem?.GetAllStations() ?? Array.Empty<Spansh.Station>();
                            var names = stations.Select(s => s.DisplayName).ToList();
                            var changed = _displayedTopLevelStationNames == null
                                          || !names.SequenceEqual(_displayedTopLevelStationNames);
                            if (changed)
                            {
                                UpdateSystemStationsAnimation(stations);
                            }
                        }
                    }

                    if (e.IsJustDocked && e.Station != null)
                    {
                        //Station Animation
                        CurrentSystem = e.Station.System ?? e.StarSystem;
                        CreateStationAnimations(e.Station, e.CancellationToken);
                    }

                    if (e.CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (e.IsDocked && !e.IsJustDocked)
                    {
                        // This uses reference equality, so an equal but separately built station
                        // object ends the handler. Returning here also skips the undock and
                        // new-body steps for this event.
                        if (e.Station == null || !ReferenceEquals(e.Station, CurrentStation))
                        {
                            return;
                        }
                        
                        ApplyStationPricesUpdate(e.Station);
                    }

                    if (e.CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (e.IsJustUndocked)
                    {
                        //revert to system view
                        ReplaceStationPricesAnimation(null);
                        CurrentStation = null;
                        CurrentSystem = e.StarSystem;

                        if (CurrentSystem != null)
                        {
                            // Passing false makes the faction zoom play again on return to the
                            // system view.
                            CreateSystemAnimations(false);
                        }
                    }

                    if (e.CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (e.IsNewBody)
                    {
                        // A BodyAnimation exists only for systems shown without stations, so for
                        // other systems the new body is not applied.
                        var body = FindAnimation<BodyAnimation>()
                                    .FirstOrDefault();
                        body?.Update(e.Body);
                    }
                }
            });
        }

        /// <summary>
        /// True when the station has market data the screen can render.
        /// </summary>
        private static bool HasStationMarketData(Spansh.Station station) =>
            station?.Market?.Commodities?.Any() == true;

        /// <summary>
        /// Common update path for station-price animation. Branches via
        /// <see cref="StationPriceAnimationOwnershipPolicy.Resolve"/> into
        /// reuse / replace / remove.
        /// </summary>
        private void ApplyStationPricesUpdate(Spansh.Station station)
        {
            // The same-station question is only asked when an animation exists.
            var current = pricesAnimation != null;
            var sameStation = current && pricesAnimation.CheckSameStation(station);
            switch (StationPriceAnimationOwnershipPolicy.Resolve(
                hasExistingAnimation: current,
                isSameStation: sameStation,
                hasStationMarketData: HasStationMarketData(station)))
            {
                // For the same station with an existing animation, prices are updated in place
                // without a rebuild.
                case StationPriceAnimationTransition.ReuseExisting:
                    pricesAnimation?.UpdatePrices(station);
                    break;
                case StationPriceAnimationTransition.CreateNew:
                // Both cases go through ReplaceStationPricesAnimation, which releases any old
                // animation first.
                case StationPriceAnimationTransition.RemoveAndCreate:
                    ReplaceStationPricesAnimation(station);
                    break;
                case StationPriceAnimationTransition.RemoveExisting:
                    ReplaceStationPricesAnimation(null);
                    break;
                default:
                    break;
            }
        }

        private void ReplaceStationPricesAnimation(Spansh.Station station)
        {
            var previous = pricesAnimation;
            // The field is cleared before the old animation is stopped, removed and disposed, so
            // it never points at a disposed animation.
            pricesAnimation = null;

            if (previous != null)
            {
                previous.StopRunning();
                RemoveAnimation(previous);
                previous.Dispose();
            }

            // A null station, or one without commodities, leaves no price animation; this is how
            // callers remove it.
            if (!HasStationMarketData(station))
            {
                return;
            }

            pricesAnimation = new StationPricesInfoAnimation(Display, station);
            AddAnimation(pricesAnimation);
        }

        private void UpdateSystemStationsAnimation(IEnumerable<Spansh.Station> stations)
        {
            if (CurrentSystem != null)
            {
                // An existing station animation is updated in place. The full system view is
                // rebuilt, without the zoom, only when none exists and stations have appeared.
                var animation = FindAnimation<StationAnimation>().FirstOrDefault();
                animation?.UpdateStations(CurrentSystem);
                if (animation == null && stations.Any())
                {
                    CreateSystemAnimations(true);
                }

                // Always overwrite the cache once we are inside the CurrentSystem != null
                // branch — otherwise a System A → System B (both inhabited) transition
                // leaves A's name list cached, so the next real A → B name change may
                // not match and the animation would be skipped even though the displayed
                // stations actually changed.
                _displayedTopLevelStationNames = stations.Select(s => s.DisplayName).ToList();
            }
        }

        /// <summary>
        /// The zoom is added first and, once the token is not cancelled, started only after the
        /// name and price animations exist. This keeps the zoom animation in the screen's list so
        /// it is drawn and released with the others.
        /// </summary>
        private void CreateStationAnimations(Spansh.Station station, CancellationToken token)
        {
            // The price animation is released through its own path before ClearAnimations, so the
            // field and the disposal stay in step.
            ReplaceStationPricesAnimation(null);
            ClearAnimations();

            Icon icon = FindIcon(Display,station);
            var animation = new StationFactionZoomAnimation(Display, icon);
            AddAnimation(animation);
            // This is set even when the update is cancelled below, so later price events still
            // match this station.
            CurrentStation = station;

            // Bail before adding name + prices when the update was cancelled.
            if (token.IsCancellationRequested)
            {
                return;
            }

            var stationNameAnimation = new StationNameAnimation(Display, station, icon);
            stationNameAnimation.Start();
            AddAnimation(stationNameAnimation);

            ReplaceStationPricesAnimation(station);

            // ClearAnimations removed the kept nav-route animation, so it is added back here.
            if (NavRouteAnimation != null)
            {
                AddAnimation(NavRouteAnimation);
            }

            animation.Start();
        }

        private void UpdateSystem(Spansh.StarSystem system, bool forceUpdate)
        {
            // A null system resets the screen to the banner, which DrawScreen shows whenever
            // CurrentSystem is null.
            if (system == null)
            {
                ReplaceStationPricesAnimation(null);
                ClearAnimations();
                CurrentSystem = null;
                CurrentStation = null;
                return;
            }

            var isSame = system.Equals(CurrentSystem);
            // The same system is rebuilt only when forced, and the forced rebuild passes isSame so
            // the faction zoom is skipped.
            if (isSame && !forceUpdate)
            {
                return;
            }

            CurrentSystem = system;
            CreateSystemAnimations(isSame);
        }

        /// <summary>
        /// Requires CurrentSystem to be set, since it is read without a null check.
        /// </summary>
        private void CreateSystemAnimations(bool isSameSystem)
        {
            ReplaceStationPricesAnimation(null);
            ClearAnimations();

            Icon icon = FindIcon(Display,CurrentSystem.Allegiance);

            // The faction zoom plays only when arriving in a different system.
            if (!isSameSystem)
            {
                var animation = new SystemFactionZoomAnimation(Display, icon);
                animation.Start();
                AddAnimation(animation);
            }

            var systemNameAnimation = new SystemNameAnimation(Display, CurrentSystem, icon);
            systemNameAnimation.Start();
            AddAnimation(systemNameAnimation);

            var systemInfoAnimation = new SystemInfoAnimation(Display, CurrentSystem);
            AddAnimation(systemInfoAnimation);

            // Systems with stations get station and commodity-price animations. Systems without
            // stations get a body animation, which the new-body step of the position handler
            // updates.
            var stations = CurrentSystem.GetAllStations() ?? Array.Empty<Spansh.Station>();
            
            if (stations != null && stations.Any())
            {
                var stationAnimation = new StationAnimation(Display, CurrentSystem);
                var commodityPriceAnimation = new CommodityPriceAnimation(Display);
                commodityPriceAnimation.LoadPrices(CurrentSystem);

                AddAnimation(stationAnimation);
                AddAnimation(commodityPriceAnimation);

                // Recording the names here lets later position updates detect a changed station
                // list.
                _displayedTopLevelStationNames = stations.Select(s => s.DisplayName).ToList();
            }
            else
            {
                var bodyAnimation = new BodyAnimation(Display, CurrentSystem);
                AddAnimation(bodyAnimation);

                _displayedTopLevelStationNames = new List<string>();
            }

            // The animation is created only on displays taller than 270. Otherwise any existing
            // instance is put back after ClearAnimations.
            if (Display.Height > 270 && NavRouteAnimation == null)
            {
                NavRouteAnimation = new NavRouteInfoAnimation(Display);
                AddAnimation(NavRouteAnimation);
                NavRouteAnimation.Start();
            }
            else if (NavRouteAnimation != null)
            {
                AddAnimation(NavRouteAnimation);
            }

            if (Display.Height > 270 && _exobiologyAnimation == null)
            {
                _exobiologyAnimation = new ExobiologyInfoAnimation(Display);
                AddAnimation(_exobiologyAnimation);
                _exobiologyAnimation.Start();
            }
            else if (_exobiologyAnimation != null)
            {
                AddAnimation(_exobiologyAnimation);
            }
        }

        public void UpdatePrices(Spansh.StarSystem system)
        {
            // Only an existing commodity price animation is refreshed; with none, nothing happens.
            var priceAnimation = FindAnimation<CommodityPriceAnimation>().FirstOrDefault();
            priceAnimation?.LoadPrices(system);
        }

        /// <summary>
        /// True when a market update event for the current system
        /// should route to the in-place commodity price refresh. Otherwise
        /// the screen falls through to a system rebuild.
        /// </summary>
        internal static bool ShouldRefreshCommodityPricesInPlace(
            bool isSameSystem,
            bool hasCommodityPriceAnimation) =>
            isSameSystem && hasCommodityPriceAnimation;

        /// <summary>
        /// Resolves the icon for an allegiance via
        /// <see cref="StatusIconResolver.GetAllegianceIconType"/>.
        /// </summary>
        public static Icon FindIcon(Display display, string allegiance) =>
            display.Icons[StatusIconResolver.GetAllegianceIconType(allegiance)];

        /// <summary>
        /// Resolves the icon for a station; see
        /// <see cref="FindIcon(Display, string)"/>.
        /// </summary>
        public static Icon FindIcon(Display display, Spansh.Station station) =>
            display.Icons[StatusIconResolver.GetStationIconType(station)];

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the price animation through the same path used at runtime.
                ReplaceStationPricesAnimation(null);
                _exobiologyAnimation?.StopRunning();
                _exobiologyAnimation?.Dispose();
                _exobiologyAnimation = null;
                bannerText?.Dispose();

                if (bannerPulseGradient != null)
                {
                    for (var b = 0; b < bannerPulseGradient.Length; b++)
                    {
                        // Each brush is disposed in its own try, so one failure does not stop the
                        // rest.
                        try
                        {
                            bannerPulseGradient[b]?.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            base.Dispose(disposing);
        }
    }
}
