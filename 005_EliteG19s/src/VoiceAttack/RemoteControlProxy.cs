/*
 * Turns each remote-control call into one request over a local named pipe, then returns or throws
 * based on the host's reply. Every public method goes through SendVoid or SendResult, and both go
 * through SendRequest. SendRequest opens a fresh pipe connection, writes one line of JSON with the
 * command name and its arguments in order, reads one line back and checks its success flag. No
 * connection is kept between calls, so the only shared state is the pipe name and connect timeout
 * set in the constructor.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EliteG19s;
using EliteG19s.Service;

namespace EliteG19s.VoiceAttack
{
    /// <summary>
    /// A proxy for the remote control service which communicates with the host process.
    /// </summary>
    public class RemoteControlProxy : IRemoteControl, IDisposable
    {
        /// <summary>
        /// Name of the server pipe on the local machine; a host must be listening under exactly
        /// this name or Connect times out.
        /// </summary>
        private readonly string _pipeName;
        /// <summary>
        /// Milliseconds that Connect waits for a server; it does not bound the wait for the reply.
        /// </summary>
        private readonly int _timeoutMs;

        /// <summary>
        /// A null pipe name throws ArgumentNullException here rather than at the first call. The
        /// timeout is not checked here; Connect rejects negative values other than -1, and -1 waits
        /// forever.
        /// </summary>
        public RemoteControlProxy(string pipeName = "BrileRix.EliteG19s.RemoteControl", int timeoutMs = 2000)
        {
            _pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
            _timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Runs the action synchronously against this same proxy, so each call it makes is a
        /// separate round trip; a null action does nothing.
        /// </summary>
        public void Invoke(Action<IRemoteControl> action)
        {
            if (action == null) return;
            action(this);
        }

        public void Dispose()
        {
            // Nothing persistent to dispose (pipes are opened per-request)
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sends one command and returns the parsed reply only when it reports success, and throws
        /// otherwise, so callers never receive a failed reply. Example: SendRequest("ChangeVolume",
        /// 5) writes {"command":"ChangeVolume","args":[5]} followed by a newline.
        /// </summary>
        private JObject SendRequest(string command, params object[] args)
        {
            var req = new JObject { ["command"] = command };
            // With no arguments the args key is left out entirely rather than sent as an empty
            // array.
            if (args != null && args.Length > 0)
            {
                req["args"] = JArray.FromObject(args);
            }

            // Formatting.None keeps the request on one line, matching the one-line
            // WriteLine/ReadLine exchange; indented JSON would be spread across several lines.
            string reqJson = req.ToString(Formatting.None);

            // "." is the local machine, and a connection per request leaves nothing open between
            // calls; Connect throws TimeoutException if no server answers within _timeoutMs.
            using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.None))
            {
                client.Connect(_timeoutMs);
                // AutoFlush on the writer pushes the request into the pipe right after WriteLine;
                // without it the bytes could sit in the buffer while ReadLine waits for a reply.
                using (var reader = new StreamReader(client, Encoding.UTF8))
                using (var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true })
                {
                    writer.WriteLine(reqJson);

                    // Blocks until the host writes a full line or closes its end; null means the
                    // pipe closed without any reply.
                    string respLine = reader.ReadLine();
                    if (respLine == null) throw new IOException("No response from remote control host");

                    // A reply that is not valid JSON makes JObject.Parse throw before the success
                    // check runs.
                    var respObj = JObject.Parse(respLine);
                    // Only a JSON boolean true counts as success; a missing flag, false, or the
                    // string "true" all fall through to the error path.
                    if (respObj.TryGetValue("success", out var okToken) && okToken.Type == JTokenType.Boolean && okToken.Value<bool>() == true)
                    {
                        return respObj;
                    }

                    // The host's error text is used only when it is a JSON string, e.g.
                    // {"success":false,"error":"Unknown command"} throws "Remote call failed:
                    // Unknown command"; otherwise the message ends in "Remote error".
                    string err = "Remote error";
                    if (respObj.TryGetValue("error", out var errTok) && errTok.Type == JTokenType.String) err = errTok.Value<string>();
                    throw new InvalidOperationException("Remote call failed: " + err);
                }
            }
        }

        /// <summary>
        /// Discards the reply but still throws on any failure, so void commands report errors to
        /// the caller.
        /// </summary>
        private void SendVoid(string command, params object[] args)
        {
            SendRequest(command, args);
        }

        /// <summary>
        /// A reply with no result, or a null result, yields default(T), which is null for the DTO
        /// types used here; otherwise ToObject converts the token and throws if its shape does not
        /// fit T.
        /// </summary>
        private T SendResult<T>(string command, params object[] args)
        {
            var resp = SendRequest(command, args);
            if (resp.TryGetValue("result", out var resultToken))
            {
                if (resultToken.Type == JTokenType.Null) return default(T);
                return resultToken.ToObject<T>();
            }

            return default(T);
        }

        // IRemoteControl methods converted to remote calls
        // Audio
        public void ChangeVolume(int delta) => SendVoid("ChangeVolume", delta);
        public void VolumeUp() => SendVoid("VolumeUp");
        public void VolumeDown() => SendVoid("VolumeDown");
        public void Mute() => SendVoid("Mute");
        /// <summary>
        /// Optional parameters are always sent, by position: SwitchScreen("Orrery") sends args
        /// ["Orrery",null,0], and the null stays a JSON null.
        /// </summary>
        public void SwitchScreen(string screenName, string displayType = null, int displayIndex = 0) => SendVoid("SwitchScreen", screenName, displayType, displayIndex);
        public void ListenToRadiostation(string name) => SendVoid("ListenToRadiostation", name);
        public void ListenToSpotifyPlaylist(string name) => SendVoid("ListenToSpotifyPlaylist", name);
        public void ListenToPodcast(string name) => SendVoid("ListenToPodcast", name);
        public void ListenToMusicFolder(string folder) => SendVoid("ListenToMusicFolder", folder);
        public void StreamMusicUrl(string url) => SendVoid("StreamMusicUrl", url);
        public void ListenToPlaylist(string m3uPath) => SendVoid("ListenToPlaylist", m3uPath);
        public void StopMusic() => SendVoid("StopMusic");
        public void GoToNextTrack() => SendVoid("GoToNextTrack");
        public void GoToPreviousTrack() => SendVoid("GoToPreviousTrack");
        public void ShuffleMusic() => SendVoid("ShuffleMusic");
        public void PauseMusic() => SendVoid("PauseMusic");
        public void ResumeMusic() => SendVoid("ResumeMusic");
        public void MusicSkipBack(int seconds) => SendVoid("MusicSkipBack", seconds);
        public void MusicSkipForward(int seconds) => SendVoid("MusicSkipForward", seconds);
        public void ShowAudioVisualization(string name, string displayType = null, int displayIndex = 0) => SendVoid("ShowAudioVisualization", name, displayType, displayIndex);
        public void ListenToSpaceTrafficControl(bool isEnabled) => SendVoid("ListenToSpaceTrafficControl", isEnabled);
        public void ListenToNPCVoices(bool isEnabled) => SendVoid("ListenToNPCVoices", isEnabled);
        public void ListenToCMDRVoices(bool isEnabled) => SendVoid("ListenToCMDRVoices", isEnabled);
        public void ListenToShipAI(bool isEnabled) => SendVoid("ListenToShipAI", isEnabled);
        public void ChangeSpaceTrafficVolume(int delta) => SendVoid("ChangeSpaceTrafficVolume", delta);
        public void SpaceTrafficVolumeUp() => SendVoid("SpaceTrafficVolumeUp");
        public void SpaceTrafficVolumeDown() => SendVoid("SpaceTrafficVolumeDown");
        public void ChangeNPCVolume(int delta) => SendVoid("ChangeNPCVolume", delta);
        public void NPCVolumeUp() => SendVoid("NPCVolumeUp");
        public void NPCVolumeDown() => SendVoid("NPCVolumeDown");
        public void ChangeCMDRVolume(int delta) => SendVoid("ChangeCMDRVolume", delta);
        public void CMDRVolumeUp() => SendVoid("CMDRVolumeUp");
        public void CMDRVolumeDown() => SendVoid("CMDRVolumeDown");
        public void ChangeShipAIVolume(int delta) => SendVoid("ChangeShipAIVolume", delta);
        public void ShipAIVolumeUp() => SendVoid("ShipAIVolumeUp");
        public void ShipAIVolumeDown() => SendVoid("ShipAIVolumeDown");

        // Screen Controls
        public void ButtonUp(string displayType = null, int displayIndex = 0) => SendVoid("ButtonUp", displayType, displayIndex);
        public void ButtonDown(string displayType = null, int displayIndex = 0) => SendVoid("ButtonDown", displayType, displayIndex);
        public void ButtonLeft(string displayType = null, int displayIndex = 0) => SendVoid("ButtonLeft", displayType, displayIndex);
        public void ButtonRight(string displayType = null, int displayIndex = 0) => SendVoid("ButtonRight", displayType, displayIndex);
        public void ButtonMenu(string displayType = null, int displayIndex = 0) => SendVoid("ButtonMenu", displayType, displayIndex);
        public void ButtonOK(string displayType = null, int displayIndex = 0) => SendVoid("ButtonOK", displayType, displayIndex);
        public void ButtonCancel(string displayType = null, int displayIndex = 0) => SendVoid("ButtonCancel", displayType, displayIndex);
        public void Button(string buttonName, string displayType = null, int displayIndex = 0) => SendVoid("Button", buttonName, displayType, displayIndex);
        public void SelectInteractiveOption(string option) => SendVoid("SelectInteractiveOption", option);

        /// <summary>
        /// Returns null when the host sends no result; Newtonsoft fills the CoverArt bytes from a
        /// base64 string.
        /// </summary>
        public AudioMetadataDTO GetWhatsPlaying()
        {
            return SendResult<AudioMetadataDTO>("GetWhatsPlaying");
        }

        public LocationDTO GetStatus()
        {
            return SendResult<LocationDTO>("GetStatus");
        }

        // Orrery
        public void OrreryFaster(string displayType = null, int displayIndex = 0) => SendVoid("OrreryFaster", displayType, displayIndex);
        public void OrrerySlower(string displayType = null, int displayIndex = 0) => SendVoid("OrrerySlower", displayType, displayIndex);
        public void OrreryResetView(string displayType = null, int displayIndex = 0) => SendVoid("OrreryResetView", displayType, displayIndex);
        public void OrreryPan(string direction, int amount, string displayType = null, int displayIndex = 0) => SendVoid("OrreryPan", direction, amount, displayType, displayIndex);
        public void OrreryTilt(float degrees, string displayType = null, int displayIndex = 0) => SendVoid("OrreryTilt", degrees, displayType, displayIndex);

        // Speech & Notifications
        public void Speak(string message, bool isUseCache) => SendVoid("Speak", message, isUseCache);
        public void FindCommodity(string commodity, bool isBuying) => SendVoid("FindCommodity", commodity, isBuying);
        public void ClearShoppingList() => SendVoid("ClearShoppingList");
        public void AddToShoppingList(string commodity, int amount) => SendVoid("AddToShoppingList", commodity, amount);
        public void ReadShoppingList() => SendVoid("ReadShoppingList");
        public void MarkPosition() => SendVoid("MarkPosition");
        public void NextWaypoint() => SendVoid("NextWaypoint");
        public void ShowMessage(string message) => SendVoid("ShowMessage", message);
        public void Log(string message) => SendVoid("Log", message);
        public void LogError(string message) => SendVoid("LogError", message);
        /// <summary>
        /// The args array is passed as a single element, so message arguments arrive nested:
        /// SpeakMessage("k", 1, "x") sends args ["k",[1,"x"]].
        /// </summary>
        public void SpeakMessage(string key, params object[] args) => SendVoid("SpeakMessage", key, args);
        /// <summary>
        /// With Newtonsoft's default settings the enum is sent as its number and the DateTime as an
        /// ISO 8601 string, ending in Z when its Kind is Utc.
        /// </summary>
        public void AddAlarm(AlarmType type, string name, string destination, DateTime timeUtc) => SendVoid("AddAlarm", type, name, destination, timeUtc);

        // Navigation
        public void SetDestination(string systemName) => SendVoid("SetDestination", systemName);

        // Macros
        public void ExecuteMacro(string macroName, string variablesJson = null) => SendVoid("ExecuteMacro", macroName, variablesJson);

        // System
        public void ToggleSteamVROverlay() => SendVoid("ToggleSteamVROverlay");
        /// <summary>
        /// These toggles take no arguments, so their requests carry only the command key.
        /// </summary>
        public void ToggleVrOnlyMode() => SendVoid("ToggleVrOnlyMode");
        public void ToggleSteamVRControllerInput() => SendVoid("ToggleSteamVRControllerInput");
        public void ToggleSteamVRMonitorMode() => SendVoid("ToggleSteamVRMonitorMode");
    }
}
