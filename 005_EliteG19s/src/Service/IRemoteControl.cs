/*
 * Declares a WCF service contract through which another process can drive the application: audio
 * volume and playback, screens and display buttons, voice channels, orrery view, speech, commodity
 * lists, waypoints, logging, alarms, macros and VR modes. No operation sets IsOneWay, so each is
 * request-reply and a caller waits for it to finish. Only GetWhatsPlaying and GetStatus return
 * data, as DTOs; every other operation returns void. Many operations take an optional displayType
 * and displayIndex that name the display the action targets.
 */
using System;
using System.ServiceModel;
using EliteG19s;

namespace EliteG19s.Service {
    [ServiceContract]
    public interface IRemoteControl {
        /// <summary>
        /// delta is a signed int, so one operation can both raise and lower the volume; VolumeUp
        /// and VolumeDown take no amount.
        /// </summary>
        [OperationContract]
        void ChangeVolume( int delta );

        [OperationContract]
        void VolumeUp();

        [OperationContract]
        void VolumeDown();

        [OperationContract]
        void Mute();

        /// <summary>
        /// The null and 0 defaults exist only in C#; WCF metadata does not carry them, so clients
        /// built from that metadata must pass every argument.
        /// </summary>
        [OperationContract]
        void SwitchScreen( string screenName, string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void ListenToRadiostation( string name );

        [OperationContract]
        void ListenToSpotifyPlaylist( string name );

        [OperationContract]
        void ListenToPodcast( string name );

        [OperationContract]
        void ListenToMusicFolder( string folder );

        [OperationContract]
        void StreamMusicUrl( string url );

        [OperationContract]
        void ListenToPlaylist( string m3uPath );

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
        /// The 30-second default applies only to C# callers compiled against this interface, for
        /// example MusicSkipBack() sends 30.
        /// </summary>
        [OperationContract]
        void MusicSkipBack( int seconds = 30 );

        [OperationContract]
        void MusicSkipForward( int seconds = 30 );

        [OperationContract]
        void ShowAudioVisualization( string name, string displayType = null, int displayIndex = 0 );

        /// <summary>
        /// Each voice channel (space traffic, NPC, CMDR, ship AI) follows the same four-call
        /// pattern: an on/off toggle, a signed volume delta, and step up/down.
        /// </summary>
        [OperationContract]
        void ListenToSpaceTrafficControl( bool isEnabled );

        [OperationContract]
        void ChangeSpaceTrafficVolume( int delta );

        [OperationContract]
        void SpaceTrafficVolumeUp();

        [OperationContract]
        void SpaceTrafficVolumeDown();

        [OperationContract]
        void ListenToNPCVoices( bool isEnabled );

        [OperationContract]
        void ChangeNPCVolume( int delta );

        [OperationContract]
        void NPCVolumeUp();

        [OperationContract]
        void NPCVolumeDown();

        [OperationContract]
        void ListenToCMDRVoices( bool isEnabled );

        [OperationContract]
        void ChangeCMDRVolume( int delta );

        [OperationContract]
        void CMDRVolumeUp();

        [OperationContract]
        void CMDRVolumeDown();

        [OperationContract]
        void ListenToShipAI( bool isEnabled );

        [OperationContract]
        void ChangeShipAIVolume( int delta );

        [OperationContract]
        void ShipAIVolumeUp();

        [OperationContract]
        void ShipAIVolumeDown();

        [OperationContract]
        void ButtonUp( string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void ButtonDown( string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void ButtonLeft( string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void ButtonRight( string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void ButtonMenu( string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void ButtonOK( string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void ButtonCancel( string displayType = null, int displayIndex = 0 );

        /// <summary>
        /// Takes the button as a string name, unlike the fixed ButtonUp to ButtonCancel operations,
        /// so it can send buttons that have no operation of their own.
        /// </summary>
        [OperationContract]
        void Button( string buttonName, string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void SelectInteractiveOption( string option );

        /// <summary>
        /// Returns a data-transfer object rather than a domain type, because results must be
        /// serializable to cross the service boundary.
        /// </summary>
        [OperationContract]
        AudioMetadataDTO GetWhatsPlaying();

        [OperationContract]
        LocationDTO GetStatus();

        [OperationContract]
        void OrreryFaster( string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void OrrerySlower( string displayType = null, int displayIndex = 0 );

        /// <summary>
        /// direction is a free string and amount an int, so the contract does not check either
        /// value.
        /// </summary>
        [OperationContract]
        void OrreryPan( string direction, int amount, string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void OrreryTilt( float degrees, string displayType = null, int displayIndex = 0 );

        [OperationContract]
        void OrreryResetView( string displayType = null, int displayIndex = 0 );

        /// <summary>
        /// isUseCache has no default, so callers must always say whether a cached rendering may be
        /// used.
        /// </summary>
        [OperationContract]
        void Speak( string message, bool isUseCache );

        [OperationContract]
        void FindCommodity( string commodity, bool isBuying );

        [OperationContract]
        void ClearShoppingList();

        [OperationContract]
        void AddToShoppingList( string commodity, int amount );

        [OperationContract]
        void ReadShoppingList();

        [OperationContract]
        void MarkPosition();

        [OperationContract]
        void NextWaypoint();

        [OperationContract]
        void ShowMessage( string message );

        [OperationContract]
        void Log( string message );

        [OperationContract]
        void LogError( string message );

        /// <summary>
        /// params only changes C# call syntax; over the wire the arguments travel as an object
        /// array, so each element must be a type the serializer can handle.
        /// </summary>
        [OperationContract]
        void SpeakMessage( string key, params object[] args );

        /// <summary>
        /// type comes from the AlarmType enum, and the serializer sends it by member name.
        /// </summary>
        [OperationContract]
        void AddAlarm( AlarmType type, string name, string destination, DateTime timeUtc );

        [OperationContract]
        void SetDestination( string systemName );

        /// <summary>
        /// The variables travel as one JSON string, which may be null, not as a typed structure, so
        /// the contract leaves their shape open.
        /// </summary>
        [OperationContract]
        void ExecuteMacro( string macroName, string variablesJson = null );

        [OperationContract]
        void ToggleSteamVROverlay();

        [OperationContract]
        void ToggleVrOnlyMode();

        [OperationContract]
        void ToggleSteamVRControllerInput();

        [OperationContract]
        void ToggleSteamVRMonitorMode();
    }
}
