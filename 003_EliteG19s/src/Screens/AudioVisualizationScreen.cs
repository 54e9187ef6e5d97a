using Calbelia;
using System.Drawing;
using System.Windows.Forms;
using EliteG19s.Screens.AudioVisualizations;
using System;
using SharpDX.Direct2D1;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SharpDX;
using Point = System.Drawing.Point;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Screen showing audio visualization via different plugins.
    /// </summary>
    /// <remarks>
    /// Available plugins defined in <see cref="AudioVisualizations"/>.
    /// </remarks>    
    /// <seealso cref="Screen{T}" />
    public class AudioVisualizationScreen : RegularScreen<AudioVisualizationScreenOptions>, IAudioVisualizationScreen
    {
        #region Screen overrides
        public const string NAME = "AudioVisualization";

        public const double minDB = -90;
        public const double maxDB = 0;
        /// <summary>
        /// The span is 90 dB, used as the divisor in CalcRatio.
        /// </summary>
        public const double dBRange = maxDB - minDB;

        #endregion

        private readonly object _lock = new object();

        private int lastActivatedPluginIndex = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioVisualizationScreen"/> class.
        /// </summary>
        /// <param name="display">The display.</param>
        public AudioVisualizationScreen(Display display) : base(NAME, display)
        {
            // register to get FFT updates
            ScreenManager.FastFourierCollector.OnFftValueUpdated += (s, e) =>
            {
                // FFT updates arrive whether or not this screen is shown. They are dropped while
                // inactive, so hidden plugins do no work.
                if (IsActive)
                {
                    lock (_lock)
                    {
                        // When the audio stream changes, the frequency-to-bin mapping is
                        // recomputed before the new values are handed over. Otherwise a plugin
                        // would read bins laid out for the previous stream.
                        if (e.IsStreamChanged)
                        {
                            Plugin.UpdateFrequencyIndexes();
                        }

                        Plugin.OnFftValueUpdated(e.CollapsedFftValues);
                    }
                }
            };

            CreatePlugins();

            // set options for which plugin to use, by name
            string startWith = display.ScreenManager.Options.AudioVisualizationOptions.StartWith;
            currentPluginIndex = desiredPluginIndex = SelectPluginByName(startWith);

            // register for screen activation/deactivation
            OnActivated += OnScreenActivated;
            OnDeactivated += OnScreenDeactivated;
        }

        protected override AudioVisualizationScreenOptions CreateDefaultOptions() => new AudioVisualizationScreenOptions();

        // Active plugin index.
        private int currentPluginIndex;

        // Desired plugin index.
        private int desiredPluginIndex;

        // All loaded plugins.
        IAudioVisualizationPlugin[] plugins;

        public IAudioVisualizationPlugin Plugin => plugins[currentPluginIndex];

        // Request that plugins be recreated the next time that the screen becomes active.
        private bool pluginsNeedReset;

        public void ResetPlugins()
        {
            lock(_lock)
            {
                // Recreating device-bound resources while another screen owns the display is
                // postponed. OnScreenActivated performs the reset the next time this screen is
                // shown.
                if (!IsActive)
                {
                    // postpone if not currently the active screen
                    pluginsNeedReset = true;
                    return;
                }

                // reset now
                ResetPluginsCore();
            }
        }

        private void ResetPluginsCore()
        {
            pluginsNeedReset = false;

            int oldPluginIndex = currentPluginIndex;
            // This has to be captured before the plugins are disposed and recreated. It decides
            // whether the new instance at the same index must be activated to replace the one torn
            // down.
            bool wasActivated = lastActivatedPluginIndex >= 0;
            // deactivate current plugin
            if (plugins != null)
            {
                foreach (IAudioVisualizationPlugin plugin in plugins)
                {
                    plugin.OnDeactivated();
                    plugin.Dispose();
                }
            }
            
            CreatePlugins();
            // The index is clamped in case the recreated list is shorter than before, which keeps
            // Plugin from indexing past the end.
            currentPluginIndex = Math.Min(oldPluginIndex, plugins.Length - 1);
            desiredPluginIndex = currentPluginIndex;
            // reactivate current plugin
            if (wasActivated && IsActive)
            {                
                // Options can still be null when a reset happens before the first activation, so
                // defaults are passed instead.
                Plugin.OnActivated(Options ?? new AudioVisualizationScreenOptions());
                lastActivatedPluginIndex = currentPluginIndex;
            }
        }

        /// <inheritdoc/>
        protected override void OnRenderTargetRecreated()
        {
            // avoid defaulting to DirectX resources from the previous device
            // while the current device is being destroyed
            ResetPlugins();
        }

        private void CreatePlugins()
        {
            lock(_lock)
            {
                if (plugins != null)
                {
                    foreach(var plugin in plugins)
                    {
                        plugin.OnDeactivated();
                        plugin.Dispose();
                    }
                }

                // The order of this array defines the plugin indices used by SelectPluginByName,
                // by the persisted ActivePlugin option and by SelectNextPlugin. Reordering or
                // inserting entries changes which effect a saved index restores, so the name
                // mapping has to be kept in step.
                plugins = new IAudioVisualizationPlugin[]
                {
                    new CassettePlugin( this),
                    new OrreryPlugin( this),
                    new EqualizerPlugin( this, 0, outline: true),
                    new EqualizerPlugin( this, 2, outline: true),
                    new EqualizerPlugin( this, 1, outline: true),
                    new StarfieldPlugin( this),
                    new WaveFormPlugin( this),
                    new SpectrogramPlugin( this),
                    new HyperspaceTunnelPlugin( this),
                    new PulsarPlugin( this),
                    new VoidParticlesPlugin( this),
                    new PhosphorWaveformPlugin( this),
                    new PhosphorLissajousPlugin( this),
                };
                // Initialize plugins
                foreach (IAudioVisualizationPlugin p in plugins)
                {
                    // Initialize runs before UpdateFrequencyIndexes, so a plugin's setup exists
                    // before frequency bins are computed for it.
                    p.Initialize();
                    p.UpdateFrequencyIndexes();
                }
            }
        }

        // Maps from visualization plugin names to indices corresponding to them.
        private static int SelectPluginByName(string name)
        {
            // A null, empty or unrecognised name falls back to index 0. Matching ignores case, and
            // "PHOSPHOR SCOPE" is an alias that resolves to the same index as "PHOSPHOR WAVEFORM".
            return string.IsNullOrEmpty(name)
                ? 0
                : name.ToUpperInvariant() switch
                {
                    "CASSETTE" => 0,
                    "ORRERY" => 1,
                    "EQUALIZER" => 2,
                    "FULL SCREEN COVER ART" => 3,
                    "FULL SCREEN EQUALIZER" => 4,
                    "STARFIELD" => 5,
                    "WAVEFORM" => 6,
                    "SPECTROGRAM" => 7,
                    "HYPERSPACE" => 8,
                    "PULSAR" => 9,
                    "VOID PARTICLES" => 10,
                    "PHOSPHOR WAVEFORM" => 11,
                    "PHOSPHOR LISSAJOUS" => 12,
                    "PHOSPHOR SCOPE" => 11,
                    _ => 0
                };
        }

        /// <summary>
        /// Called when a button is pressed.
        /// </summary>
        /// <param name="e">The <see cref="CalbeliaButtonEventArgs"/> instance containing the event data.</param>
        public override bool OnButton(CalbeliaButtonEventArgs e)
        {
            // if plugin wants to handle button event, let it
            if (Plugin.OnButton(e.Button))
            {
                return true;
            }

            // otherwise pass up to default handlers
            switch (e.Button)
            {
                // go to previous song
                case Calbelia.CalbeliaButtons.Left:
                    ScreenManager.AudioProvider.Previous();
                    return true;

                // go to next song
                case Calbelia.CalbeliaButtons.Right:
                    ScreenManager.AudioProvider.Next();
                    return true;

                // cycle to next plugin
                case Calbelia.CalbeliaButtons.Ok:
                    SelectNextPlugin();
                    return true;
            }

            return false;
        }

        public void SelectNextPlugin()
        {
            // The modulo wraps from the last plugin back to the first.
            int pluginIndex = (currentPluginIndex + 1) % plugins.Length;
            SelectPlugin(pluginIndex);
        }

        private void SelectPlugin(int index)
        {
            // set desired plugin (will be activated at next draw)
            desiredPluginIndex = index;

            // remember as next default
            Options.ActivePlugin = desiredPluginIndex;
        }

        /// <summary>
        /// Selects the plugin.
        /// </summary>
        public void SelectPlugin(string name)
        {
            SelectPlugin(SelectPluginByName(name));
        }

        /// <summary>
        /// Handles the Activated event of the Screen control.
        /// </summary>
        private void OnScreenActivated(object sender, EventArgs e)
        {
            lock(_lock)
            {
                // register for FFT updates
                ScreenManager.FastFourierCollector.Require(this);

                if (pluginsNeedReset)
                {
                    ResetPluginsCore();
                }

                if (Options == null)
                {
                    // create lacking options                    
                    Options = new AudioVisualizationScreenOptions
                    {
                        ActivePlugin = currentPluginIndex
                    };
                }

                // apply the PluginName option only once (from a command)...
                if (Options.PluginName != null)
                {
                    // PluginName is a one-shot override. It is converted to an index and then
                    // cleared, so later activations fall back to ActivePlugin.
                    Options.ActivePlugin = SelectPluginByName(Options.PluginName);
                    Options.PluginName = null;
                }

                // The plugin is activated here only when the stored choice is already the current
                // plugin and it has not been activated since the last activation. Otherwise
                // DrawScreen activates the desired plugin when it switches, which avoids
                // activating the wrong one first.
                if (Options.ActivePlugin == currentPluginIndex && lastActivatedPluginIndex != currentPluginIndex)
                {
                    // activate plugin if not yet done after screen screen activation
                    Plugin.OnActivated(Options);
                    lastActivatedPluginIndex = currentPluginIndex;
                }

                // ...each time:
                // remember desired plugin (will later be activated in Draw call)
                desiredPluginIndex = Math.Max(0, Math.Min(plugins.Length - 1, Options.ActivePlugin));
                // NOTE: does *not* change the current plugin!
            }
        }

        /// <summary>
        /// Handles the Deactivated event of the Screen control.
        /// </summary>
        private void OnScreenDeactivated(object sender, EventArgs e)
        {
            lock(_lock)
            {
                // Only the current plugin is deactivated, because it is the only one that was
                // activated.
                Plugin.OnDeactivated();
                lastActivatedPluginIndex = -1;

                // de-register from FFT updates
                ScreenManager.FastFourierCollector.Release(this);
            }
        }

        #region Public methods

        /// <summary>
        /// Updates the track info for current audio.
        /// </summary>
        public void UpdateMetadata()
        {
            lock (_lock)
            {
                Plugin.UpdateMetadata();
            }
        }

        public override void StopScreen()
        {
            // de-register from FFT updates
            ScreenManager.FastFourierCollector.Release(this);

            // Stopping the screen also deactivates the current plugin, so it releases its state
            // just as when another screen is chosen.
            OnScreenDeactivated(null, null);

            base.StopScreen();
        }

        /// <summary>
        /// Calculates the ratio for given value (eg. power from FFT amplitude).
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static float CalcRatio(double value)
        {
            // convert to decibels (ie. logaritmic)
            double db = 20 * Math.Log10(Math.Sqrt(value));

            // ratio
            float ratio = MathUtil.Clamp((float)((db - minDB) / dBRange), 0, 1);

            return ratio;
        }
        #endregion
        public int GetFrequencyIndex(double freq)
        {
            return ScreenManager.FastFourierCollector.GetFrequencyIndex(freq);
        }

        protected override void DrawScreen(Vector2 startPosition, long ticks)
        {
            lock (_lock)
            {
                // Switching plugins happens only here, under the lock and inside a draw. Button,
                // command and activation paths just set desiredPluginIndex, so the old plugin is
                // deactivated and the new one activated and fed metadata in a single render step.
                if (desiredPluginIndex != currentPluginIndex)
                {
                    // deactivate current
                    Plugin.OnDeactivated();

                    // set new index
                    currentPluginIndex = desiredPluginIndex;

                    // activate current
                    Plugin.OnActivated(Options);

                    // update data
                    Plugin.UpdateMetadata();
                }

                Plugin.Draw(startPosition, ticks);
            }
        }

        protected override void DrawFooter(long ticks)
        {
            // This guard runs before the lock, so it reads the plugin array without
            // synchronisation.
            if (Plugin == null)
                return;

            lock (_lock)
            {
                if (Plugin.IsDrawFooter)
                {
                    base.DrawFooter(ticks);
                }
            }
        }

        public override bool HandleMouseClick(int x, int y)
        {
            if (Plugin == null)
            {
                return false;
            }

            return Plugin.HandleMouseClick(x, y);
        }

        public override bool HandleMouseMove(Point location, MouseButtons buttons)
        {
            return Plugin != null && Plugin.HandleMouseMove(location.X, location.Y, buttons);
        }

        public override bool HandleMouseWheel(int delta, Point location, Keys modifiers)
        {
            return Plugin != null && Plugin.HandleMouseWheel(delta, location.X, location.Y, modifiers);
        }

        protected override IEnumerable<string> SerializeOptions()
        {
            if (Options == null)
            {
                Options = new AudioVisualizationScreenOptions();
            }

            // update active plugin
            if (Plugin != null)
            {
                // The current plugin is saved, not the desired one, together with its own options
                // serialized as JSON. A null result clears any stored plugin options.
                Options.ActivePlugin = currentPluginIndex;
                object pluginOptions = Plugin?.GetOptions();
                Options.PluginOptions = pluginOptions == null ? null : JObject.FromObject(pluginOptions);
            }

            return base.SerializeOptions();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (plugins == null)
                {
                    return;
                }

                foreach (IAudioVisualizationPlugin plugin in plugins)
                {
                    plugin?.Dispose();
                }

                // The array is cleared so that a second Dispose call returns early rather than
                // disposing the plugins again.
                plugins = null;
            }
        }
    }

    /// <summary>
    /// Screen options of <see cref="AudioVisualizationScreen"/>.
    /// </summary>
    public class AudioVisualizationScreenOptions
    {
        public int ActivePlugin { get; set; }

        public string PluginName { get; set; }

        public JObject PluginOptions { get; set; }
    }
}
