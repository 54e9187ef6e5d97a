/*
 * Holds one alarm's type, name, destination and UTC time as freely settable properties.
 */
using System;

namespace EliteG19s
{
    public class Alarm
    {
        public AlarmType Type { get; set; }
        public string Name { get; set; }
        public string Destination { get; set; }
        public DateTime TimeUtc { get; set; }

        public Alarm() { }
    }
}
