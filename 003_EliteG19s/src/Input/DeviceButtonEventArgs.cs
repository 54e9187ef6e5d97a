using System;

namespace EliteG19s.Input
{
    /// <summary>
    /// Event arguments for device button state changes.
    /// </summary>
    public class DeviceButtonEventArgs : EventArgs
    {
        /// <summary>
        /// The unique device instance path.
        /// </summary>
        public string DeviceInstancePath { get; }

        /// <summary>
        /// The device type.
        /// </summary>
        public DeviceType DeviceType { get; }

        /// <summary>
        /// The button ID that triggered the event.
        /// </summary>
        public int ButtonId { get; }

        /// <summary>
        /// The button name (if available).
        /// </summary>
        public string ButtonName { get; }

        /// <summary>
        /// Whether the button was pressed (true) or released (false).
        /// </summary>
        public bool IsPressed { get; }

        /// <summary>
        /// For axis buttons - the current axis value when the event fired.
        /// This is the instantaneous axis value at the time of the button event,
        /// not a cached history. Useful for diagnostics and threshold debugging.
        /// </summary>
        public float AxisValue { get; }

        /// <summary>
        /// When the event occurred.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Every value is stored as passed with no null or range checks; the timestamp is taken
        /// here in UTC, so it marks when the args were built rather than when the hardware changed.
        /// </summary>
        public DeviceButtonEventArgs(string deviceInstancePath, DeviceType deviceType, int buttonId, string buttonName, bool isPressed, float axisValue)
        {
            DeviceInstancePath = deviceInstancePath;
            DeviceType = deviceType;
            ButtonId = buttonId;
            ButtonName = buttonName;
            IsPressed = isPressed;
            AxisValue = axisValue;
            // UTC avoids local clock shifts when comparing timestamps across events.
            Timestamp = DateTime.UtcNow;
        }
    }
}
