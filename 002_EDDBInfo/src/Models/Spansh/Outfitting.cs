/*
 * Pairs a station's module list with its update time, as read from Spansh JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EDDBInfo.Models.Spansh
{
	public class Outfitting
	{
		[JsonProperty( "modules" )]
		public List<Module> Modules { get; set; }

		[JsonProperty( "updateTime" )]
		public DateTime UpdateTime { get; set; }

		/// <summary>
		/// The hash uses the module count, not the modules, so two lists of the same length with
		/// the same UpdateTime hash alike; a null list counts as 0.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCode.Combine( UpdateTime, Modules?.Count ?? 0 );
		}

		public override string ToString()
		{
			return $"Outfitting: Modules={Modules?.Count ?? 0}, Updated={UpdateTime.ToString()}";
		}
	}
}
