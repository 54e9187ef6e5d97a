/*
 * Builds the voice key: "market:" plus a positive market id, else an empty string.
 */
namespace SpaceTrafficControl;

public static class StationVoiceKey
{
    public static string Create(long? marketId)
    {
        return marketId is > 0 ? $"market:{marketId.Value}" : string.Empty;
    }
}
