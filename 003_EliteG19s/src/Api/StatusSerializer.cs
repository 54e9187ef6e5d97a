/*
 * Turns the game state into JSON. BuildSnapshot copies the current values from the status manager
 * into an immutable StatusSnapshot. SerializeSnapshot writes the full nested document marked
 * isLive. SerializeDelta compares two snapshots and writes only the changed fields, and
 * SerializeOfflineState writes a fixed document with isLive false. All output is compact
 * single-line JSON.
 */
using Newtonsoft.Json.Linq;
using EliteG19s.GPS;

namespace EliteG19s.Api;

internal static class StatusSerializer
{
    public static StatusSnapshot BuildSnapshot(StatusManager sm)
    {
        // The position is read once, so all four position fields come from the same value.
        Position pos = sm.CurrentPosition;
        // Names use null-conditional access, so a missing commander, system, station or body is
        // stored as null. The pips tuple maps Item1, Item2 and Item3 to system, engine and
        // weapons. Game mode and GUI focus are stored as their enum names.
        return new StatusSnapshot
        {
            CommanderName = sm.Commander?.Name,
            CurrentSystem = sm.CurrentSystem?.Name,
            ClosestStation = sm.ClosestStation?.Name,
            ClosestBody = sm.ClosestBody?.Name,
            ShipType = sm.Ship,
            ShipName = sm.ShipName,
            Credits = sm.Credits,
            GameMode = sm.GameMode.ToString(),
            GuiFocus = sm.CurrentGuiFocus.ToString(),
            Firegroup = sm.CurrentFiregroup,
            PipsSystem = sm.Pips.Item1,
            PipsEngine = sm.Pips.Item2,
            PipsWeapons = sm.Pips.Item3,
            Latitude = pos.Latitude,
            Longitude = pos.Longitude,
            Altitude = pos.Altitude,
            Heading = pos.HeadingDegrees,
            IsDocked = sm.IsDocked,
            IsLanded = sm.IsLanded,
            IsLandingGearDown = sm.IsLandingGearDown,
            IsShieldsUp = sm.IsShieldsUp,
            IsInSuperCruise = sm.IsInSuperCruise,
            IsFlightAssistOff = sm.IsFlightAssistOff,
            IsHardpointsDeployed = sm.IsHardpointsDeployed,
            IsInWing = sm.IsInWing,
            IsLightsOn = sm.IsLightsOn,
            IsCargoScoopDeployed = sm.IsCargoScoopDeployed,
            IsSilentRunning = sm.IsSilentRunning,
            IsScoopingFuel = sm.IsScoopingFuel,
            IsFsdMassLocked = sm.IsFsdMassLocked,
            IsFsdCharging = sm.IsFsdCharging,
            IsFsdCooldown = sm.IsFsdCooldown,
            IsLowFuel = sm.IsLowFuel,
            IsOverHeating = sm.IsOverHeating,
            HasLatLong = sm.HasLatLong,
            IsInDanger = sm.IsInDanger,
            IsBeingInterdicted = sm.IsBeingInterdicted,
            IsInMainShip = sm.IsInMainShip,
            IsInFighter = sm.IsInFighter,
            IsInSrv = sm.IsInSrv,
            IsOnFoot = sm.IsOnFoot,
            IsInWitchspace = sm.IsInWitchspace,
            IsCockpitBreached = sm.IsCockpitBreached,
            IsInCrew = sm.IsInCrew
        };
    }

    public static string SerializeSnapshot(StatusSnapshot snapshot)
    {
        // Fields are grouped into pips, position and flags objects under top-level keys; null
        // names become JSON null.
        JObject obj = new()
        {
            ["isLive"] = true,
            ["commander"] = snapshot.CommanderName,
            ["currentSystem"] = snapshot.CurrentSystem,
            ["closestStation"] = snapshot.ClosestStation,
            ["closestBody"] = snapshot.ClosestBody,
            ["shipType"] = snapshot.ShipType,
            ["shipName"] = snapshot.ShipName,
            ["credits"] = snapshot.Credits,
            ["gameMode"] = snapshot.GameMode,
            ["guiFocus"] = snapshot.GuiFocus,
            ["firegroup"] = snapshot.Firegroup,
            ["pips"] = new JObject
            {
                ["system"] = snapshot.PipsSystem,
                ["engine"] = snapshot.PipsEngine,
                ["weapons"] = snapshot.PipsWeapons
            },
            ["position"] = new JObject
            {
                ["latitude"] = snapshot.Latitude,
                ["longitude"] = snapshot.Longitude,
                ["altitude"] = snapshot.Altitude,
                ["heading"] = snapshot.Heading
            },
            ["flags"] = new JObject
            {
                ["isDocked"] = snapshot.IsDocked,
                ["isLanded"] = snapshot.IsLanded,
                ["isLandingGearDown"] = snapshot.IsLandingGearDown,
                ["isShieldsUp"] = snapshot.IsShieldsUp,
                ["isInSuperCruise"] = snapshot.IsInSuperCruise,
                ["isFlightAssistOff"] = snapshot.IsFlightAssistOff,
                ["isHardpointsDeployed"] = snapshot.IsHardpointsDeployed,
                ["isInWing"] = snapshot.IsInWing,
                ["isLightsOn"] = snapshot.IsLightsOn,
                ["isCargoScoopDeployed"] = snapshot.IsCargoScoopDeployed,
                ["isSilentRunning"] = snapshot.IsSilentRunning,
                ["isScoopingFuel"] = snapshot.IsScoopingFuel,
                ["isFsdMassLocked"] = snapshot.IsFsdMassLocked,
                ["isFsdCharging"] = snapshot.IsFsdCharging,
                ["isFsdCooldown"] = snapshot.IsFsdCooldown,
                ["isLowFuel"] = snapshot.IsLowFuel,
                ["isOverHeating"] = snapshot.IsOverHeating,
                ["hasLatLong"] = snapshot.HasLatLong,
                ["isInDanger"] = snapshot.IsInDanger,
                ["isBeingInterdicted"] = snapshot.IsBeingInterdicted,
                ["isInMainShip"] = snapshot.IsInMainShip,
                ["isInFighter"] = snapshot.IsInFighter,
                ["isInSrv"] = snapshot.IsInSrv,
                ["isOnFoot"] = snapshot.IsOnFoot,
                ["isInWitchspace"] = snapshot.IsInWitchspace,
                ["isCockpitBreached"] = snapshot.IsCockpitBreached,
                ["isInCrew"] = snapshot.IsInCrew
            }
        };
        // Formatting.None keeps the document on one line, e.g. {"isLive":true,"commander":...}.
        return obj.ToString(Newtonsoft.Json.Formatting.None);
    }

    public static string SerializeDelta(StatusSnapshot previous, StatusSnapshot current)
    {
        // Deltas use the flat keys of ToDictionary, not the nested shape of SerializeSnapshot.
        // Pips appear as pipsSystem, pipsEngine and pipsWeapons, position fields and flags sit at
        // the top level, and isLive is not included.
        Dictionary<string, object?> prevDict = previous.ToDictionary();
        Dictionary<string, object?> currDict = current.ToDictionary();

        JObject delta = new();
        foreach (KeyValuePair<string, object?> kv in currDict)
        {
            // object.Equals compares the boxed values by value, so an unchanged credits of 1000 is
            // skipped; a key missing from previous counts as changed.
            if (!prevDict.TryGetValue(kv.Key, out object? prevVal) || !Equals(kv.Value, prevVal))
            {
                // Example: if only credits went from 1000 to 1200 the result is {"credits":1200}.
                // A system name that became null is written as "currentSystem":null, and identical
                // snapshots give {}.
                delta[kv.Key] = kv.Value != null ? JToken.FromObject(kv.Value) : JValue.CreateNull();
            }
        }
        return delta.ToString(Newtonsoft.Json.Formatting.None);
    }

    public static string SerializeOfflineState()
    {
        // Fixed document sent when there is no live commander to report.
        JObject obj = new()
        {
            ["isLive"] = false,
            ["message"] = "Game is not running or commander is not yet live"
        };
        return obj.ToString(Newtonsoft.Json.Formatting.None);
    }
}
