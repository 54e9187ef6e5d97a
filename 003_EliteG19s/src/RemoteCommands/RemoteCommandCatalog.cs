/*
 * Builds the lookup table that maps remote command names to their handlers. CreateHandlers creates
 * each handler class listed here and registers it through AddHandler under the name that handler
 * reports in CommandName, so the key comes from the handler itself, not from this list. Keys
 * compare without regard to case: a caller finds AddAlarm as "addalarm", and two names that differ
 * only in case count as duplicates. Registration stops with an exception at the first duplicate,
 * so a clash shows up when the table is built rather than one handler silently hiding another.
 */
using System;
using System.Collections.Generic;
using EliteG19s.RemoteCommands.Handlers;

namespace EliteG19s.RemoteCommands;

public static class RemoteCommandCatalog
{
    /// <summary>
    /// Each call creates new handler instances and a new dictionary owned by the caller, so
    /// separate tables share no handler objects. The order of these lines has no effect on lookup.
    /// It only decides which of two clashing handlers is named in the error, since the second one
    /// to register triggers it.
    /// </summary>
    public static Dictionary<string, RemoteCommandHandler> CreateHandlers()
    {
        // OrdinalIgnoreCase compares character codes without culture rules, so lookups ignore case
        // the same way under every machine locale.
        var handlers = new Dictionary<string, RemoteCommandHandler>(StringComparer.OrdinalIgnoreCase);

        // Handlers are built with no arguments and hold no RemoteControl. The controller is passed
        // into each HandleCommandAsync call instead.
        AddHandler(handlers, new VolumeUpCommandHandler());
        AddHandler(handlers, new VolumeDownCommandHandler());
        AddHandler(handlers, new ChangeVolumeCommandHandler());
        AddHandler(handlers, new MuteCommandHandler());
        AddHandler(handlers, new MuteMicrophoneCommandHandler());
        AddHandler(handlers, new StopMusicCommandHandler());
        AddHandler(handlers, new PauseMusicCommandHandler());
        AddHandler(handlers, new ResumeMusicCommandHandler());
        AddHandler(handlers, new GoToNextTrackCommandHandler());
        AddHandler(handlers, new GoToPreviousTrackCommandHandler());
        AddHandler(handlers, new ShuffleMusicCommandHandler());
        AddHandler(handlers, new MusicSkipForwardCommandHandler());
        AddHandler(handlers, new MusicSkipBackCommandHandler());
        AddHandler(handlers, new ListenToRadiostationCommandHandler());
        AddHandler(handlers, new ListenToSpotifyPlaylistCommandHandler());
        AddHandler(handlers, new ListenToPodcastCommandHandler());
        AddHandler(handlers, new ListenToMusicFolderCommandHandler());
        AddHandler(handlers, new StreamMusicUrlCommandHandler());
        AddHandler(handlers, new ListenToPlaylistCommandHandler());
        AddHandler(handlers, new SwitchScreenCommandHandler());
        AddHandler(handlers, new ShowAudioVisualizationCommandHandler());
        AddHandler(handlers, new ButtonUpCommandHandler());
        AddHandler(handlers, new ButtonDownCommandHandler());
        AddHandler(handlers, new ButtonLeftCommandHandler());
        AddHandler(handlers, new ButtonRightCommandHandler());
        AddHandler(handlers, new ButtonMenuCommandHandler());
        AddHandler(handlers, new ButtonOKCommandHandler());
        AddHandler(handlers, new ButtonCancelCommandHandler());
        AddHandler(handlers, new ButtonCommandHandler());
        AddHandler(handlers, new SetDestinationCommandHandler());
        AddHandler(handlers, new ExecuteMacroCommandHandler());
        AddHandler(handlers, new ListenToSpaceTrafficControlCommandHandler());
        AddHandler(handlers, new SpaceTrafficVolumeUpCommandHandler());
        AddHandler(handlers, new SpaceTrafficVolumeDownCommandHandler());
        AddHandler(handlers, new ChangeSpaceTrafficVolumeCommandHandler());
        AddHandler(handlers, new ListenToNPCVoicesCommandHandler());
        AddHandler(handlers, new SetNPCVoicesEnabledCommandHandler());
        AddHandler(handlers, new NPCVolumeUpCommandHandler());
        AddHandler(handlers, new NPCVolumeDownCommandHandler());
        AddHandler(handlers, new ChangeNPCVolumeCommandHandler());
        AddHandler(handlers, new ListenToCMDRVoicesCommandHandler());
        AddHandler(handlers, new SetCMDRVoicesEnabledCommandHandler());
        AddHandler(handlers, new CMDRVolumeUpCommandHandler());
        AddHandler(handlers, new CMDRVolumeDownCommandHandler());
        AddHandler(handlers, new ChangeCMDRVolumeCommandHandler());
        AddHandler(handlers, new ListenToShipAICommandHandler());
        AddHandler(handlers, new SetShipAIEnabledCommandHandler());
        AddHandler(handlers, new ShipAIVolumeUpCommandHandler());
        AddHandler(handlers, new ShipAIVolumeDownCommandHandler());
        AddHandler(handlers, new ChangeShipAIVolumeCommandHandler());
        AddHandler(handlers, new MarkPositionCommandHandler());
        AddHandler(handlers, new NextWaypointCommandHandler());
        AddHandler(handlers, new ClearShoppingListCommandHandler());
        AddHandler(handlers, new AddToShoppingListCommandHandler());
        AddHandler(handlers, new ReadShoppingListCommandHandler());
        AddHandler(handlers, new OrreryFasterCommandHandler());
        AddHandler(handlers, new OrrerySlowerCommandHandler());
        AddHandler(handlers, new OrreryResetViewCommandHandler());
        AddHandler(handlers, new OrreryPanCommandHandler());
        AddHandler(handlers, new OrreryTiltCommandHandler());
        AddHandler(handlers, new FindCommodityCommandHandler());
        AddHandler(handlers, new SelectInteractiveOptionCommandHandler());
        AddHandler(handlers, new GetWhatsPlayingCommandHandler());
        AddHandler(handlers, new GetStatusCommandHandler());
        AddHandler(handlers, new ShowMessageCommandHandler());
        AddHandler(handlers, new SpeakCommandHandler());
        AddHandler(handlers, new LogCommandHandler());
        AddHandler(handlers, new LogErrorCommandHandler());
        AddHandler(handlers, new SpeakMessageCommandHandler());
        AddHandler(handlers, new AddAlarmCommandHandler());
        AddHandler(handlers, new SetBassRemappingEnabledCommandHandler());
        AddHandler(handlers, new SetBassShakerEnabledCommandHandler());
        AddHandler(handlers, new ToggleSteamVROverlayCommandHandler());
        AddHandler(handlers, new ToggleVrOnlyModeCommandHandler());
        AddHandler(handlers, new ToggleSteamVRControllerInputCommandHandler());
        AddHandler(handlers, new ToggleMonitorModeCommandHandler());
        return handlers;
    }

    /// <summary>
    /// TryAdd returns false rather than overwriting an existing key, and the case-insensitive
    /// comparer applies here too. For example, registering a handler whose CommandName is "button"
    /// after ButtonCommandHandler's "Button" throws InvalidOperationException naming "button", and
    /// the partly filled dictionary never reaches the caller.
    /// </summary>
    private static void AddHandler(Dictionary<string, RemoteCommandHandler> handlers, RemoteCommandHandler handler)
    {
        if (!handlers.TryAdd(handler.CommandName, handler))
        {
            throw new InvalidOperationException($"Duplicate remote command handler registered for '{handler.CommandName}'.");
        }
    }
}
