/*
 * Turns controller button states for each hand into press and release events. ApplySnapshot feeds
 * eight fixed button ids into ApplyButtonState. ApplyButtonState records which buttons are down in
 * a locked set and raises ButtonDown or ButtonUp only when a button's state actually flips, so
 * repeated reports of the same state are dropped. ResetHand and ResetAll report every id as
 * released. The static Shared instance gives callers one common set of states, and
 * OpenXRDeviceManager uses it by default.
 */
namespace EliteG19s.Input;

public readonly record struct OpenXRControllerButtonSnapshot(
    bool DirectionUp,
    bool DirectionDown,
    bool DirectionLeft,
    bool DirectionRight,
    bool Trigger,
    bool Grab,
    bool PrimaryFace,
    bool SecondaryFace,
    float TriggerValue = 0,
    float GrabValue = 0);

public sealed class OpenXRControllerInputSurface
{
    public static OpenXRControllerInputSurface Shared { get; } = new();

    private readonly object stateLock = new();
    /// <summary>
    /// Holds a "devicePath|buttonId" key for each button currently down. Ordinal comparison makes
    /// keys match only when they are exactly equal.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> pressedButtons = new(StringComparer.Ordinal);

    public System.Collections.Generic.IEnumerable<DeviceInfo> AvailableDevices => OpenXRControllerDevices.AvailableDevices;

    public event EventHandler<DeviceButtonEventArgs>? ButtonDown;
    public event EventHandler<DeviceButtonEventArgs>? ButtonUp;

    public DeviceInfo? GetDevice(string deviceInstancePath)
    {
        return OpenXRControllerDevices.GetDevice(deviceInstancePath);
    }

    public void ApplyButtonState(
        OpenXRControllerHand hand,
        int buttonId,
        bool isPressed,
        float axisValue = 0)
    {
        var buttonName = OpenXRControllerButtons.GetName(hand, buttonId);
        var devicePath = OpenXRControllerDevices.GetDeviceInstancePath(hand);
        // For button 5 on a hand whose path is P, the key is "P|5". The same id on the two hands
        // stays separate only while their paths differ.
        var stateKey = devicePath + "|" + buttonId;

        bool stateChanged;
        lock (stateLock)
        {
            // Add returns false when the key is already present, and Remove returns false when it
            // is absent. So stateChanged is true only on a real transition, and the lock makes
            // each check-and-update atomic.
            stateChanged = isPressed
                ? pressedButtons.Add(stateKey)
                : pressedButtons.Remove(stateKey);
        }

        if (!stateChanged)
        {
            return;
        }

        var eventArgs = new DeviceButtonEventArgs(
            devicePath,
            DeviceType.OpenXR,
            buttonId,
            buttonName,
            isPressed,
            axisValue);

        // The events are raised after the lock is released, so handlers never run while holding
        // it.
        if (isPressed)
        {
            ButtonDown?.Invoke(this, eventArgs);
        }
        else
        {
            ButtonUp?.Invoke(this, eventArgs);
        }
    }

    /// <summary>
    /// Ids 1–4 are the directions, 5 is trigger, 6 is grab, 7 is the primary face button and 8 the
    /// secondary. Only trigger and grab pass an analog value. A value change with no change in
    /// pressed state raises nothing.
    /// </summary>
    public void ApplySnapshot(OpenXRControllerHand hand, OpenXRControllerButtonSnapshot snapshot)
    {
        ApplyButtonState(hand, 1, snapshot.DirectionUp);
        ApplyButtonState(hand, 2, snapshot.DirectionDown);
        ApplyButtonState(hand, 3, snapshot.DirectionLeft);
        ApplyButtonState(hand, 4, snapshot.DirectionRight);
        ApplyButtonState(hand, 5, snapshot.Trigger, snapshot.TriggerValue);
        ApplyButtonState(hand, 6, snapshot.Grab, snapshot.GrabValue);
        ApplyButtonState(hand, 7, snapshot.PrimaryFace);
        ApplyButtonState(hand, 8, snapshot.SecondaryFace);
    }

    public void ResetAll()
    {
        ResetHand(OpenXRControllerHand.Left);
        ResetHand(OpenXRControllerHand.Right);
    }

    /// <summary>
    /// ButtonUp fires only for ids currently recorded as pressed. Ids already released are skipped
    /// by the Remove check.
    /// </summary>
    public void ResetHand(OpenXRControllerHand hand)
    {
        ApplyButtonState(hand, 1, false);
        ApplyButtonState(hand, 2, false);
        ApplyButtonState(hand, 3, false);
        ApplyButtonState(hand, 4, false);
        ApplyButtonState(hand, 5, false);
        ApplyButtonState(hand, 6, false);
        ApplyButtonState(hand, 7, false);
        ApplyButtonState(hand, 8, false);
    }
}
