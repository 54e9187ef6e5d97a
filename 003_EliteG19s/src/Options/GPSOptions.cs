/*
 * Holds GPS settings with defaults: showing GPS in the SRV, voice guidance and its interval, and
 * separate checkpoint tolerances in meters for SRV and SLF.
 */
namespace EliteG19s.Options
{
    public class GPSOptions
    {
        public  bool ShowGPSInSRV { get; set; } = true;   
        public  bool UseVoiceGuidance { get; set; } = true;
        public  double GuidanceInterval { get; set; } = 15;
        public  double CheckpointToleranceSrvMeters { get; set; } = 20.0;
        public  double CheckpointToleranceSlfMeters { get; set; } = 75.0;

    }
}
