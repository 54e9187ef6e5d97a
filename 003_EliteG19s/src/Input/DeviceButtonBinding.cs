using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EliteG19s.Input
{
    /// <summary>
    /// Represents a device button binding for action triggers.
    /// Buttons are identified by device instance path + button ID, not names.
    /// </summary>
    public class DeviceButtonBinding
    {
        /// <summary>
        /// The unique device instance path (e.g., XInput controller ID or HOTAS hardware path).
        /// </summary>
        public string DeviceInstancePath { get; set; }

        /// <summary>
        /// The friendly device name (e.g., "XBOX ONE pad", "CH FIGHTERSTICK").
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// The device type (XInput, HOTAS, etc.).
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// The button ID on the device (0-based index).
        /// </summary>
        public int ButtonId { get; set; }

        /// <summary>
        /// The friendly button name (e.g., "Btn0", "A", "B", "axis0-").
        /// Used for display purposes only.
        /// </summary>
        public string ButtonName { get; set; }
        
        // Axis trigger properties
        /// <summary>
        /// When true, treat this axis as a button with direction-aware trigger.
        /// DeadZone config still applies first.
        /// </summary>
        public bool AxisAsButton { get; set; } = false;

        /// <summary>
        /// Threshold for axis button activation.
        /// Positive value: triggers when axis is ABOVE +threshold
        /// Negative value: triggers when axis is BELOW -threshold
        /// </summary>
        public float AxisThreshold { get; set; } = 0f;

        /// <summary>
        /// Gets a display-friendly name combining device name and button name.
        /// </summary>
        [JsonIgnore]
        public string FriendlyName
        {
            // Picks the most descriptive label available: "device: button" when both names are
            // set, else the button name alone, else a generated "Btn" label from the ID.
            get
            {
                // Both names must be non-empty; a device name with no button name falls through
                // and the device name is dropped.
                if (!string.IsNullOrEmpty(DeviceName) && !string.IsNullOrEmpty(ButtonName))
                    return $"{DeviceName}: {ButtonName}";
                if (!string.IsNullOrEmpty(ButtonName))
                    return ButtonName;
                // A negative ButtonId yields "(unknown)", so ID 3 gives "Btn3" while -1 gives
                // "(unknown)".
                return ButtonId >= 0 ? $"Btn{ButtonId}" : "(unknown)";
            }
        }

        /// <summary>
        /// Display code that calls ToString shows the same text as FriendlyName.
        /// </summary>
        public override string ToString() => FriendlyName;
    }
}
