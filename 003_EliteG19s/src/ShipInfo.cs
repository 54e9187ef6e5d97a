/*
 * Holds a ship's cargo, mass, fuel, frame-shift drive, landing-pad and length figures on top of
 * the shared vehicle resource data. Only CargoCapacity limits its setter to code in the same
 * assembly.
 */
namespace EliteG19s
{
    public class ShipInfo : VehicleResourceInfo
    {
        public int CargoCapacity { get; internal set; }
        public double UnladenMass { get; set; }
        public double MaxFuel { get; set; }
        public double MaxFuelReservoir { get; set; }
        public bool HasFuelScoop { get; set; }
        public bool NeedsLimpets { get; set; }
        public double MaxFuelPerJump {  get; set; }
        public double FsdOptimalMass { get; set; }
        public string FsdModuleItem {  get; set; }
        public string LandingPadSize { get; set; }
        public float? LengthMeters { get; set; }
    }
}
