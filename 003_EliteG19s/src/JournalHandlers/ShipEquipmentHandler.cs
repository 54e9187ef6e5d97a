/*
 * Turns ship, vehicle and equipment journal events into updates of the shared status, the external
 * API, speech, VR overlay transforms and alarms. SetupEventListeners routes every subscribed event
 * through Ctx.QueueEvent to a private handler, and each handler works on state reached through
 * Ctx, mostly Ctx.StatusManager. Load game and loadout events rebuild the current ship's identity,
 * fuel, FSD and jump range data. A shipyard swap leaves pending fields that the next Loadout reads
 * and clears, so the spoken announcement of the received ship depends on Swap arriving before
 * Loadout. Shipyard and storage events mirror the fleet to the external API, mostly only in live
 * or replay mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using EliteG19s.Memories;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;

namespace EliteG19s.JournalHandlers
{
    /// <summary>
    /// Handles ship and equipment related journal events:
    /// LoadoutEvent, SetUserShipNameEvent, ShipyardSwapEvent,
    /// StoredModulesEvent, FuelScoopEvent, RefuelAllEvent,
    /// RefuelPartialEvent, ReservoirReplenishedEvent,
    /// HullDamageEvent, EmbarkEvent, DisembarkEvent.
    /// </summary>
internal sealed class ShipEquipmentHandler : JournalHandlerBase
{
        public ShipEquipmentHandler(IJournalHandlerContext context) : base(context) { }

        /// <summary>
        /// Tracks a shipyard swap in progress so that we can announce the receiving ship's name after LoadoutEvent provides it.
        /// </summary>
        private long? _pendingSwapShipId = null;
        /// <summary>
        /// Ship type taken from the swap event; OnLoadoutEvent passes it to GetShipNameByFdName to
        /// speak the received ship's model.
        /// </summary>
        private string _pendingSwapShipType = null;
        /// <summary>
        /// Set by OnShipyardSwapEvent and cleared by OnLoadoutEvent together with the other two
        /// pending fields.
        /// </summary>
        private DateTime? _pendingSwapTimestamp = null;

        /// <summary>
        /// Each subscription hands the sender and args to Ctx.QueueEvent with the matching handler,
        /// so handling goes through the context's queue and not straight through the watcher's
        /// Fired callback.
        /// </summary>
        public override void SetupEventListeners(JournalWatcher watcher)
        {
            watcher.GetEvent<CockpitBreachedEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnCockpitBreachedEvent);
            watcher.GetEvent<DisembarkEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnDisembarkEvent);
            watcher.GetEvent<EmbarkEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnEmbarkEvent);
            watcher.GetEvent<FetchRemoteModuleEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnFetchRemoteModuleEvent);
            watcher.GetEvent<FuelScoopEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnFuelScoopEvent);
            watcher.GetEvent<HullDamageEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnHullDamageEvent);
            watcher.GetEvent<LoadGameEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnLoadGameEvent);
            watcher.GetEvent<LoadoutEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnLoadoutEvent);
            watcher.GetEvent<RefuelAllEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnRefuelAllEvent);
            watcher.GetEvent<RefuelPartialEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnRefuelPartialEvent);
            watcher.GetEvent<ReservoirReplenishedEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnReservoirReplenishedEvent);
            watcher.GetEvent<SetUserShipNameEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnSetUserShipNameEvent);
            watcher.GetEvent<ShipyardBuyEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnShipyardBuyEvent);
            watcher.GetEvent<ShipyardNewEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnShipyardNewEvent);
            watcher.GetEvent<ShipyardSellEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnShipyardSellEvent);
            watcher.GetEvent<ShipyardSwapEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnShipyardSwapEvent);
            watcher.GetEvent<ShipyardTransferEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnShipyardTransferEvent);
            watcher.GetEvent<StoredModulesEvent>().Fired += (s, e) =>
                Ctx.QueueEvent(s, e, OnStoredModulesEvent);
        }

        /// <summary>
        /// Returns false when the event or its commander name is missing. Outside live mode it also
        /// returns false when a non-empty, non-PC commander is already current, so replays keep
        /// that identity. In every other case the result is the negation of
        /// ScreenManager.HasCommanderIdentity for the event's commander name, FID and the "pc"
        /// platform.
        /// </summary>
        internal static bool ShouldSeedCommanderIdentityFromLoadGame(bool isLive, Commander currentCommander, LoadGameEvent.LoadGameEventArgs e)
        {
            if (e == null || string.IsNullOrWhiteSpace(e.Commander))
                return false;

            if (!isLive && currentCommander is not null && !currentCommander.IsPC && !currentCommander.IsEmpty)
                return false;

            return !ScreenManager.HasCommanderIdentity(currentCommander, e.Commander, e.FID, "pc");
        }

        /// <summary>
        /// A LoadGame starts a fresh session view. Audio, GPS, vessel classification and tab
        /// tracking are reset first. The vehicle is then classified from e.Ship, ship or SRV fields
        /// are filled, cached location data is cleared, the status watcher is started and a
        /// greeting is spoken.
        /// </summary>
        private void OnLoadGameEvent(object sender, LoadGameEvent.LoadGameEventArgs e)
        {
            Ctx.SystemCore?.ResetGpsAutoShow();
            Ctx.ScreenManager.AudioProvider?.ResetGameEventPauseState();
            Ctx.StatusManager.ClearVesselClassification(VesselLifecycleBoundary.LoadGame);
            Ctx.ScreenManager.InputController?.RequestRefreshDevices();
            Ctx.StatusManager.RequestPanelTabTrackingReset("load game");

            //Update game info
            Ctx.StatusManager.UpdateGameInfo(e.GameVersion, e.Build, e.Language, StatusManager.ResolveMotionTelemetryExplicitOdysseyFromLoadGame(e.Horizons, e.Odyssey), true);
            Ctx.StatusManager.GameMode = e.GameMode;
            Ctx.StatusManager.Credits = e.Credits;

            var isInSRV = ShipIdentifier.IsSrv(e.Ship);
            // The three checks are tested in turn and a match on any of them means "not in a
            // ship". For example "x_taxi" sets isInTaxi, and any name containing "suit" sets
            // isOnFoot.
            var isInTaxi = e.Ship.EndsWith("_taxi", StringComparison.OrdinalIgnoreCase);
            var isOnFoot = e.Ship.Contains("suit", StringComparison.OrdinalIgnoreCase);
            var isInShip = !(isInSRV || isInTaxi || isOnFoot);
            // Stays null for ships, taxis and on-foot, and becomes true only in the SRV branch. It
            // is passed to SetMotionTelemetryVehicleState after the branch.
            bool? motionTelemetryVehicleIsSrv = null;

            Ctx.StatusManager.ObserveLoadGameForTraining(isInSRV, isOnFoot, isInTaxi, e.Credits);

            // Reset context-specific fields
            Ctx.StatusManager.CurrentSRVType = null;
            Ctx.StatusManager.CurrentFighterType = null; 
            if (!isInShip)
            {
                Ctx.StatusManager.Ship = null;
                if (isInSRV)
                {
                    //SRV
                    Ctx.StatusManager.CurrentSRVType = e.Ship.ToLowerInvariant();
                    motionTelemetryVehicleIsSrv = true;

                    // Apply VR overlay transform for SRV type
                    if (Ctx.IsLive)
                    {
                        Ctx.ScreenManager.VrOverlay.Enable();
                        Ctx.ScreenManager.VrOverlay.ApplyContextTransform(
                            Ctx.StatusManager.CurrentSRVType,
                            VRTransformResetMode.PreserveBaseTransform);
                    }
                }
            }
            else
            {
                // The ship branch copies identity and main fuel capacity. Other ship details such
                // as jump range and FSD data are only set by a later Loadout.
                Ctx.ScreenManager.SpaceTrafficManager.UpdateShipId(e.Ship, e.ShipName, e.ShipIdent);
                Ctx.StatusManager.Ship = e.Ship;
                Ctx.StatusManager.CurrentShipID = e.ShipID;
                Ctx.StatusManager.ShipName = e.ShipName;
                Ctx.StatusManager.ShipIdentification = e.ShipIdent;
                Ctx.StatusManager.ShipInfo.MaxFuel = e.FuelCapacity;
                if (Ctx.IsLive || Ctx.IsReplaying)
                {
                    Ctx.ExternalAPI.SetCommanderShip(e);
                }
            }
            Ctx.StatusManager.SetMotionTelemetryVehicleState(motionTelemetryVehicleIsSrv);
            if (Ctx.IsLive)
                Ctx.StatusManager.StartMotionTelemetry();

            // Re-apply VR transform on mode switch now that Ship is known.
            if (Ctx.IsLive && Ctx.StatusManager.IsTrainingSession && !(isInSRV || isInTaxi || isOnFoot))
            {
                Ctx.ScreenManager.VrOverlay.Enable();
                Ctx.ScreenManager.VrOverlay.ApplyShipContextTransform(
                    e.Ship,
                    VRTransformResetMode.PreserveBaseTransform);
            }

            // Reset cached context data
            Ctx.Location = null;
            Ctx.DiscoveredSignals = new List<FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs>();
            Ctx.ApproachSettlements = new List<ApproachSettlementEvent.ApproachSettlementEventArgs>();

            if (Ctx.IsLive || Ctx.IsReplaying)
            {
                Ctx.ExternalAPI.SetCommanderCredits(e);
            }

            if (!Ctx.IsUdpMode)
            {
                Ctx.StartStatusWatcher();
            }

            DiscordPresenceBuilder.UpdatePresence(Ctx.ScreenManager.DiscordManager, Ctx.StatusManager);

            // An SRV start counts as landed even when StartLanded is false.
            Ctx.IsStartLanded = e.StartLanded || isInSRV;

            // Wait blocks this handler until the position update finishes, so the greeting below
            // is spoken only after it.
            Ctx.StatusManager.UpdatePosition(Ctx.Location, null).Wait();

            Ctx.ScreenManager.SpaceTrafficManager.ResumeSpeech();

            if (TryCreateLoadGameGreeting(isInShip, isOnFoot, isInSRV, false, e, out var greeting) && greeting is not null)
            {
                Ctx.ShipSpeak(greeting).FireAndForget();
            }
        }

        /// <summary>
        /// Always sets a non-null greeting and returns true. It first adds a hello message with the
        /// commander's name. A ship start then adds a message with the user's ship name and the
        /// model text built as article plus quoted name, for example a "Name" with the article from
        /// Speech.AorAn. Any other start adds a generic startup message.
        /// </summary>
        private bool TryCreateLoadGameGreeting(
            bool isInShip,
            bool isOnFoot,
            bool isInSRV,
            bool isInSLV,
            LoadGameEvent.LoadGameEventArgs e,
            out CombinedSpeechMessage? greeting)
        {
            greeting = null;

            List<SpeechMessage> messages = new()
            {
                new("ShipAI_Hello", e.Commander),
            };

            if (isInShip)
            {
                var shipName = Ctx.ScreenManager.MemoryManager.GetShipNameByFdName(e.Ship);
                var cleanedShipName = Speech.CreateSpeakableText(
                    shipName,
                    Ctx.StatusManager.Language);
                var shipAorAn = $"{Speech.AorAn(cleanedShipName, Ctx.StatusManager.Language)} \"{cleanedShipName}\"";

                messages.Add(new(
                    "ShipAI_StartupWithShip",
                    e.ShipName,
                    shipAorAn
                    ));
            }
            else
            {
                messages.Add(new("ShipAI_StartupGeneric"));
            }

            greeting = new CombinedSpeechMessage(messages.ToArray());
            return true;
        }

        /// <summary>
        /// In crew, the ship data is wiped. For a real ship, identity, fuel, modules, FSD data,
        /// jump range and cargo are refreshed and mirrored to the external API. For other vehicles
        /// only the VR overlay is refreshed. Afterwards any pending shipyard swap is announced and
        /// cleared.
        /// </summary>
        private void OnLoadoutEvent(object sender, LoadoutEvent.LoadoutEventArgs e)
        {
            // Captured before CurrentShipID is overwritten below, so the ship-change check can
            // compare old and new IDs.
            long previousShipId = Ctx.StatusManager.CurrentShipID;
            if (Ctx.StatusManager.IsInCrew)
            {
                //Crew
                Ctx.StatusManager.ShipInfo = new();
                Ctx.StatusManager.Ship = null;
            }
            else if (IsShip(e.Ship))
            {
                Ctx.ScreenManager.SpaceTrafficManager.UpdateShipId(e.Ship, e.ShipName, e.ShipIdent);

                Ctx.StatusManager.CurrentShipID = e.ShipID;
                Ctx.StatusManager.Ship = e.Ship;
                Ctx.StatusManager.ShipName = e.ShipName;
                Ctx.StatusManager.ShipIdentification = e.ShipIdent;
                Ctx.StatusManager.ShipInfo.MaxFuel = e.FuelCapacity.Main;
                Ctx.StatusManager.ShipInfo.MaxFuelReservoir = e.FuelCapacity.Reserve;
                // Fuel scoop and limpet needs are found by module item prefix. For example an item
                // starting with "int_dronecontrol" sets NeedsLimpets.
                Ctx.StatusManager.ShipInfo.HasFuelScoop = e.Modules?.Any(m => m.Item?.StartsWith("int_fuelscoop") == true) == true;
                Ctx.StatusManager.ShipInfo.NeedsLimpets = e.Modules?.Any(m => m.Item.StartsWith("int_dronecontrol") || m.Item.StartsWith("int_multidronecontrol")) == true;
                // Run after the new capacities are set, so the fuel level is reset against the new
                // ship.
                Ctx.StatusManager.ResetFuelLevel();

                // Extract FSD-specific modifiers from modules
                try
                {
                    var fsdModule = e.Modules?.FirstOrDefault(m => m.Item != null && m.Item.StartsWith("int_hyperdrive"));
                    if (fsdModule != null)
                    {
                        var shipInfo = Ctx.StatusManager.ShipInfo;
                        shipInfo.FsdModuleItem = fsdModule.Item;
                        var modifiers = fsdModule?.Engineering?.Modifiers;
                        ExtractFSDModifiers(modifiers, shipInfo);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation($"Failed to parse FSD module from LoadoutEvent: {ex.Message}");
                }

                Ctx.StatusManager.ShipMaxJumpRange = e.MaxJumpRange;
                Ctx.StatusManager.ShipInfo.UnladenMass = e.UnladenMass;
                // Runs after FSD modifiers, maximum jump range and unladen mass are in place,
                // because the calculation reads the values set just before it.
                Ctx.StatusManager.CalculateJumpRange();
                Ctx.StatusManager.ShipInfo.CargoCapacity = e.CargoCapacity;

                // Both IDs must be positive. A first load where the previous ID is 0 does not
                // reset tabs, while a change from 3 to 7 does.
                if (previousShipId > 0 && e.ShipID > 0 && previousShipId != e.ShipID)
                    Ctx.StatusManager.RequestPanelTabTrackingReset($"ship change from {previousShipId} to {e.ShipID}");

                if (Ctx.IsLive || Ctx.IsReplaying)
                {
                    Ctx.ExternalAPI.SetCommanderShipLoadout(e);
                    // Enrich the ship snapshot with HullValue, ModlulesValue and Rebuy
                    Ship enrichedShip = CreateShipSnapshot(e.ShipID, e.Ship, e.ShipName, e.ShipIdent);
                    enrichedShip.HullValue = e.HullValue;
                    enrichedShip.ModulesValue = e.ModulesValue;
                    enrichedShip.Rebuy = e.Rebuy;
                    enrichedShip.System ??= Ctx.StatusManager.CurrentSystem?.Name;
                    enrichedShip.Station ??= Ctx.StatusManager.ClosestStation?.Name;
                    Ctx.ExternalAPI.SetCommanderShip(
                        e.Timestamp,
                        enrichedShip,
                        marketId: null,
                        isActiveShip: true,
                        cargoCapacity: e.CargoCapacity,
                        maxJumpRange: e.MaxJumpRange,
                        hot: e.Hot
                    );
                }

                // Enable VR overlay for ship loadout (Loadout only happens in a ship)
                if (Ctx.IsLive)
                {
                    Ctx.ScreenManager.VrOverlay.Enable();
                }
                Ctx.ScreenManager.VrOverlay.ApplyShipContextTransform(
                    e.Ship,
                    VRTransformResetMode.PreserveBaseTransform);
            }
            else
            {
                Ctx.ScreenManager.VrOverlay.Refresh(VRTransformResetMode.PreserveBaseTransform);
            }

            // If we're in the midst of a shipyard swap and the LoadoutEvent corresponds
            // to our pending swap, announce the received ship
            try
            {
                // Announces only in live mode and only when this Loadout's ship ID matches the
                // swap target. A missing ship name is spoken through the localized unnamed-ship
                // key, and any other name is spoken as literal text.
                if (Ctx.IsLive && _pendingSwapShipId.HasValue && _pendingSwapShipId.Value == e.ShipID)
                {
                    var shipName = Ctx.ScreenManager.MemoryManager.GetShipNameByFdName(_pendingSwapShipType);
                    var cleanedShipName = Speech.CreateSpeakableText(
                        shipName,
                        Ctx.StatusManager.Language);
                    var receivedShipName = string.IsNullOrEmpty(e.ShipName) ? new SpeechMessage("ShipAI_UnnamedShip")
                        : new LiteralSpeechMessage(Speech.CreateSpeakableText(
                            e.ShipName,
                            Ctx.StatusManager.Language));

                    var shipAorAn = $"{Speech.AorAn(cleanedShipName, Ctx.StatusManager.Language)} \"{cleanedShipName}\"";

                    Ctx.ShipSpeak(new SpeechMessage("ShipAI_ReconfiguringForShip",
                        receivedShipName,
                        shipAorAn)).FireAndForget();
                }
                // Clear pending swap regardless
                _pendingSwapShipId = null;
                _pendingSwapShipType = null;
                _pendingSwapTimestamp = null;
            }
            catch (Exception x)
            {
                Trace.TraceError($"Error announcing shipyard swap on Loadout: {x.Message}");
            }
        }

        /// <summary>
        /// Extract FSD-specific modifiers from the FSD module
        /// </summary>
        private static void ExtractFSDModifiers(EngineeringModifiers[]? modifiers, ShipInfo ship)
        {
            if (modifiers == null || ship == null) return;

            foreach (var mod in modifiers)
            {
                switch (mod.Label)
                {
                    case ModuleAttribute.MaxFuelPerJump:
                        ship.MaxFuelPerJump = mod.Value;
                        break;
                    case ModuleAttribute.FsdOptimalMassModifier:
                        ship.FsdOptimalMass = mod.Value;
                        break;
                    case ModuleAttribute.FuelCapacity:
                        ship.MaxFuel = mod.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// SRV renames update the status and the external API but are kept out of the space traffic
        /// manager.
        /// </summary>
        private void OnSetUserShipNameEvent(object sender, SetUserShipNameEvent.SetUserShipNameEventArgs e)
        {
            Ctx.StatusManager.Ship = e.Ship;
            Ctx.StatusManager.ShipName = e.UserShipName;
            Ctx.StatusManager.ShipIdentification = e.UserShipId;
            if (!ShipIdentifier.IsSrv(e.Ship))
            {
                Ctx.ScreenManager.SpaceTrafficManager.UpdateShipId(e.Ship, e.UserShipName, e.UserShipId);
            }
            if (Ctx.IsLive || Ctx.IsReplaying)
            {
                Ctx.ExternalAPI.SetCommanderShip(e.Timestamp, e.Ship, e.ShipID, e.UserShipName, e.UserShipId);
            }
        }

        /// <summary>
        /// Only records the stored old ship as inactive at the market and deletes the sold old
        /// ship. The purchased ship itself is added by OnShipyardNewEvent.
        /// </summary>
        private void OnShipyardBuyEvent(object sender, ShipyardBuyEvent.ShipyardBuyEventArgs e)
        {
            if (Ctx.IsLive || Ctx.IsReplaying)
            {
                if (!string.IsNullOrEmpty(e.StoreOldShip) && IsShip(e.StoreOldShip))
                {
                    var storeShip = CreateShipSnapshot(e.StoreShipId.Value, e.StoreOldShip);
                    Ctx.ExternalAPI.SetCommanderShip(e.Timestamp, storeShip, e.MarketID, false);
                }
                if (!string.IsNullOrEmpty(e.SellOldShip))
                {
                    Ctx.ExternalAPI.DelCommanderShip(e.Timestamp, e.SellOldShip, e.SellShipId.Value);
                }
            }
        }

        private void OnShipyardNewEvent(object sender, ShipyardNewEvent.ShipyardNewEventArgs e)
        {
            if (Ctx.IsLive || Ctx.IsReplaying)
            {
                Ctx.ExternalAPI.AddCommanderShip(e.Timestamp, e.ShipType, e.NewShipID);
            }
        }

        private void OnShipyardSellEvent(object sender, ShipyardSellEvent.ShipyardSellEventArgs e)
        {
            if (Ctx.IsLive || Ctx.IsReplaying)
            {
                Ctx.ExternalAPI.DelCommanderShip(e.Timestamp, e.ShipType, e.SellShipID);
            }
        }

        /// <summary>
        /// Tab tracking is reset in every mode. The API changes happen only in live or replay mode:
        /// the new ship is marked active, the stored old ship is marked inactive and the sold one
        /// is deleted. The pending fields are set in every mode, but only a live Loadout announces
        /// them.
        /// </summary>
        private void OnShipyardSwapEvent(object sender, ShipyardSwapEvent.ShipyardSwapEventArgs e)
        {
            Ctx.StatusManager.RequestPanelTabTrackingReset($"shipyard swap to ship {e.ShipID}");

            if (Ctx.IsLive || Ctx.IsReplaying)
            {
                if (IsShip(e.ShipType))
                {
                    var ship = CreateShipSnapshot(e.ShipID, e.ShipType);
                    Ctx.ExternalAPI.SetCommanderShip(e.Timestamp, ship, e.MarketID, true);
                }
                if (!string.IsNullOrEmpty(e.StoreOldShip) && IsShip(e.StoreOldShip))
                {
                    var storeShip = CreateShipSnapshot(e.StoreShipId.Value, e.StoreOldShip);
                    Ctx.ExternalAPI.SetCommanderShip(e.Timestamp, storeShip, e.MarketID, false);
                }
                if (!string.IsNullOrEmpty(e.SellOldShip))
                {
                    Ctx.ExternalAPI.DelCommanderShip(e.Timestamp, e.SellOldShip, e.SellShipId.Value);
                }
            }

            // Mark a pending swap so OnLoadout can announce the new ship name when LoadoutEvent arrives
            _pendingSwapShipId = e.ShipID;
            _pendingSwapShipType = e.ShipType;
            _pendingSwapTimestamp = e.Timestamp;
        }

        /// <summary>
        /// Builds a ship snapshot, taking the stored details from memory when available.
        /// Falls back to the journal-provided type/name/ident when memory has no entry.
        /// </summary>
        private Ship CreateShipSnapshot(
            long shipId,
            string fallbackType,
            string? fallbackName = null,
            string? fallbackIdent = null)
        {
            var memory = Ctx.ScreenManager?.MemoryManager?.Memory;
            Ship? stored = null;
            if (memory?.Ships != null)
            {
                memory.Ships.TryGetValue(shipId, out stored);
            }
            if (stored == null && memory?.CurrentShipId == shipId)
            {
                stored = memory.CurrentShip;
            }

            var result = stored != null
                ? new Ship(stored.Id, string.IsNullOrWhiteSpace(stored.Type) ? fallbackType : stored.Type,
                    string.IsNullOrWhiteSpace(stored.Name) ? fallbackName : stored.Name,
                    string.IsNullOrWhiteSpace(stored.Identifier) ? fallbackIdent : stored.Identifier)
                { System = stored.System, Station = stored.Station, HullValue = stored.HullValue, ModulesValue = stored.ModulesValue, Rebuy = stored.Rebuy, FuelLevel = stored.FuelLevel, FuelCapacity = stored.FuelCapacity }
                : new Ship(shipId, fallbackType, fallbackName, fallbackIdent);

            // These checks repeat the fallback after construction. Name and Identifier can still
            // end up null when no fallback was given.
            if (string.IsNullOrWhiteSpace(result.Type))
                result.Type = fallbackType;
            if (string.IsNullOrWhiteSpace(result.Name))
                result.Name = fallbackName;
            if (string.IsNullOrWhiteSpace(result.Identifier))
                result.Identifier = fallbackIdent;
            // System and station are filled from the current status only when the memory had none.
            result.System ??= Ctx.StatusManager.CurrentSystem?.Name;
            result.Station ??= Ctx.StatusManager.ClosestStation?.Name;

            return result;
        }

        /// <summary>
        /// Live only. The arrival time is the event timestamp plus TransferTime seconds, so t plus
        /// 300 gives t plus five minutes. An alarm is added only while that time is still ahead of
        /// DateTime.UtcNow. The destination reads "Station in System" when a closest station is
        /// known, otherwise just the system.
        /// </summary>
        private void OnShipyardTransferEvent(object sender, ShipyardTransferEvent.ShipyardTransferEventArgs e)
        {
            if (!Ctx.IsLive)
                return;
            var arrivalTimestamp = e.Timestamp.AddSeconds(e.TransferTime);
            if (arrivalTimestamp > DateTime.UtcNow)
            {
                var destination = Speech.CleanGalacticName(
                    Ctx.StatusManager.CurrentSystem.Name,
                    Ctx.StatusManager.Language);
                if (Ctx.StatusManager.ClosestStation is not null)
                {
                    destination = $"{Speech.CleanGalacticName(Ctx.StatusManager.ClosestStation.DisplayName, Ctx.StatusManager.Language)} in {destination}";
                }

                Ctx.ScreenManager.AlarmManager.AddAlarm(new()
                {
                    Type = AlarmType.Ship,
                    Name = Ctx.ScreenManager.MemoryManager.GetShipNameByFdName(e.ShipType),
                    Destination = destination,
                    TimeUtc = arrivalTimestamp,
                });
            }
            // Unlike the other shipyard handlers, the transfer is sent to the external API only in
            // live mode because of the early return.
            Ctx.ExternalAPI.SetCommanderShipTransfer(e);
        }

        /// <summary>
        /// Uses the same arrival-time and destination logic as a ship transfer, but the alarm is
        /// typed as a module and uses the localized item name. Nothing is sent to the external API.
        /// </summary>
        private void OnFetchRemoteModuleEvent(object sender, FetchRemoteModuleEvent.FetchRemoteModuleEventArgs e)
        {
            if (!Ctx.IsLive)
                return;
            var arrivalTimestamp = e.Timestamp.AddSeconds(e.TransferTime);
            if (arrivalTimestamp > DateTime.UtcNow)
            {
                var destination = Speech.CleanGalacticName(
                    Ctx.StatusManager.CurrentSystem.Name,
                    Ctx.StatusManager.Language);
                if (Ctx.StatusManager.ClosestStation is not null)
                {
                    destination = $"{Speech.CleanGalacticName(Ctx.StatusManager.ClosestStation.DisplayName, Ctx.StatusManager.Language)} in {destination}";
                }

                Ctx.ScreenManager.AlarmManager.AddAlarm(new()
                {
                    Type = AlarmType.Module,
                    Name = e.StoredItem_Localised,
                    Destination = destination,
                    TimeUtc = arrivalTimestamp,
                });
            }
        }

        private void OnStoredModulesEvent(object sender, StoredModulesEvent.StoredModulesEventArgs e)
        {
            if (Ctx.IsLive || Ctx.IsReplaying)
            {
                Ctx.ExternalAPI.SetCommanderStorageModules(e);
            }
        }

        /// <summary>
        /// The event total becomes the new fuel level. The route is re-analysed in live, replay and
        /// watcher-replay modes, because the range to the destination depends on fuel.
        /// </summary>
        private void OnFuelScoopEvent(object sender, FuelScoopEvent.FuelScoopEventArgs e)
        {
            Ctx.StatusManager.SetFuelLevel(e.Total);

            if (Ctx.IsLive || Ctx.IsReplaying || Ctx.IsWatcherReplaying)
            {
                //Determine new range to destination in case fuel quantity changed
                Ctx.TravelNavigation.ReanalyzeCurrentRoute().FireAndForget();
            }
        }

        private void OnRefuelAllEvent(object sender, RefuelAllEvent.RefuelAllEventArgs e)
        {
            //Refuel my ship? But how much did I refuel?
            var RefuelledAmount = Ctx.StatusManager.ShipInfo.FuelLevel + Math.Min(e.Amount, Ctx.StatusManager.ShipInfo.MaxFuel - Ctx.StatusManager.ShipInfo.FuelLevel);
            Ctx.StatusManager.SetFuelLevel(RefuelledAmount);
            if (Ctx.IsLive || Ctx.IsReplaying || Ctx.IsWatcherReplaying)
            {
                //Determine new range to destination in case fuel quantity changed
                Ctx.TravelNavigation.ReanalyzeCurrentRoute().FireAndForget();
            }
        }

        private void OnRefuelPartialEvent(object sender, RefuelPartialEvent.RefuelPartialEventArgs e)
        {
            //Refuel my ship? But how much did I refuel?
            var RefuelledAmount = Ctx.StatusManager.ShipInfo.FuelLevel + Math.Min(e.Amount, Ctx.StatusManager.ShipInfo.MaxFuel - Ctx.StatusManager.ShipInfo.FuelLevel);
            Ctx.StatusManager.SetFuelLevel(RefuelledAmount);
            if (Ctx.IsLive || Ctx.IsReplaying || Ctx.IsWatcherReplaying)
            {
                //Determine new range to destination in case fuel quantity changed
                Ctx.TravelNavigation.ReanalyzeCurrentRoute().FireAndForget();
            }
        }

        private void OnReservoirReplenishedEvent(object sender, ReservoirReplenishedEvent.ReservoirReplenishedEventArgs e)
        {
            // Only the main tank value from the event is applied to the fuel level.
            Ctx.StatusManager.SetFuelLevel(e.FuelMain);
            if (Ctx.IsLive || Ctx.IsReplaying || Ctx.IsWatcherReplaying)
            {
                //Determine new range to destination in case fuel quantity changed
                Ctx.TravelNavigation.ReanalyzeCurrentRoute().FireAndForget();
            }
        }

        /// <summary>
        /// In live mode plays the SOS Morse effect on the bass shaker with the arguments 3 and 250.
        /// Any exception is traced and not rethrown.
        /// </summary>
        private void OnCockpitBreachedEvent(object sender, CockpitBreachedEvent.CockpitBreachedEventArgs e)
        {
            try
            {
                if (Ctx.IsLive)
                    Ctx.ScreenManager?.BassShakerManager?.PlaySOSMorseEffect(3, 250);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error handling CockpitBreachedEvent: {ex.Message}");
            }
        }

        /// <summary>
        /// The reason text is chosen with taxi first, then SRV, then ship. Motion telemetry trust
        /// is resumed for a Restore transition or an SRV, and suspended for a taxi or ship with the
        /// vehicle state cleared. The VR transform comes from the transition's stored key on
        /// Restore. Otherwise it is "Taxi", the current SRV type with "testbuggy" as the default,
        /// or null for a ship.
        /// </summary>
        private void OnEmbarkEvent(object sender, EmbarkEvent.EmbarkEventArgs e)
        {
            var transitionReason = e.Taxi
                ? "embarked taxi"
                : e.SRV
                    ? "embarked SRV"
                    : "embarked ship";
            Ctx.StatusManager.RequestPanelTabTrackingReset(transitionReason);

            var transition = Ctx.StatusManager.OnEmbark(e.SRV, e.Taxi, e.ID);

            if (e.Taxi)
            {
                Ctx.StatusManager.SetMotionTelemetryVehicleState(null);
                Ctx.StatusManager.SuspendMotionTelemetryTrust();
            }
            else if (transition.Effect == VesselTransitionEffect.Restore)
            {
                Ctx.StatusManager.ResumeMotionTelemetryTrust();
            }
            else if (e.SRV)
            {
                Ctx.StatusManager.ResumeMotionTelemetryTrust();
            }
            else
            {
                Ctx.StatusManager.SetMotionTelemetryVehicleState(null);
                Ctx.StatusManager.SuspendMotionTelemetryTrust();
            }

            if (Ctx.IsLive)
            {
                Ctx.ScreenManager.VrOverlay.Enable();
            }

            if (transition.Effect == VesselTransitionEffect.Restore)
            {
                if (transition.VrContextKey is not null)
                    Ctx.ScreenManager.VrOverlay.ApplyContextTransform(
                        transition.VrContextKey,
                        VRTransformResetMode.PreserveBaseTransform);
                // A Restore transition never reaches the default context keys below, even when it
                // carries no VR key.
                return;
            }

            string? contextKey = e.Taxi
                ? "Taxi"
                : e.SRV
                    ? (Ctx.StatusManager.CurrentSRVType ?? "testbuggy")
                    : null;

            Ctx.ScreenManager.VrOverlay.ApplyContextTransform(
                contextKey,
                VRTransformResetMode.PreserveBaseTransform);
        }

        /// <summary>
        /// The vehicle state is cleared only when OnDisembark reports no transition effect, but
        /// telemetry trust is suspended on every disembark.
        /// </summary>
        private void OnDisembarkEvent(object sender, DisembarkEvent.DisembarkEventArgs e)
        {
            Ctx.StatusManager.RequestPanelTabTrackingReset("disembarked to on-foot or SRV");

            if (Ctx.StatusManager.OnDisembark(e.SRV, e.Taxi, e.ID).Effect == VesselTransitionEffect.None)
                Ctx.StatusManager.SetMotionTelemetryVehicleState(null);
            Ctx.StatusManager.SuspendMotionTelemetryTrust();
        }

        /// <summary>
        /// Health is a fraction that is scaled and rounded before wording. For example, 0.734
        /// becomes 73.4, which rounds to 73.
        /// </summary>
        internal static string FormatHullDamageHealth(double health, System.Globalization.CultureInfo language)
        {
            return Speech.NumberToFamiliarWording(Math.Round(health * 100), language);
        }

        /// <summary>
        /// An SRV takes precedence over the fighter flag when choosing the speech key. Otherwise
        /// the key stays the ship variant.
        /// </summary>
        private void OnHullDamageEvent(object sender, HullDamageEvent.HullDamageEventArgs e)
        {
            string keyToSay = "ShipAI_HullDamage_Ship";
            if (Ctx.StatusManager.IsInSrv)
            {
                keyToSay = "ShipAI_HullDamage_SRV";
            }
            else if (e.Fighter)
            {
                keyToSay = "ShipAI_HullDamage_SLF";
            }

            var health = FormatHullDamageHealth(e.Health, Ctx.StatusManager.Language);
            Ctx.ShipSpeak(new SpeechMessage(keyToSay, health)).FireAndForget();
        }

        /// <summary>
        /// Blank names and SRVs are rejected first. The lowercase name must then not end in
        /// "_fighter" or "_taxi", contain "suit" or equal "lander01". For example "x_fighter"
        /// returns false.
        /// </summary>
        private static bool IsShip(string shipName)
        {
            if (string.IsNullOrWhiteSpace(shipName) || ShipIdentifier.IsSrv(shipName))
                return false;

            string shipId = shipName.ToLowerInvariant(); 
            return !shipId.EndsWith("_fighter")
                && !shipId.EndsWith("_taxi")
                && !shipId.Contains("suit")
                && shipId != "lander01";
        }
    }
}
