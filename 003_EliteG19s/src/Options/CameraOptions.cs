using Newtonsoft.Json;
using System.ComponentModel;

namespace EliteG19s.Options
{
    public class CameraOptions
    {
        [JsonProperty("MJPEGCameraUrl", Required = Required.Always)]
        public string MJPEGCameraUrl { get; set; }

        /// <summary>
        /// Required.Always makes both keys mandatory in the JSON. The 0.05 and true initializers
        /// apply only to instances built in code.
        /// </summary>
        [JsonProperty("MotionSensitivity", Required = Required.Always)]
        [DefaultValue(0.05)]
        public float CameraMotionSensitivity { get; set; } = 0.05f;

        [JsonProperty("AutoStart", Required = Required.Always)]
        [DefaultValue(true)]
        public bool AutoStart { get; set; } = true;

    }
}
