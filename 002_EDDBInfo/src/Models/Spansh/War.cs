/*
 * Defines three Spansh faction-conflict shapes, War, Alliance and Enemy. Each has faction id,
 * state, status, strength, opposing strength and victory points, plus a named counterpart faction.
 * Faction holds one of each, and SpanshModelsHelpers copies them field by field. They differ only
 * in which counterpart name they carry and in what their hash and text forms include.
 */
using Newtonsoft.Json;
using System;

namespace EDDBInfo.Models.Spansh
{
	public class War
	{
		[JsonProperty( "factionId" )]
		public long? FactionId { get; set; }

		[JsonProperty( "state" )]
		public string State { get; set; }

		[JsonProperty( "status" )]
		public string Status { get; set; }

		[JsonProperty( "strength" )]
		public double? Strength { get; set; }

		[JsonProperty( "opposingStrength" )]
		public double? OpposingStrength { get; set; }

		[JsonProperty( "victoryPoints" )]
		public double? VictoryPoints { get; set; }

		[JsonProperty( "enemyFaction" )]
		public string EnemyFaction { get; set; }

		/// <summary>
		/// OpposingStrength, VictoryPoints and EnemyFaction are left out of the hash, so wars that
		/// differ only in those fields hash the same.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCode.Combine( FactionId, State, Status, Strength );
		}

		public override string ToString()
		{
			// Concatenation turns a null State into an empty string, giving for example "War:
			// FactionId=<no-id>, State=" when both values are unset.
			return "War: FactionId=" + (FactionId?.ToString() ?? "<no-id>") + ", State=" + State;
		}
	}

	public class Alliance
	{
		[JsonProperty( "factionId" )]
		public long? FactionId { get; set; }

		[JsonProperty( "state" )]
		public string State { get; set; }

		[JsonProperty( "status" )]
		public string Status { get; set; }

		[JsonProperty( "strength" )]
		public double? Strength { get; set; }

		[JsonProperty( "opposingStrength" )]
		public double? OpposingStrength { get; set; }

		[JsonProperty( "victoryPoints" )]
		public double? VictoryPoints { get; set; }

		[JsonProperty( "allyFaction" )]
		public string AllyFaction { get; set; }

		/// <summary>
		/// Unlike War and Enemy, the counterpart name, AllyFaction, is part of this hash.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCode.Combine( FactionId, State, Status, Strength, AllyFaction );
		}

		public override string ToString()
		{
			// A null AllyFaction makes the text end at "Ally=".
			return "Alliance: FactionId=" + (FactionId?.ToString() ?? "<no-id>") + ", Ally=" + AllyFaction;
		}
	}

	public class Enemy
	{
		[JsonProperty( "factionId" )]
		public long? FactionId { get; set; }

		[JsonProperty( "state" )]
		public string State { get; set; }

		[JsonProperty( "status" )]
		public string Status { get; set; }

		[JsonProperty( "strength" )]
		public double? Strength { get; set; }

		[JsonProperty( "opposingStrength" )]
		public double? OpposingStrength { get; set; }

		[JsonProperty( "victoryPoints" )]
		public double? VictoryPoints { get; set; }

		[JsonProperty( "enemyFaction" )]
		public string EnemyFaction { get; set; }

		public override int GetHashCode()
		{
			return HashCode.Combine( FactionId, State, Status, Strength );
		}

		public override string ToString()
		{
			return "Enemy: FactionId=" + (FactionId?.ToString() ?? "<no-id>") + ", EnemyFaction=" + EnemyFaction;
		}
	}
}
