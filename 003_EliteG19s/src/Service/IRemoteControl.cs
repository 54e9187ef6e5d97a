/*
 * A WCF service contract for the remote commands the app accepts. These cover master and per-voice
 * volume, screen switching, music sources and playback, menu buttons and orrery camera moves. They
 * also cover speech, shopping lists, waypoints, alarms, macros and VR overlay toggles. No
 * operation sets IsOneWay, so callers wait for a reply even from void methods; only
 * GetWhatsPlaying and GetStatus return data. Many commands take an optional display type and index
 * to choose the screen that receives them.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.ServiceModel;
using System.Text.Json;
using EliteG19s.Memories;

namespace EliteG19s.Service;

[ServiceContract]
public interface IRemoteControl
{
    /// <summary>
    /// The delta is a signed int, so one call can raise or lower the volume, while VolumeUp and
    /// VolumeDown take no amount.
    /// </summary>
    [OperationContract]
    void ChangeVolume(int delta);

    [OperationContract]
    void VolumeUp();

    [OperationContract]
    void VolumeDown();

    [OperationContract]
    void Mute();

    /// <summary>
    /// A null displayType and a displayIndex of 0 are defaults that the C# compiler inserts at
    /// calls made through this interface type.
    /// </summary>
    [OperationContract]
    void SwitchScreen(string screenName, string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void ListenToRadiostation(string name);

    [OperationContract]
    void ListenToSpotifyPlaylist(string name);

    [OperationContract]
    void ListenToPodcast(string name);

    [OperationContract]
    void ListenToMusicFolder(string folder);

    [OperationContract]
    void StreamMusicUrl(string url);

    [OperationContract]
    void ListenToPlaylist(string m3uPath);

    [OperationContract]
    void StopMusic();

    [OperationContract]
    void GoToNextTrack();

    [OperationContract]
    void GoToPreviousTrack();

    [OperationContract]
    void ShuffleMusic();

    [OperationContract]
    void PauseMusic();

    [OperationContract]
    void ResumeMusic();

    /// <summary>
    /// The skip amount is in whole seconds and defaults to 30 when a C# caller leaves it out.
    /// </summary>
    [OperationContract]
    void MusicSkipBack(int seconds = 30);

    [OperationContract]
    void MusicSkipForward(int seconds = 30);

    [OperationContract]
    void ShowAudioVisualization(string name, string? displayType = null, int displayIndex = 0);

    /// <summary>
    /// Each voice channel repeats one pattern: a bool call to switch it on or off, a signed delta
    /// change, and fixed up and down steps.
    /// </summary>
    [OperationContract]
    void ListenToSpaceTrafficControl(bool isEnabled);

    [OperationContract]
    void ChangeSpaceTrafficVolume(int delta);

    [OperationContract]
    void SpaceTrafficVolumeUp();

    [OperationContract]
    void SpaceTrafficVolumeDown();

    [OperationContract]
    void ListenToNPCVoices(bool isEnabled);

    [OperationContract]
    void ChangeNPCVolume(int delta);

    [OperationContract]
    void NPCVolumeUp();

    [OperationContract]
    void NPCVolumeDown();

    [OperationContract]
    void ListenToCMDRVoices(bool isEnabled);

    [OperationContract]
    void ChangeCMDRVolume(int delta);

    [OperationContract]
    void CMDRVolumeUp();

    [OperationContract]
    void CMDRVolumeDown();

    [OperationContract]
    void ListenToShipAI(bool isEnabled);

    [OperationContract]
    void ChangeShipAIVolume(int delta);

    [OperationContract]
    void ShipAIVolumeUp();

    [OperationContract]
    void ShipAIVolumeDown();

    [OperationContract]
    void ButtonUp(string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void ButtonDown(string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void ButtonLeft(string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void ButtonRight(string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void ButtonMenu(string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void ButtonOK(string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void ButtonCancel(string? displayType = null, int displayIndex = 0);

    /// <summary>
    /// Button takes the button as a string name, next to the fixed-name calls above.
    /// </summary>
    [OperationContract]
    void Button(string buttonName, string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void SelectInteractiveOption(string option);

    [OperationContract]
    AudioMetadataDTO GetWhatsPlaying();

    [OperationContract]
    LocationDTO GetStatus();

    [OperationContract]
    void OrreryFaster(string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void OrrerySlower(string? displayType = null, int displayIndex = 0);

    /// <summary>
    /// The direction is free text and the amount is an int, so the implementation decides which
    /// direction strings it accepts.
    /// </summary>
    [OperationContract]
    void OrreryPan(string direction, int amount, string? displayType = null, int displayIndex = 0);

    /// <summary>
    /// Tilt takes float degrees, so fractional angles pass through as given.
    /// </summary>
    [OperationContract]
    void OrreryTilt(float degrees, string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void OrreryResetView(string? displayType = null, int displayIndex = 0);

    [OperationContract]
    void Speak(string message, bool isUseCache);

    [OperationContract]
    void FindCommodity(string commodity, bool isBuying);

    [OperationContract]
    void ClearShoppingList();

    [OperationContract]
    void AddToShoppingList(string commodity, int amount);

    [OperationContract]
    void ReadShoppingList();

    [OperationContract]
    void MarkPosition();

    [OperationContract]
    void NextWaypoint();

    [OperationContract]
    void ShowMessage(string message);

    [OperationContract]
    void Log(string message);

    [OperationContract]
    void LogError(string message);

    /// <summary>
    /// The params keyword only shapes C# call syntax; the operation still receives one object
    /// array.
    /// </summary>
    [OperationContract]
    void SpeakMessage(string key, params object[] args);

    [OperationContract]
    void AddAlarm(AlarmType type, string name, string destination, DateTime timeUtc);

    [OperationContract]
    void SetDestination(string systemName);

    /// <summary>
    /// Variables arrive as one optional JSON string rather than as typed parameters.
    /// </summary>
    [OperationContract]
    void ExecuteMacro(string macroName, string? variablesJson = null);

    [OperationContract]
    void ToggleSteamVROverlay();

    [OperationContract]
    void ToggleVrOnlyMode();

    [OperationContract]
    void ToggleSteamVRControllerInput();

    [OperationContract]
    void ToggleSteamVRMonitorMode();
}
