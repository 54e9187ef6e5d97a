/*
 * Drives the LED and Hue lighting from options, device availability and game status.
 * CheckAmbilight decides whether screen capture runs, and it subscribes AmbilightProvider_Update
 * exactly once. That handler forwards each frame to the Calbelia mouse LED, to the Calbelia bitmap
 * and to Hue. When Calbelia ambilight is off, SetCalbeliaLedDefaultColors shows either the default
 * colour or per-key binding colours. Those binding colours come from ledColors, which SetLedColors
 * fills and ColorKeyBindings reads. defaultLedColors must hold at least three values before
 * CheckAmbilight reaches its Hue branch, and SetLedColors must run before any bindings are
 * painted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using EliteG19s;
using EliteG19s.Options;
using Calbelia;

namespace EliteG19s
{
    /// <summary>
    /// Owns all Calbelia G19 LED lighting: ambilight capture/streaming,
    /// default color restoration, key-binding color calculation, and the
    /// Philips Hue ambilight coordination that is tied to the LED providers.
    /// </summary>
    internal class LightingController
    {
        /// <summary>
        /// This is the source of options, device managers, status and bindings. The two properties
        /// below read through it on every access.
        /// </summary>
        private readonly ScreenManager _screenManager;

        public PhilipsHueManager PhilipsHueManager => _screenManager.PhilipsHueManager;
        public AmbilightProvider AmbilightProvider => _screenManager.AmbilightProvider;

        /// <summary>
        /// ColorKeyBindings lights only the bindings whose Modifiers equal this value.
        /// </summary>
        internal BindingModifiers bindingModifiers;
        /// <summary>
        /// Indexed by category in ColorKeyBindings. If a category is absent, that raises
        /// KeyNotFoundException, which its catch block logs.
        /// </summary>
        private readonly Dictionary<BindingCategory, int[]> ledColors =
            new Dictionary<BindingCategory, int[]>();
        /// <summary>
        /// The first three entries are cast to int and passed to the Hue ChangeColor call. The
        /// whole array goes to the Calbelia colour calls.
        /// </summary>
        internal float[] defaultLedColors;

        public LightingController(ScreenManager screenManager)
        {
            _screenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));
        }

        private void StartAmbilight()
        {
            // Removing the handler before adding it keeps a single subscription even if
            // StartAmbilight runs twice. Without this, each frame would be handled more than once.
            AmbilightProvider.Update -= AmbilightProvider_Update;
            AmbilightProvider.Update += new EventHandler<AmbilightUpdateEventArgs>(AmbilightProvider_Update);
            AmbilightProvider.Request();
        }

        private void StopAmbilight()
        {
            AmbilightProvider.Release();
            AmbilightProvider.Update -= AmbilightProvider_Update;
        }

        public void CheckAmbilight()
        {
            // && binds tighter than ||, so this reads (Calbelia ambilight with LEDs available) or
            // (Hue ambilight with streaming available); either alone keeps capture running.
            bool startAmbilight = _screenManager.Options.CalbeliaSettings.Ambilight &&
                                  _screenManager.CalbeliaManager.IsLedAvailable ||
                                  (_screenManager.Options.PhilipsHue.Ambilight && PhilipsHueManager.IsStreamingAvailable);

            // Capture is started or stopped only when its state must change, so repeated
            // CheckAmbilight calls neither re-request capture nor resubscribe.
            if (startAmbilight)
            {
                if (!AmbilightProvider.IsRunning)
                {
                    StartAmbilight();
                }
            }
            else
            {
                if (AmbilightProvider.IsRunning)
                {
                    StopAmbilight();
                }
            }

            if (_screenManager.Options.CalbeliaSettings.Ambilight &&
                _screenManager.CalbeliaManager.IsLedAvailable)
            {
                // IsUpdateBitmap is set only if selecting the Bitmap target succeeds. The Zones
                // target is restored either way.
                if (_screenManager.CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Bitmap))
                {
                    AmbilightProvider.IsUpdateBitmap = true;
                }
                _screenManager.CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Zones);
            }
            else if (_screenManager.CalbeliaManager.IsLedAvailable &&
                     _screenManager.CalbeliaManager.CanLedColorBeSet)
            {
                // With Calbelia ambilight off, the LEDs return to the configured defaults or
                // key-binding colours instead of keeping the last mirrored frame.
                SetCalbeliaLedDefaultColors();
            }

            // With Hue ambilight off but streaming available, the lights get the static default
            // colour at the configured intensity.
            if (!_screenManager.Options.PhilipsHue.Ambilight && PhilipsHueManager.IsStreamingAvailable)
            {
                PhilipsHueManager.ChangeColor((int)defaultLedColors[0],
                    (int)defaultLedColors[1], (int)defaultLedColors[2],
                    _screenManager.Options.PhilipsHue.Intensity);
            }
        }

        /// <summary>
        /// Runs on every ambilight frame; Calbelia output needs CanLedColorBeSet, but Hue output
        /// depends only on its own option.
        /// </summary>
        private void AmbilightProvider_Update(object? sender, AmbilightUpdateEventArgs e)
        {
            if (_screenManager.CalbeliaManager.CanLedColorBeSet)
            {
                if (_screenManager.Options.CalbeliaSettings.Ambilight)
                {
                    // The mouse LED gets one colour sampled at the frame centre (0.5, 0.5). The
                    // third argument is three quarters of the update interval, so 100 gives 75.
                    if (_screenManager.CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Mouse))
                    {
                        _screenManager.CalbeliaManager.SetLedColorSmooth(
                            PhilipsHueManager.CalculateAmbilightColor(0.5, 0.5, e.GetValues()),
                            _screenManager.Options.PhilipsHue.Intensity,
                            _screenManager.Options.AmbilightUpdateInterval * 3 / 4, false);
                    }
                    if (_screenManager.CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Bitmap))
                    {
                        _screenManager.CalbeliaManager.SetLightingFromBitmap(
                            AmbilightProvider.GetBitmap());
                    }
                    // Each frame ends with the Zones target selected, the same state
                    // CheckAmbilight and ColorKeyBindings leave behind.
                    _screenManager.CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Zones);
                }

                if (_screenManager.Options.PhilipsHue.Ambilight)
                {
                    PhilipsHueManager.SetAmbilight(e.GetValues(),
                        _screenManager.Options.PhilipsHue.Intensity);
                }
            }
            else if (_screenManager.Options.PhilipsHue.Ambilight)
            {
                // Hue keeps following frames even when Calbelia colours cannot be set.
                PhilipsHueManager.SetAmbilight(e.GetValues(),
                    _screenManager.Options.PhilipsHue.Intensity);
            }
        }

        public void SetCalbeliaLedDefaultColors()
        {
            // A configured background colour takes precedence over binding colours. The final
            // argument is true only when Hue ambilight is off.
            if (_screenManager.CalbeliaManager.IsSetBackgroundColor)
            {
                _screenManager.CalbeliaManager.SetLedColorSmooth(defaultLedColors,
                    _screenManager.Options.PhilipsHue.Intensity, 500,
                    !_screenManager.Options.PhilipsHue.Ambilight);
            }
            else if (_screenManager.Options.CalbeliaSettings.ShowKeyBindings)
            {
                // Keys are painted through the Bitmap target. The mouse LED, selected separately,
                // then gets the default colour.
                ColorKeyBindings();

                if (_screenManager.CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Mouse))
                {
                    _screenManager.CalbeliaManager.SetLedColor(defaultLedColors, true);
                }
                _screenManager.CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Zones);
            }
        }

        public void SetLedColors(CalbeliaKeyBindingOptions options)
        {
            // A null options object is replaced with defaults and written back to the settings, so
            // later reads see the same object.
            if (options == null)
            {
                options = new CalbeliaKeyBindingOptions();
                _screenManager.Options.CalbeliaSettings.KeyBindingColors = options;
            }
            ledColors[BindingCategory.FlightControls] = TranslateHexColor(options.FlightControls);
            ledColors[BindingCategory.BuggyControls] = TranslateHexColor(options.BuggyControls);
            ledColors[BindingCategory.Fighting] = TranslateHexColor(options.Fighting);
            ledColors[BindingCategory.Utilities] = TranslateHexColor(options.Utilities);
            ledColors[BindingCategory.Targeting] = TranslateHexColor(options.Targeting);
            ledColors[BindingCategory.Orders] = TranslateHexColor(options.Orders);
            ledColors[BindingCategory.FSS] = TranslateHexColor(options.FSS);
            ledColors[BindingCategory.SAA] = TranslateHexColor(options.SAA);
        }

        /// <summary>
        /// Parses an HTML colour such as "#123456". Any failure is logged and returns the fixed
        /// array {255, 127, 0}, so one bad entry never stops the other categories from being
        /// assigned.
        /// </summary>
        private int[] TranslateHexColor(string hex)
        {
            try
            {
                Color htmlColor = ColorTranslator.FromHtml(hex);
                return CalbeliaManager.ConvertColorToPercentages(htmlColor);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Cannot translate color {hex}. Make sure it is in HTML format: #123456.");
                Trace.TraceError(ex.ToString());
                return new[] { 255, 127, 0 };
            }
        }

        private void ColorKeyBindings()
        {
            // This early return happens before the try block, so the finally block does not run
            // and the current target is left as it was.
            if (!_screenManager.Options.CalbeliaSettings.ShowKeyBindings ||
                !_screenManager.CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Bitmap))
            {
                return;
            }

            try
            {
                // All keys are cleared first, so keys of filtered or skipped bindings stay dark.
                _screenManager.CalbeliaManager.SetLedBlack();

                // Bindings with CalbeliaKey 0 have no key to light.
                var bindings = _screenManager.PreferenceReader.Bindings.Values
                    .Where(b => b.Modifiers == bindingModifiers && b.CalbeliaKey != 0);

                // Status is read once per call, so every binding is judged against the same
                // snapshot.
                bool isHardpointsDeployed = _screenManager.StatusManager.IsHardpointsDeployed;
                bool isInSrv = _screenManager.StatusManager.IsInSrv;
                bool isInsideFSS = _screenManager.StatusManager.CurrentGuiFocus == EliteJournalReader.Events.StatusGuiFocus.FssMode;
                bool isInsideSAA = _screenManager.StatusManager.CurrentGuiFocus == EliteJournalReader.Events.StatusGuiFocus.SaaMode;

                foreach (var kb in bindings)
                {
                    // In the SRV, buggy controls show and flight controls are skipped, and outside
                    // it the reverse holds. Fighting keys show only with hardpoints deployed. FSS
                    // and SAA keys show only while that GUI mode has focus. Utilities, Targeting
                    // and Orders always show.
                    bool skipCategory = kb.Category switch
                    {
                        BindingCategory.BuggyControls => !isInSrv,
                        BindingCategory.FSS => !isInsideFSS,
                        BindingCategory.SAA => !isInsideSAA,
                        BindingCategory.Fighting => !isHardpointsDeployed,
                        BindingCategory.FlightControls => isInSrv,
                        _ => false
                    };

                    if (skipCategory)
                    {
                        continue;
                    }

                    // This static SetLedColor overload takes a key and a colour, unlike the
                    // instance calls used elsewhere.
                    CalbeliaManager.SetLedColor(kb.CalbeliaKey, ledColors[kb.Category]);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError($"Error setting LED colors: {e.Message}");
                Trace.TraceInformation(e.ToString());
            }
            finally
            {
                // Zones is restored even when painting throws.
                _screenManager.CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Zones);
            }
        }
    }
}
