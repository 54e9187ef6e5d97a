/*
 * Script step that reads the destination station's distance from its star during Execute and turns
 * it into a wait in Stopwatch ticks; Execute must run first, otherwise _ls is still 0 and the wait
 * is 65 s.
 */
using System;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
    public class ScriptDistanceDelay : ScriptElement
    {
        private double _ls;

        public async override Task Execute(Flight flight, TrafficManager trafficManager, FlightStatus status)
        {
            _ls = flight.DestinationStation.DistanceToStar ?? 100.0; // assume 100 ls if unknown
        }

        public override long GetDelay(Random rnd)
        {
            // Time to travel to the destination station (s)
            var t = 65 + 1.8 * Math.Sqrt(_ls);
            // Seconds times Stopwatch.Frequency gives ticks; for 100 ls, 65 + 1.8 × 10 = 83 s.
            return (long)(t * System.Diagnostics.Stopwatch.Frequency);
        }

        public override string ToString()
        {
            return $"Distance Delay: {_ls} ls";
        }
    }

}
