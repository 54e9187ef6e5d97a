/*
 * Names the input APIs a device can come through: XInput, DirectInput, OpenXR.
 */
namespace EliteG19s.Input
{
    public enum DeviceType
    {
        XInput,
        DirectInput,
        OpenXR
    }
}
