using System.Diagnostics;
using EliteG19s.Memories;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using Newtonsoft.Json.Linq;

namespace EliteG19s.JournalHandlers
{
    /// <summary>
    /// Fans journal events out to the outside services: commander events become Inara events,
    /// dockings, markets and black-market sales go to EDDN through the EDDB updater. Failures are
    /// logged; nothing here throws back into the journal handlers.
    /// </summary>
    internal sealed class ExternalAPICoordinator
    {
        private readonly EDDBInfoUpdater eddb;
        private readonly InaraUploader inara;

        public ExternalAPICoordinator(EDDBInfoUpdater eddb, InaraUploader inara)
        {
            this.eddb = eddb;
            this.inara = inara;
        }

        private void Add(string name, DateTime timestamp, JObject data) => inara?.AddEvent(name, timestamp, data);

        /// <summary>The journal line's own fields, renamed to the API's names; missing fields are left out.</summary>
        private static JObject Pick(JournalEventArgs e, params (string api, string journal)[] fields)
        {
            var data = new JObject();
            foreach (var (api, journal) in fields)
            {
                var value = e.OriginalEvent?[journal];
                if (value != null && value.Type != JTokenType.Null)
                    data[api] = value.DeepClone();
            }
            return data;
        }

        private static void Run(Task task, string what)
            => task?.ContinueWith(t => Trace.TraceWarning($"{what} failed: {t.Exception?.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);

        // ---- Combat ----

        public void AddCommanderCombatDeath(DiedEvent.DiedEventArgs e)
        {
            var data = Pick(e, ("starsystemName", "StarSystem"));
            if (!string.IsNullOrEmpty(e.KillerName))
                data["opponentName"] = e.KillerName_Localised ?? e.KillerName;
            Add("addCommanderCombatDeath", e.Timestamp, data);
        }

        public void AddCommanderCombatInterdicted(InterdictedEvent.InterdictedEventArgs e)
            => Add("addCommanderCombatInterdicted", e.Timestamp, new JObject { ["opponentName"] = e.Interdictor_Localised ?? e.Interdictor ?? "", ["isPlayer"] = e.IsPlayer, ["isSubmit"] = e.Submitted });

        public void AddCommanderCombatInterdiction(InterdictionEvent.InterdictionEventArgs e)
            => Add("addCommanderCombatInterdiction", e.Timestamp, new JObject { ["opponentName"] = e.Interdicted_Localised ?? e.Interdicted ?? "", ["isPlayer"] = e.IsPlayer, ["isSuccess"] = e.Success });

        public void AddCommanderCombatInterdictionEscape(EscapeInterdictionEvent.EscapeInterdictionEventArgs e)
            => Add("addCommanderCombatInterdictionEscape", e.Timestamp, new JObject { ["opponentName"] = e.Interdictor_Localised ?? e.Interdictor ?? "", ["isPlayer"] = e.IsPlayer });

        public void AddCommanderCombatKill(PVPKillEvent.PVPKillEventArgs e)
            => Add("addCommanderCombatKill", e.Timestamp, new JObject { ["opponentName"] = e.Victim ?? "" });

        // ---- Fleet ----

        public void AddCommanderShip(DateTime timestamp, string shipType, long shipId)
            => Add("addCommanderShip", timestamp, new JObject { ["shipType"] = shipType, ["shipGameID"] = shipId });

        public void DelCommanderShip(DateTime timestamp, string shipType, long shipId)
            => Add("delCommanderShip", timestamp, new JObject { ["shipType"] = shipType, ["shipGameID"] = shipId });

        public void SetCommanderShip(LoadGameEvent.LoadGameEventArgs e)
            => SetCommanderShip(e.Timestamp, e.Ship, e.ShipID, e.ShipName, e.ShipIdent);

        public void SetCommanderShip(DateTime timestamp, string shipType, long shipId, string shipName, string shipIdent)
        {
            var data = new JObject { ["shipType"] = shipType, ["shipGameID"] = shipId, ["isCurrentShip"] = true };
            if (!string.IsNullOrEmpty(shipName)) data["shipName"] = shipName;
            if (!string.IsNullOrEmpty(shipIdent)) data["shipIdent"] = shipIdent;
            Add("setCommanderShip", timestamp, data);
        }

        public void SetCommanderShip(DateTime timestamp, Ship ship, long? marketId, bool isActiveShip, int? cargoCapacity = null, double? maxJumpRange = null, bool? hot = null)
        {
            if (ship == null)
                return;
            var data = new JObject { ["shipType"] = ship.Type, ["shipGameID"] = ship.Id, ["isCurrentShip"] = isActiveShip };
            if (!string.IsNullOrEmpty(ship.Name)) data["shipName"] = ship.Name;
            if (!string.IsNullOrEmpty(ship.Identifier)) data["shipIdent"] = ship.Identifier;
            if (ship.HullValue > 0) data["shipHullValue"] = ship.HullValue;
            if (ship.ModulesValue > 0) data["shipModulesValue"] = ship.ModulesValue;
            if (ship.Rebuy > 0) data["shipRebuyCost"] = ship.Rebuy;
            if (cargoCapacity.HasValue) data["shipCargoCapacity"] = cargoCapacity.Value;
            if (maxJumpRange.HasValue) data["shipMaxJumpRange"] = maxJumpRange.Value;
            if (hot.HasValue) data["isHot"] = hot.Value;
            if (!isActiveShip)
            {
                if (!string.IsNullOrEmpty(ship.System)) data["starsystemName"] = ship.System;
                if (!string.IsNullOrEmpty(ship.Station)) data["stationName"] = ship.Station;
                if (marketId.HasValue) data["marketID"] = marketId.Value;
            }
            Add("setCommanderShip", timestamp, data);
        }

        public void SetCommanderShipLoadout(LoadoutEvent.LoadoutEventArgs e)
        {
            var data = new JObject { ["shipType"] = e.Ship, ["shipGameID"] = e.ShipID };
            if (e.OriginalEvent?["Modules"] is JArray modules)
                data["shipLoadout"] = new JArray(modules.OfType<JObject>().Select(m => Pick(new JournalEventArgs { OriginalEvent = m },
                    ("slotName", "Slot"), ("itemName", "Item"), ("itemValue", "Value"), ("itemHealth", "Health"), ("isOn", "On"), ("itemPriority", "Priority"), ("engineering", "Engineering"))));
            Add("setCommanderShipLoadout", e.Timestamp, data);
        }

        public void SetCommanderShipTransfer(ShipyardTransferEvent.ShipyardTransferEventArgs e)
            => Add("setCommanderShipTransfer", e.Timestamp, new JObject
            {
                ["shipType"] = e.ShipType,
                ["shipGameID"] = e.ShipID,
                ["starsystemName"] = e.System ?? "",
                ["marketID"] = e.MarketID,
                ["transferTime"] = e.TransferTime
            });

        public void SetCommanderStorageModules(StoredModulesEvent.StoredModulesEventArgs e)
            => Add("setCommanderStorageModules", e.Timestamp, new JObject
            {
                ["modules"] = new JArray((e.Items ?? []).Select(m => new JObject { ["itemName"] = m.Name, ["starsystemName"] = m.StarSystem ?? "", ["marketID"] = m.MarketID }))
            });

        // ---- Commander ----

        public void SetCommanderCredits(LoadGameEvent.LoadGameEventArgs e)
            => Add("setCommanderCredits", e.Timestamp, new JObject { ["commanderCredits"] = e.Credits, ["commanderLoan"] = e.Loan });

        public void SetCommanderCredits(StatusFileEvent e)
        {
            if (e != null && e.Balance > 0)
                Add("setCommanderCredits", e.Timestamp, new JObject { ["commanderCredits"] = e.Balance });
        }

        public void SetCommanderGameStatistics(StatisticsEvent.StatisticsEventArgs e)
        {
            var data = (JObject)e.OriginalEvent?.DeepClone() ?? new JObject();
            data.Remove("timestamp");
            data.Remove("event");
            Add("setCommanderGameStatistics", e.Timestamp, data);
        }

        public void SetCommanderRankEngineer(EngineerProgressEvent.EngineerProgressEventArgs e)
        {
            var engineers = e.Engineers?.Where(x => x != null).Select(x => new JObject { ["engineerName"] = x.Engineer, ["rankStage"] = x.Progress, ["rankValue"] = x.Rank }).ToList();
            if (engineers == null || engineers.Count == 0)
                engineers = string.IsNullOrEmpty(e.Engineer) ? [] : [new JObject { ["engineerName"] = e.Engineer, ["rankStage"] = e.Progress, ["rankValue"] = e.Rank }];
            if (engineers.Count > 0)
                Add("setCommanderRankEngineer", e.Timestamp, new JObject { ["engineers"] = new JArray(engineers) });
        }

        public void SetCommanderRankPilot(RankEvent.RankEventArgs e)
            => Add("setCommanderRankPilot", e.Timestamp, new JObject
            {
                ["ranks"] = new JArray(new (string, int)[] { ("combat", (int)e.Combat), ("trade", (int)e.Trade), ("explore", (int)e.Explore), ("cqc", (int)e.CQC), ("federation", (int)e.Federation), ("empire", (int)e.Empire), ("soldier", e.Soldier), ("exobiologist", e.Exobiologist) }
                    .Select(r => new JObject { ["rankName"] = r.Item1, ["rankValue"] = r.Item2 }))
            });

        public void SetCommanderRankPilot(PromotionEvent.PromotionEventArgs e)
        {
            var ranks = new List<JObject>();
            void AddRank(string name, int? value) { if (value.HasValue) ranks.Add(new JObject { ["rankName"] = name, ["rankValue"] = value.Value }); }
            AddRank("combat", (int?)e.Combat);
            AddRank("trade", (int?)e.Trade);
            AddRank("explore", (int?)e.Explore);
            AddRank("cqc", (int?)e.CQC);
            AddRank("federation", (int?)e.Federation);
            AddRank("empire", (int?)e.Empire);
            if (ranks.Count > 0)
                Add("setCommanderRankPilot", e.Timestamp, new JObject { ["ranks"] = new JArray(ranks) });
        }

        public void SetCommanderRankPower(PowerplayDefectEvent.PowerplayDefectEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.ToPower))
                Add("setCommanderRankPower", e.Timestamp, new JObject { ["powerName"] = e.ToPower, ["rankValue"] = 1 });
        }

        // ---- Missions ----

        public void AddCommanderMission(MissionAcceptedEvent.MissionAcceptedEventArgs e, string starSystem, string station)
        {
            var data = Pick(e, ("missionName", "Name"), ("missionGameID", "MissionID"), ("missionExpiry", "Expiry"), ("influenceGain", "Influence"), ("reputationGain", "Reputation"),
                ("minorfactionNameOrigin", "Faction"), ("starsystemNameTarget", "DestinationSystem"), ("stationNameTarget", "DestinationStation"), ("minorfactionNameTarget", "TargetFaction"),
                ("commodityName", "Commodity"), ("commodityCount", "Count"), ("targetName", "Target"), ("killCount", "KillCount"), ("passengerCount", "PassengerCount"), ("passengerIsVIP", "PassengerVIPs"), ("passengerIsWanted", "PassengerWanted"), ("passengerType", "PassengerType"));
            if (!string.IsNullOrEmpty(starSystem)) data["starsystemNameOrigin"] = starSystem;
            if (!string.IsNullOrEmpty(station)) data["stationNameOrigin"] = station;
            Add("addCommanderMission", e.Timestamp, data);
        }

        public void SetCommanderMissionCompleted(MissionCompletedEvent.MissionCompletedEventArgs e)
            => Add("setCommanderMissionCompleted", e.Timestamp, Pick(e, ("missionGameID", "MissionID"), ("donationCredits", "Donated"), ("rewardCredits", "Reward"), ("rewardPermits", "PermitsAwarded"), ("rewardCommodities", "CommodityReward"), ("rewardMaterials", "MaterialsReward"), ("minorfactionEffects", "FactionEffects")));

        public void SetCommanderMissionFailed(MissionFailedEvent.MissionFailedEventArgs e)
            => Add("setCommanderMissionFailed", e.Timestamp, new JObject { ["missionGameID"] = e.MissionID });

        public void SetCommanderMissionAbandoned(MissionAbandonedEvent.MissionAbandonedEventArgs e)
            => Add("setCommanderMissionAbandoned", e.Timestamp, new JObject { ["missionGameID"] = e.MissionID });

        public void SetCommanderRankPower(PowerplayEvent.PowerplayEventArgs e)
            => Add("setCommanderRankPower", e.Timestamp, new JObject { ["powerName"] = e.Power, ["rankValue"] = e.Rank, ["meritsValue"] = e.Merits });

        public void SetCommanderReputationMajorFaction(ReputationEvent.ReputationEventArgs e)
        {
            var factions = new JArray();
            void AddFaction(string name, double? value) { if (value.HasValue) factions.Add(new JObject { ["majorfactionName"] = name, ["majorfactionReputation"] = value.Value / 100.0 }); }
            AddFaction("empire", e.Empire);
            AddFaction("federation", e.Federation);
            AddFaction("independent", e.Independent);
            AddFaction("alliance", e.Alliance);
            if (factions.Count > 0)
                Add("setCommanderReputationMajorFaction", e.Timestamp, new JObject { ["factions"] = factions });
        }

        // ---- Travel and markets ----

        public void AddCommanderTravelDock(DockedEvent.DockedEventArgs e)
            => Add("addCommanderTravelDock", e.Timestamp, new JObject
            {
                ["starsystemName"] = e.StarSystem,
                ["stationName"] = e.StationName,
                ["marketID"] = e.MarketID
            });

        public void SendDocked(DockedEvent.DockedEventArgs e, Status.Location location, CancellationToken token)
            => Run(eddb?.SendJournalEvent(e, location, token), "EDDN docked upload");

        public void UploadMarketInfo(MarketEvent.MarketEventArgs e, bool isReplaying, CancellationToken token)
            => Run(eddb?.UploadMarketInfo(e, isReplaying, token), "EDDN market upload");

        public void UploadBlackmarketSale(MarketSellEvent.MarketSellEventArgs e, CancellationToken token)
            => Run(eddb?.UploadBlackmarketEvent(e, token), "EDDN black market upload");

        public void UploadEvents(CancellationToken token) => UploadEventsAsync(token).FireAndForget();

        public Task UploadEventsAsync(CancellationToken token) => inara?.UploadEvents(token) ?? Task.CompletedTask;
    }
}
