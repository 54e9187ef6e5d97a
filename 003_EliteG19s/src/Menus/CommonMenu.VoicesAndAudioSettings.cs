using EdgeTTS;
using EliteG19s.GPS;
using EliteG19s.Utilities;
using EliteJournalReader.Events;
using HueApi;
using HueApi.Models.Requests;
using NAudio.CoreAudioApi;
using Newtonsoft.Json.Linq;
using SpaceTrafficControl;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Image = System.Drawing.Image;

namespace EliteG19s.Menus
{
    public partial class CommonMenu
    {
        private async Task<List<MenuNode>> CreateStationVoiceAssignmentItems()
        {
            var spaceTrafficOptions = screenManager.Options.SpaceTrafficControlOptions ??= new SpaceTrafficControl.SpaceTrafficControlOptions();
            var manualOverrides = spaceTrafficOptions.StationVoiceOverrides ??= new Dictionary<string, string>();
            var automaticAssignments = spaceTrafficOptions.PinnedStationVoices ??= new Dictionary<string, string>();
            var voices = await GetAvailableStationVoices();
            var voiceFriendlyNames = voices
                .GroupBy(voice => voice.ShortName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().FriendlyName, StringComparer.OrdinalIgnoreCase);

            return new List<MenuNode>
            {
                CreateStationVoiceSectionMenu(
                    $"Manual Overrides ({manualOverrides.Count})",
                    manualOverrides,
                    manualOverrides,
                    automaticAssignments,
                    true,
                    voices,
                    voiceFriendlyNames),
                CreateStationVoiceSectionMenu(
                    $"Automatic Assignments ({automaticAssignments.Count})",
                    automaticAssignments,
                    manualOverrides,
                    automaticAssignments,
                    false,
                    voices,
                    voiceFriendlyNames)
            };
        }

        private Menu CreateStationVoiceSectionMenu(string name, Dictionary<string, string> sectionAssignments, Dictionary<string, string> manualOverrides, Dictionary<string, string> automaticAssignments, bool isManualOverride, IReadOnlyList<AzureVoice> voices, IReadOnlyDictionary<string, string> voiceFriendlyNames)
        {
            var items = new List<MenuNode>();
            foreach (var assignment in sectionAssignments.OrderBy(kvp => SpaceTrafficControl.StationVoiceAssignmentDisplay.DescribeKey(kvp.Key), StringComparer.OrdinalIgnoreCase))
            {
                items.Add(CreateStationVoiceAssignmentMenu(
                    assignment.Key,
                    assignment.Value,
                    manualOverrides,
                    automaticAssignments,
                    isManualOverride,
                    voices,
                    voiceFriendlyNames));
            }

            if (items.Count == 0)
            {
                items.Add(new MenuItem
                {
                    Name = isManualOverride ? "No manual overrides" : "No automatic assignments",
                    Action = () => { }
                });
            }

            return new Menu
            {
                Name = name,
                Items = items
            };
        }

        private Menu CreateStationVoiceAssignmentMenu(string key, string voiceName, Dictionary<string, string> manualOverrides, Dictionary<string, string> automaticAssignments, bool isManualOverride, IReadOnlyList<AzureVoice> voices, IReadOnlyDictionary<string, string> voiceFriendlyNames)
        {
            var assignments = isManualOverride ? manualOverrides : automaticAssignments;
            var menu = new Menu
            {
                Name = SpaceTrafficControl.StationVoiceAssignmentDisplay.DescribeKey(key),
                Items =
                {
                    new MenuItem { Name = $"Key: {key}", Action = () => { } },
                    new MenuValueItem
                    {
                        Name = "Voice",
                        GetValueAction = () => GetStationVoiceDisplayName(assignments.TryGetValue(key, out var currentVoice) ? currentVoice : voiceName, voiceFriendlyNames),
                        AllowedValues = voiceFriendlyNames.Values.OrderBy(value => value).ToArray(),
                        IsDropdown = true,
                        OnDropdown = async (setter) =>
                        {
                            var selectedVoice = await SelectStationVoice(
                                SpaceTrafficControl.StationVoiceAssignmentDisplay.DescribeKey(key),
                                assignments.TryGetValue(key, out var currentVoice) ? currentVoice : voiceName,
                                voices);
                            if (!string.IsNullOrWhiteSpace(selectedVoice))
                            {
                                assignments[key] = selectedVoice;
                                RefreshMenu();
                            }
                        }
                    },
                    new MenuItem
                    {
                        Name = isManualOverride ? "Clear Manual Override" : "Clear Automatic Assignment",
                        Action = () =>
                        {
                            assignments.Remove(key);
                            RefreshMenu();
                        }
                    }
                }
            };

            if (!isManualOverride)
            {
                menu.Items.Insert(2, new MenuItem
                {
                    Name = manualOverrides.ContainsKey(key) ? "Replace Manual Override" : "Promote to Manual Override",
                    Action = () =>
                    {
                        var autoVoice = automaticAssignments.TryGetValue(key, out var currentVoice) ? currentVoice : voiceName;
                        if (!string.IsNullOrWhiteSpace(autoVoice))
                        {
                            manualOverrides[key] = autoVoice;
                            RefreshMenu();
                        }
                    }
                });
            }

            return menu;
        }

        private async Task<IReadOnlyList<AzureVoice>> GetAvailableStationVoices()
        {
            if (_voicesTask?.IsCompletedSuccessfully == true)
            {
                try
                {
                    return screenManager.SpaceTrafficManager.GetSelectableVoices(_voicesTask.Result)
                        .Where(voice => !string.IsNullOrWhiteSpace(voice.ShortName))
                        .GroupBy(voice => voice.ShortName, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.First())
                        .OrderBy(voice => voice.FriendlyName)
                        .ToList();
                }
                catch
                {
                    // fallback below
                }
            }

            try
            {
                var ttsVoices = await screenManager.TTSManager.GetVoices();
                return screenManager.SpaceTrafficManager.GetSelectableVoices(ttsVoices)
                    .Where(voice => !string.IsNullOrWhiteSpace(voice.ShortName))
                    .GroupBy(voice => voice.ShortName, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(voice => voice.FriendlyName)
                    .ToList();
            }
            catch
            {
                return Array.Empty<AzureVoice>();
            }
        }

        private async Task<string> SelectStationVoice(string stationDisplayName, string currentVoiceName, IReadOnlyList<AzureVoice> voices)
        {
            if (voices == null || voices.Count == 0)
            {
                return null;
            }

            var options = voices.Select(voice => voice.FriendlyName).ToArray();
            var selectedVoiceName = await screenManager.Ask(
                display,
                "Select Station Voice",
                $"Choose a voice for {stationDisplayName}",
                options,
                durationSeconds: -1,
                isDropdown: true,
                onHighlight: (selected) =>
                {
                    var voice = voices.FirstOrDefault(item => item.FriendlyName == selected);
                    if (voice != null)
                    {
                        var sample = $"Station traffic control voice test for {stationDisplayName}.";
                        screenManager.SpaceTrafficManager.TestVoice(sample, voice).FireAndForget();
                    }
                });

            if (string.IsNullOrWhiteSpace(selectedVoiceName))
            {
                return null;
            }

            return voices.FirstOrDefault(voice => voice.FriendlyName == selectedVoiceName)?.ShortName;
        }

        private static string GetStationVoiceDisplayName(string voiceName, IReadOnlyDictionary<string, string> voiceFriendlyNames)
        {
            if (string.IsNullOrWhiteSpace(voiceName))
            {
                return "Unassigned";
            }

            return voiceFriendlyNames != null && voiceFriendlyNames.TryGetValue(voiceName, out var friendlyName)
                ? friendlyName
                : voiceName;
        }

        // Helper for media volume (initial volume)
        private void SetMediaVolume(double value)
        {
            var newVal = (float)Math.Round(value / 100.0, 2);
            if (Math.Abs(screenManager.Options.InitialVolume - newVal) < 0.001f) return;

            // 1. Update Options
            screenManager.Options.InitialVolume = newVal;

            // 2. Update Audio Provider
            screenManager.AudioProvider.Volume = newVal;
        }

        private void SetTrafficControlVolume(double value)
        {
            var newVal = (float)Math.Round(value / 100.0, 2);
            if (Math.Abs(screenManager.Options.SpaceTrafficControlOptions.Volume - newVal) < 0.001f) return;

            // 1. Update Options
            screenManager.Options.SpaceTrafficControlOptions.Volume = newVal;
            // 2. Update Traffic Manager
            screenManager.SpaceTrafficManager.Volume = newVal;
        }

        private void SetNPCVolume(double value)
        {
            var newVal = (float)Math.Round(value / 100.0, 2);
            if (Math.Abs(screenManager.Options.SpaceTrafficControlOptions.NPCVolume - newVal) < 0.001f) return;

            screenManager.Options.SpaceTrafficControlOptions.NPCVolume = newVal;
            screenManager.SpaceTrafficManager.NPCVolume = newVal;
        }

        private void SetCMDRVolume(double value)
        {
            var newVal = (float)Math.Round(value / 100.0, 2);
            if (Math.Abs(screenManager.Options.SpaceTrafficControlOptions.CMDRVolume - newVal) < 0.001f) return;

            screenManager.Options.SpaceTrafficControlOptions.CMDRVolume = newVal;
            screenManager.SpaceTrafficManager.CMDRVolume = newVal;
        }

        private void SetShipAIVolume(double value)
        {
            var newVal = (float)Math.Round(value / 100.0, 2);
            if (Math.Abs(screenManager.Options.SpaceTrafficControlOptions.ShipAI.SpeechVolume - newVal) < 0.001f) return;

            screenManager.SpaceTrafficManager.SetShipComputerVolume(newVal);
        }
        
        private void SetSpaceTrafficDelay(double value)
        {
            // Updates Options and live manager
            screenManager.Options.SpaceTrafficControlOptions.StartDelay = Math.Round(value * 1000, 0);
            screenManager.SpaceTrafficManager.NewSystemStartDelay = (int)(value * 1000);
        }

        private void ToggleSpaceTrafficLocalized(bool isChecked)
        {
            // Updates Options and live manager
            screenManager.Options.SpaceTrafficControlOptions.TrafficControlLocalized = isChecked;
            screenManager.SpaceTrafficManager.Language = isChecked ? screenManager.StatusManager.Language : CultureInfo.GetCultureInfo("en");
        }

        private void ToggleBassShaker(bool isChecked)
        {
            screenManager.Options.BassShaker.IsEnabled = isChecked;
            if (isChecked) screenManager.BassShakerManager.Start();
            else screenManager.BassShakerManager.Stop();
        }
        
        private void ToggleBassRemapping(bool isChecked)
        {
            screenManager.Options.BassShaker.IsBassRemappingEnabled = isChecked;
            screenManager.BassShakerManager?.SetBassRemappingEnabled(isChecked);
        }

        private void ToggleWeaponFireBuzz(bool isChecked)
        {
            screenManager.BassShakerManager?.SetWeaponFireBuzzEnabled(isChecked);
        }

        private void SetBassShakerMinFrequency(double value)
        {
            var options = screenManager.Options.BassShaker;
            var split = ApplyLegacySharedMinimumEdit(
                new BassShakerFrequencyPair(options.LeftMinFrequency, options.RightMinFrequency),
                new BassShakerFrequencyPair(options.LeftMaxFrequency, options.RightMaxFrequency),
                (float)value);
            options.LeftMinFrequency = split.Left;
            options.RightMinFrequency = split.Right;
        }

        private void SetBassShakerMaxFrequency(double value)
        {
            var options = screenManager.Options.BassShaker;
            var split = ApplyLegacySharedMaximumEdit(
                new BassShakerFrequencyPair(options.LeftMinFrequency, options.RightMinFrequency),
                new BassShakerFrequencyPair(options.LeftMaxFrequency, options.RightMaxFrequency),
                (float)value);
            options.LeftMaxFrequency = split.Left;
            options.RightMaxFrequency = split.Right;
        }

        private void SetBassShakerMaxGain(double value)
        {
            screenManager.Options.BassShaker.MaxGain = (float)Math.Round(value, 1);
        }
        
        private string GetBassShakerSampleRate()
        {
            return screenManager.Options.BassShaker.SampleRate.ToString();
        }
        
        private void SetBassShakerSampleRate(string value)
        {
            if (int.TryParse(value, out var val))
            {
                screenManager.Options.BassShaker.SampleRate = val;
            }
        }
        
        private string GetBassShakerChannels()
        {
            return screenManager.Options.BassShaker.Channels.ToString();
        }

        private void SetBassShakerChannels(string value)
        {
            if (int.TryParse(value, out var val))
            {
                if (val == 1 || val == 2)
                {
                    screenManager.Options.BassShaker.Channels = val;
                }
            }
        }

        private double GetBassShakerStereoBalance()
        {
            return screenManager.Options.BassShaker.StereoBalance;
        }
        
        private void SetBassShakerStereoBalance(double value)
        {
            screenManager.BassShakerManager.SetStereoBalance((float)Math.Round(value, 2));
        }
        
        private void SetBassRemapRumbleMultiplier(double value) 
        {
            screenManager.Options.BassShaker.BassRemapRumbleMultiplier = (float)Math.Round(value, 1);
        }

        private void SetBassShakerUpdateInterval(double value)
        {
            var newValue = (int)Math.Round(value, 0);
            screenManager.Options.BassShaker.UpdateIntervalMs = newValue;

            try
            {
                var manager = screenManager.BassShakerManager;
                if (manager != null && manager.IsBassRemappingEnabled)
                {
                    manager.SetBassRemappingEnabled(false);
                    manager.SetBassRemappingEnabled(true);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }
        }

        private void OpenBassShakerTestEffects()
        {
            OpenScreen("BassShakerTestEffects");
        }

        private class SavedShareSettings
        {
            public bool IsEDSMUploadAllowed { get; set; }
            public bool IsJournalUploadAllowed { get; set; }
            public bool IsInaraUploadAllowed { get; set; }
            public bool IsMarketDataDownloadAllowed { get; set; }
            public bool IsMarketDataUploadAllowed { get; set; }
            public bool IsEGOUploadAllowed { get; set; }
        }

        /// <summary>
        /// The races generated for the closest body, grouped by start and nearest first; picking one
        /// starts it and shows the race screen.
        /// </summary>
        private Task<List<MenuNode>> CreateGeneratedRaceItems()
        {
            var status = screenManager.StatusManager;
            status.GenerateRacesForClosestBody();
            var groups = new List<GeneratedRaceGroup>();
            foreach (var race in status.GeneratedRaces)
            {
                var itinerary = race.CurrentItinerary;
                var group = groups.Find(g => g.Name == itinerary?.Name);
                if (group == null)
                    groups.Add(group = new GeneratedRaceGroup { Name = itinerary?.Name ?? "Race" });
                group.Races.Add(race);
                var start = itinerary?.Waypoints is { Count: > 0 } waypoints ? waypoints[0] : Position.UNKNOWN;
                var distance = start.IsUnknown || status.CurrentPosition.IsUnknown ? double.MaxValue : GPSUtil.CalculateDistance(status.ClosestBody, status.CurrentPosition, start);
                if (group.StartPosition.IsUnknown || distance < group.Distance)
                    (group.StartPosition, group.Distance) = (start, distance);
            }

            var items = groups.OrderBy(g => g.Distance).Select(g => (MenuNode)new Menu
            {
                Name = g.Distance == double.MaxValue ? g.Name : $"{g.Name} ({g.Distance / 1000:0.0} km)",
                Items = g.Races.Select(r => (MenuNode)new MenuItem
                {
                    Name = $"{r.RaceDifficulty} {r.RaceLayout}, {r.CheckpointCount} checkpoints",
                    Action = () => { screenManager.GPSManager.StartRace(r); screenManager.ActivateRaceScreen(display); }
                }).ToList()
            }).ToList();
            if (items.Count == 0)
                items.Add(new MenuItem { Name = "No races on this body", Action = () => { } });
            return Task.FromResult(items);
        }

        private sealed class GeneratedRaceGroup
        {
            public string Name { get; set; }
            public Position StartPosition { get; set; } = Position.UNKNOWN;
            public double Distance { get; set; } = double.MaxValue;
            public List<Race> Races { get; } = new List<Race>();
        }

    }
}
