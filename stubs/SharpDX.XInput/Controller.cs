// Stand-in for SharpDX.XInput, the Windows xinput game pad API. No pads are connected on this machine: every slot
// reports IsConnected = false, and reading the state of an absent pad fails as it does on Windows.
namespace SharpDX.XInput;

public enum UserIndex { One, Two, Three, Four, Any = 255 }

[Flags]
public enum GamepadButtonFlags : short { None = 0 }

public struct Gamepad
{
    public GamepadButtonFlags Buttons;
    public byte LeftTrigger;
    public byte RightTrigger;
}

public struct State
{
    public Gamepad Gamepad;
}

public class Controller(UserIndex userIndex)
{
    public UserIndex UserIndex { get; } = userIndex;

    public bool IsConnected => false;

    public State GetState() => throw new InvalidOperationException($"No game pad is connected at slot {UserIndex}");
}
