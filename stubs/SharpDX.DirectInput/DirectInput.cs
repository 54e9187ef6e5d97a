// Stand-in for SharpDX.DirectInput, the Windows DirectInput joystick API. No game controllers are attached on this
// machine: enumeration finds none, and opening a device that is not attached fails as it does on Windows.
namespace SharpDX.DirectInput;

public enum DeviceClass { All = 0, Device = 1, Pointer = 2, Keyboard = 3, GameControl = 4 }

[Flags]
public enum DeviceEnumerationFlags { AllDevices = 0, AttachedOnly = 1 }

public class DeviceInstance
{
    public Guid InstanceGuid { get; set; }
    public Guid ProductGuid { get; set; }
    public string InstanceName { get; set; } = "";
}

public class DirectInput : IDisposable
{
    public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags enumerationFlags) => new List<DeviceInstance>();

    public void Dispose() { }
}

public class Capabilities
{
    public int ButtonCount { get; set; }
    public int AxeCount { get; set; }
}

public class JoystickState
{
    public bool[] Buttons { get; } = new bool[128];
}

public class Joystick : IDisposable
{
    public Joystick(DirectInput directInput, Guid deviceGuid) => throw new InvalidOperationException($"No game controller {deviceGuid} is attached");

    public Capabilities Capabilities { get; } = new();

    public void Acquire() { }

    public void Poll() { }

    public JoystickState GetCurrentState() => new();

    public void Unacquire() { }

    public void Dispose() { }
}
