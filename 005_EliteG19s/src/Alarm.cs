/*
 * Plain holder for an alarm's type, name, destination and time; name and destination start out
 * null.
 */
using System;

namespace EliteG19s
{
    public class Alarm
    {
        public AlarmType Type { get; set; }
        public string Name { get; set; } = null;
        public string Destination { get; set; } = null;
        public DateTime TimeUtc { get; set; }
    }
}
