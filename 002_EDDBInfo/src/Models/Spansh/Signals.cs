/*
 * Carries signal data from Spansh: a list of genus names and a string-to-long map read from the
 * "signals" key, plus an update time, used by both bodies and rings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EDDBInfo.Models.Spansh
{
	public class Signals
	{
		[JsonProperty( "genuses" )]
		public List<string> Genuses { get; set; }

		/// <summary>
		/// This is named SignalsMap because a C# member cannot share the name of its enclosing
		/// class, Signals.
		/// </summary>
		[JsonProperty( "signals" )]
		public Dictionary<string, long> SignalsMap { get; set; }

		[JsonProperty( "updateTime" )]
		public DateTime UpdateTime { get; set; }

		public override int GetHashCode()
		{
			return HashCode.Combine( UpdateTime, Genuses?.Count ?? 0, SignalsMap?.Count ?? 0 );
		}

		public override string ToString()
		{
			return $"Signals: Genuses={Genuses?.Count ?? 0}, Signals={SignalsMap?.Count ?? 0}, Updated={UpdateTime.ToString()}";
		}
	}
}
