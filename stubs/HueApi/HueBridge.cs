// Stand-in for the light bridge client library (not served). No light bridge can be reached from this machine:
// discovery finds none, and a client for a configured address reports that no bridge answers there.
using HueApi.Models.Requests;

namespace HueApi
{
    public sealed class LocatedBridge
    {
        public string BridgeId { get; init; }
        public string IpAddress { get; init; }
    }

    public static class HueBridgeDiscovery
    {
        public static Task<IReadOnlyList<LocatedBridge>> FindBridgesAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<LocatedBridge>>(Array.Empty<LocatedBridge>());
    }

    public class HueBridgeNotFoundException(string ipAddress) : Exception($"No light bridge answers at '{ipAddress}'.")
    {
        public string IpAddress { get; } = ipAddress;
    }

    /// <summary>A client for the bridge at a configured address (BridgeIP and app key from the options).</summary>
    public sealed class HueBridgeClient(string ipAddress, string appKey)
    {
        public string IpAddress { get; } = ipAddress;
        public string AppKey { get; } = appKey;

        public Task<bool> IsReachableAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<string> RegisterAsync(string applicationName, string deviceName, CancellationToken cancellationToken = default)
            => Task.FromException<string>(new HueBridgeNotFoundException(IpAddress));

        public Task UpdateLightAsync(string lightId, UpdateLight request, CancellationToken cancellationToken = default)
            => Task.FromException(new HueBridgeNotFoundException(IpAddress));

        public Task<IReadOnlyList<string>> GetEntertainmentGroupNamesAsync(CancellationToken cancellationToken = default)
            => Task.FromException<IReadOnlyList<string>>(new HueBridgeNotFoundException(IpAddress));
    }
}

namespace HueApi.Models.Requests
{
    /// <summary>A light state change: on/off, brightness 0-100 and a CIE xy colour.</summary>
    public sealed class UpdateLight
    {
        public bool? On { get; set; }
        public double? Brightness { get; set; }
        public double? ColorX { get; set; }
        public double? ColorY { get; set; }
    }
}
