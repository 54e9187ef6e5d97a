using System.Collections.Generic;
using EliteG19s.Input;

namespace EliteG19s.Macros
{
    /// <summary>
    /// One or more device buttons (pad, joystick or VR controller); with several bindings all must
    /// be held together.
    /// </summary>
    public class DeviceHotkey : Hotkey
    {
        public List<DeviceButtonBinding> Bindings { get; set; } = new List<DeviceButtonBinding>();
        public string FriendlyName { get; set; }
    }
}
