using EliteG19s.Animations;
using EliteG19s.Options;
using EliteG19s.Radio;
using EliteG19s.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace EliteG19s.Menus
{
    public partial class CommonMenu
    {
        private const string MainMenuName = "Main Menu";

        /// <summary>
        /// Names accepted by the colour visualization screen's plugin selection.
        /// </summary>
        private static readonly string[] VisualizerNames =
        {
            "Cassette", "Orrery", "Equalizer", "Full Screen Cover Art", "Full Screen Equalizer", "Starfield", "Waveform",
            "Spectrogram", "Hyperspace", "Pulsar", "Void Particles", "Phosphor Waveform", "Phosphor Lissajous"
        };

        /// <summary>
        /// Builds the main menu, makes it the active one and returns its commands for the screen.
        /// </summary>
        public IEnumerable<MenuCommand> CreateOptions()
        {
            MainMenu = CreateMainMenu();
            MainMenu.UpdateParent(null);
            ActiveMenu = MainMenu;
            ApplyDynamicNames(MainMenu);
            return MainMenu.ToMenuCommands(display, UpdateOptions);
        }

        /// <summary>
        /// Commands that a menu delivers later (a dynamic menu's loaded items) reach the screen only
        /// while that menu is the one shown, and only after the screen holding this lock has shown
        /// the commands the menu gave first.
        /// </summary>
        public void UpdateOptions(Menu menu, MenuCommand[] commands)
        {
            lock (this)
                if (menu != null && ReferenceEquals(menu, ActiveMenu))
                    screen?.UpdateOptions(commands);
        }

        public Menu Find(string name) => MainMenu?.FindMenu(name);

        /// <summary>
        /// Re-evaluates every dynamic name in the tree, then rebuilds the menu on screen.
        /// </summary>
        public void RefreshMenu()
        {
            ApplyDynamicNames(MainMenu);
            RefreshActiveMenu();
        }

        /// <summary>
        /// Rebuilds the commands of the menu on screen; the screen keeps its selection.
        /// </summary>
        public void RefreshActiveMenu()
        {
            var menu = ActiveMenu;
            if (menu == null || screen == null || display == null)
                return;

            ApplyDynamicNames(menu);
            lock (this)
                screen.UpdateOptions(menu.ToMenuCommands(display, UpdateOptions));
        }

        private static void ApplyDynamicNames(Menu menu)
        {
            if (menu == null)
                return;

            if (menu.DynamicName != null)
                menu.Name = menu.DynamicName();

            foreach (var item in menu.Items)
            {
                if (item is Menu child)
                    ApplyDynamicNames(child);
                else if (item.DynamicName != null)
                    item.Name = item.DynamicName();
            }
        }

        private Menu CreateMainMenu()
        {
            var options = screenManager.Options;
            return new Menu
            {
                Name = MainMenuName,
                Items =
                {
                    CreateScreensMenu(),
                    display.IsMono ? CreateMonoAudioVisualizationMenu() : CreateVisualizerMenu(),
                    CreateMusicMenu(options),
                    CreateVolumeMenu(options),
                    CreateBassShakerMenu(options),
                    CreateLightingMenu(options),
                    new MenuToggleItem
                    {
                        Name = "Discord Rich Presence",
                        DynamicIsChecked = () => options.IsUseDiscordRichPresence,
                        ToggleAction = ToggleDiscordRichPresence
                    },
                    CreateWebAppMenu(options),
                    CreateLanApiMenu(options),
                    CreateShareGameDataMenu(),
                    CreateMqttMenu(options),
                    CreateUdpJournalMenu(options),
                    new DynamicMenu { Name = "Races…", CreateItems = CreateGeneratedRaceItems },
                    new DynamicMenu { Name = "Station Voices…", CreateItems = CreateStationVoiceAssignmentItems },
                    new MenuItem { Name = "Exit", Action = () => screenManager.CheckToStop().FireAndForget() }
                }
            };
        }

        /// <summary>
        /// One entry per screen of this display, read when the menu is built; the menu itself, the
        /// modal what's-new page and the single RSS item page (opened from a ticker) are left out.
        /// </summary>
        private Menu CreateScreensMenu()
        {
            var menu = new Menu { Name = "Screens…" };
            foreach (var pair in display.Screens.Where(p => p.Value is not IMenuScreen && p.Key != "WhatsNew" && p.Key != "RssItem"))
            {
                var name = pair.Key;
                var label = name.StartsWith(MonoScreens.RssTickerScreen.NAME_PREFIX, StringComparison.Ordinal)
                    ? name.Substring(MonoScreens.RssTickerScreen.NAME_PREFIX.Length)
                    : name;
                menu.Items.Add(new MenuItem { Name = label, Action = () => OpenScreen(name) });
            }
            return menu;
        }

        private Menu CreateVisualizerMenu()
        {
            var menu = new Menu { Name = "Audio Visualization" };
            foreach (var name in VisualizerNames)
                menu.Items.Add(new MenuItem { Name = name, Action = () => OpenVisualizer(name) });
            return menu;
        }

        private Menu CreateMusicMenu(EliteG19sOptions options)
        {
            return new Menu
            {
                Name = "Music…",
                Items =
                {
                    new MenuToggleItem { Name = "Local Music", DynamicIsChecked = () => screenManager.MusicPlayer?.IsPlaying == true, ToggleAction = ToggleLocalMusic },
                    new DynamicMenu
                    {
                        Name = "Music Folders…",
                        CreateItems = () => Task.Run(() => screenManager.MusicPlayer?.GetFolders()
                            .Select(folder => (MenuNode)new MenuToggleItem
                            {
                                Name = folder,
                                DynamicIsChecked = () => screenManager.MusicPlayer.IsSelected(folder),
                                ToggleAction = isChecked => screenManager.MusicPlayer.SelectFolder(folder, isChecked)
                            }).ToList())
                    },
                    new DynamicMenu
                    {
                        Name = "Radio…",
                        CreateItems = () => Task.FromResult((screenManager.RadioManager?.Stations ?? Enumerable.Empty<RadioStation>())
                            .Select(station => (MenuNode)new CommandNode(station.Name, d => new RadioCommand(d, station)
                            {
                                IsChecked = screenManager.RadioManager.StationPlaying == station
                            })).ToList())
                    },
                    new DynamicMenu
                    {
                        Name = "Podcasts…",
                        CreateItems = () => Task.FromResult(options.Podcasts?
                            .Select(podcast => (MenuNode)new MenuItem { Name = podcast.Name, Action = () => Remote.ListenToPodcast(podcast.Name) })
                            .ToList() ?? new List<MenuNode>())
                    },
                    new DynamicMenu { Name = "Audiobooks…", CreateItems = CreateAudiobookItems },
                    new MenuToggleItem { Name = "Spotify", DynamicIsChecked = () => options.Spotify.Enabled, ToggleAction = ToggleSpotify },
                    new MenuToggleItem
                    {
                        Name = "Spotify Internal Player",
                        DynamicIsChecked = () => options.Spotify.UseInternalPlayer,
                        ToggleAction = ToggleSpotifyInternalPlayer
                    },
                    new DynamicMenu
                    {
                        Name = "Spotify Playlists…",
                        CreateItems = () => Task.FromResult(options.SpotifyPlaylists?
                            .Select(playlist => (MenuNode)new MenuItem { Name = playlist.Name, Action = () => Remote.ListenToSpotifyPlaylist(playlist.Name) })
                            .ToList() ?? new List<MenuNode>())
                    }
                }
            };
        }

        /// <summary>
        /// One menu per author of the audiobook folder's books; choosing a book plays it.
        /// </summary>
        private async Task<List<MenuNode>> CreateAudiobookItems()
        {
            var player = screenManager.MusicPlayer;
            var items = new List<MenuNode>();
            foreach (var author in await player.GetAudiobooksGroupedByAuthorAsync(CancellationToken.None))
            {
                var books = new Menu { Name = author.Key };
                foreach (var book in author)
                    books.Items.Add(new MenuItem { Name = await player.GetAudiobookDisplayTitleAsync(book, CancellationToken.None), Action = () => player.PlayAudiobook(book).FireAndForget() });
                items.Add(books);
            }
            return items;
        }

        private Service.RemoteControl Remote => screenManager._remoteControl ?? new Service.RemoteControl(screenManager);

        private Menu CreateVolumeMenu(EliteG19sOptions options)
        {
            var traffic = options.SpaceTrafficControlOptions;
            return new Menu
            {
                Name = "Volume Settings…",
                Items =
                {
                    CreateVolumeSlider(VolumeFeedbackLabels.MediaVolume, () => options.InitialVolume, SetMediaVolume),
                    CreateVolumeSlider(VolumeFeedbackLabels.TrafficControlVolume, () => traffic.Volume, SetTrafficControlVolume),
                    CreateVolumeSlider(VolumeFeedbackLabels.NPCVoiceVolume, () => traffic.NPCVolume, SetNPCVolume),
                    CreateVolumeSlider(VolumeFeedbackLabels.CMDRVoiceVolume, () => traffic.CMDRVolume, SetCMDRVolume),
                    CreateVolumeSlider(VolumeFeedbackLabels.ShipAIVoiceVolume, () => traffic.ShipAI.SpeechVolume, SetShipAIVolume),
                    new MenuSliderItem
                    {
                        Name = "Traffic Start Delay (s)",
                        Min = 0,
                        Max = 60,
                        Step = 1,
                        GetValueAction = () => traffic.StartDelay / 1000,
                        SetValueAction = SetSpaceTrafficDelay
                    },
                    new MenuToggleItem
                    {
                        Name = "Localized Traffic Control",
                        DynamicIsChecked = () => traffic.TrafficControlLocalized,
                        ToggleAction = ToggleSpaceTrafficLocalized
                    }
                }
            };
        }

        /// <summary>
        /// Volumes are stored as 0..1 and shown in percent.
        /// </summary>
        private static MenuSliderItem CreateVolumeSlider(string name, Func<float> getVolume, Action<double> setPercent) => new MenuSliderItem { Name = name, Min = 0, Max = 100, Step = 5, GetValueAction = () => Math.Round(getVolume() * 100), SetValueAction = setPercent };

        private Menu CreateLightingMenu(EliteG19sOptions options)
        {
            return new Menu
            {
                Name = "Lighting…",
                Items =
                {
                    new MenuToggleItem { Name = "Philips Hue", DynamicIsChecked = () => options.PhilipsHue.IsEnabled, ToggleAction = TogglePhilipsHue },
                    new MenuSliderItem
                    {
                        Name = "Hue Intensity",
                        Min = 0,
                        Max = 100,
                        Step = 5,
                        GetValueAction = () => Math.Round(options.PhilipsHue.Intensity * 100),
                        SetValueAction = SetPhilipsHueIntensity
                    },
                    new MenuToggleItem { Name = "Hue Ambilight", DynamicIsChecked = () => options.PhilipsHue.Ambilight, ToggleAction = TogglePhilipsHueAmbilight },
                    new MenuItem { Name = "Reset Philips Hue", Action = () => ResetPhilipsHue().FireAndForget() },
                    new MenuToggleItem { Name = "Keyboard Ambilight", DynamicIsChecked = () => options.CalbeliaSettings.Ambilight, ToggleAction = ToggleCalbeliaAmbilight },
                    new MenuToggleItem { Name = "Key Binding Colors", DynamicIsChecked = () => options.CalbeliaSettings.ShowKeyBindings, ToggleAction = ToggleCalbeliaColorKeyBindings },
                    new MenuSliderItem
                    {
                        Name = "Ambilight Interval (ms)",
                        Min = 50,
                        Max = 1000,
                        Step = 50,
                        GetValueAction = () => options.AmbilightUpdateInterval,
                        SetValueAction = SetAmbilightUpdateInterval
                    }
                }
            };
        }

        private Menu CreateWebAppMenu(EliteG19sOptions options)
        {
            List<MenuNode> createItems() => new List<MenuNode>
            {
                new MenuToggleItem { Name = "Enabled", DynamicIsChecked = () => options.Webserver.IsEnabled, ToggleAction = ToggleWebAppServer },
                new MenuItem { Name = GetWebAppLocalUrlLabel() },
                new MenuSliderItem { Name = "Port", Min = 1, Max = 65535, Step = 1, GetValueAction = () => options.Webserver.Port, SetValueAction = SetWebAppPort },
                new MenuValueItem
                {
                    Name = "Animation Level",
                    AllowedValues = new[] { "full", "semi", "none" },
                    GetValueAction = () => options.ArxAnimationLevel ?? "full",
                    SetValueAction = SetWebAppAnimationLevel
                },
                new MenuItem { Name = "Open in Browser", Action = OpenWebAppInBrowser }
            };

            return new DynamicMenu
            {
                Name = "Web App…",
                DynamicName = GetWebAppMenuTitle,
                IsLeaveOnClose = false,
                StaticItems = createItems(),
                CreateItems = () => Task.FromResult(createItems())
            };
        }

        private void SetLanApiBindAddress(string value)
        {
            screenManager.Options.Api.BindAddress = value ?? "";
            RestartLanApiIfEnabled();
        }

        /// <summary>
        /// The key is checked on every request. An empty key is replaced by a new one when the
        /// API starts, so the API is restarted.
        /// </summary>
        private void SetLanApiKey(string value)
        {
            screenManager.Options.Api.ApiKey = value ?? "";
            RestartLanApiIfEnabled();
        }

        /// <summary>
        /// Picks the capture device shared by the visualizations and the bass remapper; the first
        /// choice is the system default. The device list is read again each time the menu is built.
        /// </summary>
        private MenuNode CreateSharedAudioDeviceMenuItem(string name)
        {
            (string id, string friendlyname)[] endpoints = Array.Empty<(string, string)>();
            return new MenuValueItem
            {
                Name = name,
                DynamicAllowedValues = () =>
                {
                    try
                    {
                        endpoints = screenManager.FastFourierCollector?.GetAudioEndpoints().ToArray() ?? endpoints;
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.ToString());
                    }
                    return new[] { DefaultAudioDeviceName }.Concat(endpoints.Select(e => e.friendlyname));
                },
                GetValueAction = () => endpoints.FirstOrDefault(e => string.Equals(e.id, screenManager.Options.AudioDeviceId, StringComparison.OrdinalIgnoreCase)).friendlyname
                    ?? DefaultAudioDeviceName,
                SetValueAction = value =>
                {
                    var id = endpoints.FirstOrDefault(e => e.friendlyname == value).id;
                    screenManager.Options.AudioDeviceId = id ?? string.Empty;
                    if (screenManager.FastFourierCollector != null)
                        screenManager.FastFourierCollector.CurrentDevice = id;
                }
            };
        }

        /// <summary>
        /// A menu entry for a ready-made command, such as a radio station's.
        /// </summary>
        private sealed class CommandNode : MenuNode
        {
            private readonly Func<Display, MenuCommand> create;

            public CommandNode(string name, Func<Display, MenuCommand> create)
            {
                Name = name;
                this.create = create;
            }

            public override MenuCommand ToMenuCommand(Display display) => create(display);
        }
    }
}
