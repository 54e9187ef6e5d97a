/*
 * Maps allegiance and station-type strings to icon types by comparing trimmed, lower-case text,
 * and falls back to UniversalCartographics for null or unrecognised values. For a station, a
 * recognised allegiance takes precedence, then fleet-carrier status, then the station type.
 */
using EDDBInfo.Models.Spansh;
using System;

namespace EliteG19s
{
	internal static class StatusIconResolver
	{
		internal static IconType GetAllegianceIconType(string allegiance)
		{
			return TryGetAllegianceIconType(allegiance, out IconType iconType) ? iconType : IconType.UniversalCartographics;
		}

		internal static IconType GetStationIconType(Station station)
		{
			if (station is null)
			{
				return IconType.UniversalCartographics;
			}

			if (TryGetAllegianceIconType(station.Allegiance, out IconType iconType))
			{
				return iconType;
			}

			if (station.IsFleetCarrier())
			{
				return IconType.FleetCarrier;
			}

			return GetStationIconType(station.Type);
		}

		internal static IconType GetStationIconType(string type)
		{
			// Matching ignores case and surrounding spaces; for example, " Orbis Starport "
			// matches "orbis starport" and gives Orbis.
			switch (type?.Trim().ToLowerInvariant())
			{
				case "coriolis starport":
				case "dodec starport":
					return IconType.Coriolis;
				case "orbis starport":
					return IconType.Orbis;
				case "outpost":
					return IconType.Outpost;
				case "planetary outpost":
				case "planetary port":
				case "planetary construction depot":
					return IconType.SurfacePort;
				case "settlement":
					return IconType.Settlement;
				case "asteroid base":
					return IconType.AsteroidBase;
				default:
					return IconType.UniversalCartographics;
			}
		}

		private static bool TryGetAllegianceIconType(string allegiance, out IconType iconType)
		{
			switch (allegiance?.Trim().ToLowerInvariant())
			{
				case "federation":
					iconType = IconType.Federation;
					return true;
				case "alliance":
					iconType = IconType.Alliance;
					return true;
				case "empire":
				// Both "empire" and "imperial" map to the Empire icon.
				case "imperial":
					iconType = IconType.Empire;
					return true;
				default:
					// The out value is set even on failure, but callers should go by the returned
					// flag.
					iconType = IconType.UniversalCartographics;
					return false;
			}
		}
	}
}
