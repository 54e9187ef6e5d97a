using System;
using System.Windows.Forms;
using EliteG19s.Memories;
using StopReason = EliteG19s.ScreenManager.StopReason;

namespace EliteG19s.Windows
{
    internal static class Program
    {
        /// <summary>Reads the options file without writing it back.</summary>
        private sealed class OptionsProbe(Version version, string[] args) : EliteG19sOptions(version, args, true, false);

        /// <summary>The defaults of a first start, written only by the wizard's Finish.</summary>
        private sealed class FirstStartOptions(Version version, string[] args) : EliteG19sOptions(version, args, false, true);

        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            // The renderer registers its embedded fonts (icons, the HUD faces) when it starts; under Mono, GDI+ knows
            // only the fonts registered before it first draws text (the wizard, the splash), so they come first.
            using (var factory = new SharpDX.DirectWrite.Factory(SharpDX.DirectWrite.FactoryType.Shared))
            using (var loader = new Fonts.ResourceFontLoader(factory))
                new SharpDX.DirectWrite.FontCollection(factory, loader, loader.Key).Dispose();
            Version version = AppVersion.Current;
            IStartupMeasurementSession measurement = StartupMeasurement.InitializeFromArgs(args, version);
            bool interactive = measurement?.ShouldSkipInteractiveStartupUi != true;
            // The defaults carry version 0.0.0.0 until an options file is read: a first start. Until its wizard
            // finishes nothing writes the options file, and a cancelled one ends the start, so the next is a first start.
            bool firstStart = interactive && new OptionsProbe(version, args).LastRunVersion == "0.0.0.0";
            bool wizardShown = firstStart && ShowWizard(new FirstStartOptions(version, args));
            if (firstStart && !wizardShown) return;

            while (true)
            {
                ScreenManager sm;
                using (SplashForm splash = interactive ? new SplashForm() : null)
                {
                    splash?.Show();
                    splash?.Refresh();
                    sm = new ScreenManager(version, args, splash, wizardShown);
                }

                // Keys typed into the program's windows reach the macros' hotkeys through it.
                using var hotkeys = new HotkeyManager();
                sm.RegisterHotKeys(hotkeys);

                // The loop ends when the manager has stopped; OnStop comes from its update task.
                var loop = new ApplicationContext();
                using var marshal = new Control();
                _ = marshal.Handle;
                sm.OnStop += (_, _) => marshal.BeginInvoke(new Action(loop.ExitThread));
                if (measurement != null) measurement.Completed += (_, _) => sm.Quit();
                if (sm.Run()) Application.Run(loop);

                StopReason reason = sm.RequestedStopReason;
                sm.Dispose();
                if (reason != StopReason.SettingsWizard) break;
                wizardShown = ShowWizard(new EliteG19sOptions(version, args));
            }
        }

        /// <summary>
        /// Shows the settings wizard over the options and the commanders' memories; Finish saves
        /// the options, then the memories are saved here.
        /// </summary>
        private static bool ShowWizard(EliteG19sOptions options)
        {
            var memoryManager = new MemoryManager(options.DataFolder, options);
            using var wizard = new SettingsWizardForm(options, memoryManager.Memories);
            if (wizard.ShowDialog() != DialogResult.OK) return false;
            memoryManager.Save();
            return true;
        }
    }
}
