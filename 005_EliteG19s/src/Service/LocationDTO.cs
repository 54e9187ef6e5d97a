/*
 * Holds a flat snapshot of commander, ship and flight state as strings, numbers and flags, with no
 * logic of its own. GetStatus fills it from the host's JSON result through Newtonsoft's ToObject,
 * which matches property names without regard to case. Any property missing from the reply keeps
 * its default of null, zero or false, so a false flag can also mean the host never sent it.
 */
namespace EliteG19s.Service
{
    public class LocationDTO
    {
        public string CombatRank { get; set; }
        public string CommanderName { get; set; }
        public string CQCRank { get; set; }
        /// <summary>
        /// Stored as long, so balances above int's 2,147,483,647 still fit.
        /// </summary>
        public long Credits { get; set; }
        public string EmpireRank { get; set; }
        public string ExplorationRank { get; set; }
        public string FederationRank { get; set; }
        public string GameMode { get; set; }
        public bool IsGameInBeta { get; set; }
        public string Ship { get; set; }
        public string ShipName { get; set; }
        public string ShipId { get; set; }
        public string TradeRank { get; set; }
        public string CurrentSystem { get; set; }
        public string ClosestStation { get; set; }
        public string ClosestBody { get; set; }
        /// <summary>
        /// Doubles keep fractional values; they read 0 when the reply omits them, which cannot be
        /// told apart from a real zero.
        /// </summary>
        public double CurrentLongitude { get; set; }
        public double CurrentLatitude { get; set; }
        public double CurrentAltitude { get; set; }
        public double CurrentHeading { get; set; }
        public int AssignedLandingPad { get; set; }
        public bool IsCockpitBreached { get; set; }
        public bool IsInCrew { get; set; }
        public bool IsInWitchspace { get; set; }
        public int Firegroup { get; set; }
        public string GuiFocus { get; set; }
        /// <summary>
        /// Plain ints with no range enforced here; whatever number the host sends is stored as is.
        /// </summary>
        public int PipsSystem { get; set; }
        public int PipsEngine { get; set; }
        public int PipsWeapons { get; set; }
        public bool IsDocked { get; set; }
        public bool IsLanded { get; set; }
        public bool IsLandingGearDown { get; set; }
        public bool IsShieldsUp { get; set; }
        public bool IsInSuperCruise { get; set; }
        public bool IsFlightAssistOff { get; set; }
        public bool IsHardpointsDeployed { get; set; }
        public bool IsInWing { get; set; }
        public bool IsLightsOn { get; set; }
        public bool IsCargoScoopDeployed { get; set; }
        public bool IsSilentRunning { get; set; }
        public bool IsScoopingFuel { get; set; }
        public bool IsSrvHandbrake { get; set; }
        public bool IsSrvTurret { get; set; }
        public bool IsSrvUnderShip { get; set; }
        public bool IsSrvDriveAssist { get; set; }
        public bool IsFsdMassLocked { get; set; }
        public bool IsFsdCharging { get; set; }
        public bool IsFsdCooldown { get; set; }
        public bool IsLowFuel { get; set; }
        public bool IsOverHeating { get; set; }
        public bool HasLatLong { get; set; }
        public bool IsInDanger { get; set; }
        public bool IsBeingInterdicted { get; set; }
        public bool IsInMainShip { get; set; }
        public bool IsInVessel { get; set; }
        public bool IsInSrv { get; set; }
        public bool IsInFighter { get; set; }
    }
}
