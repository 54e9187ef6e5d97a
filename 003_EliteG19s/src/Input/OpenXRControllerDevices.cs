/*
 * Describes the two VR controllers as DeviceInfo records, each with a fixed instance path, binding
 * id and display name for its hand. Each has OpenXRControllerButtons.Count buttons and no axes,
 * and small helpers map a hand to each value.
 */
namespace EliteG19s.Input;

public static class OpenXRControllerDevices
{
    public const string LeftDeviceInstancePath = "OpenXR\\LeftController";
    public const string RightDeviceInstancePath = "OpenXR\\RightController";
    public const string LeftBindingDeviceId = "OpenXRLeftController";
    public const string RightBindingDeviceId = "OpenXRRightController";
    public const string LeftFriendlyName = "VR Left Controller";
    public const string RightFriendlyName = "VR Right Controller";

    /// <summary>
    /// Built once. AvailableDevices returns these same two instances, while CreateDeviceInfo makes
    /// a new one on every call.
    /// </summary>
    private static readonly DeviceInfo LeftDevice = CreateDeviceInfo(OpenXRControllerHand.Left);
    private static readonly DeviceInfo RightDevice = CreateDeviceInfo(OpenXRControllerHand.Right);
    private static readonly IReadOnlyList<DeviceInfo> AvailableDeviceList = new[] { LeftDevice, RightDevice };

    public static IEnumerable<DeviceInfo> AvailableDevices => AvailableDeviceList;

    public static DeviceInfo CreateDeviceInfo(OpenXRControllerHand hand) =>
        new()
        {
            DeviceInstancePath = GetDeviceInstancePath(hand),
            FriendlyName = GetFriendlyName(hand),
            DeviceType = DeviceType.OpenXR,
            BindingDeviceId = GetBindingDeviceId(hand),
            ButtonCount = OpenXRControllerButtons.Count,
            AxisCount = 0
        };

    /// <summary>
    /// In these per-hand helpers, any hand value other than Left maps to the right-hand value.
    /// </summary>
    public static string GetBindingDeviceId(OpenXRControllerHand hand) =>
        hand == OpenXRControllerHand.Left ? LeftBindingDeviceId : RightBindingDeviceId;

    public static string GetDeviceInstancePath(OpenXRControllerHand hand) =>
        hand == OpenXRControllerHand.Left ? LeftDeviceInstancePath : RightDeviceInstancePath;

    /// <summary>
    /// Matches the path exactly and case-sensitively. A null or unknown path gives the default
    /// DeviceInfo value.
    /// </summary>
    public static DeviceInfo? GetDevice(string? deviceInstancePath) =>
        AvailableDeviceList.FirstOrDefault(device =>
            string.Equals(device.DeviceInstancePath, deviceInstancePath, StringComparison.Ordinal));

    public static string GetFriendlyName(OpenXRControllerHand hand) =>
        hand == OpenXRControllerHand.Left ? LeftFriendlyName : RightFriendlyName;
}
