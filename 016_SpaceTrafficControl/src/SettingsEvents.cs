/*
 * Event payloads for settings changes: one carries the full options object as read-only, the other
 * a settable float volume.
 */
using System;
using EdgeTTS;

namespace SpaceTrafficControl
{
    public class SettingsUpdatedEventArgs
    {
        public SettingsUpdatedEventArgs(SpaceTrafficControlOptions options)
        {
            Options = options;
        }

        public SpaceTrafficControlOptions Options { get; }
    }

    public class VolumeEventArgs : EventArgs
    {
        public VolumeEventArgs(float volume) { Volume = volume; }
        public float Volume { get; set; }
    }
}
