// Stands in for the outside EliteJournalReader library: session, commander, mission, social and combat events.
namespace EliteJournalReader.Events
{
    public class FileheaderEvent : JournalEvent<FileheaderEvent.FileheaderEventArgs>
    {
        public class FileheaderEventArgs : JournalEventArgs
        {
            public int Part { get; set; }
            public string Language { get; set; }
            public bool Odyssey { get; set; }
            public string GameVersion { get; set; }
            public string Build { get; set; }
        }
    }

    public class LoadGameEvent : JournalEvent<LoadGameEvent.LoadGameEventArgs>
    {
        public class LoadGameEventArgs : JournalEventArgs
        {
            public string FID { get; set; }
            public string Commander { get; set; }
            public bool Horizons { get; set; }
            public bool Odyssey { get; set; }
            public string Ship { get; set; }
            public string Ship_Localised { get; set; }
            public long ShipID { get; set; }
            public string ShipName { get; set; }
            public string ShipIdent { get; set; }
            public double FuelLevel { get; set; }
            public double FuelCapacity { get; set; }
            public bool StartLanded { get; set; }
            public bool StartDead { get; set; }
            public GameMode GameMode { get; set; }
            public string Group { get; set; }
            public long Credits { get; set; }
            public long Loan { get; set; }
            public string Language { get; set; }
            public string GameVersion { get; set; }
            public string Build { get; set; }
        }
    }

    public class CommanderEvent : JournalEvent<CommanderEvent.CommanderEventArgs>
    {
        public class CommanderEventArgs : JournalEventArgs
        {
            public string FID { get; set; }
            public string Name { get; set; }
        }
    }

    public class RankEvent : JournalEvent<RankEvent.RankEventArgs>
    {
        public class RankEventArgs : JournalEventArgs
        {
            public CombatRank Combat { get; set; }
            public TradeRank Trade { get; set; }
            public ExplorationRank Explore { get; set; }
            public EmpireRank Empire { get; set; }
            public FederationRank Federation { get; set; }
            public CQCRank CQC { get; set; }
            public int Soldier { get; set; }
            public int Exobiologist { get; set; }
        }
    }

    public class PromotionEvent : JournalEvent<PromotionEvent.PromotionEventArgs>
    {
        public class PromotionEventArgs : JournalEventArgs
        {
            public CombatRank? Combat { get; set; }
            public TradeRank? Trade { get; set; }
            public ExplorationRank? Explore { get; set; }
            public EmpireRank? Empire { get; set; }
            public FederationRank? Federation { get; set; }
            public CQCRank? CQC { get; set; }
        }
    }

    public class ReputationEvent : JournalEvent<ReputationEvent.ReputationEventArgs>
    {
        public class ReputationEventArgs : JournalEventArgs
        {
            public double? Empire { get; set; }
            public double? Federation { get; set; }
            public double? Independent { get; set; }
            public double? Alliance { get; set; }
        }
    }

    /// <summary>The statistics are a large nested object; callers pass it on whole (OriginalEvent).</summary>
    public class StatisticsEvent : JournalEvent<StatisticsEvent.StatisticsEventArgs>
    {
        /// <summary>
        /// This stub's args declare no statistics fields, unlike EliteJournalReader, whose
        /// StatisticsEventArgs models the journal's nested sections such as bank account, combat
        /// and exploration; here nothing reads those sections into typed properties.
        /// </summary>
        public class StatisticsEventArgs : JournalEventArgs { }
    }

    public class PowerplayEvent : JournalEvent<PowerplayEvent.PowerplayEventArgs>
    {
        public class PowerplayEventArgs : JournalEventArgs
        {
            public string Power { get; set; }
            public int Rank { get; set; }
            public long Merits { get; set; }
            public long Votes { get; set; }
            public long TimePledged { get; set; }
        }
    }

    public class PowerplayDefectEvent : JournalEvent<PowerplayDefectEvent.PowerplayDefectEventArgs>
    {
        public class PowerplayDefectEventArgs : JournalEventArgs
        {
            public string FromPower { get; set; }
            public string ToPower { get; set; }
        }
    }

    public class MusicEvent : JournalEvent<MusicEvent.MusicEventArgs>
    {
        public class MusicEventArgs : JournalEventArgs
        {
            public string MusicTrack { get; set; }
        }
    }

    public class ShutdownEvent : JournalEvent<ShutdownEvent.ShutdownEventArgs>
    {
        public class ShutdownEventArgs : JournalEventArgs { }
    }

    public class MissionEventArgs : JournalEventArgs
    {
        public long MissionID { get; set; }
        public string Name { get; set; }
        public string LocalisedName { get; set; }
        public string Faction { get; set; }
    }

    public class MissionAcceptedEvent : JournalEvent<MissionAcceptedEvent.MissionAcceptedEventArgs>
    {
        public class MissionAcceptedEventArgs : MissionEventArgs
        {
            public string Commodity { get; set; }
            public string Commodity_Localised { get; set; }
            public int? Count { get; set; }
            public string DestinationSystem { get; set; }
            public string DestinationStation { get; set; }
            public DateTime? Expiry { get; set; }
            public bool Wing { get; set; }
            public long? Reward { get; set; }
            public int? PassengerCount { get; set; }
        }
    }

    public class MissionCompletedEvent : JournalEvent<MissionCompletedEvent.MissionCompletedEventArgs>
    {
        public class MissionCompletedEventArgs : MissionEventArgs
        {
            public string Commodity { get; set; }
            public string Commodity_Localised { get; set; }
            public int? Count { get; set; }
            public long Reward { get; set; }
            public long Donation { get; set; }
        }
    }

    public class MissionFailedEvent : JournalEvent<MissionFailedEvent.MissionFailedEventArgs>
    {
        public class MissionFailedEventArgs : MissionEventArgs
        {
            public long Fine { get; set; }
        }
    }

    public class MissionAbandonedEvent : JournalEvent<MissionAbandonedEvent.MissionAbandonedEventArgs>
    {
        public class MissionAbandonedEventArgs : MissionEventArgs
        {
            public long Fine { get; set; }
        }
    }

    public class FriendsEvent : JournalEvent<FriendsEvent.FriendsEventArgs>
    {
        public class FriendsEventArgs : JournalEventArgs
        {
            public string Name { get; set; }
            public FriendStatus Status { get; set; }
        }
    }

    public class ReceiveTextEvent : JournalEvent<ReceiveTextEvent.ReceiveTextEventArgs>
    {
        public class ReceiveTextEventArgs : JournalEventArgs
        {
            public string From { get; set; }
            public string From_Localised { get; set; }
            public string Message { get; set; }
            public string Message_Localised { get; set; }
            public TextChannel Channel { get; set; }
        }
    }

    public class WingAddEvent : JournalEvent<WingAddEvent.WingAddEventArgs>
    {
        public class WingAddEventArgs : JournalEventArgs
        {
            public string Name { get; set; }
        }
    }

    public class WingInviteEvent : JournalEvent<WingInviteEvent.WingInviteEventArgs>
    {
        public class WingInviteEventArgs : JournalEventArgs
        {
            public string Name { get; set; }
        }
    }

    public class WingJoinEvent : JournalEvent<WingJoinEvent.WingJoinEventArgs>
    {
        public class WingJoinEventArgs : JournalEventArgs
        {
            public string[] Others { get; set; }
        }
    }

    public class WingLeaveEvent : JournalEvent<WingLeaveEvent.WingLeaveEventArgs>
    {
        public class WingLeaveEventArgs : JournalEventArgs { }
    }

    public class BountyEvent : JournalEvent<BountyEvent.BountyEventArgs>
    {
        public class BountyEventArgs : JournalEventArgs
        {
            public string Target { get; set; }
            public string Target_Localised { get; set; }
            public string PilotName { get; set; }
            public string PilotName_Localised { get; set; }
            public string VictimFaction { get; set; }
            public long TotalReward { get; set; }
            public long Reward { get; set; }
            public int SharedWithOthers { get; set; }
        }
    }

    public class DiedEvent : JournalEvent<DiedEvent.DiedEventArgs>
    {
        public class DiedEventArgs : JournalEventArgs
        {
            public string KillerName { get; set; }
            public string KillerName_Localised { get; set; }
            public string KillerShip { get; set; }
            public string KillerRank { get; set; }
        }
    }

    public class InterdictedEvent : JournalEvent<InterdictedEvent.InterdictedEventArgs>
    {
        public class InterdictedEventArgs : JournalEventArgs
        {
            public bool Submitted { get; set; }
            public string Interdictor { get; set; }
            public string Interdictor_Localised { get; set; }
            public bool IsPlayer { get; set; }
            public bool IsThargoid { get; set; }
            public CombatRank? CombatRank { get; set; }
            public string Faction { get; set; }
            public string Power { get; set; }
        }
    }

    public class InterdictionEvent : JournalEvent<InterdictionEvent.InterdictionEventArgs>
    {
        public class InterdictionEventArgs : JournalEventArgs
        {
            public bool Success { get; set; }
            public string Interdicted { get; set; }
            public string Interdicted_Localised { get; set; }
            public bool IsPlayer { get; set; }
            public CombatRank? CombatRank { get; set; }
            public string Faction { get; set; }
            public string Power { get; set; }
        }
    }

    public class EscapeInterdictionEvent : JournalEvent<EscapeInterdictionEvent.EscapeInterdictionEventArgs>
    {
        public class EscapeInterdictionEventArgs : JournalEventArgs
        {
            public string Interdictor { get; set; }
            public string Interdictor_Localised { get; set; }
            public bool IsPlayer { get; set; }
            public bool IsThargoid { get; set; }
        }
    }

    public class PVPKillEvent : JournalEvent<PVPKillEvent.PVPKillEventArgs>
    {
        public class PVPKillEventArgs : JournalEventArgs
        {
            public string Victim { get; set; }
            public CombatRank CombatRank { get; set; }
        }
    }

    public class ShipTargetedEvent : JournalEvent<ShipTargetedEvent.ShipTargetedEventArgs>
    {
        public class ShipTargetedEventArgs : JournalEventArgs
        {
            public bool TargetLocked { get; set; }
            public string Ship { get; set; }
            public string Ship_Localised { get; set; }
            public int ScanStage { get; set; }
            public string PilotName { get; set; }
            public string PilotName_Localised { get; set; }
            public CombatRank PilotRank { get; set; }
            public double ShieldHealth { get; set; }
            public double HullHealth { get; set; }
            public string Faction { get; set; }
            public string LegalStatus { get; set; }
            public long Bounty { get; set; }
            public string Subsystem { get; set; }
            public string Subsystem_Localised { get; set; }
            public double SubsystemHealth { get; set; }
        }
    }

    public class UnderAttackEvent : JournalEvent<UnderAttackEvent.UnderAttackEventArgs>
    {
        public class UnderAttackEventArgs : JournalEventArgs
        {
            public string Target { get; set; }
        }
    }
}
