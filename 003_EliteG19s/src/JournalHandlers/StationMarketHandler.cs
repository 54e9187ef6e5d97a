/*
 * Keeps the commander's location, station, market, shopping list and cargo state in step with
 * docking, settlement approach, market and cargo journal events, and triggers speech, haptic
 * effects and external uploads from them. Every event is queued through the shared context and
 * then dispatched to one private handler, and each handler writes into Ctx.Location,
 * Ctx.StatusManager or the saved memory. Handlers that move the commander call
 * StatusManager.UpdatePosition and block on it before any announcement. Market and cargo handling
 * can replace an event whose item list is empty with data read from the watcher's JSON files,
 * unless the context is in UDP mode.
 */
using System.Diagnostics;
using System.Linq;
using EDDBInfo;
using static EDDBInfo.EliteIDs;
using EDDBInfo.Models.Spansh;
using Station = EDDBInfo.Models.Spansh.Station;
using EliteG19s.GPS;
using EliteG19s.Memories;
using EliteG19s.Screens;
using EliteG19s.Status;
using EliteG19s.Utilities;
using EliteG19s.JournalHandlers;
using EliteJournalReader;
using EliteJournalReader.Events;

namespace EliteG19s.JournalHandlers;

/// <summary>
/// Handles station, docking, and market events from the journal.
/// </summary>
internal sealed class StationMarketHandler : JournalHandlerBase
{
    /// <summary>
    /// Set once a Market event arrives whose Items list is present but empty. From then on, every
    /// Market event with a null Items list is ignored for the life of this handler.
    /// </summary>
    private bool marketEventHasItems; // if we get a MarketEvent with items already - throw away any that follow that have no items
    /// <summary>
    /// Set once a Cargo event carries an Inventory. After that, Cargo events with a null Inventory
    /// still update the cargo count but skip the cargo-memory sync.
    /// </summary>
    private bool cargoEventHasInventory;

    public StationMarketHandler(IJournalHandlerContext context) : base(context)
    {
    }

    /// <summary>
    /// Each subscription passes the sender, the args and the matching private handler to
    /// Ctx.QueueEvent instead of calling the handler inline.
    /// </summary>
    public override void SetupEventListeners(JournalWatcher watcher)
    {
        // === Station / Dock Events ===

        watcher.GetEvent<DockedEvent>().Fired += (s, e) =>
            Ctx.QueueEvent(s, e, OnDockedEvent);

        watcher.GetEvent<UndockedEvent>().Fired += (s, e) =>
            Ctx.QueueEvent(s, e, OnUndockedEvent);

        watcher.GetEvent<DockingGrantedEvent>().Fired += (s, e) =>
            Ctx.QueueEvent(s, e, OnDockingGrantedEvent);

        watcher.GetEvent<ApproachSettlementEvent>().Fired += (s, e) =>
            Ctx.QueueEvent(s, e, OnApproachSettlementEvent);

        // === Market / Cargo Events ===

        watcher.GetEvent<MarketEvent>().Fired += (s, e) =>
            Ctx.QueueEvent(s, e, OnMarketEvent);

        watcher.GetEvent<MarketBuyEvent>().Fired += (s, e) =>
            Ctx.QueueEvent(s, e, OnMarketBuyEvent);

        watcher.GetEvent<MarketSellEvent>().Fired += (s, e) =>
            Ctx.QueueEvent(s, e, OnMarketSellEvent);

        watcher.GetEvent<CargoEvent>().Fired += (s, e) =>
            Ctx.QueueEvent(s, e, OnCargoEvent);
    }

    /// <summary>
    /// Runs in a fixed order. It first clears the vessel classification and records whether this is
    /// a training mission, which later blocks the market upload. It then builds the docked station,
    /// updates the location and position, plays feedback in live mode, and finally saves and
    /// uploads unless the station name starts with "$".
    /// </summary>
    private void OnDockedEvent(object? sender, DockedEvent.DockedEventArgs e)
    {
        Ctx.StatusManager.ClearVesselClassification(VesselLifecycleBoundary.Dock);
        bool trainingMission = Ctx.StatusManager.ObserveTrainingMission(e);

        StarSystem? system = Ctx.StatusManager.CurrentSystem;
        // Finds the station already known for the current system by market ID. This is null when
        // there is no current system or no station matches.
        Station? registryStation = system?.GetAllStations().FirstOrDefault(s => s.Id == e.MarketID);

        if (Ctx.Location != null)
        {
            Ctx.Location.TimeStamp = e.Timestamp;

            // A failed lookup leaves the value null, and the localised journal text is used in its
            // place below.
            Governments.TryGetValue(e.StationGovernment, out string? government);
            Economies.TryGetValue(e.StationEconomy, out string? economy);

            EliteG19s.Status.Station station;
            // The known station is reused only when both the market ID and the raw station name
            // match. Otherwise every field comes from the journal event.
            if (registryStation != null && registryStation.Name == e.StationName)
            {
                // reuse the SystemService-discovered station so progress flags persist
                station = new EliteG19s.Status.Station(registryStation);
            }
            else
            {
                station = new EliteG19s.Status.Station
                {
                    Name = e.StationName_Localised ?? e.StationName,
                    Type = TranslateStationType(e.StationType),
                    Faction = e.StationFaction,
                    Allegiance = Location.ConvertAllegiance(e.StationAllegiance),
                    Government = government ?? e.StationGovernment_Localised,
                    Economy = economy ?? e.StationEconomy_Localised,
                    DistanceFromStar = e.DistFromStarLS,
                    Services = StationServiceNormalizer.Normalize(e.StationServices).ToArray(),
                    MarketID = e.MarketID
                };
            }

            Ctx.StatusManager.IsCockpitBreached = e.CockpitBreach;
            Ctx.Location.SystemName = e.StarSystem;
            Ctx.Location.SystemAddress = e.SystemAddress;
            Ctx.Location.Station = station;
            Ctx.Location.IsDocked = true;
        }

        // A dock is positional evidence itself — suspend motion telemetry trust for the duration.
        Ctx.StatusManager.SuspendMotionTelemetryTrust();
        // This is called even when Ctx.Location is null, in which case null is passed. The handler
        // blocks until the update finishes, before any announcement or upload.
        Ctx.StatusManager.UpdatePosition(Ctx.Location, null).Wait();

        if (Ctx.IsLive)
        {
            Ctx.ScreenManager.BassShakerManager.PlayDockingEffect();
            string stationName = EliteG19s.Utilities.Speech.CleanGalacticName(registryStation?.DisplayName ?? e.StationName_Localised ?? e.StationName, Ctx.StatusManager.Language);
            Ctx.ShipSpeak("ShipAI_DockingComplete", [stationName]).FireAndForget();
            Ctx.LastAnnouncedStationName = null; // allow proximity announcement after dock
        }

        // For station names starting with "$", the speech and shaker effects above have already
        // run, but the memory save and all external calls are skipped.
        if (e.StationName.StartsWith("$"))
            return;

        Ctx.ScreenManager.MemoryManager.SaveDockedEvent(e);

        if (Ctx.IsLive || Ctx.IsReplaying)
        {
            if (!Ctx.ErrorDetected)
            {
                Ctx.ExternalAPI.AddCommanderTravelDock(e);

                // Dock data is sent only when market uploads are allowed, the commander is not in
                // a crew, and this is not a training mission.
                if (Ctx.ScreenManager.MemoryManager.Memory.IsMarketDataUploadAllowed &&
                    !Ctx.StatusManager.IsInCrew && !trainingMission)
                    Ctx.ExternalAPI.SendDocked(e, Ctx.Location, Ctx.CancellationToken);

                // Replayed docks still record travel and send dock data, but queued events are
                // only flushed in live play.
                if (!Ctx.IsReplaying && Ctx.ScreenManager.MemoryManager.Memory.IsInaraUploadAllowed &&
                    !Ctx.ErrorDetected)
                    Ctx.ExternalAPI.UploadEvents(Ctx.CancellationToken);
            }
        }
    }

    /// <summary>
    /// Reverses the dock state. Position is refreshed only when a location exists, but motion
    /// telemetry trust, which is suspended on dock, is always resumed, and the landing pad is reset
    /// to 0.
    /// </summary>
    private void OnUndockedEvent(object? sender, UndockedEvent.UndockedEventArgs e)
    {
        if (Ctx.Location != null)
        {
            Ctx.Location.TimeStamp = e.Timestamp;
            Ctx.Location.Station = null;
            Ctx.Location.IsDocked = false;

            Ctx.StatusManager.UpdatePosition(Ctx.Location, null).Wait();
        }

        Ctx.StatusManager.ResumeMotionTelemetryTrust();
        Ctx.StatusManager.AssignedLandingPad = 0;
    }

    private void OnDockingGrantedEvent(object? sender, DockingGrantedEvent.DockingGrantedEventArgs e)
    {
        if (Ctx.Location != null)
        {
            Ctx.Location.TimeStamp = e.Timestamp;
            // The granted pad is stored only when a location exists. It stays set until the next
            // undock clears it.
            Ctx.StatusManager.AssignedLandingPad = e.LandingPad;
        }
    }

    private void OnApproachSettlementEvent(object? sender, ApproachSettlementEvent.ApproachSettlementEventArgs e)
    {
        if (Ctx.Location == null)
            return;

        // Only settlements with a positive market ID are registered as stations. During replay
        // they are buffered in Ctx.ApproachSettlements, and in live play they go straight into the
        // current system.
        if (e.MarketID > 0)
        {
            if (!Ctx.IsLive)
            {
                Ctx.ApproachSettlements.Add(e);
            }
            else if (Ctx.StatusManager.CurrentSystem != null)
            {
                Ctx.StatusManager.AddOrUpdateStation(Ctx.StatusManager.CurrentSystem, e);
            }
        }

        // The location fields are updated whatever the market ID is.
        Ctx.Location.TimeStamp = e.Timestamp;
        Ctx.Location.BodyName = e.BodyName;
        Ctx.Location.StationName = e.Name;

        Ctx.StatusManager.UpdatePosition(Ctx.Location, null).Wait();

        // Example: in the main ship in supercruise at a known altitude of 45000, nothing is
        // announced. At 20000, or when not in supercruise, the matching station is announced.
        if (Ctx.IsLive && Ctx.StatusManager.ClosestBody != null)
        {
            // never let a passenger vehicle (shuttle) trigger the nearby-station announcement
            if (Ctx.StatusManager.IsInMainShip &&
                (!Ctx.StatusManager.IsInSuperCruise || Ctx.Location.CurrentPosition != Position.UNKNOWN && Ctx.Location.CurrentPosition.Altitude < 30000))
            {
                // The lookup can yield null, and that null is stored as ClosestStation before the
                // announcement.
                Station? station = Ctx.StatusManager.CurrentSystem.GetAllStations().FirstOrDefault(s => s.Id == e.MarketID);
                Ctx.StatusManager.ClosestStation = station;
                Ctx.TravelNavigation.AnnounceNearbyStation();
            }
        }
    }

    /// <summary>
    /// All work beyond the two flag checks happens only in live mode. The market is stored and
    /// uploaded first, then spoken profit and shopping reports are built when the ShipAI option
    /// allows it.
    /// </summary>
    private void OnMarketEvent(object? sender, MarketEvent.MarketEventArgs e)
    {
        if (e.Items != null && e.Items.Count == 0)
            marketEventHasItems = true;

        if (marketEventHasItems && e.Items == null)
            return;

        if (Ctx.IsLive)
        {
            List<SpeechMessage> messages = [];
            Memory memory = Ctx.ScreenManager.MemoryManager.Memory;

            if (e == null || e.Items == null)
                return;

            // UDP mode: JournalWatcher parses the directory listing and skips file reads. 
            // In live mode, if parsing yielded no items (possible if the token didn't flush), read the file directly as fallback.
            if (!Ctx.IsUdpMode)
            {
                // Items is non-null here, so this fallback covers only an empty list. The event
                // read from the market JSON replaces e for everything below.
                if (e.Items == null || e.Items.Count == 0)
                {
                    if (Ctx.JournalWatcher.ReadMarketJson() is { } replacement)
                        e = replacement;
                }
            }

            Ctx.StatusManager.UpdateStationMarket(e);

            if (Ctx.IsLive || Ctx.IsReplaying)
            {
                // Uploads need a non-empty item list, market upload permission, and no upload
                // suppression. The replay flag is passed through to the upload.
                if (!Ctx.ErrorDetected && e.Items is { Count: > 0 } &&
                    Ctx.ScreenManager.MemoryManager.Memory != null &&
                    Ctx.ScreenManager.MemoryManager.Memory.IsMarketDataUploadAllowed &&
                    !Ctx.StatusManager.ShouldSuppressExternalUploads)
                    Ctx.ExternalAPI.UploadMarketInfo(e, Ctx.IsReplaying, Ctx.CancellationToken);
            }

            // This option only silences the spoken report. The market has already been stored and
            // uploaded above.
            if (!Ctx.ScreenManager.SpaceTrafficManager.Options.ShipAI.ProvideMarketInfo)
                return;

            if (memory is { Cargo: not null })
            {
                foreach (KeyValuePair<string, CargoItem> cargo in memory.Cargo)
                {
                    // Turns a cargo key into the journal's coded commodity name. For example,
                    // "Hydrogen Fuel" becomes "$HydrogenFuel_name;", which is compared for exact
                    // equality with the item names.
                    string codedName = $"${cargo.Key.Replace(" ", "")}_name;";
                    MarketItem? marketItem = e.Items.FirstOrDefault(i => i.Name == codedName);
                    if (marketItem is not null && cargo.Value.Quantity > 0)
                    {
                        // Example: a sell price of 1300 against a mean of 1000 gives 1.3, which is
                        // spoken as a 30 percent margin. A ratio of exactly 1.25 is not reported.
                        double margin = (double)marketItem.SellPrice / (double)marketItem.MeanPrice;
                        if (margin > 1.25)
                        {
                            messages.Add(new SpeechMessage("ShipAI_ProfitMargin",
                                [marketItem.Name_Localised, (int)Math.Round((margin - 1) * 100)]));
                        }
                    }
                }
            }

            // The station header is added only when at least one profit line exists. Shopping
            // lines are appended after it, so the header never introduces the shopping section on
            // its own.
            if (messages.Count > 0)
                messages.Insert(0, new SpeechMessage("ShipAI_MarketReportHeader", [e.StationName_Localised ?? e.StationName]));

            if (memory is { ShoppingList: not null })
            {
                List<SpeechMessage> shoppingItems = [];
                // The free cargo space caps how many units of any single item can be recommended.
                int cargoSpaceRemaining = Ctx.StatusManager.ShipCargoSpace - Ctx.StatusManager.ShipInfo.CurrentCargoCount;
                string? bestBuyItem = null;
                int bestBuyQuantity = 0;
                foreach (string? shopping in memory.ShoppingList.Keys)
                {
                    string codedName = $"${shopping.Replace(" ", "")}_name;";
                    MarketItem? marketItem = e.Items.FirstOrDefault(i => i.Name == codedName);
                    // When the shopping entry does not match directly, it is treated as a
                    // commodity description, and the mapped key is tried instead.
                    if (marketItem == null && CommodityManager.TryGetCommodityKeyByDescription(shopping, out string? mappedKey))
                    {
                        codedName = $"${mappedKey.Replace(" ", "")}_name;";
                        marketItem = e.Items.FirstOrDefault(i => i.Name == codedName);
                    }

                    if (marketItem != null && marketItem.Stock > 0)
                    {
                        shoppingItems.Add(new LiteralSpeechMessage(shopping));
                        // choose by affordability & availability: max quantity actually buyable
                        if (marketItem.Stock > bestBuyQuantity)
                        {
                            // Example: 10000 credits at a buy price of 300 gives 33 affordable
                            // units. With 20 free slots and 50 in stock, 20 are buyable. The
                            // quotient is clamped to int.MaxValue before the cast.
                            int affordable = (int)Math.Min(int.MaxValue, Ctx.StatusManager.Credits / marketItem.BuyPrice);
                            int buyable = Math.Min(affordable, Math.Min(cargoSpaceRemaining, marketItem.Stock));
                            if (buyable > bestBuyQuantity)
                            {
                                bestBuyQuantity = buyable;
                                bestBuyItem = shopping;
                            }
                        }
                    }
                }

                // fold a buy recommendation into the shopping report when something is buyable
                if (bestBuyItem != null && bestBuyQuantity > 0)
                {
                    string key = bestBuyQuantity == 1 ? "ShipAI_AvailableToBuySingle" : "ShipAI_AvailableToBuyPlural";
                    shoppingItems.Add(new SpeechMessage(key, [bestBuyItem, bestBuyQuantity]));
                }

                // The shopping section is the "available" line, then each in-stock item name, then
                // the optional buy recommendation.
                if (shoppingItems.Count > 0)
                {
                    messages.Add(new SpeechMessage("ShipAI_ShoppingListAvailable"));
                    messages.AddRange(shoppingItems);
                }
            }

            // Profit and shopping lines are spoken as a single combined message, without waiting
            // for it to finish.
            if (messages.Count > 0)
                Ctx.ShipSpeak(new CombinedSpeechMessage(messages)).FireAndForget();
        }
    }

    /// <summary>
    /// In live mode only, this lowers the shopping list by the amount bought. For example, an entry
    /// of 10 less a purchase of 4 leaves 6, while a purchase of 12 removes the entry.
    /// </summary>
    private void OnMarketBuyEvent(object? sender, MarketBuyEvent.MarketBuyEventArgs e)
    {
        if (Ctx.IsLive && Ctx.ScreenManager.MemoryManager.Memory != null)
        {
            Memory memory = Ctx.ScreenManager.MemoryManager.Memory;

            if (memory.ShoppingList == null)
                return;

            // A missing commodity mapping only logs a warning and does not stop the handler.
            if (!CommodityManager.CommodityNames.TryGetValue(e.Type, out string? commodityName))
                Trace.TraceWarning($"Could not find commodity {e.Type_Localised} ({e.Type}) in CommodityManager.CommodityNames");

            if (memory.ShoppingList.TryGetValue(commodityName, out int existingCount))
            {
                int newCount = existingCount - e.Count;
                if (newCount <= 0)
                    memory.ShoppingList.Remove(commodityName);
                else
                    memory.ShoppingList[commodityName] = newCount;
            }

            // Every display currently showing a ColorMenuScreen refreshes its menu, so the changed
            // shopping list appears. Memory is then saved even when the bought commodity was not
            // on the list.
            foreach (Display display in Ctx.ScreenManager.Displays)
            {
                if (display.ActiveScreen is ColorMenuScreen cms)
                    cms.RefreshActiveMenu();
            }

            Ctx.ScreenManager.MemoryManager.Save();
        }
    }

    private void OnMarketSellEvent(object? sender, MarketSellEvent.MarketSellEventArgs e)
    {
        if (Ctx.Location != null)
            Ctx.Location.TimeStamp = e.Timestamp;

        // Of all market sales, only black-market sales are uploaded, and only under the same
        // permission and suppression checks as market data.
        if (Ctx.IsLive || Ctx.IsReplaying)
        {
            if (!Ctx.ErrorDetected && e.BlackMarket && Ctx.ScreenManager.MemoryManager.Memory != null &&
                Ctx.ScreenManager.MemoryManager.Memory.IsMarketDataUploadAllowed &&
                !Ctx.StatusManager.ShouldSuppressExternalUploads)
                Ctx.ExternalAPI.UploadBlackmarketSale(e, Ctx.CancellationToken);
        }
    }

    private void OnCargoEvent(object? sender, CargoEvent.CargoEventArgs e)
    {
        // The cargo count is recorded before any of the early returns below, so it is updated even
        // when memory is missing or the event is skipped.
        Ctx.StatusManager.SetCurrentCargoCount(e.Count);

        Memory memory = Ctx.ScreenManager.MemoryManager.Memory;
        if (memory == null)
            return;

        if (e.Inventory != null)
            cargoEventHasInventory = true;
        if (cargoEventHasInventory && e.Inventory == null)
            return;

        // A zero count clears all remembered cargo at once, without looking at the inventory.
        if (e.Count == 0)
        {
            memory.Cargo.Clear();
            Ctx.StatusManager.NotifyCargoUpdate();
            return;
        }

        // UDP mode: JournalWatcher parses the directory listing and skips file reads. 
        // In live mode, if parsing yielded no items (possible if the token didn't flush), read the file directly as fallback.
        if (!Ctx.IsUdpMode)
        {
            if (e.Inventory == null || e.Inventory.Length == 0)
            {
                if (Ctx.JournalWatcher.ReadCargoJson() is { } replacement)
                    e = replacement;
            }
        }

        if (e.Inventory != null && e.Inventory.Length != 0)
        {
            // Duplicate names are summed, so entries of 3 and 5 for one commodity become a single
            // entry of 8. This is a deferred query, so the grouping runs again on each
            // enumeration, including each Any call below.
            IEnumerable<(string Name, int Count)> inventoryList =
                e.Inventory.GroupBy(inv => inv.Name).Select(g => (g.First().Name, g.Sum(i => i.Count)));

            foreach ((string Name, int Count) inventory in inventoryList)
            {
                // Existing cargo keeps its stored average value, and only its quantity changes.
                // New cargo takes the remembered average buy price, or 0 when none is known.
                if (memory.Cargo.TryGetValue(inventory.Name, out CargoItem? cargo))
                {
                    cargo.Quantity = inventory.Count;
                }
                else
                {
                    memory.Cargo.Add(inventory.Name, new CargoItem
                    {
                        CommodityName = inventory.Name,
                        Quantity = inventory.Count,
                        AverageValue = (int)(Ctx.ScreenManager.MemoryManager.GetAverageBuyPrice(inventory.Name) ?? 0)
                    });
                }
            }
            // The keys are copied to an array so entries can be removed while looping. An entry is
            // removed when no inventory name matches it, ignoring case.
            string[] commodityNames = memory.Cargo.Keys.ToArray();
            foreach (string name in commodityNames)
            {
                if (!inventoryList.Any(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    memory.Cargo.Remove(name);
                }
            }

            // Listeners are notified only when the inventory held items, or when the count was
            // zero above.
            Ctx.StatusManager.NotifyCargoUpdate();
        }
    }

    /// <summary>
    /// Maps a journal station type to a display label. "Bernal" shares the Ocellus label, and the
    /// empty string and all surface types map to "Planetary Port". Any other value logs a warning
    /// and becomes "Unknown Starport".
    /// </summary>
    private static string TranslateStationType(string type) =>
        type switch
        {
            "Orbis"                      => "Orbis Starport",
            "Ocellus" or "Bernal"        => "Ocellus Starport",
            "Coriolis"                   => "Coriolis Starport",
            "Dodec"                      => "Dodec Starport",
            "Outpost"                    => "Outpost",
            "FleetCarrier"               => "FleetCarrier",
            "MegaShip"                   => "Megaship",
            "AsteroidBase"               => "Asteroid Base",
            "CraterPort" or "CraterOutpost" or "PlanetaryConstructionDepot" or "OnFootSettlement" or "SurfaceStation" or "" => "Planetary Port",
            _ => UnknownStationType(type)
        };

    private static string UnknownStationType(string type)
    {
        Trace.TraceWarning($"Received unknown starport type from journal: {type}");
        return "Unknown Starport";
    }
}
