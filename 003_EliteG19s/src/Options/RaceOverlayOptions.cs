/*
 * Adds a circle radius, defaulting to 2.0, to the shared race overlay settings.
 */
namespace EliteG19s.Options
{
    public class RaceOverlayOptions : RaceOverlayOptionsBase
    {
        public float CircleRadius { get; set; }  = 2.0f;
    }
}
