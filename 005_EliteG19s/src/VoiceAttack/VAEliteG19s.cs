/*
 * Acts as a VoiceAttack plugin that relays spoken commands to a separate companion app and copies
 * the app's state back into VoiceAttack variables. VoiceAttack calls the static VA_ methods.
 * VA_Invoke1 splits the command context on '|' and passes the parts to HandleCommand.
 * HandleCommand opens a new RemoteControlProxy for each call, picks a command from the lowercased
 * first part, and calls one IRemoteControl method or reads data back through vaProxy. Helper
 * methods pick an optional display target (type name plus index) out of the parts, and turn extra
 * macro parts into a compact JSON object. No state is kept between calls.
 */
using EliteG19s.Service;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace EliteG19s.VoiceAttack
{
    public class VAEliteG19s
    {
        /// <summary>
        /// Returns a fixed name that the host can show for the plugin.
        /// </summary>
        public static string VA_DisplayName() => "EliteG19s VoiceAttack Plugin";

        /// <summary>
        /// Returns a fixed multi-line verbatim string that the host can show as the plugin
        /// description.
        /// </summary>
        public static string VA_DisplayInfo() => @"Elite G19s VoiceAttack Plugin

A plugin to control the EliteG19s companion app with VoiceAttack.

(C) 2022 Selvitra Zalvaria - brilerix@gmail.com";

        /// <summary>
        /// The GUID is built from a constant literal, so every call returns the same value.
        /// </summary>
        public static Guid VA_Id() => new Guid("{B544E1F4-C1F5-4BED-AA2D-4D32ECB3F256}");

        /// <summary>
        /// Does nothing, since no command started here keeps running after HandleCommand returns.
        /// </summary>
        public static void VA_StopCommand() { }

#pragma warning disable IDE1006 // Naming Styles
        /// <summary>
        /// Runs the "what's playing" and "status" queries once at startup so the EliteG19s_
        /// variables hold values before any command is spoken. A failure here only writes a log
        /// line, so plugin loading goes on even when the app cannot be reached.
        /// </summary>
        public static void VA_Init1(dynamic vaProxy)
#pragma warning restore IDE1006 // Naming Styles
        {
            try
            {
                HandleCommand(new[] { "what's playing" }, vaProxy);
                HandleCommand(new[] { "status" }, vaProxy);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // The more specific CommunicationException is caught first, so an unreachable app
                // gets this fixed message instead of the raw exception text.
                vaProxy.WriteToLog($"EliteG19s Initialization: App not yet running - status information not yet updated", "yellow");
            }
            catch (Exception ex)
            {
                vaProxy.WriteToLog($"EliteG19s Initialization: {ex.Message}", "yellow");
            }
        }

#pragma warning disable IDE1006 // Naming Styles
        /// <summary>
        /// Does nothing, because each HandleCommand call disposes its own proxy and nothing else is
        /// held open.
        /// </summary>
        public static void VA_Exit1(dynamic vaProxy) { }
#pragma warning restore IDE1006 // Naming Styles

#pragma warning disable IDE1006 // Naming Styles
        public static void VA_Invoke1(dynamic vaProxy)
#pragma warning restore IDE1006 // Naming Styles
        {
            // The context is one string with parts separated by '|'. For example "volume|50" gives
            // ["volume", "50"] and "orrery tilt|1.5|vr" gives three parts.
            string[] args = ((string)vaProxy.Context).Split('|');
            if (args.Length == 0) return;

            try
            {
                // Any exception thrown while connecting or during the remote call ends up here and
                // is written to the VoiceAttack log in yellow, so a failing command never throws
                // into the host.
                HandleCommand(args, vaProxy);
            }
            catch (Exception ex)
            {
                vaProxy.WriteToLog($"EliteG19s: {ex.Message}", "yellow");
            }
        }

        /// <summary>
        /// The using declaration disposes the proxy when this method returns, after the lambda has
        /// run. The switch tests args[0] in lowercase, so "Volume Up" and "volume up" are the same
        /// command. A first part that matches no case does nothing, and no remote method is called
        /// for it.
        /// </summary>
        private static void HandleCommand(string[] args, dynamic vaProxy)
        {
            using var remoteControl = new RemoteControlProxy("BrileRix.EliteG19s.RemoteControl", 2000);
            remoteControl.Invoke((IRemoteControl remote) =>
            {
                switch (args[0].ToLower())
                {
                    case "volume":
                        // A missing or non-integer level skips the call entirely and leaves the
                        // volume as it is.
                        if (args.Length > 1 && int.TryParse(args[1], out int volume))
                        {
                            remote.ChangeVolume(volume);
                        }
                        break;

                    case "volume up":
                        remote.VolumeUp();
                        break;

                    case "volume down":
                        remote.VolumeDown();
                        break;

                    case "mute":
                        remote.Mute();
                        break;

                    case "radio":
                        {
                            if (args.Length <= 1) break;
                            // The parts after the command are joined again with '|', so a name
                            // that itself contained '|' reaches the app intact. For example
                            // "radio|rock|fm" sends "rock|fm".
                            var name = string.Join("|", args, 1, args.Length - 1);
                            remote.ListenToRadiostation(name);
                            break;
                        }

                    case "spotify":
                        {
                            if (args.Length <= 1) break;
                            var name = string.Join("|", args, 1, args.Length - 1);
                            remote.ListenToSpotifyPlaylist(name);
                            break;
                        }

                    case "screen":
                        {
                            if (args.Length <= 1) break;
                            // A display type, with an optional index, is taken from the end of
                            // args. Only the parts before it, from index 1 up to
                            // payloadEndExclusive, form the screen name. They are joined with
                            // spaces here, unlike the '|' joins used elsewhere.
                            ParseDisplayTarget(args, 1, out var displayType, out var displayIndex, out var payloadEndExclusive);
                            var screenName = string.Join(" ", args.Skip(1).Take(payloadEndExclusive - 1));
                            // Convert "G P S" or "GPS" to "GPS", otherwise title case
                            if (screenName.ToLower() == "gps")
                            {
                                screenName = "GPS";
                            }
                            else
                            {
                                // For example "screen|galaxy|map|calbelia|2" gives "galaxy map",
                                // which becomes "Galaxy Map" here and "GalaxyMap" after the next
                                // step. ToTitleCase leaves words that are already all uppercase
                                // unchanged, while a lowercase "gps" would become "Gps", hence the
                                // check above.
                                screenName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(screenName);
                            }
                            // Whitespace is removed after title-casing so that each word keeps its
                            // capital letter. When args hold only a display type, as in
                            // "screen|vr", the name is empty and SwitchScreen receives "".
                            screenName = Regex.Replace(screenName, @"\s+", "");
                            remote.SwitchScreen(screenName, displayType, displayIndex);
                            break;
                        }

                    case "destination":
                    case "set destination":
                        {
                            if (args.Length <= 1) break;
                            // Both "destination" and "set destination" reach this code. The
                            // location is rebuilt with '|' in the same way as the radio name.
                            var location = string.Join("|", args, 1, args.Length - 1);
                            remote.SetDestination(location);
                            break;
                        }

                    case "macro":
                    case "execute macro":
                        {
                            if (args.Length <= 1) break;
                            // args[1] is the macro name. Any parts after it become variables, and
                            // the JSON is null when there are none.
                            var variablesJson = BuildMacroVariablesJson(args, 2);
                            remote.ExecuteMacro(args[1], variablesJson);
                            break;
                        }

                    case "vrmode":
                    case "vronly":
                        // Toggle commands take no arguments, so any extra parts are ignored.
                        remote.ToggleVrOnlyMode();
                        break;

                    case "steamvr overlay":
                    case "vr overlay":
                        remote.ToggleSteamVROverlay();
                        break;

                    case "monitor mode":
                    case "steamvr monitor mode":
                        remote.ToggleSteamVRMonitorMode();
                        break;

                    case "podcast":
                        {
                            if (args.Length <= 1) break;
                            var name = string.Join("|", args, 1, args.Length - 1);
                            remote.ListenToPodcast(name);
                            break;
                        }

                    case "play folder":
                        {
                            if (args.Length <= 1) break;
                            var name = string.Join("|", args, 1, args.Length - 1);
                            remote.ListenToMusicFolder(name);
                            break;
                        }

                    case "stream url":
                        {
                            if (args.Length <= 1) break;
                            var url = string.Join("|", args, 1, args.Length - 1);
                            remote.StreamMusicUrl(url);
                            break;
                        }

                    case "play playlist":
                        {
                            if (args.Length <= 1) break;
                            var name = string.Join("|", args, 1, args.Length - 1);
                            remote.ListenToPlaylist(name);
                            break;
                        }

                    case "stop music":
                        remote.StopMusic();
                        break;

                    case "next track":
                        remote.GoToNextTrack();
                        break;

                    case "previous track":
                        remote.GoToPreviousTrack();
                        break;

                    case "skip back":
                        {
                            // int.TryParse sets seconds to 0 when it fails, so the default of 30
                            // has to be set again afterwards. With no second part, the first
                            // assignment of 30 is kept.
                            int seconds = 30;
                            if (args.Length > 1 && !int.TryParse(args[1], out seconds))
                            {
                                seconds = 30; // default
                            }
                            remote.MusicSkipBack(seconds);
                            break;
                        }

                    case "skip forward":
                        {
                            int seconds = 30;
                            if (args.Length > 1 && !int.TryParse(args[1], out seconds))
                            {
                                seconds = 30; // default
                            }
                            remote.MusicSkipForward(seconds);
                            break;
                        }

                    case "shuffle music":
                        remote.ShuffleMusic();
                        break;

                    case "pause music":
                        remote.PauseMusic();
                        break;

                    case "resume music":
                        remote.ResumeMusic();
                        break;

                    case "visualization":
                        {
                            ParseDisplayTarget(args, 1, out var displayType, out var displayIndex, out var payloadEndExclusive);
                            // With no payload before the display target, the visualization type
                            // falls back to "cassette". For example "visualization|steamvr|1"
                            // sends "cassette" with type "steamvr" and index 1, while
                            // "visualization|bars" sends "bars" with no type and index 0.
                            string vizType = payloadEndExclusive > 1 ? string.Join("|", args.Skip(1).Take(payloadEndExclusive - 1)) : "cassette";
                            remote.ShowAudioVisualization(vizType, displayType, displayIndex);
                            break;
                        }

                    case "traffic":
                        {
                            // Only a second part equal to "on", ignoring case, turns the channel
                            // on. A missing part or any other word turns it off.
                            var isOn = args.Length > 1 && args[1].ToLower() == "on";
                            remote.ListenToSpaceTrafficControl(isOn);
                            break;
                        }

                    case "traffic volume":
                        if (args.Length > 1 && int.TryParse(args[1], out int trafficVolume))
                        {
                            remote.ChangeSpaceTrafficVolume(trafficVolume);
                        }
                        break;

                    case "traffic volume up":
                        remote.SpaceTrafficVolumeUp();
                        break;

                    case "traffic volume down":
                        remote.SpaceTrafficVolumeDown();
                        break;

                    case "npc":
                        {
                            var isOn = args.Length > 1 && args[1].ToLower() == "on";
                            remote.ListenToNPCVoices(isOn);
                            break;
                        }

                    case "npc volume":
                        if (args.Length > 1 && int.TryParse(args[1], out int npcVolume))
                        {
                            remote.ChangeNPCVolume(npcVolume);
                        }
                        break;

                    case "npc volume up":
                        remote.NPCVolumeUp();
                        break;

                    case "npc volume down":
                        remote.NPCVolumeDown();
                        break;

                    case "cmdr":
                        {
                            var isOn = args.Length > 1 && args[1].ToLower() == "on";
                            remote.ListenToCMDRVoices(isOn);
                            break;
                        }

                    case "cmdr volume":
                        if (args.Length > 1 && int.TryParse(args[1], out int cmdrVolume))
                        {
                            remote.ChangeCMDRVolume(cmdrVolume);
                        }
                        break;

                    case "cmdr volume up":
                        remote.CMDRVolumeUp();
                        break;

                    case "cmdr volume down":
                        remote.CMDRVolumeDown();
                        break;

                    case "shipai":
                    case "ship ai":
                        {
                            var isOn = args.Length > 1 && args[1].ToLower() == "on";
                            remote.ListenToShipAI(isOn);
                            break;
                        }

                    case "shipai volume":
                    case "ship ai volume":
                        if (args.Length > 1 && int.TryParse(args[1], out int shipAIVolume))
                        {
                            remote.ChangeShipAIVolume(shipAIVolume);
                        }
                        break;

                    case "ship ai volume up":
                    case "shipai volume up":
                        remote.ShipAIVolumeUp();
                        break;

                    case "ship ai volume down":
                    case "shipai volume down":
                        remote.ShipAIVolumeDown();
                        break;

                    case "orrery time faster":
                        // The display type is read at a fixed position here (index 1), not from
                        // the end of args as ParseDisplayTarget does.
                        GetDisplayTarget(args, 1, out var orreryFasterType, out var orreryFasterIndex);
                        remote.OrreryFaster(orreryFasterType, orreryFasterIndex);
                        break;

                    case "orrery time slower":
                        GetDisplayTarget(args, 1, out var orrerySlowerType, out var orrerySlowerIndex);
                        remote.OrrerySlower(orrerySlowerType, orrerySlowerIndex);
                        break;

                    case "orrery pan":
                        // args[1] is passed through as it stands, and args[2] must be an integer
                        // distance. If the distance is missing or not a number, the whole pan is
                        // skipped. The display target, if any, starts at index 3.
                        if (args.Length > 2 && int.TryParse(args[2], out int distance))
                        {
                            GetDisplayTarget(args, 3, out var panType, out var panIndex);
                            remote.OrreryPan(args[1], distance, panType, panIndex);
                        }
                        break;

                    case "orrery tilt":
                        // The invariant culture makes "1.5" parse the same on every system locale.
                        // A tilt value that does not parse skips the call.
                        if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float tiltAmount))
                        {
                            GetDisplayTarget(args, 2, out var tiltType, out var tiltIndex);
                            remote.OrreryTilt(tiltAmount, tiltType, tiltIndex);
                        }
                        break;

                    case "orrery reset view":
                        GetDisplayTarget(args, 1, out var resetViewType, out var resetViewIndex);
                        remote.OrreryResetView(resetViewType, resetViewIndex);
                        break;

                    case "select interactive option":
                        if (args.Length > 1)
                        {
                            var option = string.Join("|", args, 1, args.Length - 1);
                            remote.SelectInteractiveOption(option);
                        }
                        break;

                    case "what's playing":
                        {
                            // A null result leaves the four variables holding whatever they held
                            // before.
                            var whatsPlaying = remote.GetWhatsPlaying();
                            if (whatsPlaying is null) break;
                            vaProxy.SetText("EliteG19s_Current_Station", whatsPlaying.Station);
                            vaProxy.SetText("EliteG19s_Current_Artist", whatsPlaying.Artist);
                            vaProxy.SetText("EliteG19s_Current_Album", whatsPlaying.Album);
                            vaProxy.SetText("EliteG19s_Current_Title", whatsPlaying.Title);
                            break;
                        }

                    case "status":
                        {
                            // A null status skips every assignment. The explicit casts from double
                            // to decimal below throw OverflowException for NaN, infinity or values
                            // beyond decimal's range. Such an exception reaches the caller's
                            // catch, and the variables after that point stay unset.
                            var status = remote.GetStatus();
                            if (status is null) break;
                            vaProxy.SetText("EliteG19s_CombatRank", status.CombatRank);
                            vaProxy.SetText("EliteG19s_CommanderName", status.CommanderName);
                            vaProxy.SetText("EliteG19s_CQCRank", status.CQCRank);
                            vaProxy.SetDecimal("EliteG19s_Credits", status.Credits);
                            vaProxy.SetText("EliteG19s_EmpireRank", status.EmpireRank);
                            vaProxy.SetText("EliteG19s_ExplorationRank", status.ExplorationRank);
                            vaProxy.SetText("EliteG19s_FederationRank", status.FederationRank);
                            vaProxy.SetText("EliteG19s_GameMode", status.GameMode);
                            vaProxy.SetBoolean("EliteG19s_IsGameInBeta", status.IsGameInBeta);
                            vaProxy.SetText("EliteG19s_Ship", status.Ship);
                            vaProxy.SetText("EliteG19s_ShipName", status.ShipName);
                            vaProxy.SetText("EliteG19s_ShipId", status.ShipId);
                            vaProxy.SetText("EliteG19s_TradeRank", status.TradeRank);
                            vaProxy.SetText("EliteG19s_CurrentSystem", status.CurrentSystem);
                            vaProxy.SetText("EliteG19s_ClosestStation", status.ClosestStation);
                            vaProxy.SetText("EliteG19s_ClosestBody", status.ClosestBody);
                            vaProxy.SetInt("EliteG19s_AssignedLandingPad", status.AssignedLandingPad);
                            vaProxy.SetBoolean("EliteG19s_IsCockpitBreached", status.IsCockpitBreached);
                            vaProxy.SetBoolean("EliteG19s_IsInCrew", status.IsInCrew);
                            vaProxy.SetBoolean("EliteG19s_IsInWitchspace", status.IsInWitchspace);
                            vaProxy.SetDecimal("EliteG19s_CurrentLongitude", (decimal)status.CurrentLongitude);
                            vaProxy.SetDecimal("EliteG19s_CurrentLatitude", (decimal)status.CurrentLatitude);
                            vaProxy.SetDecimal("EliteG19s_CurrentAltitude", (decimal)status.CurrentAltitude);
                            vaProxy.SetDecimal("EliteG19s_CurrentHeading", (decimal)status.CurrentHeading);
                            vaProxy.SetInt("EliteG19s_Firegroup", status.Firegroup);
                            vaProxy.SetText("EliteG19s_GuiFocus", status.GuiFocus);
                            vaProxy.SetInt("EliteG19s_PipsSystem", status.PipsSystem);
                            vaProxy.SetInt("EliteG19s_PipsEngine", status.PipsEngine);
                            vaProxy.SetInt("EliteG19s_PipsWeapons", status.PipsWeapons);
                            vaProxy.SetBoolean("EliteG19s_IsDocked", status.IsDocked);
                            vaProxy.SetBoolean("EliteG19s_IsLanded", status.IsLanded);
                            vaProxy.SetBoolean("EliteG19s_IsLandingGearDown", status.IsLandingGearDown);
                            vaProxy.SetBoolean("EliteG19s_IsShieldsUp", status.IsShieldsUp);
                            vaProxy.SetBoolean("EliteG19s_IsInSuperCruise", status.IsInSuperCruise);
                            vaProxy.SetBoolean("EliteG19s_IsFlightAssistOff", status.IsFlightAssistOff);
                            vaProxy.SetBoolean("EliteG19s_IsHardpointsDeployed", status.IsHardpointsDeployed);
                            vaProxy.SetBoolean("EliteG19s_IsInWing", status.IsInWing);
                            vaProxy.SetBoolean("EliteG19s_IsLightsOn", status.IsLightsOn);
                            vaProxy.SetBoolean("EliteG19s_IsCargoScoopDeployed", status.IsCargoScoopDeployed);
                            vaProxy.SetBoolean("EliteG19s_IsSilentRunning", status.IsSilentRunning);
                            vaProxy.SetBoolean("EliteG19s_IsScoopingFuel", status.IsScoopingFuel);
                            vaProxy.SetBoolean("EliteG19s_IsSrvHandbrake", status.IsSrvHandbrake);
                            vaProxy.SetBoolean("EliteG19s_IsSrvTurret", status.IsSrvTurret);
                            vaProxy.SetBoolean("EliteG19s_IsSrvUnderShip", status.IsSrvUnderShip);
                            vaProxy.SetBoolean("EliteG19s_IsSrvDriveAssist", status.IsSrvDriveAssist);
                            vaProxy.SetBoolean("EliteG19s_IsFsdMassLocked", status.IsFsdMassLocked);
                            vaProxy.SetBoolean("EliteG19s_IsFsdCharging", status.IsFsdCharging);
                            vaProxy.SetBoolean("EliteG19s_IsFsdCooldown", status.IsFsdCooldown);
                            vaProxy.SetBoolean("EliteG19s_IsLowFuel", status.IsLowFuel);
                            vaProxy.SetBoolean("EliteG19s_IsOverHeating", status.IsOverHeating);
                            vaProxy.SetBoolean("EliteG19s_HasLatLong", status.HasLatLong);
                            vaProxy.SetBoolean("EliteG19s_IsInDanger", status.IsInDanger);
                            vaProxy.SetBoolean("EliteG19s_IsBeingInterdicted", status.IsBeingInterdicted);
                            vaProxy.SetBoolean("EliteG19s_IsInMainShip", status.IsInMainShip);
                            vaProxy.SetBoolean("EliteG19s_IsInVessel", status.IsInVessel);
                            vaProxy.SetBoolean("EliteG19s_IsInSrv", status.IsInSrv);
                            vaProxy.SetBoolean("EliteG19s_IsInFighter", status.IsInFighter);
                            break;
                        }

                    case "button":
                        {
                            if (args.Length <= 1) break;
                            // args[1] is the button name and any display target follows it at
                            // index 2. For example "button|ok|vr|1" calls ButtonOK with "vr" and
                            // 1.
                            GetDisplayTarget(args, 2, out var buttonDisplayType, out var buttonDisplayIndex);
                            switch (args[1].ToLower())
                            {
                                case "up":
                                    remote.ButtonUp(buttonDisplayType, buttonDisplayIndex);
                                    break;

                                case "down":
                                    remote.ButtonDown(buttonDisplayType, buttonDisplayIndex);
                                    break;

                                case "left":
                                    remote.ButtonLeft(buttonDisplayType, buttonDisplayIndex);
                                    break;

                                case "right":
                                    remote.ButtonRight(buttonDisplayType, buttonDisplayIndex);
                                    break;

                                case "menu":
                                    remote.ButtonMenu(buttonDisplayType, buttonDisplayIndex);
                                    break;

                                case "ok":
                                    remote.ButtonOK(buttonDisplayType, buttonDisplayIndex);
                                    break;

                                case "cancel":
                                    remote.ButtonCancel(buttonDisplayType, buttonDisplayIndex);
                                    break;

                                default:
                                {
                                    // A name that is not one of the fixed buttons is forwarded in
                                    // its original case, not the lowercased form used for
                                    // matching.
                                    remote.Button(args[1], buttonDisplayType, buttonDisplayIndex);
                                    break;
                                }
                            }
                            break;
                        }

                    case "show message":
                        if (args.Length <= 1) break;
                        // The text is rebuilt with '|' so that a message containing '|' is shown
                        // whole.
                        remote.ShowMessage(string.Join("|", args, 1, args.Length - 1));
                        break;

                    case "speak":
                        if (args.Length <= 1) break;
                        remote.Speak(string.Join("|", args, 1, args.Length - 1), true);
                        break;

                    case "unrecognized":
                        // Passes a message key instead of literal text, so the app chooses what is
                        // spoken.
                        remote.SpeakMessage("ShipAI_UnrecognizedCommand", true);
                        break;

                    case "find commodity":
                        {
                            // The data comes from VoiceAttack variables, not from args. A
                            // ~isBuying that has not been set reads as null and defaults to true
                            // (buying).
                            var commodity = (string)vaProxy.GetText("~commodity");
                            var isBuying = (bool)(vaProxy.GetBoolean("~isBuying") ?? true);
                            remote.FindCommodity(commodity, isBuying);
                            break;
                        }

                    case "read shoppinglist":
                        remote.ReadShoppingList();
                        break;

                    case "clear shoppinglist":
                        remote.ClearShoppingList();
                        break;

                    case "update shopping list":
                        {
                            var commodity = (string)vaProxy.GetText("~commodity");
                            var amountText = (string)vaProxy.GetText("~amountText");
                            // The amount is parsed with the current culture. If parsing fails,
                            // nothing is added; a trace line is written and the ShipAI_NotANumber
                            // message is spoken with the text that failed.
                            if (int.TryParse(amountText, out int amount))
                            {
                                remote.AddToShoppingList(commodity, amount);
                            }
                            else
                            {
                                System.Diagnostics.Trace.TraceInformation($"This is not a number: \"{amountText}\"");
                                remote.SpeakMessage("ShipAI_NotANumber", amountText);
                            }
                            break;
                        }

                    case "mark position":
                        remote.MarkPosition();
                        break;

                    case "next waypoint":
                        remote.NextWaypoint();
                        break;
                }
            });
        }

        /// <summary>
        /// Reads an optional display type at exactly startIndex and an optional index right after
        /// it. If the part at startIndex is missing or is not a known type, the result is null and
        /// 0 even when a number follows. For example, with startIndex 3, "orrery pan|left|10|vr|2"
        /// gives "vr" and 2, and "button|up" with startIndex 2 gives null and 0.
        /// </summary>
        private static void GetDisplayTarget(string[] args, int startIndex, out string? displayType, out int displayIndex)
        {
            displayType = null;
            displayIndex = 0;

            if (args.Length > startIndex && LooksLikeDisplayType(args[startIndex]))
            {
                displayType = args[startIndex];
                if (args.Length > startIndex + 1 && int.TryParse(args[startIndex + 1], out int parsedDisplayIndex))
                {
                    displayIndex = parsedDisplayIndex;
                }
            }
        }

        /// <summary>
        /// Reads the display target from the end of args, so a free-text payload can come before
        /// it. For example, "screen|galaxy|map|calbelia|2" gives type "calbelia", index 2 and
        /// payloadEndExclusive 3. "screen|galaxy|map|vr" gives type "vr", index 0 and
        /// payloadEndExclusive 3.
        /// </summary>
        private static void ParseDisplayTarget(string[] args, int startIndex, out string? displayType, out int displayIndex, out int payloadEndExclusive)
        {
            displayType = null;
            displayIndex = 0;
            // Before any target is found, the whole tail counts as payload. When args end at or
            // before startIndex, the method returns here with null, 0 and args.Length.
            payloadEndExclusive = args.Length;

            if (args.Length <= startIndex)
            {
                return;
            }

            // The type-plus-index pair is tried first, with the number last and a known type just
            // before it. At least two parts must lie from startIndex on, so "screen|vr|2" gives
            // type "vr", index 2 and an empty payload (payloadEndExclusive 1).
            if (payloadEndExclusive - startIndex >= 2
                && int.TryParse(args[payloadEndExclusive - 1], out int parsedDisplayIndex)
                && LooksLikeDisplayType(args[payloadEndExclusive - 2]))
            {
                displayType = args[payloadEndExclusive - 2];
                displayIndex = parsedDisplayIndex;
                payloadEndExclusive -= 2;
                return;
            }

            // A single trailing type is taken with index 0. A trailing number without a known type
            // before it stays in the payload, so "screen|panel|2" keeps both parts and becomes
            // "Panel2".
            if (LooksLikeDisplayType(args[payloadEndExclusive - 1]))
            {
                displayType = args[payloadEndExclusive - 1];
                payloadEndExclusive -= 1;
            }
        }

        /// <summary>
        /// Matching trims and lowercases the value, but the callers store the raw part, so " VR "
        /// is accepted and passed on as " VR ". A null value gives a null normalized value, which
        /// matches none of the five names and returns false.
        /// </summary>
        private static bool LooksLikeDisplayType(string value)
        {
            var normalized = value?.Trim().ToLowerInvariant();
            return normalized == "regular"
                || normalized == "calbelia"
                || normalized == "steamvr"
                || normalized == "openxr"
                || normalized == "vr";
        }

        /// <summary>
        /// Takes one of three forms, tried in order: a single part holding a JSON object, parts
        /// written as name=value, or alternating name and value parts. It returns compact JSON, or
        /// null when nothing follows startIndex.
        /// </summary>
        private static string? BuildMacroVariablesJson(string[] args, int startIndex)
        {
            if (args is null || args.Length <= startIndex)
            {
                return null;
            }

            if (args.Length == startIndex + 1 && args[startIndex].TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                // The object is parsed and written again without formatting. JSON that is not
                // valid throws, and VA_Invoke1 logs the error.
                return JObject.Parse(args[startIndex]).ToString(Newtonsoft.Json.Formatting.None);
            }

            var remainingCount = args.Length - startIndex;
            var variables = new JObject();

            // An odd count can only be name=value, and so can an even count where every part
            // contains '='. For example "a=1|b=x" gives {"a":1.0,"b":"x"}. An even count with any
            // part lacking '=' is read as pairs, so "x|y=z" gives {"x":"y=z"}.
            if (remainingCount % 2 != 0 || args.Skip(startIndex).All(argument => argument.Contains("=")))
            {
                for (var index = startIndex; index < args.Length; index++)
                {
                    var argument = args[index];
                    // The split uses the first '=', so a value may contain further '=' characters.
                    // A result of -1 means the '=' is missing and 0 means the name is empty, and
                    // both reject the whole macro.
                    var separatorIndex = argument.IndexOf('=');
                    if (separatorIndex <= 0)
                    {
                        throw new ArgumentException("Macro variables must use name|value pairs or name=value arguments.");
                    }

                    AddVoiceAttackMacroVariable(variables, argument.Substring(0, separatorIndex), argument.Substring(separatorIndex + 1));
                }
            }
            else
            {
                for (var index = startIndex; index < args.Length; index += 2)
                {
                    // The count is even here, so index + 1 always stays inside args. For example
                    // "a|true|n|3" gives {"a":true,"n":3.0}.
                    AddVoiceAttackMacroVariable(variables, args[index], args[index + 1]);
                }
            }

            return variables.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Assigns the value a JSON type by testing in a fixed order: boolean first ("True" or
        /// "false" in any case), then a number in the invariant culture, then the word null in any
        /// case, and a string otherwise. The name is trimmed before use, so " a " and "a" are the
        /// same key. A later duplicate overwrites the earlier one through the indexer.
        /// </summary>
        private static void AddVoiceAttackMacroVariable(JObject variables, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Macro variable names cannot be empty.");
            }

            if (bool.TryParse(value, out var boolValue))
            {
                variables[name.Trim()] = boolValue;
            }
            else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberValue))
            {
                // With NumberStyles.Float, exponents and decimal points are accepted, so "1e3"
                // becomes 1000.0 and "2.5" becomes 2.5. Every number, even an integer such as "3",
                // is stored as a double.
                variables[name.Trim()] = numberValue;
            }
            else if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase))
            {
                variables[name.Trim()] = JValue.CreateNull();
            }
            else
            {
                // Text that is not a boolean, number or null keeps its original spacing and case,
                // so " hello " stays as it is.
                variables[name.Trim()] = value;
            }
        }
    }
}
