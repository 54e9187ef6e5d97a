using EliteG19s.CameraFeed;
using Newtonsoft.Json;
using System.ComponentModel;

namespace EliteG19s.Options
{
    public class CameraOptions
    {
        // The three legacy keys are no longer written by the settings page, so they are optional on load.
        [JsonProperty("MJPEGCameraUrl")]
        public string MJPEGCameraUrl { get; set; }

        /// <summary>
        /// The 0.05 and true initializers apply only to instances built in code.
        /// </summary>
        [JsonProperty("MotionSensitivity")]
        [DefaultValue(0.05)]
        public float CameraMotionSensitivity { get; set; } = 0.05f;

        [JsonProperty("AutoStart")]
        [DefaultValue(true)]
        public bool AutoStart { get; set; } = true;

        public CameraTransportSelection Transport { get; set; } = CameraTransportSelection.Rtsp;
        public string RtspStreamUrl { get; set; }
        public string MjpegStreamUrl { get; set; }
        public string Username { get; set; }
        /// <summary>Kept in the secret store, not in options.json; an older file's "Password" is still read, as MqttOptions does.</summary>
        [JsonIgnore]
        public string Password { get; set; }
        [JsonProperty("Password")]
        private string LegacyPassword { get => null; set => Password = value; }
        public CameraAudioOptions Audio { get; set; } = new CameraAudioOptions();
        public CameraActivityOptions Activity { get; set; } = new CameraActivityOptions();

        [JsonIgnore]
        public bool HasRtspUrlConfigured => !string.IsNullOrWhiteSpace(RtspStreamUrl);
        /// <summary>The legacy MJPEGCameraUrl counts as a configured MJPEG stream.</summary>
        [JsonIgnore]
        public bool HasMjpegUrlConfigured => !string.IsNullOrWhiteSpace(MjpegStreamUrl) || !string.IsNullOrWhiteSpace(MJPEGCameraUrl);
    }

    public class CameraAudioOptions
    {
        public bool IsRtspAudioEnabled { get; set; } = true;
        /// <summary>0..200, 100 leaves the level unchanged.</summary>
        public int PlaybackGainPercent { get; set; } = 100;
    }

    public class CameraActivityOptions
    {
        public bool IsAutoShowEnabled { get; set; }
        public int AutoShowDebounceSeconds { get; set; } = 2;
        public int AutoShowHoldSeconds { get; set; } = 30;
        public CameraActivityDetectionOptions Motion { get; set; } = new CameraActivityDetectionOptions();
        public CameraActivityDetectionOptions Sound { get; set; } = new CameraActivityDetectionOptions();
    }

    public class CameraActivityDetectionOptions
    {
        public bool IsEnabled { get; set; }
        public int ThresholdPercent { get; set; } = 5;
    }
}
