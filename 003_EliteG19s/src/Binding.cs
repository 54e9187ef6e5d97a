/*
 * Describes one bindable action and how it is triggered: an optional simulated keyboard key,
 * optional modifiers, and an optional joystick, gamepad or OpenXR button identified by device
 * type, device id and button id. Two computed flags report which of these are set, and both can be
 * true for the same binding. The keyboard side feeds lighting through the static key map, which
 * turns the virtual key into a Calbelia key. The device side becomes concrete per-device bindings
 * by matching the stored device identity against a list of devices supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EliteG19s
{
    /// <summary>
    /// All properties are plain settable values with no validation, and the computed flags and
    /// CalbeliaKey are worked out again on every read, so they always follow the current property
    /// values.
    /// </summary>
    public class Binding
    {
        public BindingCategory Category { get; set; }
        public BindingModifiers Modifiers { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// None here means the binding has no keyboard key. IsKeyboardBinding and CalbeliaKey both
        /// read this value, and in that case CalbeliaKey yields NONE.
        /// </summary>
        public InputSimulator.VirtualKeyShort VirtualKey { get; set; }
        public InterfaceType InterfaceType { get; set; }
        /// <summary>
        /// -1 marks an unbound button. Any value from 0 up counts as bound, so button 0 is a real
        /// button and IsDeviceBinding can be true for it.
        /// </summary>
        public int BoundButtonId { get; set; } = -1;

        // Input device binding
        public EliteG19s.Input.DeviceType? BoundDeviceType { get; set; }
        /// <summary>
        /// Compared case-insensitively with each device's BindingDeviceId when resolving. It must
        /// match for DirectInput and is ignored for XInput. For OpenXR, a null, empty or whitespace
        /// value matches every OpenXR device.
        /// </summary>
        public string BoundDeviceId { get; set; }
        /// <summary>
        /// Copied unchanged into every DeviceButtonBinding that ResolveDeviceBindings produces. It
        /// is never checked against the device.
        /// </summary>
        public string BoundButtonName { get; set; }

        /// <summary>True when this binding uses a keyboard key.</summary>
        public bool IsKeyboardBinding => VirtualKey != InputSimulator.VirtualKeyShort.None;

        /// <summary>True when this binding is mapped to a joystick/gamepad button.</summary>
        public bool IsDeviceBinding => BoundDeviceType.HasValue && BoundButtonId >= 0;

        /// <summary>Calbelia SDK key derived from the keyboard binding.</summary>
        public Calbelia.KeyboardNames CalbeliaKey => MapVirtualKeyToCalbeliaKey(VirtualKey);

        /// <summary>
        /// Returns a deferred LINQ sequence, so the device filter and the creation of
        /// DeviceButtonBinding objects run again each time the result is enumerated, against
        /// whatever the devices collection holds at that moment. One binding can resolve to several
        /// devices, for example every connected XInput pad, or to none at all.
        /// </summary>
        internal IEnumerable<EliteG19s.Input.DeviceButtonBinding> ResolveDeviceBindings(IEnumerable<EliteG19s.Input.DeviceInfo> devices)
        {
            // A binding with no device type, a negative button id, or no device list resolves to
            // nothing rather than throwing.
            if (!IsDeviceBinding || devices == null)
            {
                // Callers can enumerate the result without a null check, because even the guard
                // case returns an empty sequence.
                return Enumerable.Empty<EliteG19s.Input.DeviceButtonBinding>();
            }

            // With BoundDeviceType OpenXR and BoundDeviceId "Left", only OpenXR devices whose
            // BindingDeviceId equals "left" in any letter case are kept. With a blank
            // BoundDeviceId, every OpenXR device is kept. XInput keeps every XInput device
            // whatever the id. Device types without an arm here resolve to an empty sequence.
            IEnumerable<EliteG19s.Input.DeviceInfo> matches = BoundDeviceType switch
            {
                EliteG19s.Input.DeviceType.DirectInput =>
                    devices.Where(d => d.DeviceType == EliteG19s.Input.DeviceType.DirectInput &&
                        string.Equals(d.BindingDeviceId, BoundDeviceId, StringComparison.OrdinalIgnoreCase)),
                EliteG19s.Input.DeviceType.XInput =>
                    devices.Where(d => d.DeviceType == EliteG19s.Input.DeviceType.XInput),
                EliteG19s.Input.DeviceType.OpenXR =>
                    devices.Where(d => d.DeviceType == EliteG19s.Input.DeviceType.OpenXR &&
                        (string.IsNullOrWhiteSpace(BoundDeviceId) || string.Equals(d.BindingDeviceId, BoundDeviceId, StringComparison.OrdinalIgnoreCase))),
                _ => Enumerable.Empty<EliteG19s.Input.DeviceInfo>()
            };

            // Device identity (instance path, friendly name and type) comes from the matched
            // device, while the button id and name come from this binding, so all results share
            // one button. For example, a device with friendly name "Pad", bound to button 3 named
            // "Fire", yields DeviceName "Pad", ButtonId 3 and ButtonName "Fire".
            return matches.Select(d => new EliteG19s.Input.DeviceButtonBinding
            {
                DeviceInstancePath = d.DeviceInstancePath,
                DeviceName = d.FriendlyName,
                DeviceType = d.DeviceType,
                ButtonId = BoundButtonId,
                ButtonName = BoundButtonName
            });
        }

        /// <summary>
        /// Converts a simulated virtual key to the Calbelia SDK key used for lighting. None, and
        /// any key not listed below, maps to NONE, which callers should read as "no key to light".
        /// </summary>
        internal static Calbelia.KeyboardNames MapVirtualKeyToCalbeliaKey(InputSimulator.VirtualKeyShort vk)
        {
            // Handles None before the switch, and gives the same NONE that the discard arm would.
            if (vk == InputSimulator.VirtualKeyShort.None) return Calbelia.KeyboardNames.NONE;

            // Some names differ between the two enums. OEM_PLUS maps to EQUALS, and OEM_3 maps to
            // TILDE. The side-less CONTROL and MENU fall onto the left keys, so a binding that
            // does not name a side lights the left Control or Alt. Top-row digits and numpad
            // digits map to separate names, so they light different keys. Only F1 to F12 are
            // listed, so F13 and above, media keys and other unlisted keys give NONE.
            return vk switch
            {
                InputSimulator.VirtualKeyShort.KEY_A => Calbelia.KeyboardNames.A,
                InputSimulator.VirtualKeyShort.KEY_B => Calbelia.KeyboardNames.B,
                InputSimulator.VirtualKeyShort.KEY_C => Calbelia.KeyboardNames.C,
                InputSimulator.VirtualKeyShort.KEY_D => Calbelia.KeyboardNames.D,
                InputSimulator.VirtualKeyShort.KEY_E => Calbelia.KeyboardNames.E,
                InputSimulator.VirtualKeyShort.KEY_F => Calbelia.KeyboardNames.F,
                InputSimulator.VirtualKeyShort.KEY_G => Calbelia.KeyboardNames.G,
                InputSimulator.VirtualKeyShort.KEY_H => Calbelia.KeyboardNames.H,
                InputSimulator.VirtualKeyShort.KEY_I => Calbelia.KeyboardNames.I,
                InputSimulator.VirtualKeyShort.KEY_J => Calbelia.KeyboardNames.J,
                InputSimulator.VirtualKeyShort.KEY_K => Calbelia.KeyboardNames.K,
                InputSimulator.VirtualKeyShort.KEY_L => Calbelia.KeyboardNames.L,
                InputSimulator.VirtualKeyShort.KEY_M => Calbelia.KeyboardNames.M,
                InputSimulator.VirtualKeyShort.KEY_N => Calbelia.KeyboardNames.N,
                InputSimulator.VirtualKeyShort.KEY_O => Calbelia.KeyboardNames.O,
                InputSimulator.VirtualKeyShort.KEY_P => Calbelia.KeyboardNames.P,
                InputSimulator.VirtualKeyShort.KEY_Q => Calbelia.KeyboardNames.Q,
                InputSimulator.VirtualKeyShort.KEY_R => Calbelia.KeyboardNames.R,
                InputSimulator.VirtualKeyShort.KEY_S => Calbelia.KeyboardNames.S,
                InputSimulator.VirtualKeyShort.KEY_T => Calbelia.KeyboardNames.T,
                InputSimulator.VirtualKeyShort.KEY_U => Calbelia.KeyboardNames.U,
                InputSimulator.VirtualKeyShort.KEY_V => Calbelia.KeyboardNames.V,
                InputSimulator.VirtualKeyShort.KEY_W => Calbelia.KeyboardNames.W,
                InputSimulator.VirtualKeyShort.KEY_X => Calbelia.KeyboardNames.X,
                InputSimulator.VirtualKeyShort.KEY_Y => Calbelia.KeyboardNames.Y,
                InputSimulator.VirtualKeyShort.KEY_Z => Calbelia.KeyboardNames.Z,

                // Numbers
                InputSimulator.VirtualKeyShort.KEY_0 => Calbelia.KeyboardNames.ZERO,
                InputSimulator.VirtualKeyShort.KEY_1 => Calbelia.KeyboardNames.ONE,
                InputSimulator.VirtualKeyShort.KEY_2 => Calbelia.KeyboardNames.TWO,
                InputSimulator.VirtualKeyShort.KEY_3 => Calbelia.KeyboardNames.THREE,
                InputSimulator.VirtualKeyShort.KEY_4 => Calbelia.KeyboardNames.FOUR,
                InputSimulator.VirtualKeyShort.KEY_5 => Calbelia.KeyboardNames.FIVE,
                InputSimulator.VirtualKeyShort.KEY_6 => Calbelia.KeyboardNames.SIX,
                InputSimulator.VirtualKeyShort.KEY_7 => Calbelia.KeyboardNames.SEVEN,
                InputSimulator.VirtualKeyShort.KEY_8 => Calbelia.KeyboardNames.EIGHT,
                InputSimulator.VirtualKeyShort.KEY_9 => Calbelia.KeyboardNames.NINE,

                // Symbols/OEM keys
                InputSimulator.VirtualKeyShort.OEM_MINUS => Calbelia.KeyboardNames.MINUS,
                InputSimulator.VirtualKeyShort.OEM_PLUS => Calbelia.KeyboardNames.EQUALS,
                InputSimulator.VirtualKeyShort.OEM_COMMA => Calbelia.KeyboardNames.COMMA,
                InputSimulator.VirtualKeyShort.OEM_PERIOD => Calbelia.KeyboardNames.PERIOD,
                InputSimulator.VirtualKeyShort.OEM_2 => Calbelia.KeyboardNames.FORWARD_SLASH,
                InputSimulator.VirtualKeyShort.OEM_3 => Calbelia.KeyboardNames.TILDE,
                InputSimulator.VirtualKeyShort.OEM_4 => Calbelia.KeyboardNames.LEFT_BRACKET,
                InputSimulator.VirtualKeyShort.OEM_6 => Calbelia.KeyboardNames.RIGHT_BRACKET,
                InputSimulator.VirtualKeyShort.OEM_5 => Calbelia.KeyboardNames.BACKSLASH,
                InputSimulator.VirtualKeyShort.OEM_1 => Calbelia.KeyboardNames.SEMICOLON,
                InputSimulator.VirtualKeyShort.OEM_7 => Calbelia.KeyboardNames.APOSTROPHE,

                // Control & Navigation
                InputSimulator.VirtualKeyShort.BACK => Calbelia.KeyboardNames.BACKSPACE,
                InputSimulator.VirtualKeyShort.TAB => Calbelia.KeyboardNames.TAB,
                InputSimulator.VirtualKeyShort.CAPITAL => Calbelia.KeyboardNames.CAPS_LOCK,
                InputSimulator.VirtualKeyShort.RETURN => Calbelia.KeyboardNames.ENTER,
                InputSimulator.VirtualKeyShort.SNAPSHOT => Calbelia.KeyboardNames.PRINT_SCREEN,
                InputSimulator.VirtualKeyShort.SCROLL => Calbelia.KeyboardNames.SCROLL_LOCK,
                InputSimulator.VirtualKeyShort.PAUSE => Calbelia.KeyboardNames.PAUSE_BREAK,
                InputSimulator.VirtualKeyShort.INSERT => Calbelia.KeyboardNames.INSERT,
                InputSimulator.VirtualKeyShort.DELETE => Calbelia.KeyboardNames.DELETE,
                InputSimulator.VirtualKeyShort.HOME => Calbelia.KeyboardNames.HOME,
                InputSimulator.VirtualKeyShort.END => Calbelia.KeyboardNames.END,
                InputSimulator.VirtualKeyShort.PRIOR => Calbelia.KeyboardNames.PAGE_UP,
                InputSimulator.VirtualKeyShort.NEXT => Calbelia.KeyboardNames.PAGE_DOWN,
                InputSimulator.VirtualKeyShort.LEFT => Calbelia.KeyboardNames.ARROW_LEFT,
                InputSimulator.VirtualKeyShort.RIGHT => Calbelia.KeyboardNames.ARROW_RIGHT,
                InputSimulator.VirtualKeyShort.UP => Calbelia.KeyboardNames.ARROW_UP,
                InputSimulator.VirtualKeyShort.DOWN => Calbelia.KeyboardNames.ARROW_DOWN,

                // Function Keys
                InputSimulator.VirtualKeyShort.F1 => Calbelia.KeyboardNames.F1,
                InputSimulator.VirtualKeyShort.F2 => Calbelia.KeyboardNames.F2,
                InputSimulator.VirtualKeyShort.F3 => Calbelia.KeyboardNames.F3,
                InputSimulator.VirtualKeyShort.F4 => Calbelia.KeyboardNames.F4,
                InputSimulator.VirtualKeyShort.F5 => Calbelia.KeyboardNames.F5,
                InputSimulator.VirtualKeyShort.F6 => Calbelia.KeyboardNames.F6,
                InputSimulator.VirtualKeyShort.F7 => Calbelia.KeyboardNames.F7,
                InputSimulator.VirtualKeyShort.F8 => Calbelia.KeyboardNames.F8,
                InputSimulator.VirtualKeyShort.F9 => Calbelia.KeyboardNames.F9,
                InputSimulator.VirtualKeyShort.F10 => Calbelia.KeyboardNames.F10,
                InputSimulator.VirtualKeyShort.F11 => Calbelia.KeyboardNames.F11,
                InputSimulator.VirtualKeyShort.F12 => Calbelia.KeyboardNames.F12,

                // Numpad
                InputSimulator.VirtualKeyShort.NUMPAD0 => Calbelia.KeyboardNames.NUM_ZERO,
                InputSimulator.VirtualKeyShort.NUMPAD1 => Calbelia.KeyboardNames.NUM_ONE,
                InputSimulator.VirtualKeyShort.NUMPAD2 => Calbelia.KeyboardNames.NUM_TWO,
                InputSimulator.VirtualKeyShort.NUMPAD3 => Calbelia.KeyboardNames.NUM_THREE,
                InputSimulator.VirtualKeyShort.NUMPAD4 => Calbelia.KeyboardNames.NUM_FOUR,
                InputSimulator.VirtualKeyShort.NUMPAD5 => Calbelia.KeyboardNames.NUM_FIVE,
                InputSimulator.VirtualKeyShort.NUMPAD6 => Calbelia.KeyboardNames.NUM_SIX,
                InputSimulator.VirtualKeyShort.NUMPAD7 => Calbelia.KeyboardNames.NUM_SEVEN,
                InputSimulator.VirtualKeyShort.NUMPAD8 => Calbelia.KeyboardNames.NUM_EIGHT,
                InputSimulator.VirtualKeyShort.NUMPAD9 => Calbelia.KeyboardNames.NUM_NINE,
                InputSimulator.VirtualKeyShort.ADD => Calbelia.KeyboardNames.NUM_PLUS,
                InputSimulator.VirtualKeyShort.SUBTRACT => Calbelia.KeyboardNames.NUM_MINUS,
                InputSimulator.VirtualKeyShort.MULTIPLY => Calbelia.KeyboardNames.NUM_ASTERISK,
                InputSimulator.VirtualKeyShort.DIVIDE => Calbelia.KeyboardNames.NUM_SLASH,
                InputSimulator.VirtualKeyShort.DECIMAL => Calbelia.KeyboardNames.NUM_PERIOD,

                // Modifiers
                InputSimulator.VirtualKeyShort.LSHIFT => Calbelia.KeyboardNames.LEFT_SHIFT,
                InputSimulator.VirtualKeyShort.RSHIFT => Calbelia.KeyboardNames.RIGHT_SHIFT,
                InputSimulator.VirtualKeyShort.LCONTROL => Calbelia.KeyboardNames.LEFT_CONTROL,
                InputSimulator.VirtualKeyShort.CONTROL => Calbelia.KeyboardNames.LEFT_CONTROL,
                InputSimulator.VirtualKeyShort.RCONTROL => Calbelia.KeyboardNames.RIGHT_CONTROL,
                InputSimulator.VirtualKeyShort.LMENU => Calbelia.KeyboardNames.LEFT_ALT,
                InputSimulator.VirtualKeyShort.MENU => Calbelia.KeyboardNames.LEFT_ALT,
                InputSimulator.VirtualKeyShort.RMENU => Calbelia.KeyboardNames.RIGHT_ALT,
                InputSimulator.VirtualKeyShort.LWIN => Calbelia.KeyboardNames.LEFT_WINDOWS,
                InputSimulator.VirtualKeyShort.RWIN => Calbelia.KeyboardNames.RIGHT_WINDOWS,
                InputSimulator.VirtualKeyShort.APPS => Calbelia.KeyboardNames.APPLICATION_SELECT,

                _ => Calbelia.KeyboardNames.NONE
            };
        }
    }
}
