// Stand-in for NAudio's WASAPI device layer (NAudio.CoreAudioApi: MMDeviceEnumerator, MMDevice and the NAudio 3
// notification client). This machine has no Windows audio endpoints: the device list holds one default output,
// and capture endpoints are absent.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

/// <summary>Console = 0, Multimedia = 1, Communications = 2 (callers step through them by value).</summary>
public enum Role { Console, Multimedia, Communications }

[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public enum AudioClientShareMode { Shared, Exclusive }

[Flags]
public enum AudioClientBufferFlags { None = 0, DataDiscontinuity = 1, Silent = 2, TimestampError = 4 }

public class MMDevice
{
    internal MMDevice(string id, string friendlyName, DataFlow flow)
    {
        ID = id;
        FriendlyName = friendlyName;
        DataFlow = flow;
    }

    /// <summary>The single default output of this machine.</summary>
    internal static readonly MMDevice DefaultOutput = new("stand-in-output-0", "Stand-in output (no sound device)", DataFlow.Render);

    public string ID { get; }
    public string FriendlyName { get; }
    public DataFlow DataFlow { get; }
    public DeviceState State => DeviceState.Active;

    /// <summary>The shared-mode mix format: 48 kHz stereo 32-bit float.</summary>
    internal WaveFormat MixFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

    public override string ToString() => FriendlyName;
}

public class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly List<MMDevice> devices;
    internal MMDeviceCollection(IEnumerable<MMDevice> devices) => this.devices = devices.ToList();
    public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MMDeviceEnumerator : IDisposable
{
    private static readonly MMDevice[] Devices = [MMDevice.DefaultOutput];

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
        new(Devices.Where(d => (dataFlow == DataFlow.All || d.DataFlow == dataFlow) && (d.State & stateMask) != 0));

    public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Devices.Any(d => d.DataFlow == dataFlow);

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        Devices.FirstOrDefault(d => d.DataFlow == dataFlow) ?? throw NotFound();

    public MMDevice GetDevice(string id) =>
        Devices.FirstOrDefault(d => string.Equals(d.ID, id, StringComparison.OrdinalIgnoreCase)) ?? throw NotFound();

    /// <summary>Device changes never happen here, so the client never raises its event.</summary>
    public MMDeviceNotificationClient CreateNotificationClient(bool includeAllEvents) => new();

    // The same error the Windows device API gives for an unknown endpoint (element not found).
    private static COMException NotFound() => new("Audio endpoint not found", unchecked((int)0x80070490));

    public void Dispose()
    {
    }
}

public class DefaultDeviceChangedEventArgs(DataFlow flow, Role role) : EventArgs
{
    public DataFlow Flow { get; } = flow;
    public Role Role { get; } = role;
}

public class MMDeviceNotificationClient : IDisposable
{
    public event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged;

    public void Dispose()
    {
    }
}
