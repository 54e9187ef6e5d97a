/*
 * Hosts an arbitrary page in the shared browser. Activation marks the app ready, installs an audio
 * provider that reports itself as playing, and stores the options whose Url becomes the start
 * address. It serves no HTML of its own and handles no buttons, so all interaction comes from the
 * page itself. Its options are saved and restored through the serialization helpers and are
 * compared by Url.
 */
using meHttpServer;
using System;
using System.Windows.Forms;
using EliteG19s.Utilities;

namespace EliteG19s.Screens.WebApps
{
    public class GenericWebApp : WebApp<GenericWebAppOptions>
    {
        private readonly AudioProvider audioProvider;
        public GenericWebApp(Display display) : base("Generic")
        {
            // The provider is built once and reused, so every activation hands the same instance
            // to SetAudioProvider.
            audioProvider = new GenericWebAppAudioProvider(display.ScreenManager);
        }

        public override void Activate(WebBrowser browser, int width, int height, GenericWebAppOptions options)
        {
            // Setting IsReady here lets the screen start drawing captured frames right after the
            // switch completes.
            IsReady = true;
            Screen.ScreenManager.SetAudioProvider(audioProvider);
            CurrentOptions = options;
        }

        public override Uri GetStartUrl(int httpPort)
        {
            // Null options, or a null or empty Url, fall back to about:blank; for example, a Url
            // of "" yields a blank page.
            return new Uri(string.IsNullOrEmpty(CurrentOptions?.Url) ? "about:blank" : CurrentOptions.Url);
        }

        public override void Deactivate(WebBrowser browser)
        {
        }

        public override HttpResponse GetHtml(HttpRequest request)
        {
            return null;
        }

        #region Screen and Button Handling

        public override bool OnButton(CalbeliaButtonEventArgs args)
        {
            return false;
        }

        public override void OnScreenActivated()
        {
        }

        public override void OnScreenDeactivated()
        {
        }

        #endregion

        public override void OnTick(WebBrowser browser)
        {
            
        }

        public override void StopApp()
        {
            // nothing to do
        }

        protected override void CleanUp()
        {
            // nothing to do
        }

        public override bool IsCurrentOptions(object options)
        {
            // Anything that is not a GenericWebAppOptions, including null, is never current;
            // otherwise the check is an ordinal Url comparison.
            return options is GenericWebAppOptions genericOptions && genericOptions.Equals(CurrentOptions);
        }

        public override string SerializeOptions(WebBrowser browser)
        {
            return CurrentOptions?.TrySerialize();
        }

        public override object DeserializeOptions(string serializedOptions)
        {
            return serializedOptions?.TryDeserialize<GenericWebAppOptions>();
        }

        private class GenericWebAppAudioProvider : VideoAudioProvider
        {
            public GenericWebAppAudioProvider(ScreenManager screenManager) : base("Web", screenManager) { }

            public override TimeSpan? CurrentTime => null;

            public override void Next() { }

            public override void Pause() { }

            public override void Previous() { }

            public override void SkipBack() { }

            public override void Shuffle() { }

            public override void SkipForward() { }

            public override void StopPlayback() { }

            public override void OnActivated()
            {
                base.OnActivated();
                // Playback is marked as running on activation, and since Pause and StopPlayback do
                // nothing, it stays that way.
                IsPlaying = true;
            }
        }
    }
}
