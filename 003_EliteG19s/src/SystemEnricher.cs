/*
 * Builds the StarSystem record for the player's current location by taking the provider's result
 * and overlaying journal data on it. RetrieveStarSystem first asks StarSystemInfoProvider for the
 * system. It then merges journal factions and fills empty scalar fields. Stations come from FSS
 * signals and approached settlements through AddOrUpdateStation. The system also takes its Id64
 * and coordinates from the journal, and the result is handed to SystemDataMerger with the active
 * MemoryManager. The static helpers find stations and bodies in a system, clean carrier names and
 * build a Station for a journal docking location.
 */
using EDDBInfo;
using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;
using Body = EDDBInfo.Models.Spansh.Body;
using Faction = EDDBInfo.Models.Spansh.Faction;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;
using Station = EDDBInfo.Models.Spansh.Station;
using EliteG19s.Memories;
using EliteG19s.Utilities;
using EliteJournalReader.Events;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace EliteG19s;

internal class SystemEnricher
{
	private readonly StarSystemInfoProvider _infoProvider;
	private readonly SystemDataMerger _systemDataMerger;

	public SystemEnricher(StarSystemInfoProvider infoProvider, SystemDataMerger systemDataMerger)
	{
		_infoProvider = infoProvider;
		_systemDataMerger = systemDataMerger;
	}

	/// <summary>
	/// The provider's StarSystem is modified in place and returned. A null provider result comes
	/// back as null with none of the journal overlay applied.
	/// </summary>
	public async Task<StarSystem> RetrieveStarSystem(Status.Location location, string pendingStarClass, MemoryManager activeMemoryManager, CancellationToken token)
	{
		// Cancellation is checked before and after the provider call, so a cancelled token yields
		// null rather than a partially built system.
		if (location == null || token.IsCancellationRequested)
		{
			return null;
		}

		// Tier 1: Journal — always available, authoritative for the current session
		StarPosition journalStarPosition = new(location.StarPosition?.ToArray());

		// Tier 2: StarSystemInfoProvider
		StarSystem starSystemInfo = await _infoProvider.RetrieveStarSystem(location.SystemAddress, location.SystemName, token, journalStarPosition, pendingStarClass);

		if (token.IsCancellationRequested)
		{
			return null;
		}

		// Position: if the provider resolved a coordinate we didn't already have from the journal, use it
		if (starSystemInfo != null && starSystemInfo.Coords != null && !starSystemInfo.Coords.IsUnknown && journalStarPosition != null && journalStarPosition.IsUnknown)
		{
			// Journal coordinates win. The provider's coordinates are used only when the journal
			// position is unknown and the provider's is known, and this value is written to Coords
			// near the end.
			journalStarPosition = starSystemInfo.Coords;
		}

		// Factions: merge authoritative journal data (live allegiance/state/influence) into the Spansh
		// faction list. The journal always has the current player's faction effects; Spansh may be stale.
		// Factions only in the journal (e.g. recently arrived faction not yet in Spansh) are added.
		if (starSystemInfo != null && starSystemInfo.Factions != null && starSystemInfo.Factions.Any()
			&& location.Factions != null && location.Factions.Any())
		{
			// Working copy of the journal factions; each one matched to a provider faction is
			// removed, so what remains is journal-only. Example: journal {A, B, C} and provider
			// {A, B} leave [C], which is appended below.
			List<EliteJournalReader.Faction> journalFactionPool = [.. location.Factions];
			foreach (Faction faction in starSystemInfo.Factions)
			{
				// Names are compared exactly and case-sensitively; an unmatched provider faction
				// keeps its own values.
				EliteJournalReader.Faction journalFaction = journalFactionPool.FirstOrDefault(f => f.Name == faction.Name);
				if (journalFaction != null)
				{
					faction.Government = journalFaction.Government;
					faction.Allegiance = journalFaction.Allegiance;
					faction.Influence = journalFaction.Influence;
					faction.State = journalFaction.FactionState;
					// Removes every journal entry with this name, so a duplicated journal name is
					// applied only once.
					journalFactionPool.RemoveAll(f => f.Name == faction.Name);
				}
			}

			if (journalFactionPool.Any())
			{
				List<Faction> mergedFactions = [.. starSystemInfo.Factions];
				foreach (EliteJournalReader.Faction journalFaction in journalFactionPool)
				{
					Faction newFaction = new(){Name = journalFaction.Name, Government = journalFaction.Government, Allegiance = journalFaction.Allegiance, Influence = journalFaction.Influence, State = journalFaction.FactionState};
					mergedFactions.Add(newFaction);
				}

				// A new list replaces the provider's collection. ControllingFaction is then chosen
				// from this merged list, so a journal-only faction with the highest influence can
				// become controlling.
				starSystemInfo.Factions = mergedFactions;
			}

			// Set ControllingFaction — highest influence from merged faction list
			starSystemInfo.ControllingFaction = starSystemInfo.Factions
																.OrderByDescending(fp => fp.Influence)
																.FirstOrDefault();
		}

		// Fill in journal scalar fields where the provider left them empty
		if (starSystemInfo != null)
		{
			// Allegiance is copied only when the journal has one. Government, economy and security
			// go through SystemNormalizers, which prefer the localised text, fall back to decoding
			// the internal token, and can still return an empty value.
			if (string.IsNullOrEmpty(starSystemInfo.Allegiance) && !string.IsNullOrEmpty(location.Allegiance))
			{
				starSystemInfo.Allegiance = location.Allegiance;
			}

			if (string.IsNullOrEmpty(starSystemInfo.Government))
			{
				starSystemInfo.Government = SystemNormalizers.NormalizeGovernment(location.Government, location.GovernmentInternal);
			}

			if (string.IsNullOrEmpty(starSystemInfo.PrimaryEconomy))
			{
				starSystemInfo.PrimaryEconomy = SystemNormalizers.NormalizeEconomy(location.Economy, location.EconomyInternal);
			}

			if (string.IsNullOrEmpty(starSystemInfo.Security))
			{
				starSystemInfo.Security = SystemNormalizers.NormalizeSecurity(location.Security, location.SecurityInternal);
			}

			// A population of 0 counts as missing, so a journal value replaces it; a journal 0
			// still replaces a null.
			if (starSystemInfo.Population == null || starSystemInfo.Population.Value == 0)
			{
				if (location.Population.HasValue)
				{
					starSystemInfo.Population = location.Population;
				}
			}

			// AddOrUpdateStation reads and adds to system.Stations directly, so the list must
			// exist before the loops below.
			if (starSystemInfo.Stations == null)
			{
				starSystemInfo.Stations = [];
			}

			// Add stations/outposts from discovered signals
			if (location.DiscoveredSignals != null && location.DiscoveredSignals.Count > 0)
			{
				foreach (FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs signal in location.DiscoveredSignals)
				{
					// Signals whose type IsStation rejects are ignored inside AddOrUpdateStation.
					AddOrUpdateStation(starSystemInfo, signal.SignalType, signal.SignalName);
				}
			}

			if (location.ApproachSettlements != null && location.ApproachSettlements.Count > 0)
			{
				foreach (ApproachSettlementEvent.ApproachSettlementEventArgs settlement in location.ApproachSettlements)
				{
					AddOrUpdateStation(starSystemInfo, settlement);
				}
			}

			// Ensure authoritative values that Spansh legacy cache can leave stale or null
			starSystemInfo.Id64 = location.SystemAddress;
			// Id64 and Coords are overwritten unconditionally; Coords takes the position chosen
			// above.
			starSystemInfo.Coords = journalStarPosition;

			// Merge failures are traced and swallowed, so the system is still returned with
			// everything merged up to that point.
			try
			{
				_systemDataMerger.MergeSystemScanData(starSystemInfo, activeMemoryManager);
			}
			catch (Exception ex)
			{
				Trace.TraceError("Exception while trying to retrieve scan info from memory: " + ex.Message);
				Trace.TraceInformation(ex.StackTrace);
			}

			// Refreshed after all station additions and the scan merge so the snapshot sees the
			// final list.
			starSystemInfo.RefreshStationTopologySnapshot();
		}

		return starSystemInfo;
	}

	// Helper function to add or update a settlement.
	public void AddOrUpdateStation(StarSystem system, ApproachSettlementEvent.ApproachSettlementEventArgs approach)
	{
		// Ensures a "Settlement" entry exists through the signal overload, then finds it with
		// FindStationByName. That lookup compares names case-sensitively. The approach event's
		// market ID, faction name, localised government and economy, and allegiance are then
		// copied onto it.
		AddOrUpdateStation(system, "Settlement", approach.Name);

		Station station = FindStationByName(system, approach.Name);
		if (station is not null)
		{
			station.Id = approach.MarketID;
			station.ControllingFaction = approach.StationFaction?.Name;
			station.Government = approach.StationGovernment_Localised;
			station.Allegiance = approach.StationAllegiance;
			station.PrimaryEconomy = approach.StationEconomy_Localised;
		}

		system?.RefreshStationTopologySnapshot();
	}

	// Helper function to add or update a station.
	public void AddOrUpdateStation(StarSystem system, string signalType, string signalName)
	{
		// Reads system.Stations without a null check; RetrieveStarSystem creates the list before
		// calling here.
		List<Station> stations = system.Stations;
		Station station = null;

		if (signalType == "FleetCarrier" || signalType == "SquadronCarrier")
		{
			(string carrierName, string code) = CleanFleetCarrierName(signalType, signalName);
			// A carrier signal whose name yields no code is dropped. Carriers are keyed by code,
			// so an existing carrier with Name equal to the code only gets its CarrierName
			// refreshed.
			if (code is not null)
			{
				station = stations.FirstOrDefault(s => s.IsFleetCarrier() && s.Name == code);
				if (station is not null)
				{
					// Update existing carrier with new name if signal/location provides one
					station.CarrierName = carrierName;
					station.Name = code;
				}
				else
				{
					// New carrier entries always get the type "Drake-Class Carrier", for squadron
					// carriers as well.
					station = new()
					{
						CarrierName = carrierName,
						Name = code,
						Type = "Drake-Class Carrier",
						System = system
					};
					system.Stations.Add(station);
				}
			}
		}
		else
		{
			// Non-carrier signals add a station only for types IsStation accepts.
			if (IsStation(signalType))
			{
				// The lookup ignores case; an existing station keeps its current Type and other
				// fields.
				station = stations.FirstOrDefault(s => s.Name.Equals(signalName, StringComparison.OrdinalIgnoreCase));
				if (station == null)
				{
					station = new()
					{
						Name = signalName,
						Type = signalType,
						System = system
					};
					system.Stations.Add(station);
				}
			}
		}

		system.RefreshStationTopologySnapshot();
	}

	/// <summary>
	/// Splits the signal name into a display name and a code with the matcher for the signal type.
	/// It then strips symbols, collapses whitespace, title-cases all-capital names, falls back to
	/// the code when nothing is left, and prefixes "Fleet Carrier " for both carrier types.
	/// Example: a name part "THE-BIG [SHIP]" becomes "THE BIG SHIP", then "The Big Ship", returning
	/// "Fleet Carrier The Big Ship".
	/// </summary>
	public static (string, string) CleanFleetCarrierName(string signalType, string signalName)
	{
		(string name, string code) = signalType == "SquadronCarrier" ? MatchSquadronCarrierName(signalName) : MatchFleetCarrierName(signalName);

		// REGEX checks and replaces.
		name = name.Replace("*", "").Replace("(", "").Replace(")", "").Replace("-", " ").Replace("<", "")
					.Replace(">", "").Replace("@", "").Replace("#", "").Replace("$", "")
					.Replace("%", "").Replace("^", "").Replace("+", "").Replace("[", "").Replace("]", "")
					.Replace("=", " ");
		// "-" and "=" became spaces above, so runs of spaces are collapsed to one and the ends
		// trimmed.
		name = System.Text.RegularExpressions.Regex.Replace(name, @"\s+", " ").Trim();

		// Capitalise first letter and lower case all characters.
		bool isAllUpper = name == name.ToUpper();
		// Mixed-case names are kept as written. A name with no letters, such as "123", equals its
		// upper-case form and passes through unchanged. After the collapse, splitting on spaces
		// gives no empty words, so word[0] exists.
		if (isAllUpper)
		{
			name = string.Join(" ", name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
										.Select(word => char.ToUpper(word[0]) + word[1..].ToLower()));
		}

		// An empty result after cleaning, for example a name made only of symbols, is replaced by
		// the carrier code.
		if (string.IsNullOrWhiteSpace(name))
		{
			name = code;
		}

		// Prepend Fleet Carrier to name
		name = "Fleet Carrier " + name;

		return (name, code);
	}

	/// <summary>
	/// These forward to FleetCarrierHelpers; the tuple forms return (name, code), the order the
	/// callers in this class deconstruct.
	/// </summary>
	public static bool MatchFleetCarrierName(string name, out string carrierCode, out string carrierName) => FleetCarrierHelpers.MatchFleetCarrierName(name, out carrierCode, out carrierName);

	public static (string, string) MatchFleetCarrierName(string name) => FleetCarrierHelpers.MatchFleetCarrierName(name);

	public static (string, string) MatchSquadronCarrierName(string carrierName) => FleetCarrierHelpers.MatchSquadronCarrierName(carrierName);

	/// <summary>
	/// Searches GetAllStations. When the name parses to a carrier code, a carrier whose Name equals
	/// that code wins. Otherwise the first station whose Name equals the given name exactly,
	/// case-sensitively, is returned. Null or empty input gives null.
	/// </summary>
	internal static Station FindStationByName(StarSystem system, string name)
	{
		if (system == null || string.IsNullOrEmpty(name))
		{
			return null;
		}

		IEnumerable<Station> stations = system.GetAllStations();
		if (stations == null)
		{
			return null;
		}

		(string carrierName, string carrierCode) = MatchFleetCarrierName(name);
		if (carrierCode is not null)
		{
			Station codeMatch = stations.FirstOrDefault(st => st.IsFleetCarrier() && string.Equals(st.Name, carrierCode, StringComparison.Ordinal));
			if (codeMatch is not null)
			{
				return codeMatch;
			}
		}

		return stations.FirstOrDefault(st => string.Equals(st.Name, name, StringComparison.Ordinal));
	}

	/// <summary>
	/// A positive bodyId is tried first, while 0 or a negative id goes straight to name matching.
	/// Names are compared ignoring case, and a body whose Type also matches is preferred. Returns
	/// null when Bodies is null or nothing matches.
	/// </summary>
	internal static Body FindBody(StarSystem system, int bodyId, string bodyName, string bodyType)
	{
		if (system?.Bodies == null)
		{
			return null;
		}

		if (bodyId > 0)
		{
			Body exact = system.Bodies.FirstOrDefault(b => b.BodyId == bodyId);
			if (exact is not null)
			{
				return exact;
			}
		}

		Body byNameAndType = system.Bodies.FirstOrDefault(b => b.Name.Equals(bodyName, StringComparison.OrdinalIgnoreCase) && b.Type.Equals(bodyType, StringComparison.OrdinalIgnoreCase));
		if (byNameAndType is null)
		{
			byNameAndType = system.Bodies.FirstOrDefault(b => b.Name.Equals(bodyName, StringComparison.OrdinalIgnoreCase));
		}

		return byNameAndType;
	}

	/// <summary>
	/// A null lStation yields a placeholder "Unknown Station" outpost that carries the system's
	/// controlling faction name. Otherwise the station is looked up by MarketID, then by exact
	/// name. When neither matches, a new Station is built from the journal fields but not added to
	/// the system.
	/// </summary>
	internal static Station GetStationInfo(StarSystem system, Status.Station lStation)
	{
		if (lStation == null)
		{
			Station unknownStation = new()
			{
				Name = "Unknown Station",
				System = system,
				Type = "Outpost",
				Allegiance = "None",
				PrimaryEconomy = "None",
				Id = 0
			};
			unknownStation.ControllingFaction = system?.ControllingFaction?.Name;
			return unknownStation;
		}

		Station station = null;
		if (system is not null)
		{
			IEnumerable<Station> stations = system.GetAllStations();

			// Prefer exact MarketID matching so Carrier sub-locations don't collapse into one entry.
			if (lStation.MarketID > 0)
			{
				station = stations?.FirstOrDefault(s => s is not null && s.Id == lStation.MarketID);
			}

			// Fallback for payloads where MarketID is absent or unavailable.
			if (station is null)
			{
				station = stations?.FirstOrDefault(s => s is not null && string.Equals(s.Name, lStation.Name, StringComparison.Ordinal));
			}
		}

		if (station is null)
		{
			station = new()
			{
				Name = lStation.Name,
				System = system,
				Type = lStation.Type,
				Government = lStation.Government,
				Allegiance = lStation.Allegiance,
				PrimaryEconomy = lStation.Economy,
				Id = lStation.MarketID,
				ControllingFaction = lStation.Faction?.Name,
				DistanceToArrival = lStation.DistanceFromStar,
				Services = lStation.Services?.ToList()
			};
		}
		else if (!lStation.Equals(station))
		{
			// When the Equals check fails, a matched station takes the journal's government,
			// allegiance, economy, faction, type and market ID. DistanceToArrival and Services are
			// set only on newly built stations.
			station.Government = lStation.Government;
			station.Allegiance = lStation.Allegiance;
			station.PrimaryEconomy = lStation.Economy;
			station.ControllingFaction = lStation.Faction?.Name;
			station.Type = lStation.Type;
			station.Id = lStation.MarketID;
		}

		return station;
	}

	/// <summary>
	/// Signal types accepted as stations; anything else, including null, falls to false and is
	/// ignored by AddOrUpdateStation.
	/// </summary>
	private static bool IsStation(string signalType)
	{
		return signalType switch
		{
			"Installation" or "FleetCarrier" or "StationDodec" or "Outpost" or "SquadronCarrier" or "StationMegaShip" or "StationCoriolis" or "Megaship" or "StationONeilCylinder" or "StationONeilOrbis" or "StationBernalSphere" or "Settlement" => true,
			_ => false,
		};
	}
}
