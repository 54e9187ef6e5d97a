// Stands in for the outside EliteJournalReader library: ship, cargo, market, shipyard and engineering events.
namespace EliteJournalReader.Events
{
    public class LoadoutEvent : JournalEvent<LoadoutEvent.LoadoutEventArgs>
    {
        public class LoadoutEventArgs : JournalEventArgs
        {
            public string Ship { get; set; }
            public long ShipID { get; set; }
            public string ShipName { get; set; }
            public string ShipIdent { get; set; }
            public long HullValue { get; set; }
            public long ModulesValue { get; set; }
            public double HullHealth { get; set; }
            public double UnladenMass { get; set; }
            public int CargoCapacity { get; set; }
            public double MaxJumpRange { get; set; }
            public FuelCapacity FuelCapacity { get; set; }
            public long Rebuy { get; set; }
            public bool Hot { get; set; }
            public LoadoutModule[] Modules { get; set; }
        }
    }

    public class SetUserShipNameEvent : JournalEvent<SetUserShipNameEvent.SetUserShipNameEventArgs>
    {
        public class SetUserShipNameEventArgs : JournalEventArgs
        {
            public string Ship { get; set; }
            public long ShipID { get; set; }
            public string UserShipName { get; set; }
            public string UserShipId { get; set; }
        }
    }

    public class ShipyardBuyEvent : JournalEvent<ShipyardBuyEvent.ShipyardBuyEventArgs>
    {
        public class ShipyardBuyEventArgs : JournalEventArgs
        {
            public string ShipType { get; set; }
            public string ShipType_Localised { get; set; }
            public long ShipPrice { get; set; }
            public string StoreOldShip { get; set; }
            public long? StoreShipId { get; set; }
            public string SellOldShip { get; set; }
            public long? SellShipId { get; set; }
            public long? SellPrice { get; set; }
            public long MarketID { get; set; }
        }
    }

    public class ShipyardNewEvent : JournalEvent<ShipyardNewEvent.ShipyardNewEventArgs>
    {
        public class ShipyardNewEventArgs : JournalEventArgs
        {
            public string ShipType { get; set; }
            public string ShipType_Localised { get; set; }
            public long NewShipID { get; set; }
        }
    }

    public class ShipyardSellEvent : JournalEvent<ShipyardSellEvent.ShipyardSellEventArgs>
    {
        public class ShipyardSellEventArgs : JournalEventArgs
        {
            public string ShipType { get; set; }
            public string ShipType_Localised { get; set; }
            public long SellShipID { get; set; }
            public long ShipPrice { get; set; }
            public long MarketID { get; set; }
            public string System { get; set; }
        }
    }

    public class ShipyardSwapEvent : JournalEvent<ShipyardSwapEvent.ShipyardSwapEventArgs>
    {
        public class ShipyardSwapEventArgs : JournalEventArgs
        {
            public string ShipType { get; set; }
            public string ShipType_Localised { get; set; }
            public long ShipID { get; set; }
            public string StoreOldShip { get; set; }
            public long? StoreShipId { get; set; }
            public string SellOldShip { get; set; }
            public long? SellShipId { get; set; }
            public long MarketID { get; set; }
        }
    }

    public class ShipyardTransferEvent : JournalEvent<ShipyardTransferEvent.ShipyardTransferEventArgs>
    {
        public class ShipyardTransferEventArgs : JournalEventArgs
        {
            public string ShipType { get; set; }
            public string ShipType_Localised { get; set; }
            public long ShipID { get; set; }
            public string System { get; set; }
            public long ShipMarketID { get; set; }
            public double Distance { get; set; }
            public long TransferPrice { get; set; }
            public int TransferTime { get; set; }
            public long MarketID { get; set; }
        }
    }

    public class FetchRemoteModuleEvent : JournalEvent<FetchRemoteModuleEvent.FetchRemoteModuleEventArgs>
    {
        public class FetchRemoteModuleEventArgs : JournalEventArgs
        {
            public int StorageSlot { get; set; }
            public string StoredItem { get; set; }
            public string StoredItem_Localised { get; set; }
            public long ServerId { get; set; }
            public long TransferCost { get; set; }
            public int TransferTime { get; set; }
            public string Ship { get; set; }
            public long ShipID { get; set; }
        }
    }

    public class StoredModulesEvent : JournalEvent<StoredModulesEvent.StoredModulesEventArgs>
    {
        public class StoredModulesEventArgs : JournalEventArgs
        {
            public long MarketID { get; set; }
            public string StationName { get; set; }
            public string StarSystem { get; set; }
            public StoredModule[] Items { get; set; }
        }

        public class StoredModule
        {
            public string Name { get; set; }
            public string Name_Localised { get; set; }
            public int StorageSlot { get; set; }
            public string StarSystem { get; set; }
            public long MarketID { get; set; }
            public long TransferCost { get; set; }
            public int TransferTime { get; set; }
            public long BuyPrice { get; set; }
            public bool Hot { get; set; }
            public bool InTransit { get; set; }
        }
    }

    public class EngineerCraftEvent : JournalEvent<EngineerCraftEvent.EngineerCraftEventArgs>
    {
        public class EngineerCraftEventArgs : JournalEventArgs
        {
            public string Slot { get; set; }
            public string Module { get; set; }
            public NameCount[] Ingredients { get; set; }
            public string Engineer { get; set; }
            public long EngineerID { get; set; }
            public long BlueprintID { get; set; }
            public string BlueprintName { get; set; }
            public int Level { get; set; }
            public double Quality { get; set; }
            public string ApplyExperimentalEffect { get; set; }
            public EngineeringModifiers[] Modifiers { get; set; }
        }
    }

    public class EngineerProgressEvent : JournalEvent<EngineerProgressEvent.EngineerProgressEventArgs>
    {
        public class EngineerProgressEventArgs : JournalEventArgs
        {
            public string Engineer { get; set; }
            public long EngineerID { get; set; }
            public string Progress { get; set; }
            public int? Rank { get; set; }
            public int? RankProgress { get; set; }
            public EngineerState[] Engineers { get; set; }
        }

        public class EngineerState
        {
            public string Engineer { get; set; }
            public long EngineerID { get; set; }
            public string Progress { get; set; }
            public int? Rank { get; set; }
            public int? RankProgress { get; set; }
        }
    }

    public class MarketEvent : JournalEvent<MarketEvent.MarketEventArgs>
    {
        public class MarketEventArgs : JournalEventArgs
        {
            public long MarketID { get; set; }
            public string StationName { get; set; }
            public string StationName_Localised { get; set; }
            public string StationType { get; set; }
            public string StarSystem { get; set; }
            public List<MarketItem> Items { get; set; }
        }
    }

    public class MarketBuyEvent : JournalEvent<MarketBuyEvent.MarketBuyEventArgs>
    {
        public class MarketBuyEventArgs : JournalEventArgs
        {
            public long MarketID { get; set; }
            public string Type { get; set; }
            public string Type_Localised { get; set; }
            public int Count { get; set; }
            public int BuyPrice { get; set; }
            public long TotalCost { get; set; }
        }
    }

    public class MarketSellEvent : JournalEvent<MarketSellEvent.MarketSellEventArgs>
    {
        public class MarketSellEventArgs : JournalEventArgs
        {
            public long MarketID { get; set; }
            public string Type { get; set; }
            public string Type_Localised { get; set; }
            public int Count { get; set; }
            public int SellPrice { get; set; }
            public long TotalSale { get; set; }
            public int AvgPricePaid { get; set; }
            public bool IllegalGoods { get; set; }
            public bool StolenGoods { get; set; }
            public bool BlackMarket { get; set; }
        }
    }

    public class CargoEvent : JournalEvent<CargoEvent.CargoEventArgs>
    {
        public class CargoEventArgs : JournalEventArgs
        {
            public string Vessel { get; set; }
            public int Count { get; set; }
            public CargoInventoryItem[] Inventory { get; set; }
        }
    }

    public class CollectCargoEvent : JournalEvent<CollectCargoEvent.CollectCargoEventArgs>
    {
        public class CollectCargoEventArgs : JournalEventArgs
        {
            public string Type { get; set; }
            public string Type_Localised { get; set; }
            public bool Stolen { get; set; }
            public long? MissionID { get; set; }
        }
    }

    public class EjectCargoEvent : JournalEvent<EjectCargoEvent.EjectCargoEventArgs>
    {
        public class EjectCargoEventArgs : JournalEventArgs
        {
            public string Type { get; set; }
            public string Type_Localised { get; set; }
            public int Count { get; set; }
            public bool Abandoned { get; set; }
            public long? MissionID { get; set; }
        }
    }

    public class HullDamageEvent : JournalEvent<HullDamageEvent.HullDamageEventArgs>
    {
        public class HullDamageEventArgs : JournalEventArgs
        {
            public double Health { get; set; }
            public bool PlayerPilot { get; set; }
            public bool Fighter { get; set; }
        }
    }

    public class ShieldStateEvent : JournalEvent<ShieldStateEvent.ShieldStateEventArgs>
    {
        public class ShieldStateEventArgs : JournalEventArgs
        {
            public bool ShieldsUp { get; set; }
        }
    }

    public class CockpitBreachedEvent : JournalEvent<CockpitBreachedEvent.CockpitBreachedEventArgs>
    {
        public class CockpitBreachedEventArgs : JournalEventArgs { }
    }

    public class HeatWarningEvent : JournalEvent<HeatWarningEvent.HeatWarningEventArgs>
    {
        public class HeatWarningEventArgs : JournalEventArgs { }
    }

    public class SelfDestructEvent : JournalEvent<SelfDestructEvent.SelfDestructEventArgs>
    {
        public class SelfDestructEventArgs : JournalEventArgs { }
    }

    public class BackpackChangeEvent : JournalEvent<BackpackChangeEvent.BackpackChangeEventArgs>
    {
        public class BackpackChangeEventArgs : JournalEventArgs
        {
            public BackpackItem[] Added { get; set; }
            public BackpackItem[] Removed { get; set; }
        }

        public class BackpackItem
        {
            public string Name { get; set; }
            public string Name_Localised { get; set; }
            public long OwnerID { get; set; }
            public int Count { get; set; }
            public string Type { get; set; }
        }
    }
}
