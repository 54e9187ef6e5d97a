/*
 * Builds menu entries and their handlers for a settings menu: most handlers write a value into
 * screenManager.Options or the memory first and then start, stop or update the matching manager
 * (Philips Hue, ambilight, Discord, web server and API, Spotify, MQTT, bass shaker). Several
 * handlers hand their work to Task.Run without awaiting it, so the menu returns before the manager
 * has finished starting or stopping. Bass shaker and test-effect entries differ by display: a
 * LargeDisplay gets a single item that opens a dedicated screen, and other displays get nested
 * menus built here. Share settings depend on call order: RememberInitialShareSettings must take a
 * snapshot before UpdateShareSettings can detect which upload or download flags were switched on.
 * Audio output device names are listed once and cached on the instance.
 */
using CompanionService;
using EdgeTTS;
using EliteG19s.Memories;
using EliteG19s.MonoScreens;
using EliteG19s.Options;
using EliteG19s.Screens;
using EliteJournalReader;
using HueApi.Models.Requests;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace EliteG19s.Menus
{
    public partial class CommonMenu
    {
        /// <summary>
        /// Upper bound of the Max Gain slider built by CreateBassShakerMaxGainSlider; the slider's
        /// lower bound is fixed at 0.1.
        /// </summary>
        internal const double MaxGainSliderMaximum = 2;

        /// <summary>
        /// Null until GetBassShakerAudioDevices first runs. After that the same array is returned,
        /// so output devices added or removed later do not show up in the device menu built by this
        /// instance.
        /// </summary>
        private string[] cachedAudioDevices;
        private const string DefaultAudioDeviceName = "Default Device";
        private readonly ScreenManager screenManager;
        private readonly IMenuScreen screen;
        private readonly Display display;

        /// <summary>
        /// Snapshot of the share flags taken by RememberInitialShareSettings. While it is null,
        /// UpdateShareSettings returns without checking anything.
        /// </summary>
        private SavedShareSettings savedShareSettings;
        private Task<IEnumerable<AzureVoice>> _voicesTask;
        private string musicPath;

        private async Task<List<MenuNode>> CreateTwitchItems()
        {
            return new List<MenuNode>();
        }

        private Menu CreateCommodityMenu()
        {
            return new Menu() { Name = "Commodity Search…" };
        }

        /// <summary>
        /// Switches through display.ScreenManager, while the generic overload below uses the
        /// screenManager field.
        /// </summary>
        private void OpenScreen(string screenName)
        {
            display.ScreenManager.SwitchScreen(display, screenName);
        }

        private void OpenScreen<TOptions>(string screenName, TOptions screenOptions) where TOptions : class
        {
            screenManager.SwitchScreen(display, screenName, screenOptions);
        }

        /// <summary>
        /// The plugin name reaches the AudioVisualization screen as its screen options object, not
        /// as a separate argument.
        /// </summary>
        private void OpenVisualizer(string pluginName)
        {
            OpenScreen("AudioVisualization", new AudioVisualizationScreenOptions
            {
                PluginName = pluginName
            });
        }

        /// <summary>
        /// Binds the static menu builder to this display. The getter falls back to
        /// MonoAudioVisualizationPolicy.DefaultMode when the display has no
        /// AudioVisualizationScreen, so one of the two items still shows as checked.
        /// </summary>
        private Menu CreateMonoAudioVisualizationMenu()
        {
            return CreateMonoAudioVisualizationMenu(
                () => display.FindScreen<MonoScreens.AudioVisualizationScreen>()?.VisualizationMode
                    ?? MonoAudioVisualizationPolicy.DefaultMode,
                mode =>
                {
                    // When no AudioVisualizationScreen is found, the chosen mode is not stored
                    // anywhere, and the next line still opens the screen.
                    display.FindScreen<MonoScreens.AudioVisualizationScreen>()?.SetVisualizationMode(mode);
                    OpenScreen("AudioVisualization");
                });
        }

        /// <summary>
        /// Static and driven only by the two delegates, so it needs no CommonMenu instance. Null
        /// delegates are rejected here rather than failing later, when a menu item is first drawn
        /// or toggled.
        /// </summary>
        internal static Menu CreateMonoAudioVisualizationMenu(
            Func<MonoAudioVisualizationMode> getMode,
            Action<MonoAudioVisualizationMode> selectMode)
        {
            if (getMode == null)
            {
                throw new ArgumentNullException(nameof(getMode));
            }

            if (selectMode == null)
            {
                throw new ArgumentNullException(nameof(selectMode));
            }

            return new Menu
            {
                Name = "Audio Visualization",
                Items =
                {
                    CreateMonoAudioVisualizationModeItem(
                        "Equalizer",
                        MonoAudioVisualizationMode.Equalizer,
                        getMode,
                        selectMode),
                    CreateMonoAudioVisualizationModeItem(
                        "Phosphor Waveform",
                        MonoAudioVisualizationMode.PhosphorWaveform,
                        getMode,
                        selectMode)
                }
            };
        }

        /// <summary>
        /// Makes one radio-style item. Its checked state is computed on each read by comparing
        /// getMode() with this item's mode. For example, if the mode is Equalizer and the user
        /// checks Phosphor Waveform, selectMode(PhosphorWaveform) runs and Equalizer then reads as
        /// unchecked.
        /// </summary>
        private static MenuToggleItem CreateMonoAudioVisualizationModeItem(
            string name,
            MonoAudioVisualizationMode mode,
            Func<MonoAudioVisualizationMode> getMode,
            Action<MonoAudioVisualizationMode> selectMode)
        {
            return new MenuToggleItem
            {
                Name = name,
                DynamicIsChecked = () => getMode() == mode,
                ToggleAction = isChecked =>
                {
                    // Unchecking an item is ignored, so the user cannot leave the mode unset by
                    // clearing the current choice.
                    if (isChecked)
                    {
                        selectMode(mode);
                    }
                }
            };
        }

        /// <summary>
        /// Runs on the thread pool and is not awaited. IsEnabled is set to true before Start is
        /// called and set back to false if Start returns false, so a failed connection does not
        /// leave Hue marked as enabled.
        /// </summary>
        private void TogglePhilipsHue(bool isChecked)
        {
            Task.Run(async () =>
            {
                if (isChecked)
                {
                    screenManager.Options.PhilipsHue.IsEnabled = true;
                    var result = await screenManager.PhilipsHueManager.Start(screenManager.ExitAppCancellationToken);
                    if (result)
                    {
                        // Ambilight is only re-evaluated after a successful start. On failure,
                        // only the enabled flag is reset.
                        screenManager.CheckAmbilight();
                    }
                    else
                    {
                        screenManager.Options.PhilipsHue.IsEnabled = false;
                    }
                }
                else
                {
                    // The manager is stopped first, then the flag is cleared, then ambilight is
                    // re-checked so it no longer targets Hue.
                    screenManager.PhilipsHueManager.Stop();
                    screenManager.Options.PhilipsHue.IsEnabled = false;
                    screenManager.CheckAmbilight();
                }
            });
        }

        /// <summary>
        /// Converts a 0–100 slider value into a fraction rounded to two decimals. For example,
        /// 57.456 / 100 = 0.57456, which becomes 0.57. LED default colours are then reapplied after
        /// the new intensity has been stored.
        /// </summary>
        private void SetPhilipsHueIntensity(double value)
        {
            var intensity = Math.Round(value / 100.0, 2);

            screenManager.Options.PhilipsHue.Intensity = intensity;
            screenManager.SetCalbeliaLedDefaultColors();
        }

        /// <summary>
        /// Stops Hue and replaces its whole options object with a new one that has only IsEnabled =
        /// false, so all other stored Hue settings are dropped. The restart runs on the thread pool
        /// and is not awaited, so the returned task does not wait for Start.
        /// </summary>
        private async Task ResetPhilipsHue()
        {
            screenManager.PhilipsHueManager.Stop();

            screenManager.Options.PhilipsHue = new PhilipsHueOptions()
            {
                IsEnabled = false
            };

            Task.Run(async () =>
            {
                try
                {
                    await screenManager.PhilipsHueManager.Start(screenManager.ExitAppCancellationToken);
                }
                catch (Exception ex)
                {
                    // A failed restart is only logged as a warning and is not shown to the user.
                    Trace.TraceWarning($"Error restarting Philips Hue: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// The flag is stored before CheckAmbilight so the check sees the new value.
        /// </summary>
        private void TogglePhilipsHueAmbilight(bool isChecked)
        {
            screenManager.Options.PhilipsHue.Ambilight = isChecked;
            screenManager.CheckAmbilight();
        }

        private void ToggleCalbeliaAmbilight(bool isChecked)
        {
            screenManager.Options.CalbeliaSettings.Ambilight = isChecked;
            screenManager.CheckAmbilight();
        }

        /// <summary>
        /// Key-binding colours and the background colour exclude each other. Checking the item
        /// forces IsSetBackgroundColor to false. Unchecking it restores the stored
        /// SetBackgroundColor option, for example true when that option is true.
        /// </summary>
        private void ToggleCalbeliaColorKeyBindings(bool isChecked)
        {
            screenManager.Options.CalbeliaSettings.ShowKeyBindings = isChecked;
            screenManager.CalbeliaManager.IsSetBackgroundColor =
                !isChecked && screenManager.Options.CalbeliaSettings.SetBackgroundColor;
        }

        /// <summary>
        /// The slider double is rounded to whole milliseconds (149.6 gives 150). The value is
        /// written both to the options and to the running ambilight provider, so it takes effect
        /// without a restart.
        /// </summary>
        private void SetAmbilightUpdateInterval(double value)
        {
            var interval = (int)Math.Round(value);
            screenManager.Options.AmbilightUpdateInterval = interval;
            screenManager.AmbilightProvider.AmbilightUpdateInterval = interval;
        }

        private void ToggleDiscordRichPresence(bool isChecked)
        {
            // The option is stored before the manager is started or stopped.
            screenManager.Options.IsUseDiscordRichPresence = isChecked;
            if (isChecked)
            {
                screenManager.DiscordManager.Start();
            }
            else
            {
                screenManager.DiscordManager.Stop();
            }
        }

        /// <summary>
        /// The option is stored even when no WebAppManager exists. Only a live manager is updated
        /// immediately.
        /// </summary>
        private void SetWebAppAnimationLevel(string value)
        {
            screenManager.Options.ArxAnimationLevel = value;
            if (screenManager.WebAppManager != null)
            {
                screenManager.WebAppManager.AnimationLevel = value;
            }
        }

        private string GetWebAppLocalUrl()
        {
            return screenManager.WebserverManager?.LocalUrl
                ?? $"http://127.0.0.1:{screenManager.Options?.Webserver?.Port ?? 9119}/";
        }

        private string GetWebAppLocalUrlLabel()
        {
            return $"Local URL: {GetWebAppLocalUrl()}";
        }

        private string GetWebAppMenuTitle()
        {
            // Uses the same 9119 fallback as GetWebAppLocalUrl, so the title and the URL label
            // agree.
            return $"Web App (Port {screenManager.Options?.Webserver?.Port ?? 9119})…";
        }

        /// <summary>
        /// Enabling the web server also turns the API on when it is not already running. Disabling
        /// the web server stops only the web server and leaves the API as it is. RefreshMenu runs
        /// in both cases so that labels and toggles show the new state.
        /// </summary>
        private void ToggleWebAppServer(bool isChecked)
        {
            screenManager.Options.Webserver.IsEnabled = isChecked;

            if (isChecked)
            {
                screenManager.EnsureWebserverManager()?.Start();

                // The comparison is true both when ApiManager is null and when it is not running.
                // With a null manager, the option is still set to true and the Start call does
                // nothing.
                if ((screenManager.ApiManager?.IsRunning) != true)
                {
                    screenManager.Options.Api.IsEnabled = true;
                    screenManager.ApiManager?.Start();
                }
            }
            else
            {
                screenManager.WebserverManager?.Stop();
            }

            RefreshMenu();
        }

        private void SetWebAppPort(double value)
        {
            // Clamps the rounded slider value to the valid TCP port range. For example, 70000
            // gives 65535, 0 gives 1, and 8080.4 gives 8080. An unchanged port returns early,
            // which skips the restart and the menu refresh.
            var port = Math.Max(1, Math.Min(65535, (int)Math.Round(value)));
            if (screenManager.Options.Webserver.Port == port)
            {
                return;
            }

            screenManager.Options.Webserver.Port = port;

            // A missing WebserverManager counts as success, so the new port is only stored. A
            // failed restart is reported to the user, but the new port stays in the options.
            var applied = screenManager.WebserverManager?.ApplyPortChange() ?? true;
            if (!applied)
            {
                screenManager.ShowMessage($"Could not restart the Web App server on port {port}.");
            }

            RefreshMenu();
        }

        /// <summary>
        /// Makes sure the web server and the API are running, then opens the local URL with the
        /// shell, which normally means the default browser.
        /// </summary>
        private void OpenWebAppInBrowser()
        {
            if (screenManager.Options.Webserver != null)
            {
                // The server is started only when Options.Webserver exists. If it does not, the
                // check below fails and the user is shown the error message.
                if (screenManager.WebserverManager?.IsRunning != true)
                {
                    screenManager.Options.Webserver.IsEnabled = true;
                    screenManager.EnsureWebserverManager()?.Start();
                }
            }

            // Checked again after the start attempt. This catches a missing Webserver option, a
            // null manager, and a server that did not come up.
            if (screenManager.WebserverManager?.IsRunning != true)
            {
                screenManager.ShowMessage("Could not start the Web App server.");
                RefreshMenu();
                return;
            }

            // The API is brought up only after the web server is confirmed running, in the same
            // way as ToggleWebAppServer.
            if ((screenManager.ApiManager?.IsRunning) != true)
            {
                screenManager.Options.Api.IsEnabled = true;
                screenManager.ApiManager?.Start();
            }

            StartProcess(GetWebAppLocalUrl());

            RefreshMenu();
        }

        /// <summary>
        /// Unlike the other toggles, this stores no option and only drives the player. Starting
        /// playback also switches this display to the player's audio visualizer.
        /// </summary>
        private void ToggleLocalMusic(bool isChecked)
        {
            if (isChecked)
            {
                screenManager.MusicPlayer.Play();
                screenManager.MusicPlayer.ShowAudioVisualizer(display);
            }
            else
            {
                screenManager.MusicPlayer.Pause();
            }
        }

        /// <summary>
        /// The option is stored before the Spotify manager is started or stopped.
        /// </summary>
        private void ToggleSpotify(bool isChecked)
        {
            screenManager.Options.Spotify.Enabled = isChecked;
            if (isChecked)
            {
                screenManager.SpotifyManager.Start();
            }
            else
            {
                screenManager.SpotifyManager.Stop();
            }
        }

        /// <summary>
        /// Only the option changes here. A running Spotify manager is not restarted.
        /// </summary>
        private void ToggleSpotifyInternalPlayer(bool isChecked)
        {
            screenManager.Options.Spotify.UseInternalPlayer = isChecked;
        }

        /// <summary>
        /// The option is set right away, but Start and Stop run on the thread pool without being
        /// awaited, so the connection state may still be changing when this method returns.
        /// </summary>
        private void ToggleMqtt(bool isChecked)
        {
            screenManager.Options.Mqtt.IsEnabled = isChecked;
            Task.Run(async () =>
            {
                if (isChecked)
                {
                    await screenManager.MqttManager.Start();
                }
                else
                {
                    await screenManager.MqttManager.Stop();
                }
            });
        }

        /// <summary>
        /// Does nothing while MQTT is disabled. Otherwise the restart is started in the background
        /// and not awaited.
        /// </summary>
        private void RestartMqttIfEnabled()
        {
            if (screenManager.Options.Mqtt.IsEnabled)
            {
                Task.Run(async () =>
                {
                    await screenManager.MqttManager.Restart();
                });
            }
        }

        /// <summary>
        /// Copies the current share flags into savedShareSettings so that UpdateShareSettings can
        /// tell which flags were switched from off to on. The EGO flag is always stored as false,
        /// whatever the memory holds.
        /// </summary>
        private void RememberInitialShareSettings()
        {
            var memory = screenManager.MemoryManager.Memory;

            savedShareSettings = new SavedShareSettings
            {
                IsEDSMUploadAllowed = memory.IsEDSMUploadAllowed,
                IsJournalUploadAllowed = memory.IsJournalUploadAllowed,
                IsInaraUploadAllowed = memory.IsInaraUploadAllowed,
                IsMarketDataDownloadAllowed = memory.IsMarketDataDownloadAllowed,
                IsMarketDataUploadAllowed = memory.IsMarketDataUploadAllowed,
                IsEGOUploadAllowed = false
            };
        }

        /// <summary>
        /// Acts only on flags that were off in the snapshot and are on now. Flags that stay on, or
        /// that were switched off, are left alone. The snapshot is not updated here, so a later
        /// call will check again any flag that is still on but was off in the snapshot.
        /// </summary>
        private void UpdateShareSettings()
        {
            if (savedShareSettings == null)
            {
                return;
            }

            var memory = screenManager.MemoryManager.Memory;

            // check api key if turned on
            if (!savedShareSettings.IsEDSMUploadAllowed && memory.IsEDSMUploadAllowed)
            {
                // For example, EDSM was off in the snapshot and is now on. If the key prompt
                // reports no update, or returns a blank key, upload is switched back off.
                // Otherwise the key is stored.
                var updated = screenManager.GetEdsmApiKey(out var apiKey);
                if (!updated || string.IsNullOrWhiteSpace(apiKey))
                {
                    memory.IsEDSMUploadAllowed = false;
                }
                else
                {
                    memory.EDSMApiKey = apiKey;
                }
            }

            // check api key if turned on
            if (!savedShareSettings.IsInaraUploadAllowed && memory.IsInaraUploadAllowed)
            {
                // Same rule as for EDSM: without a non-blank Inara key, the upload flag is
                // reverted.
                var updated = screenManager.GetInaraApiKey(out var apiKey);
                if (!updated || string.IsNullOrWhiteSpace(apiKey))
                {
                    memory.IsInaraUploadAllowed = false;
                }
                else
                {
                    memory.InaraApiKey = apiKey;
                }
            }

            // Check we can still access the companion api if turned on
            if (!savedShareSettings.IsMarketDataDownloadAllowed && memory.IsMarketDataDownloadAllowed)
            {
                // The companion API check runs in the background because it fetches the profile.
                // The flag is set from the result: no profile turns it off, and a profile updates
                // the location from it and then starts monitoring.
                Task.Run(async () =>
                {
                    Profile profile;
                    profile = await screenManager.StatusManager.GetProfile(true);
                    // The message is shown only if the flag is still on. If the user switched it
                    // off while the fetch was running, the failure stays silent.
                    if (profile == null && memory.IsMarketDataDownloadAllowed)
                    {
                        screenManager.ShowMessage("Could not establish link to the Elite Dangerous API. Please try enabling again.");
                    }

                    memory.IsMarketDataDownloadAllowed = (profile != null);
                    if (profile != null)
                    {
                        await screenManager.StatusManager.UpdateLocationByProfile(profile);
                        await screenManager.StartMonitoring();
                    }
                });
            }
        }

        /// <summary>
        /// Opens a path or URL through the shell so that Windows chooses the handler. Failures are
        /// logged and not rethrown.
        /// </summary>
        private static void StartProcess(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error starting process {path}");
                Trace.TraceInformation(ex.ToString());

                // Only paths ending in ".json" or ".txt" with exactly that case get a retry in
                // Notepad. For example, "log.TXT" does not match. The path is quoted so spaces
                // survive. A second failure is only logged.
                if (path.EndsWith(".json", StringComparison.Ordinal)
                    || path.EndsWith(".txt", StringComparison.Ordinal))
                {
                    // try notepad
                    try
                    {
                        Process.Start(new ProcessStartInfo("notepad", $"\"{path}\"")
                        {
                            UseShellExecute = true,
                        });
                    }
                    catch (Exception ex2)
                    {
                        Trace.TraceInformation(ex2.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Shared factory for the Max Gain slider, with a range of 0.1 to MaxGainSliderMaximum in
        /// steps of 0.1. The caller decides where the value is stored.
        /// </summary>
        internal static MenuSliderItem CreateBassShakerMaxGainSlider(double value, Action<double> setValueAction)
        {
            return new MenuSliderItem
            {
                Name = "Max Gain",
                Min = 0.1,
                Max = MaxGainSliderMaximum,
                Step = 0.1,
                Value = value,
                SetValueAction = setValueAction,
            };
        }

        /// <summary>
        /// Maps the one shared minimum slider onto BassShakerFrequencyBandPolicy as a one-channel
        /// edit of the left side. The caller writes the returned pair back to both the left and
        /// right minimum, so the two sides stay in step.
        /// </summary>
        internal static BassShakerFrequencyPair ApplyLegacySharedMinimumEdit(
            BassShakerFrequencyPair minimums,
            BassShakerFrequencyPair maximums,
            float value)
        {
            return BassShakerFrequencyBandPolicy.ApplyMinimumEdit(
                minimums,
                maximums,
                editRight: false,
                channelCount: 1,
                value);
        }

        /// <summary>
        /// Counterpart for the shared maximum slider, with the same one-channel, left-side
        /// arguments.
        /// </summary>
        internal static BassShakerFrequencyPair ApplyLegacySharedMaximumEdit(
            BassShakerFrequencyPair minimums,
            BassShakerFrequencyPair maximums,
            float value)
        {
            return BassShakerFrequencyBandPolicy.ApplyMaximumEdit(
                minimums,
                maximums,
                editRight: false,
                channelCount: 1,
                value);
        }

        private string[] GetBassShakerAudioDevices()
        {
            // Returns the cached list, including a cached empty list from an earlier failure,
            // without enumerating devices again.
            if (cachedAudioDevices != null)
            {
                return cachedAudioDevices;
            }

            try
            {
                // Friendly names of the active output endpoints, which SetValueAction matches;
                // if listing fails, an empty list is cached and the device menu has no choices.
                using (var enumerator = new MMDeviceEnumerator())
                {
                    cachedAudioDevices = enumerator
                        .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                        .Select(device => device.FriendlyName)
                        .ToArray();
                }
            }
            catch
            {
                // Any enumeration failure leaves an empty, non-null array, so callers never
                // receive null.
                cachedAudioDevices = Array.Empty<string>();
            }

            return cachedAudioDevices;
        }

        /// <summary>
        /// Chooses between the screen-based entry and the nested menu according to the display
        /// type. The legacy menu is only built when it is used.
        /// </summary>
        private MenuNode CreateBassShakerMenu(EliteG19sOptions options)
        {
            var isLargeDisplay = display is LargeDisplay;
            return CreateBassShakerSettingsMenuEntry(
                isLargeDisplay,
                () => CreateLegacyBassShakerMenu(options),
                () => OpenScreen("BassShakerSettings"));
        }

        /// <summary>
        /// Nested bass shaker menu for displays that are not LargeDisplay. Each item writes
        /// straight into options.BassShaker, and only the Enabled toggle and the device choice
        /// start or stop the manager.
        /// </summary>
        private Menu CreateLegacyBassShakerMenu(EliteG19sOptions options)
        {
            var result = new Menu();
            result.Name = "Bass Shaker…";

            // IsChecked is read once, when this menu is built. Items that use DynamicIsChecked
            // instead re-read their state each time.
            result.Items.Add(new MenuToggleItem
            {
                Name = "Enabled",
                IsChecked = options.BassShaker.IsEnabled,
                ToggleAction = isChecked =>
                {
                    options.BassShaker.IsEnabled = isChecked;

                    if (isChecked)
                    {
                        screenManager.BassShakerManager.Start();
                    }
                    else
                    {
                        screenManager.BassShakerManager.Stop();
                    }
                }
            });

            result.Items.Add(this.CreateBassShakerDeviceMenuItem(options));

            result.Items.Add(new MenuToggleItem
            {
                Name = "Bass Remapping",
                IsChecked = options.BassShaker.IsBassRemappingEnabled,
                ToggleAction = isChecked =>
                {
                    options.BassShaker.IsBassRemappingEnabled = isChecked;
                }
            });

            result.Items.Add(new MenuToggleItem
            {
                Name = "Weapon Bass Effects",
                IsChecked = options.BassShaker.IsWeaponFireBuzzEnabled,
                ToggleAction = isChecked =>
                {
                    options.BassShaker.IsWeaponFireBuzzEnabled = isChecked;
                }
            });

            result.Items.Add(this.CreateWeaponFireBuzzRoutingMenu());

            result.Items.Add(this.CreateWeaponFireBuzzPresetConfigurationMenu(
                options.BassShaker.WeaponFireBuzzPresets));

            result.Items.Add(CreateBassShakerTelemetryMenu(options));

            result.Items.Add(CreateSharedAudioDeviceMenuItem("Remapper Listen Device"));

            // The slider shows the left minimum only. An edit sends both the minimum and maximum
            // pairs through the policy, so it can take the maximums into account, and then stores
            // both sides.
            result.Items.Add(new MenuSliderItem
            {
                Name = "Min Frequency (Hz)",
                Min = 20,
                Max = 200,
                Step = 1,
                Value = options.BassShaker.LeftMinFrequency,
                SetValueAction = value =>
                {
                    var edited = ApplyLegacySharedMinimumEdit(
                        new BassShakerFrequencyPair(
                            options.BassShaker.LeftMinFrequency,
                            options.BassShaker.RightMinFrequency),
                        new BassShakerFrequencyPair(
                            options.BassShaker.LeftMaxFrequency,
                            options.BassShaker.RightMaxFrequency),
                        (float)value);

                    options.BassShaker.LeftMinFrequency = edited.Left;
                    options.BassShaker.RightMinFrequency = edited.Right;
                }
            });

            // Mirrors the minimum slider: it shows the left maximum and writes back both maximum
            // sides from the policy result.
            result.Items.Add(new MenuSliderItem
            {
                Name = "Max Frequency (Hz)",
                Min = 20,
                Max = 200,
                Step = 1,
                Value = options.BassShaker.LeftMaxFrequency,
                SetValueAction = value =>
                {
                    var edited = ApplyLegacySharedMaximumEdit(
                        new BassShakerFrequencyPair(
                            options.BassShaker.LeftMinFrequency,
                            options.BassShaker.RightMinFrequency),
                        new BassShakerFrequencyPair(
                            options.BassShaker.LeftMaxFrequency,
                            options.BassShaker.RightMaxFrequency),
                        (float)value);

                    options.BassShaker.LeftMaxFrequency = edited.Left;
                    options.BassShaker.RightMaxFrequency = edited.Right;
                }
            });

            result.Items.Add(CreateBassShakerMaxGainSlider(
                options.BassShaker.MaxGain,
                value => options.BassShaker.MaxGain = (float)value));

            // Choices are kept as strings and parsed back with int.Parse. The current value is
            // read live from the options through GetValueAction.
            result.Items.Add(new MenuValueItem
            {
                Name = "Sample Rate (Hz)",
                AllowedValues = new[] { "20000", "48000", "44100" },
                GetValueAction = () => options.BassShaker.SampleRate.ToString(),
                SetValueAction = value => options.BassShaker.SampleRate = int.Parse(value)
            });

            // Same string-to-int round trip as the sample rate, limited to one or two channels.
            result.Items.Add(new MenuValueItem
            {
                Name = "Channels",
                AllowedValues = new[] { "1", "2" },
                GetValueAction = () => options.BassShaker.Channels.ToString(),
                SetValueAction = value => options.BassShaker.Channels = int.Parse(value)
            });

            // GetValueAction is used here instead of a fixed Value, so the slider always shows the
            // stored balance from -1.00 to 1.00.
            result.Items.Add(new MenuSliderItem
            {
                Name = "Stereo Balance",
                Min = -1.0,
                Max = 1.0,
                Step = 0.05,
                Format = "0.00",
                GetValueAction = () => options.BassShaker.StereoBalance,
                SetValueAction = value => options.BassShaker.StereoBalance = (float)value
            });

            result.Items.Add(new MenuSliderItem
            {
                Name = "Remap Multiplier",
                Min = 1,
                Max = 20,
                Step = 0.5,
                Value = options.BassShaker.BassRemapRumbleMultiplier,
                SetValueAction = value => options.BassShaker.BassRemapRumbleMultiplier = (float)value
            });

            // The cast truncates instead of rounding, so 149.9 is stored as 149. This differs from
            // SetAmbilightUpdateInterval, which rounds. With a step of 10, slider values are
            // normally whole numbers anyway.
            result.Items.Add(new MenuSliderItem
            {
                Name = "Update Interval",
                Min = 20,
                Max = 1000,
                Step = 10,
                Value = options.BassShaker.UpdateIntervalMs,
                SetValueAction = value => options.BassShaker.UpdateIntervalMs = (int)value
            });

            // Uses the same display split as the settings entry. On a LargeDisplay the item opens
            // the BassShakerCalibration screen instead of the nested test menu.
            result.Items.Add(CreateBassShakerTestEffectsMenuEntry(
                isLargeDisplay: display is LargeDisplay,
                createLegacyMenu: CreateBassShakerTestEffectsMenu,
                openCalibrationScreen: () => OpenScreen("BassShakerCalibration")));

            return result;
        }

        /// <summary>
        /// One gain slider for each telemetry vehicle class, plus the SRV surge sensitivity slider.
        /// Every slider reads its value live.
        /// </summary>
        private Menu CreateBassShakerTelemetryMenu(EliteG19sOptions options)
        {
            return new Menu()
            {
                Name = "Telemetry Feedback…",
                Items =
                {
                    CreateBassShakerTelemetryGainSlider(
                        options,
                        BassShakerTelemetryVehicleClass.MainShip,
                        "Main Ship Gain"),
                    CreateBassShakerTelemetryGainSlider(
                        options,
                        BassShakerTelemetryVehicleClass.ShipLaunchedFighter,
                        "Ship-Launched Fighter Gain"),
                    CreateBassShakerTelemetryGainSlider(
                        options,
                        BassShakerTelemetryVehicleClass.ShipLaunchedVessel,
                        "Ship-Launched Vessel Gain"),
                    CreateBassShakerTelemetryGainSlider(
                        options,
                        BassShakerTelemetryVehicleClass.Srv,
                        "SRV Gain"),
                    new MenuSliderItem
                    {
                        Name = "SRV Surge Sensitivity",
                        Min = 0.25,
                        Max = 3.0,
                        Step = 0.05,
                        Format = "0.00",
                        GetValueAction = () => options.BassShaker.SrvSurgeSensitivity,
                        SetValueAction = value =>
                        {
                            options.BassShaker.SrvSurgeSensitivity = (float)value;
                        }
                    },
                }
            };
        }

        /// <summary>
        /// createLegacyMenu is called immediately, and only when the display is not large. On a
        /// large display it is never called, and the returned item runs openSettingsScreen when
        /// chosen.
        /// </summary>
        internal static MenuNode CreateBassShakerSettingsMenuEntry(
            bool isLargeDisplay,
            Func<Menu> createLegacyMenu,
            Action openSettingsScreen)
        {
            if (!isLargeDisplay)
            {
                return createLegacyMenu();
            }

            return new MenuItem
            {
                Name = "Bass Shaker…",
                Action = openSettingsScreen
            };
        }

        /// <summary>
        /// Each slider captures its vehicle class, so reads and writes go to that class's gain
        /// through TelemetryGain and SetTelemetryGain, between 0 and 3.
        /// </summary>
        private static MenuSliderItem CreateBassShakerTelemetryGainSlider(
            EliteG19sOptions options,
            BassShakerTelemetryVehicleClass vehicleClass,
            string name)
        {
            return new MenuSliderItem
            {
                Name = name,
                Min = 0,
                Max = 3.0,
                Step = 0.05,
                Format = "0.00",
                GetValueAction = () => options.BassShaker.TelemetryGain(vehicleClass),
                SetValueAction = value =>
                {
                    options.BassShaker.SetTelemetryGain(vehicleClass, (float)value);
                }
            };
        }

        /// <summary>
        /// The stored setting is a device ID, but the menu shows friendly names. The getter turns
        /// the ID into a name, and the setter turns a chosen name back into an ID.
        /// </summary>
        private MenuValueItem CreateBassShakerDeviceMenuItem(EliteG19sOptions options)
        {
            return new MenuValueItem
            {
                Name = "Bass Shaker Device",
                AllowedValues = GetBassShakerAudioDevices(),
                GetValueAction = () =>
                {
                    // An empty ID, a missing AudioDeviceManager, a device that cannot be resolved,
                    // or an exception all produce an empty string, which matches none of the
                    // listed names.
                    try
                    {
                        // Resolve and return friendly name from current device ID
                        if (!string.IsNullOrEmpty(options.BassShaker.DeviceID) && screenManager.AudioDeviceManager != null)
                        {
                            var currentDevice = screenManager.AudioDeviceManager.GetMMDeviceByIdOrName(options.BassShaker.DeviceID);
                            if (currentDevice != null)
                            {
                                return currentDevice.FriendlyName;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.ToString());
                    }
                    return string.Empty;
                },
                SetValueAction = name =>
                {
                    try
                    {
                        // Picking the device that is already in use is a no-op, so the shaker is
                        // not stopped and restarted. Names are compared without regard to case.
                        if (!string.IsNullOrEmpty(options.BassShaker.DeviceID) && screenManager.AudioDeviceManager != null)
                        {
                            var current = screenManager.AudioDeviceManager.GetMMDeviceByIdOrName(options.BassShaker.DeviceID);
                            if (current != null && string.Equals(current.FriendlyName, name, StringComparison.OrdinalIgnoreCase))
                            {
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.ToString());
                    }

                    // Stop current audio device
                    screenManager.BassShakerManager.Stop();

                    // Set new audio device
                    try
                    {
                        // Finds the chosen device by friendly name, ignoring case. When two
                        // endpoints share a name, the first one wins. When none matches, DeviceID
                        // is cleared to null.
                        using (var enumerator = new MMDeviceEnumerator())
                        {
                            var device = enumerator
                                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                                .FirstOrDefault(d =>
                                    d.FriendlyName != null &&
                                    d.FriendlyName.Equals(name, StringComparison.OrdinalIgnoreCase));

                            if (device != null)
                            {
                                screenManager.Options.BassShaker.DeviceID = device.ID;
                            }
                            else
                            {
                                screenManager.Options.BassShaker.DeviceID = null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.ToString());
                    }

                    // Apply to manager and restart
                    screenManager.BassShakerManager.SetDeviceById(screenManager.Options.BassShaker.DeviceID);
                    screenManager.BassShakerManager.Start();
                }
            };
        }

        /// <summary>
        /// Manual triggers for the shaker effects. Plain items fire one-shot effects. Toggle items
        /// control continuous effects, and their checked state is read from the manager's own
        /// flags, so it follows effects started or stopped elsewhere.
        /// </summary>
        private Menu CreateBassShakerTestEffectsMenu()
        {
            return new Menu()
            {
                Name = "Test Effects…",
                Items =
                {
                    new MenuItem
                    {
                        Name = "Play Test Tone",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlayTestTone(50.0, 1.0f, 3000);
                        }
                    },
                    new MenuItem
                    {
                        Name = "Play FSD Jump Kick",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlayFSDJumpKick();
                        }
                    },
                    new MenuToggleItem
                    {
                        Name = "FSD Charging",
                        DynamicIsChecked = () => screenManager.BassShakerManager.IsFsdChargingActive,
                        ToggleAction = isChecked =>
                        {
                            if (isChecked)
                            {
                                screenManager.BassShakerManager.StartFSDChargingEffect();
                            }
                            else
                            {
                                screenManager.BassShakerManager.StopFSDChargingEffect();
                            }
                        }
                    },
                    new MenuItem
                    {
                        Name = "Docking Thump",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlayDockingEffect();
                        }
                    },
                    new MenuItem
                    {
                        Name = "Play Landing Effect",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlayLandingEffect(1.0);
                        }
                    },
                    new MenuItem
                    {
                        Name = "Play Discovery Scan",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlayDiscoveryScanEffect();
                        }
                    },
                    new MenuItem
                    {
                        Name = "Play Signal Detected",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlaySignalDetectedEffect();
                        }
                    },
                    CreateBassShakerBiologicalDiscoveryMenu(),
                    new MenuItem
                    {
                        Name = "Supercruise Entry",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlaySupercruiseEntryEffect();
                        }
                    },
                    new MenuItem
                    {
                        Name = "Supercruise Exit",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlaySupercruiseExitEffect();
                        }
                    },
                    new MenuItem
                    {
                        Name = "Under Attack",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlayUnderAttackEffect();
                        }
                    },
                    new MenuToggleItem
                    {
                        Name = "Danger",
                        DynamicIsChecked = () => screenManager.BassShakerManager.IsDangerActive,
                        ToggleAction = isChecked =>
                        {
                            if (isChecked)
                            {
                                screenManager.BassShakerManager.PlayDangerEffect();
                            }
                            else
                            {
                                screenManager.BassShakerManager.StopDangerEffect();
                            }
                        }
                    },
                    new MenuToggleItem
                    {
                        Name = "Glide",
                        DynamicIsChecked = () => screenManager.BassShakerManager.IsGlideActive,
                        ToggleAction = isChecked =>
                        {
                            if (isChecked)
                                screenManager.BassShakerManager.StartGlideEffect();
                            else
                                screenManager.BassShakerManager.StopGlideEffect();
                        }
                    },
                    new MenuToggleItem
                    {
                        Name = "Overheating",
                        DynamicIsChecked = () => screenManager.BassShakerManager.IsOverheatingActive,
                        ToggleAction = isChecked =>
                        {
                            if (isChecked)
                                screenManager.BassShakerManager.PlayOverheatingEffect();
                            else
                                screenManager.BassShakerManager.StopOverheatingEffect();
                        }
                    },
                    new MenuToggleItem
                    {
                        Name = "Interdiction",
                        DynamicIsChecked = () => screenManager.BassShakerManager.IsInterdictionActive,
                        ToggleAction = isChecked =>
                        {
                            if (isChecked)
                                screenManager.BassShakerManager.PlayInterdictionEffect();
                            else
                                screenManager.BassShakerManager.StopInterdictionEffect();
                        }
                    },
                    new MenuItem
                    {
                        Name = "Shield Down",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlayShieldDownEffect();
                        }
                    },
                    new MenuToggleItem
                    {
                        Name = "Fuel Scooping",
                        DynamicIsChecked = () => screenManager.BassShakerManager.IsFuelScoopingActive,
                        ToggleAction = isChecked =>
                        {
                            if (isChecked)
                                screenManager.BassShakerManager.PlayFuelScoopingEffect();
                            else
                                screenManager.BassShakerManager.StopFuelScoopingEffect();
                        }
                    },
                    new MenuItem
                    {
                        Name = "Mechanical Deployment",
                        Action = () =>
                        {
                            screenManager.BassShakerManager.PlayMechanicalDeploymentEffect();
                        }
                    },
                }
            };
        }

        /// <summary>
        /// Same rule as CreateBassShakerSettingsMenuEntry: small displays get the legacy menu built
        /// immediately, and large displays get one item that runs openCalibrationScreen.
        /// </summary>
        internal static MenuNode CreateBassShakerTestEffectsMenuEntry(
            bool isLargeDisplay,
            Func<Menu> createLegacyMenu,
            Action openCalibrationScreen)
        {
            if (!isLargeDisplay)
            {
                return createLegacyMenu();
            }

            return new MenuItem
            {
                Name = "Test Effects…",
                Action = openCalibrationScreen
            };
        }

        /// <summary>
        /// Instance wrapper that supplies menu refresh and preview callbacks. The null-conditional
        /// calls mean that with no BassShakerManager, preview and stop do nothing.
        /// </summary>
        private Menu CreateWeaponFireBuzzPresetConfigurationMenu(WeaponFireBuzzPresetCollection presets)
        {
            return CreateWeaponFireBuzzPresetConfigurationMenu(
                "Configure Weapon Bass Effect Presets…",
                presets,
                RefreshActiveMenu,
                preset => screenManager.BassShakerManager?.PreviewWeaponFireEffect(preset),
                () => screenManager.BassShakerManager?.StopWeaponFireEffectPreview());
        }

        internal static Menu CreateWeaponFireBuzzPresetConfigurationMenu(
            string menuName,
            WeaponFireBuzzPresetCollection presets,
            Action refreshActiveMenu = null,
            Action<WeaponFireBuzzPreset> previewPreset = null,
            Action stopPreview = null)
        {
            // A null collection is replaced by a new local one. EnsureDefaults then runs on
            // whichever collection is used, before any category menu reads it.
            presets ??= new WeaponFireBuzzPresetCollection();
            presets.EnsureDefaults();

            // Closing this menu calls stopPreview, so a running preview does not keep playing
            // after the user leaves. Each category submenu below sets the same handler.
            var result = new Menu
            {
                Name = menuName,
                OnClose = stopPreview
            };

            // Off is left out, so every submenu belongs to a category that actually has a preset
            // to edit.
            foreach (var category in WeaponFireBuzzCategoryInfo.EditableCategories
                         .Where(category => category != WeaponFireBuzzCategory.Off))
            {
                var capturedCategory = category;
                // CreateItems rebuilds the editor items each time the submenu opens, so they show
                // the presets' current state. Task.FromResult wraps the synchronous result for the
                // DynamicMenu delegate.
                result.Items.Add(new DynamicMenu
                {
                    Name = $"{WeaponFireBuzzCategoryInfo.ToDisplayName(capturedCategory)}…",
                    OnClose = stopPreview,
                    CreateItems = () => Task.FromResult(
                        CreateWeaponFireBuzzPresetEditorItems(
                            presets,
                            capturedCategory,
                            refreshActiveMenu,
                            previewPreset,
                            stopPreview))
                });
            }

            return result;
        }
    }
}
