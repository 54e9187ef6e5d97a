namespace EliteG19s.Input
{
    /// <summary>
    /// One entry per instance path in the picker snapshot; FriendlyName must be non-blank to be
    /// listed.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// The unique device instance path (e.g., XInput controller ID or HOTAS hardware path).
        /// </summary>
        public string DeviceInstancePath { get; set; }
        /// <summary>
        /// Gets a display-friendly name for the device.
        /// Examples: "X360 Left Side", "Elite - Dangerous Controller"
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// Not used when merging duplicates; only the instance path and name decide which entry is
        /// kept.
        /// </summary>
        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Optional hint used to match bindings if InstancePath differs.
        /// For XInput: "1" .. "4"
        /// For HOTAS: null
        /// </summary>
        public string BindingDeviceId { get; set; } = null;

        /// <summary>
        /// Number of buttons on this device.
        /// </summary>
        public int ButtonCount { get; set; }

        /// <summary>
        /// Number of axes on this device.
        /// </summary>
        public int AxisCount { get; set; }
    }
}
