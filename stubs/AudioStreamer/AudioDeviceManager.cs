// Stand-in for the AudioStreamer library's device manager (library not served): picks the configured output endpoint
// (IAudioDeviceManagerOptions.AudioDeviceId) or the default one through NAudio's device layer, creates players on it,
// follows default-device changes and mutes microphones.
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AudioStreamer
{
    public interface IAudioDeviceManagerOptions
    {
        string AudioDeviceId { get; }
    }

    public interface IAudioDeviceManager
    {
        IWavePlayer CreatePreferredOrDefaultOutput();
    }

    public class AudioDeviceChangedEventArgs : EventArgs
    {
        public string Trigger { get; init; }
        public string OldDeviceId { get; init; }
        public string OldDeviceName { get; init; }
        public string NewDeviceId { get; init; }
        public string NewDeviceName { get; init; }
    }

    public class AudioDeviceNumberChangedEventArgs : EventArgs
    {
        public AudioDeviceNumberChangedEventArgs(int newDeviceNumber) => NewDeviceNumber = newDeviceNumber;
        public int NewDeviceNumber { get; }
    }

    public class AudioDeviceManager : IAudioDeviceManager, IDisposable
    {
        private const int OutputLatencyMs = 100;
        private readonly IAudioDeviceManagerOptions options;
        private readonly MMDeviceEnumerator enumerator = new();
        private readonly MMDeviceNotificationClient notifications;
        private MMDevice currentOutput;

        public event EventHandler<AudioDeviceChangedEventArgs> OnAudioDeviceChanged;
        public event EventHandler<AudioDeviceNumberChangedEventArgs> OnDeviceNumberChanged;

        public AudioDeviceManager(IAudioDeviceManagerOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            currentOutput = GetPreferredOrDefaultDevice();
            notifications = enumerator.CreateNotificationClient(false);
            notifications.DefaultDeviceChanged += Notifications_DefaultDeviceChanged;
        }

        public IWavePlayer CreatePreferredOrDefaultOutput()
        {
            var device = GetPreferredOrDefaultDevice() ?? throw new InvalidOperationException("No audio output device is present.");
            return new WasapiOut(device, AudioClientShareMode.Shared, true, OutputLatencyMs);
        }

        /// <summary>The WinMM device number of the preferred output, or -1 (the default device) when it has none.</summary>
        public int GetSafeDeviceNumber()
        {
            var preferred = GetMMDeviceByIdOrName(options.AudioDeviceId);
            if (preferred == null) return -1;
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                var productName = WaveOut.GetCapabilities(i).ProductName;
                // WinMM truncates product names to 31 characters.
                if (!string.IsNullOrEmpty(productName) && preferred.FriendlyName.StartsWith(productName, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>An active output endpoint matched by ID, else by friendly name; null when none matches.</summary>
        public MMDevice GetMMDeviceByIdOrName(string id, string name = null)
        {
            if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(name)) return null;
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
            return devices.FirstOrDefault(d => !string.IsNullOrEmpty(id) && string.Equals(d.ID, id, StringComparison.OrdinalIgnoreCase))
                ?? devices.FirstOrDefault(d => !string.IsNullOrEmpty(name) && string.Equals(d.FriendlyName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>False when the role has no microphone (as on a machine without capture endpoints).</summary>
        public bool IsMicrophoneMuted(Role role)
        {
            if (GetMicrophone(role) == null) return false;
            throw new NotSupportedException("The audio device layer has no endpoint volume control.");
        }

        public void MuteMicrophone(Role role, bool mute)
        {
            if (GetMicrophone(role) == null)
            {
                Trace.TraceInformation($"AudioDeviceManager: no microphone for role {role}");
                return;
            }
            throw new NotSupportedException("The audio device layer has no endpoint volume control.");
        }

        public void Dispose()
        {
            notifications.DefaultDeviceChanged -= Notifications_DefaultDeviceChanged;
            notifications.Dispose();
            enumerator.Dispose();
        }

        private MMDevice GetMicrophone(Role role)
            => enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, role) ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, role) : null;

        private MMDevice GetPreferredOrDefaultDevice()
            => GetMMDeviceByIdOrName(options.AudioDeviceId)
               ?? (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : null);

        private void Notifications_DefaultDeviceChanged(object sender, DefaultDeviceChangedEventArgs e)
        {
            if (e.Flow != DataFlow.Render || e.Role != Role.Multimedia) return;
            var previous = currentOutput;
            currentOutput = GetPreferredOrDefaultDevice();
            if (string.Equals(previous?.ID, currentOutput?.ID, StringComparison.OrdinalIgnoreCase)) return;

            OnAudioDeviceChanged?.Invoke(this, new AudioDeviceChangedEventArgs
            {
                Trigger = "default-device-changed",
                OldDeviceId = previous?.ID,
                OldDeviceName = previous?.FriendlyName,
                NewDeviceId = currentOutput?.ID,
                NewDeviceName = currentOutput?.FriendlyName,
            });
            OnDeviceNumberChanged?.Invoke(this, new AudioDeviceNumberChangedEventArgs(GetSafeDeviceNumber()));
        }
    }
}
