/*
 * Holds one immutable copy of the game status, set through init-only properties, and flattens it
 * into a name-to-value dictionary for change comparison. The dictionary keys reuse the camelCase
 * names of the full JSON document for names, flags and firegroup. Pips and position are flattened
 * to top-level keys instead, so two snapshots can be compared one field at a time.
 */
namespace EliteG19s.Api;

internal sealed class StatusSnapshot
{
    /// <summary>
    /// Text fields are null when BuildSnapshot found no source object.
    /// </summary>
    public string? CommanderName { get; init; }
    public string? CurrentSystem { get; init; }
    public string? ClosestStation { get; init; }
    public string? ClosestBody { get; init; }
    public string? ShipType { get; init; }
    public string? ShipName { get; init; }
    /// <summary>
    /// Credits is a long rather than an int, and is compared as a boxed long in deltas.
    /// </summary>
    public long Credits { get; init; }
    public string? GameMode { get; init; }
    public string? GuiFocus { get; init; }
    public int Firegroup { get; init; }
    /// <summary>
    /// The three pip values are separate fields, so each can be compared and reported on its own.
    /// </summary>
    public int PipsSystem { get; init; }
    public int PipsEngine { get; init; }
    public int PipsWeapons { get; init; }
    /// <summary>
    /// BuildSnapshot copies these whatever HasLatLong holds.
    /// </summary>
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public double Altitude { get; init; }
    public double Heading { get; init; }
    /// <summary>
    /// Each flag maps one to one to a key in both the flags object of the full JSON and the delta
    /// dictionary.
    /// </summary>
    public bool IsDocked { get; init; }
    public bool IsLanded { get; init; }
    public bool IsLandingGearDown { get; init; }
    public bool IsShieldsUp { get; init; }
    public bool IsInSuperCruise { get; init; }
    public bool IsFlightAssistOff { get; init; }
    public bool IsHardpointsDeployed { get; init; }
    public bool IsInWing { get; init; }
    public bool IsLightsOn { get; init; }
    public bool IsCargoScoopDeployed { get; init; }
    public bool IsSilentRunning { get; init; }
    public bool IsScoopingFuel { get; init; }
    public bool IsFsdMassLocked { get; init; }
    public bool IsFsdCharging { get; init; }
    public bool IsFsdCooldown { get; init; }
    public bool IsLowFuel { get; init; }
    public bool IsOverHeating { get; init; }
    public bool HasLatLong { get; init; }
    public bool IsInDanger { get; init; }
    public bool IsBeingInterdicted { get; init; }
    public bool IsInMainShip { get; init; }
    public bool IsInFighter { get; init; }
    public bool IsInSrv { get; init; }
    public bool IsOnFoot { get; init; }
    public bool IsInWitchspace { get; init; }
    public bool IsCockpitBreached { get; init; }
    public bool IsInCrew { get; init; }

    /// <summary>
    /// Builds a new dictionary on each call, with value types boxed. SerializeDelta relies on both
    /// snapshots producing the same key set, so each key's values can be compared directly. A
    /// property added to the class without an entry here never appears in deltas.
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        return new Dictionary<string, object?>
        {
            ["commander"] = CommanderName,
            ["currentSystem"] = CurrentSystem,
            ["closestStation"] = ClosestStation,
            ["closestBody"] = ClosestBody,
            ["shipType"] = ShipType,
            ["shipName"] = ShipName,
            ["credits"] = Credits,
            ["gameMode"] = GameMode,
            ["guiFocus"] = GuiFocus,
            ["firegroup"] = Firegroup,
            ["pipsSystem"] = PipsSystem,
            ["pipsEngine"] = PipsEngine,
            ["pipsWeapons"] = PipsWeapons,
            ["latitude"] = Latitude,
            ["longitude"] = Longitude,
            ["altitude"] = Altitude,
            ["heading"] = Heading,
            ["isDocked"] = IsDocked,
            ["isLanded"] = IsLanded,
            ["isLandingGearDown"] = IsLandingGearDown,
            ["isShieldsUp"] = IsShieldsUp,
            ["isInSuperCruise"] = IsInSuperCruise,
            ["isFlightAssistOff"] = IsFlightAssistOff,
            ["isHardpointsDeployed"] = IsHardpointsDeployed,
            ["isInWing"] = IsInWing,
            ["isLightsOn"] = IsLightsOn,
            ["isCargoScoopDeployed"] = IsCargoScoopDeployed,
            ["isSilentRunning"] = IsSilentRunning,
            ["isScoopingFuel"] = IsScoopingFuel,
            ["isFsdMassLocked"] = IsFsdMassLocked,
            ["isFsdCharging"] = IsFsdCharging,
            ["isFsdCooldown"] = IsFsdCooldown,
            ["isLowFuel"] = IsLowFuel,
            ["isOverHeating"] = IsOverHeating,
            ["hasLatLong"] = HasLatLong,
            ["isInDanger"] = IsInDanger,
            ["isBeingInterdicted"] = IsBeingInterdicted,
            ["isInMainShip"] = IsInMainShip,
            ["isInFighter"] = IsInFighter,
            ["isInSrv"] = IsInSrv,
            ["isOnFoot"] = IsOnFoot,
            ["isInWitchspace"] = IsInWitchspace,
            ["isCockpitBreached"] = IsCockpitBreached,
            ["isInCrew"] = IsInCrew
        };
    }
}
