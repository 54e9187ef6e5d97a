/*
 * Carries game version, build, current system, station and ship id; single-event journal uploads
 * copy system, station and ship id into events.
 */
using EDDBInfo.Models.Spansh;

namespace EliteG19s
{
    public class EdsmTransientState
    {
        public string FromGameVersion { get; set; }

        public string FromGameBuild { get; set; }

        public StarSystem System { get; set; }

        public Station Station { get; set; }

        public long ShipID { get; set; }
    }
}
