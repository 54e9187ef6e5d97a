/*
 * Holds the settings that both race overlay option classes share: an enabled flag, a minimum and
 * maximum distance, and an icon color string.
 */
namespace EliteG19s.Options
{
    public class RaceOverlayOptionsBase
    {
        public  bool Enabled { get; set;  } = true;
        public  float MinDistance { get; set; } = 50;
        public  float MaxDistance { get; set; } = 1000;
        public  string IconColor { get; set;  } = "#FF8800";
    }
}
