/*
 * Plain data models for a frame shift drive module and a ship. Symbol is the LiteDB document key,
 * and two properties read the short JSON names "optmass" and "fuelmul".
 */
using Newtonsoft.Json;
using LiteDB;

namespace EliteG19s.Models
{
	public class FrameShiftDriveData
	{
		[BsonId]
		public string Symbol { get; set; }
		public int Class { get; set; }
		public string Rating { get; set; }
		[JsonProperty("optmass")]
		public int OptimalMass { get; set; }
		[JsonProperty("fuelmul")]
		public double FuelMultiplier { get; set; }
		public double FuelPower { get; set; }
		public double MaxFuel { get; set; }
	}

	public class ShipData
	{
		public string FdName { get; set; }
		public string Name { get; set; }
		public int Size { get; set; }
	}
}
