/*
 * Receives callbacks from the player page's script, exposed to it through the browser's scripting
 * object, and writes each reported state straight into the owning TwitchWebApp's current state.
 * OnTick compares that with the desired state, so a report that differs, such as a pause while
 * play is desired, makes the next tick send the command again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming

namespace EliteG19s.Screens.WebApps
{
    [ComVisible(true)]
    public class TwitchJavascriptManager
    {
        private readonly TwitchWebApp _app;

        public TwitchJavascriptManager(TwitchWebApp app)
        {
            _app = app;
        }

        public void Log(string message)
        {
            Trace.TraceInformation("Twitch: " + message);
        }

        public void OnReady()
        {
            // Marks the page usable and takes the provider's volume as the desired volume, which
            // the next OnTick sends to the page.
            _app.IsReady = true;
            _app.SetState(TwitchWebApp.TwitchState.Ready);
            _app.SetVolume(_app.AudioProvider.Volume);
        }

        public void OnPlay()
        {
            _app.SetState(TwitchWebApp.TwitchState.Playing);
        }

        public void OnPause()
        {
            _app.SetState(TwitchWebApp.TwitchState.Paused);
        }

        public void OnEnded()
        {
            _app.SetState(TwitchWebApp.TwitchState.Ended);
        }

        public void OnOnline()
        {
            _app.SetState(TwitchWebApp.TwitchState.Online);
        }

        public void OnOffline()
        {
            _app.SetState(TwitchWebApp.TwitchState.Offline);
        }
    }
}
