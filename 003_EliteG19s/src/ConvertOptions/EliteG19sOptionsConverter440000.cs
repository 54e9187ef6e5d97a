/*
 * Upgrades legacy options to 4.4.4250.0 by reading old JSON keys and writing the converted values
 * onto the in-memory Options; the JSON itself is not edited. It moves the PauseInSRV music flag to
 * Music.PauseInVessel and adds a fixed prefix to audio and bass shaker device IDs that begin with
 * a brace.
 */
using System;

using Newtonsoft.Json.Linq;

namespace EliteG19s.ConvertOptions
{
    /// <summary>
    /// Converts legacy options to version 4.4.4250.0.
    /// </summary>
    public class EliteG19sOptionsConverter440000 : EliteG19sOptionsConverter
    {
        public EliteG19sOptionsConverter440000(EliteG19sOptions options)
        : base(options, new Version(4, 4, 4250, 0))
        {

        }

        public override void Convert(JObject optionsJson)
        {
            // Convert MusicOptions.PauseInSRV -> Music.PauseInVessel
            JToken? oldMusicOptions = optionsJson["MusicOptions"];
            if (oldMusicOptions != null)
            {
                JToken? oldPauseInSRV = oldMusicOptions["PauseInSRV"];
                if (oldPauseInSRV != null)
                {
                    // Only the presence of the old key triggers the copy, and its value is read as
                    // a bool.
                    Options.Music.PauseInVessel = oldPauseInSRV.Value<bool>();
                }
            }

            // Convert AudioDeviceId -> "{0.0.0.00000000}.{value}"
            JToken? oldAudioDeviceId = optionsJson["AudioDeviceId"];
            if (oldAudioDeviceId != null)
            {
                string? id = oldAudioDeviceId.Value<string>();
                // The prefix is added only to IDs that start with a brace and do not already carry
                // it, so repeated runs do not stack it; for example, {abc} becomes the prefix
                // followed by {abc}. Other forms, such as the name: values written by the
                // 4.2.4100.0 converter, stay as stored.
                if (id != null && !id.StartsWith("{0.0.0.00000000}.") && id.StartsWith("{"))
                {
                    Options.AudioDeviceId = "{0.0.0.00000000}." + id;
                }
            }

            // Convert BassShaker.DeviceID -> "{0.0.0.00000000}.{value}" if not already in that format
            JToken? oldBassShaker = optionsJson["BassShaker"];
            if (oldBassShaker != null)
            {
                JToken? oldBSDevice = oldBassShaker["DeviceID"];
                if (oldBSDevice != null)
                {
                    string? bsId = oldBSDevice.Value<string>();
                    if (bsId != null && !bsId.StartsWith("{0.0.0.00000000}.") && bsId.StartsWith("{"))
                    {
                        Options.BassShaker!.DeviceID = "{0.0.0.00000000}." + bsId;
                    }
                }
            }
        }
    }
}
