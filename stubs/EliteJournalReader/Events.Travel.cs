// Stands in for the outside EliteJournalReader library: travel events (jumps, docking, landing, fuel, route).
namespace EliteJournalReader.Events
{
    public class StationFaction
    {
        public string Name { get; set; }
        public string FactionState { get; set; }
    }

    public class StationEconomy
    {
        public string Name { get; set; }
        public string Name_Localised { get; set; }
        public double Proportion { get; set; }
    }

    public class FSDJumpEvent : JournalEvent<FSDJumpEvent.FSDJumpEventArgs>
    {
        public class FSDJumpEventArgs : JournalEventArgs
        {
            public string StarSystem { get; set; }
            public long SystemAddress { get; set; }
            public SystemPosition StarPos { get; set; }
            public string Body { get; set; }
            public int BodyID { get; set; }
            public string BodyType { get; set; }
            public double JumpDist { get; set; }
            public double FuelUsed { get; set; }
            public double FuelLevel { get; set; }
            public bool? Taxi { get; set; }
            public bool? Multicrew { get; set; }
            public string SystemAllegiance { get; set; }
            public string SystemEconomy { get; set; }
            public string SystemEconomy_Localised { get; set; }
            public string SystemSecondEconomy { get; set; }
            public string SystemSecondEconomy_Localised { get; set; }
            public string SystemGovernment { get; set; }
            public string SystemGovernment_Localised { get; set; }
            public string SystemSecurity { get; set; }
            public string SystemSecurity_Localised { get; set; }
            public long Population { get; set; }
            public Faction[] Factions { get; set; }
            public StationFaction SystemFaction { get; set; }
        }
    }

    public class StartJumpEvent : JournalEvent<StartJumpEvent.StartJumpEventArgs>
    {
        public class StartJumpEventArgs : JournalEventArgs
        {
            public string JumpType { get; set; }
            public bool Taxi { get; set; }
            public string StarSystem { get; set; }
            public long SystemAddress { get; set; }
            public string StarClass { get; set; }
        }
    }

    public class DockedEvent : JournalEvent<DockedEvent.DockedEventArgs>
    {
        public class DockedEventArgs : JournalEventArgs
        {
            public string StationName { get; set; }
            public string StationName_Localised { get; set; }
            public string StationType { get; set; }
            public string StarSystem { get; set; }
            public long SystemAddress { get; set; }
            public long MarketID { get; set; }
            public StationFaction StationFaction { get; set; }
            public string StationGovernment { get; set; }
            public string StationGovernment_Localised { get; set; }
            public string StationAllegiance { get; set; }
            public string[] StationServices { get; set; }
            public string StationEconomy { get; set; }
            public string StationEconomy_Localised { get; set; }
            public StationEconomy[] StationEconomies { get; set; }
            public double DistFromStarLS { get; set; }
            public bool CockpitBreach { get; set; }
            public bool Wanted { get; set; }
            public bool Taxi { get; set; }
            public bool Multicrew { get; set; }
        }
    }

    public class UndockedEvent : JournalEvent<UndockedEvent.UndockedEventArgs>
    {
        public class UndockedEventArgs : JournalEventArgs
        {
            public string StationName { get; set; }
            public string StationType { get; set; }
            public long MarketID { get; set; }
            public bool Taxi { get; set; }
            public bool Multicrew { get; set; }
        }
    }

    public class DockingEventArgs : JournalEventArgs
    {
        public string StationName { get; set; }
        public string StationType { get; set; }
        public long MarketID { get; set; }
    }

    public class DockingRequestedEvent : JournalEvent<DockingRequestedEvent.DockingRequestedEventArgs>
    {
        public class DockingRequestedEventArgs : DockingEventArgs { }
    }

    public class DockingGrantedEvent : JournalEvent<DockingGrantedEvent.DockingGrantedEventArgs>
    {
        public class DockingGrantedEventArgs : DockingEventArgs
        {
            public int LandingPad { get; set; }
        }
    }

    public class DockingDeniedEvent : JournalEvent<DockingDeniedEvent.DockingDeniedEventArgs>
    {
        public class DockingDeniedEventArgs : DockingEventArgs
        {
            public string Reason { get; set; }
        }
    }

    public class DockingCancelledEvent : JournalEvent<DockingCancelledEvent.DockingCancelledEventArgs>
    {
        public class DockingCancelledEventArgs : DockingEventArgs { }
    }

    public class DockingTimeoutEvent : JournalEvent<DockingTimeoutEvent.DockingTimeoutEventArgs>
    {
        public class DockingTimeoutEventArgs : DockingEventArgs { }
    }

    public class ApproachSettlementEvent : JournalEvent<ApproachSettlementEvent.ApproachSettlementEventArgs>
    {
        public class ApproachSettlementEventArgs : JournalEventArgs
        {
            public string Name { get; set; }
            public string Name_Localised { get; set; }
            public long MarketID { get; set; }
            public StationFaction StationFaction { get; set; }
            public string StationGovernment { get; set; }
            public string StationGovernment_Localised { get; set; }
            public string StationAllegiance { get; set; }
            public string[] StationServices { get; set; }
            public string StationEconomy { get; set; }
            public string StationEconomy_Localised { get; set; }
            public StationEconomy[] StationEconomies { get; set; }
            public long SystemAddress { get; set; }
            public int BodyID { get; set; }
            public string BodyName { get; set; }
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
        }
    }

    public class LeaveBodyEvent : JournalEvent<LeaveBodyEvent.LeaveBodyEventArgs>
    {
        public class LeaveBodyEventArgs : JournalEventArgs
        {
            public string StarSystem { get; set; }
            public long SystemAddress { get; set; }
            public string Body { get; set; }
            public int BodyID { get; set; }
        }
    }

    public class LandingCancelledEvent : JournalEvent<LandingCancelledEvent.LandingCancelledEventArgs>
    {
        public class LandingCancelledEventArgs : JournalEventArgs { }
    }

    public class PositionOffsetEvent : JournalEvent<PositionOffsetEvent.PositionOffsetEventArgs>
    {
        public class PositionOffsetEventArgs : JournalEventArgs
        {
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
            public double? Altitude { get; set; }
        }
    }

    /// <summary>The journal line only says the route changed; the route itself is read from NavRoute.json.</summary>
    public class NavRouteEvent : JournalEvent<NavRouteEvent.NavRouteEventArgs>
    {
        public class NavRouteEventArgs : JournalEventArgs
        {
            public RouteElement[] Route { get; set; }
        }
    }

    public class NavRouteClearEvent : JournalEvent<NavRouteClearEvent.NavRouteClearEventArgs>
    {
        public class NavRouteClearEventArgs : JournalEventArgs { }
    }

    public class FuelScoopEvent : JournalEvent<FuelScoopEvent.FuelScoopEventArgs>
    {
        public class FuelScoopEventArgs : JournalEventArgs
        {
            public double Scooped { get; set; }
            public double Total { get; set; }
        }
    }

    public class RefuelAllEvent : JournalEvent<RefuelAllEvent.RefuelAllEventArgs>
    {
        public class RefuelAllEventArgs : JournalEventArgs
        {
            public long Cost { get; set; }
            public double Amount { get; set; }
        }
    }

    public class RefuelPartialEvent : JournalEvent<RefuelPartialEvent.RefuelPartialEventArgs>
    {
        public class RefuelPartialEventArgs : JournalEventArgs
        {
            public long Cost { get; set; }
            public double Amount { get; set; }
        }
    }

    public class ReservoirReplenishedEvent : JournalEvent<ReservoirReplenishedEvent.ReservoirReplenishedEventArgs>
    {
        public class ReservoirReplenishedEventArgs : JournalEventArgs
        {
            public double FuelMain { get; set; }
            public double FuelReservoir { get; set; }
        }
    }

    public class EmbarkingEventArgs : JournalEventArgs
    {
        public bool SRV { get; set; }
        public bool Taxi { get; set; }
        public bool Multicrew { get; set; }
        public long? ID { get; set; }
        public string StarSystem { get; set; }
        public long SystemAddress { get; set; }
        public string Body { get; set; }
        public int BodyID { get; set; }
        public bool OnStation { get; set; }
        public bool OnPlanet { get; set; }
        public string StationName { get; set; }
        public string StationType { get; set; }
        public long? MarketID { get; set; }
    }

    public class EmbarkEvent : JournalEvent<EmbarkEvent.EmbarkEventArgs>
    {
        public class EmbarkEventArgs : EmbarkingEventArgs { }
    }

    public class DisembarkEvent : JournalEvent<DisembarkEvent.DisembarkEventArgs>
    {
        public class DisembarkEventArgs : EmbarkingEventArgs { }
    }

    public class DropshipEventArgs : JournalEventArgs
    {
        public string StarSystem { get; set; }
        public long SystemAddress { get; set; }
        public string Body { get; set; }
        public int BodyID { get; set; }
        public bool OnStation { get; set; }
        public bool OnPlanet { get; set; }
    }

    public class DropshipDeployEvent : JournalEvent<DropshipDeployEvent.DropshipDeployEventArgs>
    {
        public class DropshipDeployEventArgs : DropshipEventArgs { }
    }

    public class DropshipRetrieveEvent : JournalEvent<DropshipRetrieveEvent.DropshipRetrieveEventArgs>
    {
        public class DropshipRetrieveEventArgs : DropshipEventArgs { }
    }
}
