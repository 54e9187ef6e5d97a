/*
 * Pairs a station's ship list with its update time, as read from Spansh JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EDDBInfo.Models.Spansh
{
	public class Shipyard
	{
		[JsonProperty( "ships" )]
		public List<Ship> Ships { get; set; }

		[JsonProperty( "updateTime" )]
		public DateTime UpdateTime { get; set; }

		/// <summary>
		/// The hash uses the ship count rather than the ships themselves; a null list counts as
		/// zero.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCode.Combine( UpdateTime, Ships?.Count ?? 0 );
		}

		public override string ToString()
		{
			return $"Shipyard: Ships={Ships?.Count ?? 0}, Updated={UpdateTime.ToString()}";
		}
	}
}
