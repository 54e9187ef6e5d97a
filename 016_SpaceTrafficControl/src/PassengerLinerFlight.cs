/*
 * Passenger liner flight kind, constructed with false as the base Flight's second argument.
 */
namespace SpaceTrafficControl
{
    public class PassengerLinerFlight : Flight
    {
        public PassengerLinerFlight(TrafficManager trafficManager) : base(trafficManager, false)
        {
        }
    }
}
