/*
 * Builds the menus for weapon fire buzz presets and routing, a biological discovery shaker test,
 * the LAN API, game data sharing, MQTT and the UDP journal. Most items do not hold values of their
 * own: their get, set and toggle lambdas capture a live object (a preset, the options, or
 * screenManager) and read or write it each time the menu uses them. The routing menus come in two
 * layers. A wrapper bound to a ScreenManager collects the current context, snapshot and firegroup,
 * and a static builder takes everything as delegates. An edit that changes which items should
 * exist, namely the playback mode, rebuilds the active menu through a refresh callback.
 */
using EliteG19s.Options;
using EliteG19s.Utilities;
using HueApi;
using Microsoft.Win32;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace EliteG19s.Menus
{
    public partial class CommonMenu
    {
        #region Constructors

        /// <summary>
        /// Stores the screen and looks up the display and screen manager from it, then starts
        /// fetching text-to-speech voices. The continuation refreshes the active menu only when the
        /// fetch runs to completion, so faulted or cancelled fetches change nothing. Because it
        /// uses TaskScheduler.Default, that refresh runs on a thread-pool thread rather than the
        /// caller's. An exception thrown synchronously while starting the fetch is traced and
        /// swallowed, so construction still succeeds.
        /// </summary>
        public CommonMenu(IMenuScreen screen)
        {
            this.screen = screen;
            display = screen.Display;
            screenManager = display.ScreenManager;

            try
            {
                // If screenManager or its TTSManager is null, the null-conditional chain leaves
                // _voicesTask null and no continuation is attached.
                _voicesTask = screenManager?.TTSManager?.GetVoices();
                if (_voicesTask != null)
                {
                    _voicesTask.ContinueWith(t =>
                    {
                        if (t.Status == TaskStatus.RanToCompletion)
                            RefreshActiveMenu();
                    }, TaskScheduler.Default);
                }
            }
            catch( Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Assigns only the two menu properties, so ActiveMenu starts out equal to MainMenu. This
        /// constructor does not assign screen, display or screenManager.
        /// </summary>
        internal CommonMenu(Menu mainMenu)
        {
            this.MainMenu = mainMenu;
            this.ActiveMenu = mainMenu;
        }

        #endregion

        #region Properties
        public Menu? MainMenu { get; set; }

        public Menu? ActiveMenu { get; set; }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns editor items for one category's preset. Every slider lambda captures the same
        /// preset object and changes it in place. When GetPreset returns null, the items edit a
        /// standalone default preset created here.
        /// </summary>
        internal static List<MenuNode> CreateWeaponFireBuzzPresetEditorItems(
            WeaponFireBuzzPresetCollection? presets,
            WeaponFireBuzzCategory category,
            Action? refreshActiveMenu = null,
            Action<WeaponFireBuzzPreset>? previewPreset = null,
            Action? stopPreview = null)
        {
            // A null collection is replaced by a local one, and the caller never sees that
            // replacement.
            presets ??= new WeaponFireBuzzPresetCollection();
            // Runs before GetPreset, so the lookup sees the collection as EnsureDefaults left it.
            presets.EnsureDefaults();
            var preset = presets.GetPreset(category) ?? WeaponFireBuzzPreset.CreateDefault(category);
            var items = new List<MenuNode>
            {
                CreateWeaponFireBuzzPlaybackModeMenuItem(preset, refreshActiveMenu),
                CreateWeaponFireBuzzWaveTypeMenuItem(preset),
                new MenuSliderItem
                {
                    Name = "Frequency Position",
                    Min = 0,
                    Max = 1,
                    Step = 0.01,
                    Format = "0.00",
                    GetValueAction = () => preset.FrequencyPosition,
                    SetValueAction = value => preset.FrequencyPosition = RoundToFloat(value, 2),
                },
                new MenuSliderItem
                {
                    Name = "Base Gain",
                    Min = 0,
                    Max = 2,
                    Step = 0.01,
                    Format = "0.00",
                    GetValueAction = () => preset.GainScale,
                    SetValueAction = value => preset.GainScale = RoundToFloat(value, 2),
                },
                new MenuSliderItem
                {
                    Name = "Duration (ms)",
                    Min = 20,
                    Max = 1000,
                    Step = 10,
                    GetValueAction = () => preset.DurationMs,
                    SetValueAction = value => preset.DurationMs = (int)value,
                },
                new MenuSliderItem
                {
                    Name = "Envelope (sec)",
                    Min = 0.01,
                    Max = 1,
                    Step = 0.01,
                    Format = "0.00",
                    GetValueAction = () => preset.EnvelopeSeconds,
                    SetValueAction = value => preset.EnvelopeSeconds = RoundToFloat(value, 2),
                },
                new MenuSliderItem
                {
                    Name = "Retrigger Interval (ms)",
                    Min = 20,
                    Max = 1000,
                    Step = 10,
                    GetValueAction = () => preset.MinimumRetriggerIntervalMs,
                    SetValueAction = value => preset.MinimumRetriggerIntervalMs = (int)value,
                },
            };

            // The two sustain-only sliders are added only when the preset is in Sustain mode at
            // build time. After a mode change the list stays as built until refreshActiveMenu
            // rebuilds it, which is why the playback mode item receives that callback.
            if (preset.PlaybackMode == WeaponFireBuzzPlaybackMode.Sustain)
            {
                items.Add(new MenuSliderItem
                {
                    Name = "Sustain Hold (ms)",
                    Min = 20,
                    Max = 1000,
                    Step = 10,
                    GetValueAction = () => preset.SustainHoldMs,
                    SetValueAction = value => preset.SustainHoldMs = (int)value,
                });

                items.Add(new MenuSliderItem
                {
                    Name = "Release Duration (ms)",
                    Min = 20,
                    Max = 1000,
                    Step = 10,
                    GetValueAction = () => preset.ReleaseDurationMs,
                    SetValueAction = value => preset.ReleaseDurationMs = (int)value,
                });
            }

            // Passes preset.Clone() to previewPreset instead of the live preset. When
            // previewPreset is null, this item does nothing.
            items.Add(new MenuItem
            {
                Name = "Test Current Preset",
                Action = () => previewPreset?.Invoke(preset.Clone()),
            });

            // Copies each field from a fresh default onto the existing preset instead of replacing
            // it, so the slider lambdas, which all hold this same preset, read back the default
            // values.
            items.Add(new MenuItem
            {
                Name = "Reset To Defaults",
                Action = () =>
                {
                    var defaults = WeaponFireBuzzPreset.CreateDefault(category);
                    preset.FrequencyPosition = defaults.FrequencyPosition;
                    preset.WaveType = defaults.WaveType;
                    preset.GainScale = defaults.GainScale;
                    preset.DurationMs = defaults.DurationMs;
                    preset.MinimumRetriggerIntervalMs = defaults.MinimumRetriggerIntervalMs;
                    preset.PlaybackMode = defaults.PlaybackMode;
                    preset.SustainHoldMs = defaults.SustainHoldMs;
                    preset.ReleaseDurationMs = defaults.ReleaseDurationMs;
                    preset.EnvelopeSeconds = defaults.EnvelopeSeconds;
                },
            });

            return items;
        }

        private static MenuValueItem CreateWeaponFireBuzzPlaybackModeMenuItem(
            WeaponFireBuzzPreset preset,
            Action? refreshActiveMenu)
        {
            // Offers the two mode names. The getter reports any mode other than Sustain as Pulse.
            return new MenuValueItem
            {
                Name = "Playback Mode",
                AllowedValues = new[]
                {
                    nameof(WeaponFireBuzzPlaybackMode.Pulse),
                    nameof(WeaponFireBuzzPlaybackMode.Sustain),
                },
                GetValueAction = () => preset.PlaybackMode == WeaponFireBuzzPlaybackMode.Sustain
                    ? nameof(WeaponFireBuzzPlaybackMode.Sustain)
                    : nameof(WeaponFireBuzzPlaybackMode.Pulse),
                SetValueAction = value =>
                {
                    ApplyWeaponFireBuzzPresetLayoutMutation(preset, () =>
                    {
                        // Matches case-insensitively, and every string other than Sustain selects
                        // Pulse. The assignment runs inside the layout mutation helper, so the
                        // menu is rebuilt only when the mode actually changes.
                        preset.PlaybackMode =
                            string.Equals(value, nameof(WeaponFireBuzzPlaybackMode.Sustain), StringComparison.OrdinalIgnoreCase)
                                ? WeaponFireBuzzPlaybackMode.Sustain
                                : WeaponFireBuzzPlaybackMode.Pulse;
                    }, refreshActiveMenu);
                },
            };
        }

        /// <summary>
        /// Records the playback mode, runs the mutation, and calls refreshActiveMenu only if the
        /// mode differs afterwards. For example, choosing Sustain while already in Sustain triggers
        /// no refresh. A null preset or mutation returns before anything runs.
        /// </summary>
        private static void ApplyWeaponFireBuzzPresetLayoutMutation(
            WeaponFireBuzzPreset? preset,
            Action mutation,
            Action? refreshActiveMenu)
        {
            if (preset == null || mutation == null)
                return;

            var previousPlaybackMode = preset.PlaybackMode;
            mutation();
            if (preset.PlaybackMode != previousPlaybackMode)
                refreshActiveMenu?.Invoke();
        }

        private static MenuValueItem CreateWeaponFireBuzzWaveTypeMenuItem(WeaponFireBuzzPreset preset)
        {
            // Only these four NAudio signal generator types are offered, as their enum names, so
            // the strings line up with what the case-insensitive TryParse below accepts.
            var allowedValues = new[]
            {
                SignalGeneratorType.Sin.ToString(),
                SignalGeneratorType.Square.ToString(),
                SignalGeneratorType.Triangle.ToString(),
                SignalGeneratorType.SawTooth.ToString()
            };

            return new MenuValueItem
            {
                Name = "Wave Type",
                AllowedValues = allowedValues,
                GetValueAction = () => preset.WaveType.ToString(),
                SetValueAction = value =>
                {
                    // An unparseable value leaves WaveType unchanged instead of throwing.
                    if (Enum.TryParse<SignalGeneratorType>(value, true, out var waveType))
                        preset.WaveType = waveType;
                },
            };
        }

        /// <summary>
        /// Rounds in double and then narrows to float, so slider drift such as 0.30000000000000004
        /// is stored as 0.3. Math.Round's default midpoint rule rounds halves to even.
        /// </summary>
        private static float RoundToFloat(double value, int digits)
        {
            return (float)Math.Round(value, digits);
        }

        /// <summary>
        /// The slider's own Value is the only storage for the genus count. Its set action does
        /// nothing, and Play reads genusSlider.Value at the moment it is chosen.
        /// </summary>
        private Menu CreateBassShakerBiologicalDiscoveryMenu()
        {
            var genusSlider = new MenuSliderItem
            {
                Name = "Genus Count",
                Min = 1,
                Max = 5,
                Step = 1,
                Value = 1,          // default 1
                SetValueAction = v => { /* nothing to do here, Play reads it */ }
            };

            var playItem = new MenuItem
            {
                Name = "Play",
                Action = () =>
                {
                    // Rounds the slider value to the nearest whole number, so 2.9999 becomes 3
                    // before it is passed to the effect.
                    int n = (int)Math.Round(genusSlider.Value); // 1..5

                    screenManager.BassShakerManager.PlayBiologicalDiscoveryEffect(n);
                }
            };

            var menu = new Menu
            {
                Name = "Biological Discovery…",
                Items = { genusSlider, playItem }
            };

            return menu;
        }

        /// <summary>
        /// The instance form passes this menu's screenManager to the static builder.
        /// </summary>
        private DynamicMenu CreateWeaponFireBuzzRoutingMenu()
        {
            return CreateWeaponFireBuzzRoutingMenu(screenManager);
        }

        /// <summary>
        /// DynamicName and CreateItems are lambdas, so the title and the items are worked out again
        /// each time the menu asks for them. CreateItems wraps the synchronously built list in an
        /// already completed task.
        /// </summary>
        internal static DynamicMenu CreateWeaponFireBuzzRoutingMenu(ScreenManager manager)
        {
            return new DynamicMenu
            {
                Name = "Weapon Bass Effects Routing…",
                DynamicName = () => CreateWeaponFireBuzzRoutingMenuTitle(manager),
                CreateItems = () => Task.FromResult(CreateWeaponFireBuzzRoutingItems(manager))
            };
        }

        /// <summary>
        /// Adds the current context's display name to the title when the bass shaker manager
        /// reports one. Otherwise it falls back to the plain title.
        /// </summary>
        private static string CreateWeaponFireBuzzRoutingMenuTitle(ScreenManager? manager)
        {
            return manager?.BassShakerManager?.GetCurrentWeaponFireBuzzContextInfo() is { } context
                ? $"Weapon Bass Effects Routing ({context.DisplayName})…"
                : "Weapon Bass Effects Routing…";
        }

        /// <summary>
        /// Collects the inputs for the static builder, with a fallback for each: a "ship:current"
        /// context, an empty route snapshot, and -1 for the active firegroup when no status is
        /// available. Every delegate captures context.Key, so edits go to the context read at build
        /// time even if the ship changes while the menu is open.
        /// </summary>
        private static List<MenuNode> CreateWeaponFireBuzzRoutingItems(ScreenManager manager)
        {
            var bassShaker = manager?.BassShakerManager;
            var context = bassShaker?.GetCurrentWeaponFireBuzzContextInfo()
                ?? new WeaponFireBuzzContextInfo("ship:current", "Current Ship");
            var snapshot = bassShaker?.GetWeaponFireBuzzRoutesSnapshot(context.Key)
                ?? new Dictionary<int, WeaponFireBuzzFiregroupRoute>();
            var activeFiregroup = manager?.StatusManager?.CurrentFiregroup ?? -1;

            return CreateWeaponFireBuzzRoutingItems(
                context,
                snapshot,
                activeFiregroup,
                (firegroup, trigger) => bassShaker?.GetWeaponFireBuzzCategory(context.Key, firegroup, trigger) ?? WeaponFireBuzzCategory.Generic,
                (firegroup, trigger, category) => bassShaker?.SetWeaponFireBuzzCategory(context.Key, firegroup, trigger, category),
                (firegroup, trigger) => bassShaker?.GetWeaponFireBuzzSize(context.Key, firegroup, trigger) ?? WeaponFireBuzzSize.Large,
                (firegroup, trigger, size) => bassShaker?.SetWeaponFireBuzzSize(context.Key, firegroup, trigger, size),
                () => bassShaker?.ResetWeaponFireBuzzContext(context.Key),
                (firegroup, highestMenuFiregroup) => bassShaker?.CopyWeaponFireBuzzFiregroupToAll(context.Key, firegroup, highestMenuFiregroup),
                firegroup => bassShaker?.ResetWeaponFireBuzzFiregroup(context.Key, firegroup));
        }

        /// <summary>
        /// Lays out the items in this order: an "Active" submenu when a firegroup is active, then
        /// the reset item, then one submenu for each firegroup from 0 up to highestMenuFiregroup.
        /// The getters and setters are delegates, so this builder needs no ScreenManager.
        /// </summary>
        internal static List<MenuNode> CreateWeaponFireBuzzRoutingItems(
            WeaponFireBuzzContextInfo context,
            IReadOnlyDictionary<int, WeaponFireBuzzFiregroupRoute> snapshot,
            int activeFiregroup,
            Func<int, WeaponFireTrigger, WeaponFireBuzzCategory> getCategory,
            Action<int, WeaponFireTrigger, WeaponFireBuzzCategory> setCategory,
            Func<int, WeaponFireTrigger, WeaponFireBuzzSize> getSize,
            Action<int, WeaponFireTrigger, WeaponFireBuzzSize> setSize,
            Action resetCurrentContext,
            Action<int, int> copyFiregroupToAll,
            Action<int> resetFiregroup)
        {
            // Null context or snapshot is replaced with the same fallbacks the wrapper uses.
            context ??= new WeaponFireBuzzContextInfo("ship:current", "Current Ship");
            snapshot ??= new Dictionary<int, WeaponFireBuzzFiregroupRoute>();

            // highestMenuFiregroup is the largest of 7, the active firegroup, and the largest
            // stored key. Example: snapshot keys {2, 10} with active firegroup 3 give 10, so 11
            // numbered submenus (0 to 10). An empty snapshot with no active firegroup (-1) gives
            // 7, so 8 submenus (0 to 7).
            var highestStoredFiregroup = snapshot.Count == 0 ? -1 : snapshot.Keys.Max();
            var highestMenuFiregroup = Math.Max(7, Math.Max(activeFiregroup, highestStoredFiregroup));
            var items = new List<MenuNode>();

            // The active submenu repeats the numbered submenu for the same firegroup. Both call
            // the same delegates with the same number, so an edit made in one shows up in the
            // other.
            if (activeFiregroup >= 0)
            {
                items.Add(new Menu
                {
                    Name = $"Active {BassShakerWeaponBuzzContextResolver.FormatFiregroupLabel(activeFiregroup)}…",
                    Items = CreateWeaponFireBuzzFiregroupItems(activeFiregroup, highestMenuFiregroup, getCategory, setCategory, getSize, setSize, copyFiregroupToAll, resetFiregroup)
                });
            }

            items.Add(new MenuItem
            {
                Name = $"Reset current context",
                Action = resetCurrentContext
            });

            for (int firegroup = 0; firegroup <= highestMenuFiregroup; firegroup++)
            {
                var destinationFiregroup = firegroup;
                items.Add(new Menu
                {
                    Name = $"{BassShakerWeaponBuzzContextResolver.FormatFiregroupLabel(destinationFiregroup)}…",
                    Items = CreateWeaponFireBuzzFiregroupItems(destinationFiregroup, highestMenuFiregroup, getCategory, setCategory, getSize, setSize, copyFiregroupToAll, resetFiregroup)
                });
            }

            return items;
        }

        /// <summary>
        /// Builds the effect and size choices for each trigger, plus copy and reset actions, all
        /// bound to one firegroup number. Getters fall back to Generic or Large when a delegate is
        /// null or returns nothing. Setters ignore display names that fail to parse.
        /// </summary>
        private static List<MenuNode> CreateWeaponFireBuzzFiregroupItems(
            int firegroup,
            int highestMenuFiregroup,
            Func<int, WeaponFireTrigger, WeaponFireBuzzCategory> getCategory,
            Action<int, WeaponFireTrigger, WeaponFireBuzzCategory> setCategory,
            Func<int, WeaponFireTrigger, WeaponFireBuzzSize> getSize,
            Action<int, WeaponFireTrigger, WeaponFireBuzzSize> setSize,
            Action<int, int> copyFiregroupToAll,
            Action<int> resetFiregroup)
        {
            return new List<MenuNode>
            {
                new MenuValueItem
                {
                    // Values move through display names: the getter formats the stored category,
                    // and the setter parses the chosen name back before calling the delegate.
                    Name = "Primary Effect",
                    AllowedValues = WeaponFireBuzzCategoryInfo.AllowedValueNames,
                    GetValueAction = () => WeaponFireBuzzCategoryInfo.ToDisplayName(getCategory?.Invoke(firegroup, WeaponFireTrigger.Primary) ?? WeaponFireBuzzCategory.Generic),
                    SetValueAction = value => { if (WeaponFireBuzzCategoryInfo.TryParseDisplayName(value, out var category)) setCategory?.Invoke(firegroup, WeaponFireTrigger.Primary, category); }
                },
                new MenuValueItem
                {
                    Name = "Primary Size",
                    AllowedValues = WeaponFireBuzzSizeInfo.AllowedValueNames,
                    GetValueAction = () => WeaponFireBuzzSizeInfo.ToDisplayName(getSize?.Invoke(firegroup, WeaponFireTrigger.Primary) ?? WeaponFireBuzzSize.Large),
                    SetValueAction = value => { if (WeaponFireBuzzSizeInfo.TryParseDisplayName(value, out var size)) setSize?.Invoke(firegroup, WeaponFireTrigger.Primary, size); }
                },
                new MenuValueItem
                {
                    Name = "Secondary Effect",
                    AllowedValues = WeaponFireBuzzCategoryInfo.AllowedValueNames,
                    GetValueAction = () => WeaponFireBuzzCategoryInfo.ToDisplayName(getCategory?.Invoke(firegroup, WeaponFireTrigger.Secondary) ?? WeaponFireBuzzCategory.Generic),
                    SetValueAction = value => { if (WeaponFireBuzzCategoryInfo.TryParseDisplayName(value, out var category)) setCategory?.Invoke(firegroup, WeaponFireTrigger.Secondary, category); }
                },
                new MenuValueItem
                {
                    Name = "Secondary Size",
                    AllowedValues = WeaponFireBuzzSizeInfo.AllowedValueNames,
                    GetValueAction = () => WeaponFireBuzzSizeInfo.ToDisplayName(getSize?.Invoke(firegroup, WeaponFireTrigger.Secondary) ?? WeaponFireBuzzSize.Large),
                    SetValueAction = value => { if (WeaponFireBuzzSizeInfo.TryParseDisplayName(value, out var size)) setSize?.Invoke(firegroup, WeaponFireTrigger.Secondary, size); }
                },
                new MenuItem
                {
                    Name = "Copy this firegroup to all",
                    Action = () => copyFiregroupToAll?.Invoke(firegroup, highestMenuFiregroup)
                },
                new MenuItem
                {
                    Name = "Reset this firegroup",
                    Action = () => resetFiregroup?.Invoke(firegroup)
                }
            };
        }

        /// <summary>
        /// Builds the static items once, and CreateItems builds the list again on each request. The
        /// fresh list matters because the base URL item's Name is a fixed string captured when it
        /// is built. IsLeaveOnClose is set to false for this menu.
        /// </summary>
        private Menu CreateLanApiMenu(EliteG19sOptions options)
        {
            var staticItems = CreateLanApiMenuItems(options);

            return new DynamicMenu
            {
                Name = "LAN API…",
                DynamicName = () => GetLanApiMenuTitle(),
                IsLeaveOnClose = false,
                StaticItems = staticItems,
                CreateItems = () => Task.FromResult(CreateLanApiMenuItems(options))
            };
        }

        /// <summary>
        /// The Enabled and Port items read their current values from screenManager.Options each
        /// time they are shown. The base URL entry is a plain label computed when this list is
        /// built.
        /// </summary>
        private List<MenuNode> CreateLanApiMenuItems(EliteG19sOptions options)
        {
            return new List<MenuNode>
            {
                new MenuToggleItem
                {
                    Name = "Enabled",
                    DynamicIsChecked = () => screenManager.Options?.Api?.IsEnabled ?? false,
                    ToggleAction = ToggleLanApi
                },
                new MenuItem { Name = GetLanApiBaseUrlLabel() },
                new MenuSliderItem
                {
                    Name = "Port",
                    Min = 1,
                    Max = 65535,
                    Step = 1,
                    GetValueAction = () => screenManager.Options?.Api?.Port ?? 9120,
                    SetValueAction = SetLanApiPort
                },
                new MenuValueItem
                {
                    Name = "Bind Address",
                    GetValueAction = () => screenManager.Options?.Api?.BindAddress ?? "",
                    SetValueAction = value => SetLanApiBindAddress(value),
                    AllowedValues = new[] { "", "0.0.0.0", "127.0.0.1", "192.168.1.100" }
                },
                new MenuValueItem
                {
                    Name = "API Key",
                    GetValueAction = () => screenManager.Options?.Api?.ApiKey ?? "",
                    SetValueAction = value => SetLanApiKey(value),
                    AllowedValues = new[] { "" }
                }
            };
        }

        /// <summary>
        /// Falls back to port 9120 when no API options are available, the same default the Port
        /// slider shows.
        /// </summary>
        private string GetLanApiMenuTitle()
        {
            var port = screenManager.Options?.Api?.Port ?? 9120;
            return $"LAN API (Port {port})…";
        }

        /// <summary>
        /// Shows the manager's BaseUrl only while it reports running. A null ApiManager counts as
        /// not running.
        /// </summary>
        private string GetLanApiBaseUrlLabel()
        {
            if (screenManager.ApiManager?.IsRunning == true)
                return $"Base URL: {screenManager.ApiManager.BaseUrl}";

            return "Base URL: (not running)";
        }

        /// <summary>
        /// Writes the enabled flag first, then starts or stops the API manager, then refreshes the
        /// menu so the running-state label is rebuilt.
        /// </summary>
        private void ToggleLanApi(bool isChecked)
        {
            screenManager.Options.Api.IsEnabled = isChecked;
            if (isChecked)
            {
                screenManager.ApiManager?.Start();
            }
            else
            {
                screenManager.ApiManager?.Stop();
            }
            RefreshMenu();
        }

        /// <summary>
        /// Rounds the slider value and clamps it to 1 to 65535. For example, 70000 becomes 65535
        /// and 0.4 becomes 1. Nothing happens when the port is unchanged, which avoids a needless
        /// restart. With no ApiManager, the change counts as successful and no message is shown.
        /// </summary>
        private void SetLanApiPort(double value)
        {
            var newPort = Math.Max(1, Math.Min(65535, (int)Math.Round(value)));
            if (screenManager.Options.Api.Port != newPort)
            {
                screenManager.Options.Api.Port = newPort;
                var restarted = screenManager.ApiManager?.ApplyPortChange() ?? true;
                if (!restarted)
                {
                    screenManager.ShowMessage($"Could not restart the LAN API server on port {newPort}.");
                }
                RefreshMenu();
            }
        }

        /// <summary>
        /// Acts only when the API is enabled and a manager exists. It stops the server before
        /// starting it again, then refreshes the menu.
        /// </summary>
        private void RestartLanApiIfEnabled()
        {
            if (screenManager.Options.Api.IsEnabled && screenManager.ApiManager != null)
            {
                screenManager.ApiManager.Stop();
                screenManager.ApiManager.Start();
                RefreshMenu();
            }
        }

        /// <summary>
        /// Each toggle writes its flag directly on the memory object. The menu's open and close
        /// hooks call RememberInitialShareSettings and UpdateShareSettings around those edits.
        /// </summary>
        private Menu CreateShareGameDataMenu()
        {
            return new Menu
            {
                Name = "Share Game Data…",
                Items =
                {
                    new MenuToggleItem
                    {
                        // DynamicIsChecked reads the live flag each time, so the check mark
                        // follows changes made outside this menu.
                        Name = "Connect to the Elite Dangerous API",
                        DynamicIsChecked = () => screenManager.MemoryManager.Memory.IsMarketDataDownloadAllowed,
                        ToggleAction = v => screenManager.MemoryManager.Memory.IsMarketDataDownloadAllowed = v
                    },
                    new MenuToggleItem
                    {
                        Name = "Upload Market Data",
                        DynamicIsChecked = () => screenManager.MemoryManager.Memory.IsMarketDataUploadAllowed,
                        ToggleAction = v => screenManager.MemoryManager.Memory.IsMarketDataUploadAllowed = v
                    },
                    new MenuToggleItem
                    {
                        Name = "Upload Journals",
                        DynamicIsChecked = () => screenManager.MemoryManager.Memory.IsJournalUploadAllowed,
                        ToggleAction = v => screenManager.MemoryManager.Memory.IsJournalUploadAllowed = v
                    },
                    new MenuToggleItem
                    {
                        Name = "Upload to EDSM",
                        DynamicIsChecked = () => screenManager.MemoryManager.Memory.IsEDSMUploadAllowed,
                        ToggleAction = v => screenManager.MemoryManager.Memory.IsEDSMUploadAllowed = v
                    },
                    new MenuToggleItem
                    {
                        Name = "Upload to Inara",
                        DynamicIsChecked = () => screenManager.MemoryManager.Memory.IsInaraUploadAllowed,
                        ToggleAction = v => screenManager.MemoryManager.Memory.IsInaraUploadAllowed = v
                    },
                },
                OnOpen = RememberInitialShareSettings,
                OnClose = UpdateShareSettings
            };
        }

        /// <summary>
        /// Works on the passed options object, not on screenManager.Options. The Enabled toggle and
        /// the Port slider take their starting values once, when the menu is built. After each edit
        /// the handlers call RestartMqttIfEnabled.
        /// </summary>
        private Menu CreateMqttMenu(EliteG19sOptions options)
        {
            var menu = new Menu { Name = "MQTT…" };

            menu.Items.Add(new MenuToggleItem
            {
                Name = "Enabled",
                IsChecked = options.Mqtt.IsEnabled,
                ToggleAction = ToggleMqtt
            });

            menu.Items.Add(new MenuValueItem
            {
                Name = "Broker",
                GetValueAction = () => options.Mqtt.Broker ?? "",
                SetValueAction = value =>
                {
                    // Blank or whitespace input is stored as null, and the getter shows null as an
                    // empty string.
                    options.Mqtt.Broker = string.IsNullOrWhiteSpace(value) ? null : value;
                    RestartMqttIfEnabled();
                },
                AllowedValues = new[] { "192.168.1.100", "localhost", "homeassistant.local", "mqtt.broker.com", "" }
            });

            menu.Items.Add(new MenuSliderItem
            {
                Name = "Port",
                Min = 1,
                Max = 65535,
                Step = 1,
                Value = options.Mqtt.Port,
                SetValueAction = value =>
                {
                    // The cast truncates, so 1883.9 becomes 1883. Unlike the LAN API port, this
                    // value is not rounded or clamped here.
                    options.Mqtt.Port = (int)value;
                    RestartMqttIfEnabled();
                }
            });

            menu.Items.Add(new MenuValueItem
            {
                Name = "Username",
                GetValueAction = () => options.Mqtt.Username ?? "",
                SetValueAction = value =>
                {
                    options.Mqtt.Username = string.IsNullOrWhiteSpace(value) ? null : value;
                    RestartMqttIfEnabled();
                },
                AllowedValues = new[] { "eliteg19s", "homeassistant", "mqtt", "" }
            });

            menu.Items.Add(new MenuItem
            {
                Name = "Password...",
                Action = () =>
                {
                    // The stored password changes, and a restart is attempted, only when
                    // GetPassword returns true. Blank input is stored as null.
                    if (screenManager.GetPassword("Enter the MQTT password.", out var password))
                    {
                        options.Mqtt.Password = string.IsNullOrWhiteSpace(password) ? null : password;
                        RestartMqttIfEnabled();
                    }
                }
            });

            menu.Items.Add(new MenuValueItem
            {
                Name = "Topic Base",
                GetValueAction = () => options.Mqtt.TopicBase ?? "eliteg19s/journal",
                SetValueAction = value =>
                {
                    // Blank input falls back to the same default topic the getter shows, so this
                    // menu never stores a null topic base.
                    options.Mqtt.TopicBase = string.IsNullOrWhiteSpace(value) ? "eliteg19s/journal" : value;
                    RestartMqttIfEnabled();
                },
                AllowedValues = new[] { "eliteg19s/journal", "elite/journal", "homeassistant/elite", "mqtt/elite" }
            });

            return menu;
        }

        /// <summary>
        /// Only the Enabled toggle restarts the journal watcher. The address, port and
        /// auto-configure items just update the options object.
        /// </summary>
        private Menu CreateUdpJournalMenu(EliteG19sOptions options)
        {
            var menu = new Menu
            {
                Name = "UDP Journal…"
            };

            menu.Items.Add(new MenuToggleItem
            {
                Name = "Enabled",
                IsChecked = options.UdpJournal.IsEnabled,
                ToggleAction = b =>
                {
                    options.UdpJournal.IsEnabled = b;
                    // Runs the watcher restart on the thread pool and discards the task, so the
                    // toggle returns at once and any exception from the restart is not observed
                    // here.
                    _ = Task.Run(() => screenManager.JournalWatcherManager.RestartWithCurrentSettings());
                }
            });

            menu.Items.Add(new MenuValueItem
            {
                Name = "Listen Address",
                GetValueAction = () => options.UdpJournal.ListenAddress,
                SetValueAction = v => options.UdpJournal.ListenAddress = v,      // no restart
                AllowedValues = new[] { "127.0.0.1", "0.0.0.0", "255.255.255.255" }
            });

            menu.Items.Add(new MenuSliderItem
            {
                Name = "Listen Port",
                Min = 1,
                Max = 65535,
                Step = 1,
                Value = options.UdpJournal.ListenPort,
                SetValueAction = v => options.UdpJournal.ListenPort = (int)v      // no restart
            });

            // Stores the flag only. Nothing in this menu acts on it right away.
            menu.Items.Add(new MenuToggleItem
            {
                Name = "Auto Configure Elite",
                IsChecked = options.UdpJournal.AutoConfigureElite,
                ToggleAction = b => options.UdpJournal.AutoConfigureElite = b
            });

            return menu;
        }

        #endregion
    }
}
