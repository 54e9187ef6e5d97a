/*
 * Turns remote commands into calls on the shared ScreenManager. These cover simulated device
 * buttons, music and radio playback, space traffic and voice volumes, macros, orrery camera moves,
 * alarms, shopping lists, VR toggles and a status snapshot. Most methods forward directly and
 * return at once. Slower work, such as podcast feeds, map navigation and macros, is started on
 * background or fire-and-forget tasks that callers do not wait for. Display-targeted calls pass an
 * optional display type and index through to ScreenManager. Calls made through a null-conditional
 * manager do nothing while that manager is absent.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EliteG19s.Animations;
using EliteG19s.GPS;
using EliteG19s.Macros;
using EliteG19s.Music;
using EliteG19s.Options;
using EliteG19s.Screens;
using EliteG19s.Utilities;
using EliteJournalReader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpDX;

namespace EliteG19s.Service
{
    public class RemoteControl : IRemoteControl
    {
        protected ScreenManager ScreenManager { get; set; }

        public RemoteControl(ScreenManager sm)
        {
            this.ScreenManager = sm;
        }

        public void Button(string buttonName, string displayType = null, int displayIndex = 0)
        {
            // The name is matched case-sensitively, since this overload of Enum.TryParse has no
            // ignore-case flag. A numeric string also parses, even to an undefined value, and any
            // other unknown name is silently ignored.
            if (Enum.TryParse(buttonName, out Calbelia.CalbeliaButtons button))
            {
                this.ScreenManager.SimulateButton(button, displayType, displayIndex);
            }
        }

        /// <summary>
        /// Each fixed-button helper sends one button to the chosen display, the same as calling
        /// Button with that button's name.
        /// </summary>
        public void ButtonCancel(string displayType, int displayIndex)
        {
            this.ScreenManager.SimulateButton(Calbelia.CalbeliaButtons.Back, displayType, displayIndex);
        }

        public void ButtonDown(string displayType, int displayIndex)
        {
            this.ScreenManager.SimulateButton(Calbelia.CalbeliaButtons.Down, displayType, displayIndex);
        }

        public void ButtonLeft(string displayType, int displayIndex)
        {
            this.ScreenManager.SimulateButton(Calbelia.CalbeliaButtons.Left, displayType, displayIndex);
        }

        public void ButtonMenu(string displayType, int displayIndex)
        {
            this.ScreenManager.SimulateButton(Calbelia.CalbeliaButtons.Menu, displayType, displayIndex);
        }

        public void ButtonOK(string displayType, int displayIndex)
        {
            this.ScreenManager.SimulateButton(Calbelia.CalbeliaButtons.OK, displayType, displayIndex);
        }

        public void ButtonRight(string displayType, int displayIndex)
        {
            this.ScreenManager.SimulateButton(Calbelia.CalbeliaButtons.Right, displayType, displayIndex);
        }

        public void ButtonUp(string displayType, int displayIndex)
        {
            this.ScreenManager.SimulateButton(Calbelia.CalbeliaButtons.Up, displayType, displayIndex);
        }

        public void ChangeVolume(int delta)
        {
            // Delta is given in percent: 25 becomes 0.25f and -10 becomes -0.1f before reaching
            // the manager.
            float volumeDelta = delta / 100f;
            this.ScreenManager.ChangeVolume(volumeDelta);
        }

        public void ListenToRadiostation(string stationName)
        {
            // The station name is passed through unchanged.
            this.ScreenManager.RadioManager.Play(stationName);
        }

        public void ListenToSpotifyPlaylist(string playlistName)
        {
            // Playlist start is asynchronous and not awaited, so this returns before playback
            // begins.
            this.ScreenManager.SpotifyManager.Play(playlistName).FireAndForget();
        }

        public void ListenToPodcast(string podcastName)
        {
            // Matches a configured podcast by name, ignoring case. Only the first match is used,
            // and an unknown name does nothing.
            NamedUrl podcast = this.ScreenManager.Options.Podcasts.FirstOrDefault(p => p.Name.Equals(podcastName, StringComparison.OrdinalIgnoreCase));
            if (podcast != null)
            {
                // The feed is fetched on a thread-pool task with the app exit token passed along,
                // so the caller is not held up by the download.
                Task.Run(async () =>
                {
                    Podcast podcastFeed = await this.ScreenManager.MusicPlayer.GetPodcastFeed(podcast.Url, this.ScreenManager.ExitAppCancellationToken);
                    if (podcastFeed != null && podcastFeed.Episodes != null && podcastFeed.Episodes.Count > 0)
                    {
                        // Plays the first episode in the feed's list. A null feed, or one with no
                        // episodes, does nothing.
                        PodcastEpisode episode = podcastFeed.Episodes[0];
                        this.ScreenManager.MusicPlayer.Play(episode).FireAndForget();
                    }
                });
            }
        }

        public void ListenToMusicFolder(string folder)
        {
            this.ScreenManager.MusicPlayer.PlayFromMusicFolder(folder);
        }

        public void StreamMusicUrl(string url)
        {
            // Only absolute URIs are streamed, and relative or malformed text is ignored. The
            // callback passed as the second argument always returns false.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                this.ScreenManager.MusicPlayer.StreamMusic(uri, () => false).FireAndForget();
            }
        }

        public void ListenToPlaylist(string m3uPath)
        {
            // Passes the first display, or null when there are none, together with the playlist
            // path.
            this.ScreenManager.MusicPlayer.ParseAndPlayPlaylist(m3uPath, this.ScreenManager.DisplayManager.Displays.FirstOrDefault());
        }

        public void ChangeSpaceTrafficVolume(int delta)
        {
            float volumeDelta = delta / 100f;
            // Same percent conversion as ChangeVolume. With no space traffic manager nothing
            // happens.
            this.ScreenManager.SpaceTrafficManager?.ChangeVolume(volumeDelta);
        }

        public void SetDestination(string systemName)
        {
            // The three steps run in order on a background task: the start macro, typing the
            // system name, then the finish macro. Each is awaited, so typing begins only after the
            // start macro completes.
            Task.Run(async () =>
            {
                await this.ScreenManager.ExecuteDefaultMacroAsync("Galaxy Map Navigation Start");
                await this.ScreenManager.GameActionExecutor.TypeTextAsync(systemName);
                await this.ScreenManager.ExecuteDefaultMacroAsync("Galaxy Map Navigation Finish");
            });
        }

        public void ExecuteMacro(string macroName, string variablesJson = null)
        {
            JObject variables;
            // Invalid variables JSON drops the whole call rather than running the macro without
            // variables. Empty or whitespace JSON is accepted and means no variables.
            if (!TryParseMacroVariables(variablesJson, out variables))
            {
                return;
            }

            // The macro task is not awaited, so this returns before the macro finishes and its
            // bool result is discarded.
            ExecuteMacroAsync(macroName, variables).FireAndForget();
        }

        public Task<bool> ExecuteMacroAsync(string macroName, JObject variables = null)
        {
            // A missing ScreenManager or MacroHandler yields an already-completed false task
            // instead of throwing.
            MacroHandler macroHandler = this.ScreenManager?.MacroHandler;
            if (macroHandler == null)
            {
                System.Diagnostics.Trace.TraceError($"Cannot execute macro '{macroName}' because MacroHandler is not initialized.");
                return Task.FromResult(false);
            }

            return macroHandler.ExecuteNamedMacroAsync(macroName, variables);
        }

        private static bool TryParseMacroVariables(string variablesJson, out JObject variables)
        {
            variables = null;
            if (string.IsNullOrWhiteSpace(variablesJson))
            {
                return true;
            }

            try
            {
                // JObject.Parse needs an object at the top level. An array or scalar throws
                // JsonReaderException, which derives from JsonException and is caught below.
                variables = JObject.Parse(variablesJson);
                return true;
            }
            catch (JsonException ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Macro invocation ignored because its variables JSON is invalid: {ex.Message}");
                return false;
            }
        }

        public void StopMusic()
        {
            // Playback is stopped by clearing the current audio provider.
            this.ScreenManager.SetAudioProvider(null);
        }

        public void SwitchScreen(string screenName, string displayType = null, int displayIndex = 0)
        {
            this.ScreenManager.SwitchScreen(screenName, displayType, displayIndex);
        }

        public void SelectInteractiveOption(string option)
        {
            // The same option text is offered to every open interactive message and then to every
            // simple question message.
            var interactiveMessages = this.ScreenManager.GetMessages<InteractiveMessage>();
            foreach (InteractiveMessage message in interactiveMessages)
            {
                message.Activate(option);
            }
            var questionMessages = this.ScreenManager.GetMessages<SimpleQuestionMessage>();
            foreach (SimpleQuestionMessage message in questionMessages)
            {
                message.Activate(option);
            }
        }

        public void VolumeDown()
        {
            this.ScreenManager.VolumeDown();
        }

        public void VolumeUp()
        {
            this.ScreenManager.VolumeUp();
        }

        public void Mute()
        {
            this.ScreenManager.Mute();
        }

        public void MuteMicrophone()
        {
            this.ScreenManager.MuteMicrophone();
        }

        public void ListenToSpaceTrafficControl(bool isEnabled)
        {
            this.ScreenManager.SpaceTrafficManager?.SetListening(isEnabled);
        }

        public void SpaceTrafficVolumeUp()
        {
            this.ScreenManager.SpaceTrafficManager?.VolumeUp();
        }

        public void SpaceTrafficVolumeDown()
        {
            this.ScreenManager.SpaceTrafficManager?.VolumeDown();
        }

        public void ListenToNPCVoices(bool isEnabled)
        {
            // The NPC and commander voice switches change the shared options object directly
            // rather than going through the space traffic manager, and they are not saved here.
            this.ScreenManager.Options.SpaceTrafficControlOptions.NPCVoicesEnabled = isEnabled;
        }

        public void NPCVolumeUp()
        {
            this.ScreenManager.SpaceTrafficManager?.NPCVolumeUp();
        }

        public void NPCVolumeDown()
        {
            this.ScreenManager.SpaceTrafficManager?.NPCVolumeDown();
        }

        public void ChangeNPCVolume(int delta)
        {
            float volumeDelta = delta / 100f;
            this.ScreenManager.SpaceTrafficManager?.ChangeNPCVolume(volumeDelta);
        }

        public void ListenToCMDRVoices(bool isEnabled)
        {
            this.ScreenManager.Options.SpaceTrafficControlOptions.CMDRVoicesEnabled = isEnabled;
        }

        public void CMDRVolumeUp()
        {
            this.ScreenManager.SpaceTrafficManager?.CMDRVolumeUp();
        }

        public void CMDRVolumeDown()
        {
            this.ScreenManager.SpaceTrafficManager?.CMDRVolumeDown();
        }

        public void ChangeCMDRVolume(int delta)
        {
            float volumeDelta = delta / 100f;
            this.ScreenManager.SpaceTrafficManager?.ChangeCMDRVolume(volumeDelta);
        }

        public void ListenToShipAI(bool isEnabled)
        {
            // Goes through the same path as SetShipAIEnabled.
            SetShipAIEnabled(isEnabled);
        }

        public void ShipAIVolumeUp()
        {
            this.ScreenManager.SpaceTrafficManager?.ShipAIVolumeUp();
        }

        public void ShipAIVolumeDown()
        {
            this.ScreenManager.SpaceTrafficManager?.ShipAIVolumeDown();
        }

        public void ChangeShipAIVolume(int delta)
        {
            float volumeDelta = delta / 100f;
            this.ScreenManager.SpaceTrafficManager?.ChangeShipAIVolume(volumeDelta);
        }

        public AudioMetadataDTO GetWhatsPlaying()
        {
            // Copies four metadata fields into a transfer object, so the caller gets a plain
            // snapshot.
            AudioMetadata metadata = this.ScreenManager.AudioProvider.Metadata;
            return new AudioMetadataDTO()
            {
                Station = metadata.Station,
                Artist = metadata.Artist,
                Title = metadata.Title,
                Album = metadata.Album,
            };
        }

        public LocationDTO GetStatus()
        {
            return BuildStatusDto(this.ScreenManager.StatusManager);
        }

        /// <summary>
        /// Static and internal, so a snapshot can be built from any StatusManager without a
        /// RemoteControl instance. Ranks, game mode and GUI focus are sent as their ToString names.
        /// </summary>
        internal static LocationDTO BuildStatusDto(StatusManager sm)
        {
            LocationDTO locationDTO = new LocationDTO();
            locationDTO.CombatRank = sm.CombatRank.ToString();
            locationDTO.CommanderName = sm.Commander.Name;
            locationDTO.CQCRank = sm.CQCRank.ToString();
            locationDTO.Credits = sm.Credits;
            locationDTO.EmpireRank = sm.EmpireRank.ToString();
            locationDTO.ExplorationRank = sm.ExplorationRank.ToString();
            locationDTO.FederationRank = sm.FederationRank.ToString();
            locationDTO.GameMode = sm.GameMode.ToString();
            locationDTO.IsGameInBeta = sm.IsGameInBeta;
            locationDTO.Ship = sm.Ship;
            locationDTO.ShipName = sm.ShipName;
            locationDTO.ShipId = sm.ShipIdentification;
            locationDTO.TradeRank = sm.TradeRank.ToString();
            // System, station and body can each be absent, in which case their fields are null.
            locationDTO.CurrentSystem = sm.CurrentSystem?.Name;
            locationDTO.ClosestStation = sm.ClosestStation?.DisplayName;
            locationDTO.ClosestBody = sm.ClosestBody?.Name;
            locationDTO.AssignedLandingPad = sm.AssignedLandingPad;
            locationDTO.IsCockpitBreached = sm.IsCockpitBreached;
            locationDTO.IsInCrew = sm.IsInCrew;
            locationDTO.IsInWitchspace = sm.IsInWitchspace;
            // An unknown position is sent as sentinel values: 999 for latitude and longitude,
            // outside the valid ±90 and ±180 ranges, and -1 for altitude. Heading is copied either
            // way.
            locationDTO.CurrentLatitude = sm.CurrentPosition.IsUnknown ? 999 : sm.CurrentPosition.Latitude;
            locationDTO.CurrentLongitude = sm.CurrentPosition.IsUnknown ? 999 : sm.CurrentPosition.Longitude;
            locationDTO.CurrentAltitude = sm.CurrentPosition.IsUnknown ? -1 : sm.CurrentPosition.Altitude;
            locationDTO.CurrentHeading = sm.CurrentPosition.HeadingDegrees;
            locationDTO.Firegroup = sm.CurrentFiregroup;
            locationDTO.GuiFocus = sm.CurrentGuiFocus.ToString();
            locationDTO.PipsSystem = sm.Pips.system;
            locationDTO.PipsEngine = sm.Pips.engine;
            locationDTO.PipsWeapons = sm.Pips.weapons;
            locationDTO.IsDocked = sm.IsDocked;
            locationDTO.IsLanded = sm.IsLanded;
            locationDTO.IsLandingGearDown = sm.IsLandingGearDown;
            locationDTO.IsShieldsUp = sm.IsShieldsUp;
            locationDTO.IsInSuperCruise = sm.IsInSuperCruise;
            locationDTO.IsFlightAssistOff = sm.IsFlightAssistOff;
            locationDTO.IsHardpointsDeployed = sm.IsHardpointsDeployed;
            locationDTO.IsInWing = sm.IsInWing;
            locationDTO.IsLightsOn = sm.IsLightsOn;
            locationDTO.IsCargoScoopDeployed = sm.IsCargoScoopDeployed;
            locationDTO.IsSilentRunning = sm.IsSilentRunning;
            locationDTO.IsScoopingFuel = sm.IsScoopingFuel;
            locationDTO.IsSrvHandbrake = sm.IsSrvHandbrake;
            locationDTO.IsSrvTurret = sm.IsSrvTurret;
            locationDTO.IsSrvUnderShip = sm.IsSrvUnderShip;
            locationDTO.IsSrvDriveAssist = sm.IsSrvDriveAssist;
            locationDTO.IsFsdMassLocked = sm.IsFsdMassLocked;
            locationDTO.IsFsdCharging = sm.IsFsdCharging;
            locationDTO.IsFsdCooldown = sm.IsFsdCooldown;
            locationDTO.IsLowFuel = sm.IsLowFuel;
            locationDTO.IsOverHeating = sm.IsOverHeating;
            locationDTO.HasLatLong = sm.HasLatLong;
            locationDTO.IsInDanger = sm.IsInDanger;
            locationDTO.IsBeingInterdicted = sm.IsBeingInterdicted;
            locationDTO.IsInMainShip = sm.IsInMainShip;
            locationDTO.IsInVessel = sm.IsInVessel;
            locationDTO.IsInSrv = sm.IsInSrv;
            locationDTO.IsInFighter = sm.IsInFighter;
            return locationDTO;
        }

        public void OrreryFaster(string displayType, int displayIndex)
        {
            // Each call changes speed by a single step, +1 here and -1 in OrrerySlower.
            OrreryAction(screen => screen.ChangeSpeed(1), displayType, displayIndex);
        }

        public void OrrerySlower(string displayType, int displayIndex)
        {
            OrreryAction(screen => screen.ChangeSpeed(-1), displayType, displayIndex);
        }

        public void OrreryPan(string direction, int amount, string displayType, int displayIndex)
        {
            OrreryAction(screen =>
            {
                // Direction is matched case-insensitively. Up moves +amount on Y and down -amount.
                // Left moves +amount on X and right -amount, so "Left" with amount 3 moves by (3,
                // 0, 0). Any other word does nothing, and the second vector is zero in every case.
                switch (direction.ToLowerInvariant())
                {
                    case "up":
                        screen.MoveCamera(amount * Vector3.UnitY, Vector3.Zero);
                        break;
                    case "down":
                        screen.MoveCamera(-amount * Vector3.UnitY, Vector3.Zero);
                        break;
                    case "left":
                        screen.MoveCamera(amount * Vector3.UnitX, Vector3.Zero);
                        break;
                    case "right":
                        screen.MoveCamera(-amount * Vector3.UnitX, Vector3.Zero);
                        break;
                    default:
                        break;
                }
            }, displayType, displayIndex);
        }

        public void OrreryTilt(float degrees, string displayType, int displayIndex)
        {
            OrreryAction(screen =>
            {
                // Degrees are converted to radians for the screen, so 90 becomes about 1.571.
                var radians = MathUtil.DegreesToRadians(degrees);
                screen.AdjustTilt(radians);
            }, displayType, displayIndex);
        }

        public void OrreryResetView(string displayType, int displayIndex)
        {
            OrreryAction(screen => screen.ResetFraming(), displayType, displayIndex);
        }

        private void OrreryAction(Action<OrreryScreen> action, string displayType, int displayIndex)
        {
            // When the chosen display is showing an orrery, only that screen is changed. Otherwise
            // the action runs on every orrery screen found, which may be none.
            var display = this.ScreenManager.FindDisplay(displayType, displayIndex);
            if (display != null && display.ActiveScreen is OrreryScreen orreryScreen)
            {
                action(orreryScreen);
                return;
            }

            var allOrreryScreens = this.ScreenManager.FindScreens<OrreryScreen>();
            foreach (var screen in allOrreryScreens)
            {
                action(screen);
            }
        }

        public void GoToNextTrack()
        {
            // Transport commands go to whichever audio provider is current at the time of the
            // call.
            this.ScreenManager.AudioProvider.Next();
        }

        public void GoToPreviousTrack()
        {
            this.ScreenManager.AudioProvider.Previous();
        }

        public void ShuffleMusic()
        {
            this.ScreenManager.AudioProvider.Shuffle();
        }

        public void PauseMusic()
        {
            // This toggles, so a second call resumes. ResumeMusic below calls Resume instead.
            this.ScreenManager.AudioProvider.TogglePause();
        }

        public void ResumeMusic()
        {
            this.ScreenManager.AudioProvider.Resume();
        }

        public void ShowAudioVisualization(string name, string displayType = null, int displayIndex = 0)
        {
            // A display that cannot be found does nothing. If it already shows the visualization
            // screen, only the plugin changes. Otherwise the screen is switched, with the plugin
            // name carried in its options.
            var display = this.ScreenManager.FindDisplay(displayType, displayIndex);
            if (display == null)
            {
                return;
            }
            if (display.ActiveScreen is AudioVisualizationScreen avs)
            {
                avs.SelectPlugin(name);
            }
            else
            {
                this.ScreenManager.SwitchScreen<AudioVisualizationScreenOptions>(
                    "AudioVisualization",
                    displayType,
                    displayIndex,
                    new AudioVisualizationScreenOptions { PluginName = name }
                );
            }
        }

        public void MusicSkipBack(int seconds)
        {
            // The number of seconds is handed to the provider as given, in both skip directions.
            this.ScreenManager.AudioProvider.SkipBack(seconds);
        }

        public void MusicSkipForward(int seconds)
        {
            this.ScreenManager.AudioProvider.SkipForward(seconds);
        }

        public void ShowMessage(string message)
        {
            this.ScreenManager.ShowMessage(message);
        }

        public void Log(string message)
        {
            System.Diagnostics.Trace.TraceInformation(message);
        }

        public void LogError(string message)
        {
            System.Diagnostics.Trace.TraceError(message);
        }

        public void Speak(string message, bool isUseCache)
        {
            // With caching the text is wrapped in a CachedSpeechMessage, otherwise in a
            // LiteralSpeechMessage. Either way it is queued as ship chatter without waiting.
            SpeechMessage speechMessage = isUseCache ? new CachedSpeechMessage(message) : new LiteralSpeechMessage(message);
            this.ScreenManager.SpaceTrafficManager.AddShipChatter(speechMessage, this.ScreenManager.ExitAppCancellationToken).FireAndForget();
        }

        public void FindCommodity(string commodity, bool isBuying)
        {
            this.ScreenManager.CommodityManager.FindCommodity(commodity, isBuying);
        }

        public void MarkPosition()
        {
            this.ScreenManager.GPSManager.MarkCurrentLocation();
        }

        public void NextWaypoint()
        {
            this.ScreenManager.GPSManager.SelectNextWaypoint();
        }

        public void ClearShoppingList()
        {
            this.ScreenManager.CommodityManager.ClearShoppingList();
        }

        public void AddToShoppingList(string commodity, int amount)
        {
            // The commodity name and amount are passed through unchanged, with no range check
            // here.
            this.ScreenManager.CommodityManager.AddToShoppingList(commodity, amount);
        }

        public void ReadShoppingList()
        {
            this.ScreenManager.CommodityManager.ReadShoppingList();
        }

        public void AddAlarm(AlarmType type, string name, string destination, DateTime timeUtc)
        {
            // Times are normalized to UTC. A Local time is converted, while an Unspecified time is
            // relabelled as UTC without shifting its clock value. So 18:00 Unspecified stays 18:00
            // UTC, but 18:00 Local in a UTC+2 zone becomes 16:00 UTC.
            DateTime correctedTimeUtc = timeUtc.Kind switch
            {
                DateTimeKind.Utc => timeUtc,
                DateTimeKind.Local => timeUtc.ToUniversalTime(),
                _ => DateTime.SpecifyKind(timeUtc, DateTimeKind.Utc),
            };

            var alarm = new Alarm()
            {
                Type = type,
                Name = name,
                Destination = destination,
                TimeUtc = correctedTimeUtc
            };
            this.ScreenManager.AlarmManager.AddAlarm(alarm);
        }

        /// <summary>
        /// Speaks the line the key names, its placeholders filled from args.
        /// </summary>
        public void SpeakMessage(string key, params object[] args)
        {
            // Queued without waiting, the same way as Speak.
            this.ScreenManager.SpaceTrafficManager.AddShipChatter(new SpeechMessage(key, args), this.ScreenManager.ExitAppCancellationToken).FireAndForget();
        }

        public void SetBassRemappingEnabled(bool isEnabled)
        {
            this.ScreenManager.BassShakerManager?.SetBassRemappingEnabled(isEnabled);
        }

        public void SetBassShakerEnabled(bool isEnabled)
        {
            // Enabling starts the shaker manager and disabling stops it. With no manager, both do
            // nothing.
            if (isEnabled)
            {
                this.ScreenManager.BassShakerManager?.Start();
            }
            else
            {
                this.ScreenManager.BassShakerManager?.Stop();
            }
        }

        public void SetShipAIEnabled(bool isEnabled)
        {
            this.ScreenManager.SpaceTrafficManager?.SetShipAIEnabled(isEnabled);
        }

        public void ToggleSteamVROverlay()
        {
            // Reads the current state and flips it, so repeated calls alternate between enabling
            // and disabling the overlay.
            bool isEnabled = this.ScreenManager.VrOverlay.IsEnabled;
            if (isEnabled)
            {
                this.ScreenManager.VrOverlay.Disable();
            }
            else
            {
                this.ScreenManager.VrOverlay.Enable();
            }
        }

        public void ToggleVrOnlyMode()
        {
            // A missing level anywhere in the options chain makes this a no-op.
            var steamVrOptions = this.ScreenManager.Options?.DisplayOptions?.SteamVRDisplay;
            if (steamVrOptions == null)
            {
                return;
            }

            steamVrOptions.VrOnlyMode = !steamVrOptions.VrOnlyMode;
            // Saved straight away, unlike the voice switches above, which change options without
            // saving.
            this.ScreenManager.Options.Save();
        }

        public void ToggleSteamVRControllerInput()
        {
            TryToggleSteamVRControllerInput();
        }

        /// <summary>
        /// Returns whether the display manager performed the toggle. The public method discards
        /// that result.
        /// </summary>
        internal bool TryToggleSteamVRControllerInput()
        {
            return this.ScreenManager.DisplayManager.TryToggleSteamVRControllerInput();
        }

        public void ToggleSteamVRMonitorMode()
        {
            this.ScreenManager.VrOverlay.ToggleMonitorMode();
        }
    }
}
