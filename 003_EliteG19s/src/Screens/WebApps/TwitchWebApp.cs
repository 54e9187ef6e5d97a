/*
 * Plays a Twitch channel in an embedded browser page built from an HTML template, and keeps a
 * desired and a current value for both player state and volume. Callers and the audio provider
 * change only the desired values, page callbacks through TwitchJavascriptManager set the current
 * state, and OnTick closes each gap by calling the page's script functions. A volume change also
 * turns on a centred volume overlay, which Draw shows for three seconds. GetTopStreams separately
 * fetches a list of English-language Elite: Dangerous streams as options to choose from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using EliteG19s.Utilities;
using Newtonsoft.Json.Linq;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens.WebApps
{
    public class TwitchWebApp : WebApp<TwitchOptions>
    {
        private readonly string _htmlTemplate;
        /// <summary>
        /// Page size stored by Activate and written into the HTML by GetHtml.
        /// </summary>
        private int _width;
        private int _height;
        /// <summary>
        /// Volume that should be applied; OnTick sends it to the page when it differs from
        /// _actualVolume, the last value sent.
        /// </summary>
        private float _desiredVolume;
        private float _actualVolume;
        /// <summary>
        /// Set by OnTick when a volume was sent and consumed by the next Draw, which starts the
        /// overlay.
        /// </summary>
        private bool _showVolume;
        /// <summary>
        /// Stopwatch timestamp until which Draw keeps the volume text on screen.
        /// </summary>
        private long _volumeAnimEnd;
        private DisplayText _volumeText;
        /// <summary>
        /// Makes OnTick return at once if a call arrives while an earlier one is still running.
        /// </summary>
        private bool isBusy;

        internal AudioProvider AudioProvider { get; private set; }

        private TwitchState _desiredState = TwitchState.Unknown;

        private TwitchState _currentState = TwitchState.Unknown;

        /// <summary>
        /// Reads give the state last applied or reported, but writes only set the target, so a
        /// value just written is not read back until OnTick applies it.
        /// </summary>
        public TwitchState State
        {
            get => _currentState;
            set => _desiredState = value;
        }

        /// <summary>
        /// Same split as State: reads give the last volume sent to the page, writes give the
        /// target.
        /// </summary>
        public float Volume
        {
            get => _actualVolume;
            set => _desiredVolume = value;
        }

        public TwitchWebApp(Display display) : base("Twitch")
        {
            _htmlTemplate = ReadTextResource("EliteG19s.Screens.WebApps.Html.Twitch.html");
            // Sets only the desired state; the current state already starts at Unknown.
            State = TwitchState.Unknown;
            AudioProvider = new TwitchAudioProvider(this, display.ScreenManager);
        }

        /// <summary>
        /// Sets up a new run: size for the template, this app's audio provider registered with the
        /// screen manager, its volume as the target, and Playing as the target state. The scripting
        /// object is assigned before the page is served so its callbacks reach this instance.
        /// </summary>
        public override void Activate(WebBrowser browser, int width, int height, TwitchOptions options)
        {
            IsReady = false;
            _width = width;
            _height = height;
            Screen.ScreenManager.SetAudioProvider(AudioProvider);
            _desiredVolume = AudioProvider.Volume;
            _desiredState = TwitchState.Playing;
            browser.ObjectForScripting = new TwitchJavascriptManager(this);
            CurrentOptions = options;
        }

        public override void Deactivate(WebBrowser browser)
        {
            browser.ObjectForScripting = null;
        }

        public override meHttpServer.HttpResponse GetHtml(meHttpServer.HttpRequest request)
        {
            string id;
            // Read once into a local so the null check and later uses see the same options object.
            TwitchOptions options = CurrentOptions;
            if (options == null)
            {
                // Use a default channel
                id = "ExampleChannel";
            }
            else
            {
                id = options.ChannelId;

                // Sends the channel's text and thumbnail to the audio provider; getting the
                // thumbnail may download it the first time.
                AudioProvider.UpdateInfo(new AudioMetadata
                {
                    Station = "Twitch",
                    Artist = options.Artist,
                    Title = options.Name,
                    CoverArt = options.GetThumbnailImage()
                });
            }

            // Invariant culture keeps numbers in the script valid in every locale, e.g. a volume
            // of 0.5 becomes "0.5" and not "0,5".
            var html = _htmlTemplate
                .Replace("@@WIDTH@@", _width.ToString(CultureInfo.InvariantCulture))
                .Replace("@@HEIGHT@@", _height.ToString(CultureInfo.InvariantCulture))
                .Replace("@@VOLUME@@", _desiredVolume.ToString(CultureInfo.InvariantCulture))
                .Replace("@@CHANNEL_ID@@", id);
            return new meHttpServer.HttpResponse
            {
                Text = html
            };
        }

        public override void OnTick(WebBrowser browser)
        {
            // Guard for re-entry; the finally block clears it even if a script call throws.
            if (isBusy)
                return;
            isBusy = true;

            try
            {
                // Example: after Activate sets the target to Playing and the page reports Ready,
                // the two differ, so the next tick calls playVideo and records Playing.
                if (_desiredState != _currentState)
                {
                    switch (_desiredState)
                    {
                        case TwitchState.Playing:
                            Trace.TraceInformation("Switching to play state");
                            browser.Document.InvokeScript("playVideo", null);
                            _currentState = TwitchState.Playing;
                            break;
                        case TwitchState.Paused:
                            Trace.TraceInformation("Switching to pause state");
                            browser.Document.InvokeScript("pauseVideo", null);
                            _currentState = TwitchState.Paused;
                            break;
                        case TwitchState.Ended:
                            Trace.TraceInformation("Switching to ended state");
                            browser.Document.InvokeScript("stopVideo", null);
                            // An Ended target calls stopVideo but records Paused as the current
                            // state.
                            _currentState = TwitchState.Paused;
                            break;
                        // Ready, Online, Offline and Unknown have no page command, so the target
                        // is simply taken as current.
                        default:
                            _currentState = _desiredState;
                            break;
                    }
                }

                // The value is stored as sent and the overlay is flagged, so the change is shown
                // once per new value.
                if (_desiredVolume != _actualVolume)
                {
                    browser.Document.InvokeScript("setVolume", new object[] { _desiredVolume });
                    _actualVolume = _desiredVolume;
                    _showVolume = true;
                }
            }
            finally
            {
                isBusy = false;
            }
        }

        public override bool OnButton(CalbeliaButtonEventArgs args)
        {
            // The Play button toggles on the current state; returning true marks the button as
            // handled, and any other button returns false.
            if (args.Button == Calbelia.CalbeliaButtons.Play)
            {
                if (State == TwitchState.Playing)
                {
                    Pause();
                }
                else
                {
                    Play();
                }
                return true;
            }
            return false;
        }

        public override void Draw(long ticks)
        {
            // Runs once per volume change: the end time is set three Stopwatch seconds after this
            // frame, and the text is rebuilt, e.g. a volume of 0.456 shows "Volume: 46". The old
            // text object is disposed first.
            if (_showVolume)
            {
                _showVolume = false;
                _volumeAnimEnd = ticks + 3 * Stopwatch.Frequency;
                int volumePerc = (int)Math.Round(Volume * 100.0f);
                _volumeText?.Dispose();
                _volumeText = Screen.Display.CreateText(EliteFont.EuroCaps, FontSize.Large, String.Format("Volume: {0}", volumePerc), float.MaxValue, float.MaxValue);
            }

            // While the end time lies ahead, the text is centred using its measured size.
            if (_volumeAnimEnd > ticks)
            {
                _volumeText.Draw(new Vector2((Screen.Display.Width - _volumeText.Metrics.Width) / 2, (Screen.Display.Height - _volumeText.Metrics.Height) / 2), Screen.Display.GetBrush(EliteBrush.Orange), DrawTextOptions.None);
            }
        }

        /// <summary>
        /// Re-showing the screen sets Playing as the target, which OnTick then applies.
        /// </summary>
        public override void OnScreenActivated()
        {
            Play();
        }

        public override void OnScreenDeactivated()
        {
        }

        private void Play()
        {
            State = TwitchState.Playing;
        }

        private void Pause()
        {
            State = TwitchState.Paused;
        }

        public enum TwitchState
        {
            Unknown = -1,
            Playing = 0,
            Paused = 1,
            Ready = 2,
            Ended = 3,
            Online = 4,
            Offline = 5
        }

        internal void SetVolume(float volume)
        {
            _desiredVolume = volume;
        }

        /// <summary>
        /// Sets the current state, not the target; used by the page callbacks to record what the
        /// player reports.
        /// </summary>
        internal void SetState(TwitchState state)
        {
            _currentState = state;
        }

        public override void StopApp()
        {
            Pause();
        }

        protected override void CleanUp()
        {
            _volumeText?.Dispose();
        }

        /// <summary>
        /// Never returns null: any network or parse error is logged and an empty list is returned
        /// instead. Streams without channel or preview data are dropped, those with a language
        /// other than "en" are dropped (a missing language is kept), and Take(count) limits the up
        /// to 25 streams the request asks for.
        /// </summary>
        public static async Task<IEnumerable<TwitchOptions>> GetTopStreams(int count)
        {
            List<TwitchOptions> topStreams = null;
            try
            {
                using (var webclient = new System.Net.WebClient { Encoding = Encoding.UTF8 })
                {
                    webclient.Headers.Add("Client-ID", "YOUR_TWITCH_CLIENT_ID");
                    string json = await webclient.DownloadStringTaskAsync("https://api.twitch.tv/kraken/streams?game=Elite:%20Dangerous&limit=25");
                    if (!string.IsNullOrEmpty(json))
                    {
                        JObject feedResource = JObject.Parse(json);
                        if (feedResource != null && feedResource.TryGetValue("streams", out var streams))
                        {
                            if (streams.HasValues)
                            {
                                topStreams = streams.Where(stream => stream["channel"] != null &&
                                     stream["preview"] != null)
                                     .Where(stream => stream["channel"]["language"] == null || "en" == stream["channel"]["language"].ToString())
                                     .Select(stream =>
                                         new TwitchOptions
                                         {
                                             Artist = Convert.ToString(stream["channel"]["display_name"], CultureInfo.InvariantCulture),
                                             Name = Convert.ToString(stream["channel"]["status"], CultureInfo.InvariantCulture),
                                             ChannelId = Convert.ToString(stream["channel"]["name"], CultureInfo.InvariantCulture),
                                             Thumbnail = Convert.ToString(stream["preview"]["medium"], CultureInfo.InvariantCulture)
                                         }).Take(count).ToList();
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.TraceWarning("Error while retrieving Twitch streams: " + exc.Message);
            }

            if (topStreams == null)
            {
                topStreams = new List<TwitchOptions>();
            }

            return topStreams;
        }

        public override bool IsCurrentOptions(object options)
        {
            // False for null and for any object that is not TwitchOptions; otherwise matches on
            // ChannelId through Equals.
            return (options is TwitchOptions && ((TwitchOptions)options).Equals(CurrentOptions));
        }

        /// <summary>
        /// Null options give a null string, and a null string deserializes to null, so an empty
        /// selection survives a round trip.
        /// </summary>
        public override string SerializeOptions(WebBrowser browser)
        {
            var options = CurrentOptions;
            if (options == null)
                return null;

            return options.TrySerialize();
        }

        public override object DeserializeOptions(string serializedOptions)
        {
            if (serializedOptions == null)
                return null;

            return serializedOptions.TryDeserialize<TwitchOptions>();
        }

        /// <summary>
        /// Connects the screen manager's audio controls to this app. Volume changes become the
        /// app's target volume, and both Pause and StopPlayback act through the target state, so
        /// OnTick carries them out.
        /// </summary>
        private class TwitchAudioProvider : VideoAudioProvider
        {
            private readonly TwitchWebApp app;

            public TwitchAudioProvider(TwitchWebApp app, ScreenManager screenManager) : base("Twitch", screenManager)
            {
                this.app = app;
            }

            protected override void UpdateVolume(float newVolume)
            {
                app.SetVolume(newVolume);
                base.UpdateVolume(newVolume);
            }

            /// <summary>
            /// The volume is passed through unchanged.
            /// </summary>
            protected override float CalculateActualVolume(float vol)
            {
                return vol;
            }

            /// <summary>
            /// Reports no playback position.
            /// </summary>
            public override TimeSpan? CurrentTime => null;

            /// <summary>
            /// Works as a toggle: from Playing it pauses, from any other current state it plays,
            /// and IsPlaying is updated to match.
            /// </summary>
            public override void Pause()
            {
                if (app.State == TwitchState.Playing)
                {
                    app.Pause();
                    IsPlaying = false;
                }
                else
                {
                    app.Play();
                    IsPlaying = true;
                }
            }

            public override void StopPlayback()
            {
                app.Pause();
                IsPlaying = false;
            }

            public override void Next()
            {

            }

            public override void Previous()
            {

            }

            public override void SkipBack()
            {

            }

            public override void Shuffle()
            {

            }

            public override void SkipForward()
            {

            }

            /// <summary>
            /// Refreshes the title from the metadata, then tells the screen manager the audio
            /// information changed.
            /// </summary>
            protected override void UpdateInfo(ScreenManager screenManager, AudioMetadata metadata)
            {
                UpdateTitle(metadata);
                screenManager.UpdateAudioInfo();
            }
        }

    }
}
