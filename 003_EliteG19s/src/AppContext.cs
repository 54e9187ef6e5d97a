/*
 * Event-argument classes that carry game, position, station-price and market state to event
 * handlers. The game-start and position classes have internal setters, so only code in this
 * assembly fills them and handlers can only read them. The station-price and market classes have
 * public setters.
 */
using System;

namespace EliteG19s
{
    public class GameStartedEventArgs : EventArgs
    {
        public bool IsInGame { get; internal set; }
    }

    /// <summary>
    /// Nullable reference members default to null, but identity and position default to sentinel
    /// values, so handlers need not null-check those two.
    /// </summary>
    public class PositionUpdatedEventArgs : EventArgs
    {
        public EDDBInfo.Models.Spansh.StarSystem StarSystem { get; internal set; } = null;

        public Orreries.OrrerySystem OrrerySystem { get; internal set; } = null;

        public long ModelUpdateVersion { get; internal set; }

        public Orreries.OrreryUpdateSource UpdateSource { get; internal set; }

        public Orreries.OrreryModelIdentity ModelIdentity { get; internal set; } = Orreries.OrreryModelIdentity.Empty;

        public EliteG19s.GPS.Position CurrentPosition { get; internal set; } = EliteG19s.GPS.Position.UNKNOWN;

        public EDDBInfo.Models.Spansh.Body Body { get; internal set; } = null;

        public EDDBInfo.Models.Spansh.Station Station { get; internal set; } = null;

        public bool IsJustDocked { get; internal set; } = false;

        public bool IsJustUndocked { get; internal set; } = false;

        public bool IsJustEnteredSupercruise { get; internal set; } = false;

        public bool IsJustLeftSupercruise { get; internal set; } = false;

        public bool IsJustLanded { get; internal set; } = false;

        public bool IsJustTakenOff { get; internal set; } = false;

        public bool IsMovedOnSurface { get; internal set; } = false;

        public bool IsSystemChange { get; internal set; } = false;

        public bool IsDocked { get; internal set; } = false;

        public bool IsNewBody { get; internal set; } = false;

        /// <summary>
        /// Set from the UTC clock when the args object is constructed, unless the producer
        /// overwrites it.
        /// </summary>
        public DateTime Timestamp { get; internal set; } = DateTime.UtcNow;

        public bool IsLive { get; internal set; } = false;

        /// <summary>
        /// Defaults to CancellationToken.None, which never signals, so handlers run uncancelled
        /// unless a token is supplied.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken { get; internal set; } = System.Threading.CancellationToken.None;
    }

    public class StationPricesUpdatedEventArgs : EventArgs
    {
        public EDDBInfo.Models.Spansh.Station Station { get; set; } = null;
    }

    /// <summary>
    /// Both flags default to false, so a plain instance reports neither a cargo update nor cleared
    /// market data.
    /// </summary>
    public class MarketUpdateEventArgs : EventArgs
    {
        public EDDBInfo.Models.Spansh.StarSystem StarSystem { get; set; } = null;

        public bool IsCargoUpdate { get; set; } = false;

        public bool IsMarketDataCleared { get; set; } = false;
    }
}
