/*
 * Holds one faction entry read from Spansh JSON through Newtonsoft.Json property names, with
 * optional War, Alliance and Enemy sub-objects; SpanshModelsHelpers copies every field here when
 * it clones a system.
 */
using Newtonsoft.Json;
using System;

namespace EDDBInfo.Models.Spansh
{
	public class Faction
	{
		[JsonProperty( "name" )]
		public string Name { get; set; }

		[JsonProperty( "allegiance" )]
		public string Allegiance { get; set; }

		[JsonProperty( "government" )]
		public string Government { get; set; }

		[JsonProperty( "state" )]
		public string State { get; set; }

		[JsonProperty( "power" )]
		public string Power { get; set; }

		[JsonProperty( "activity" )]
		public string Activity { get; set; }

		[JsonProperty( "influence" )]
		public double? Influence { get; set; }

		[JsonProperty( "prestige" )]
		public double? Prestige { get; set; }

		[JsonProperty( "size" )]
		public string Size { get; set; }

		[JsonProperty( "homeSystem" )]
		public string HomeSystem { get; set; }

		[JsonProperty( "factionId" )]
		public long? FactionId { get; set; }

		[JsonProperty( "war" )]
		public War War { get; set; }

		[JsonProperty( "alliance" )]
		public Alliance Alliance { get; set; }

		[JsonProperty( "enemy" )]
		public Enemy Enemy { get; set; }

		/// <summary>
		/// Only FactionId, Name, Allegiance, Government and State feed the hash, so two factions
		/// that differ only in influence, prestige, size or their war data hash the same.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCode.Combine(FactionId, Name, Allegiance, Government, State );
		}

		public override string ToString()
		{
			return $"Faction: {Name ?? "<null>"} ({FactionId?.ToString() ?? "<no-id>"})";
		}
	}
}
