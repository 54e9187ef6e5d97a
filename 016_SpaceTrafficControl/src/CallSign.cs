namespace SpaceTrafficControl;

/// <summary>
/// A flight's call sign: the spoken operator name, the printed flight code (e.g. "LK-472") and
/// the flight code spelled phonetically.
/// </summary>
public class CallSign
{
    public CallSign(string name, string flightCode, string phonetic)
    {
        Name = name;
        FlightCode = flightCode;
        Phonetic = phonetic;
    }

    public string Name { get; }
    public string FlightCode { get; }
    public string Phonetic { get; }

    public override string ToString() => FlightCode ?? Name;
}
