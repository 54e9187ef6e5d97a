/*
 * Turns social and chat journal events into speech and on-screen messages. Friend status changes
 * are deduplicated per name and added to an existing friend status animation or a new one, and
 * wing events become ship AI lines. Received text does two jobs. Station-channel system messages
 * update Ctx.Location, register or rename fleet carriers in the current system and refresh the
 * position. Live messages are then routed either to NPC chatter, with a station voice context and
 * timeout, or to CMDR chatter, where self-emotes go to the ship AI instead.
 */
using CompanionService;
using EliteG19s.Animations;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using EDDBInfo.Models.Spansh;
using Station = EDDBInfo.Models.Spansh.Station;
using EliteG19s.Status;
using SpaceTrafficControl;

namespace EliteG19s.JournalHandlers;

/// <summary>
/// Handles communication-related journal events.
/// </summary>
internal sealed class CommunicationHandler : JournalHandlerBase
{
    /// <summary>
    /// Holds the last status recorded per friend name. It is written only in live mode, so replayed
    /// friend events neither fill it nor get spoken.
    /// </summary>
    private readonly Dictionary<string, FriendStatus> _knownFriendsStatuses = [];

    // Timeouts for how long the respective message stays on screen
    private static readonly TimeSpan NPCMessageTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Military passthrough chatter uses the shorter of the two timeouts.
    /// </summary>
    private static readonly TimeSpan MilitaryMessageTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Initializes a new communication handler.
    /// </summary>
    /// <param name="context">The journal handler context.</param>
    public CommunicationHandler(IJournalHandlerContext context) : base(context) { }

    /// <inheritdoc />
    public override void SetupEventListeners(JournalWatcher watcher) {
        watcher.GetEvent<FriendsEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnFriendsEvent);
        watcher.GetEvent<ReceiveTextEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnReceiveTextEvent);
        watcher.GetEvent<WingAddEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnWingAddEvent);
        watcher.GetEvent<WingInviteEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnWingInviteEvent);
        watcher.GetEvent<WingJoinEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnWingJoinEvent);
        watcher.GetEvent<WingLeaveEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnWingLeaveEvent);
    }

    /// <summary>
    /// Announces friend status changes.
    /// </summary>
    private void OnFriendsEvent(object? sender, FriendsEvent.FriendsEventArgs e) {
        // Events without a name or with an Unknown status are dropped before any state changes.
        if (string.IsNullOrEmpty(e.Name) || e.Status == FriendStatus.Unknown) {
            return;
        }
        if (Ctx.IsLive) {
            // A name not yet seen yields the enum's default value, so a first status equal to that
            // default returns early. Repeats of the last recorded status are also skipped.
            _knownFriendsStatuses.TryGetValue(e.Name, out var lastStatus);
            if (e.Status == lastStatus) {
                return;
            }
            _knownFriendsStatuses[e.Name] = e.Status;

            // If friend status animations are already on screen, the event is appended to each of
            // them instead of opening another one.
            var messages = Ctx.ScreenManager.GetMessages<FriendStatusAnimation>();
            if (messages != null && messages.Any()) {
                foreach (var m in messages) {
                    m.Add(e);
                }
            } else {
                Ctx.ScreenManager.ShowMessage<FriendStatusAnimation, FriendStatusAnimation>(e);
            }
            // Speech happens only while in game and only for Online and Offline; other statuses
            // are shown but not spoken.
            if (Ctx.StatusManager.IsInGame) {
                switch (e.Status) {
                    case FriendStatus.Online:
                        Ctx.ShipSpeak("ShipAI_FriendOnline", e.Name);
                        break;
                    case FriendStatus.Offline:
                        Ctx.ShipSpeak("ShipAI_FriendOffline", e.Name);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Processes received text messages, filtering system announcements and displaying others.
    /// </summary>
    private void OnReceiveTextEvent(object? sender, ReceiveTextEvent.ReceiveTextEventArgs e) {
        // Update carrier station name
        if (Ctx.Location != null && e.Channel == TextChannel.Station
                && e.From_Localised == null
                && e.Message.StartsWith("$STATION_", StringComparison.OrdinalIgnoreCase)) {
            // Station-channel messages with no localised sender and a $STATION_ key are treated as
            // location updates from the station itself. This runs before any chatter handling.
            Ctx.Location.TimeStamp = e.Timestamp;
            // Leaving the no-fire zone replaces the location body with the nearest body from
            // StatusManager and clears the station name. Any other such message takes the station
            // name from the sender.
            var noFireZoneExited = "$STATION_NoFireZone_exited;".Equals(e.Message, StringComparison.OrdinalIgnoreCase);
            if (noFireZoneExited) {
                Ctx.Location.BodyName = Ctx.StatusManager.ClosestBody?.Name;
                Ctx.Location.BodyType = Ctx.StatusManager.ClosestBody?.Type;
                Ctx.Location.StationName = null;
            } else {
                Ctx.Location.StationName = e.From;
            }
            // The sender is parsed as a possible fleet carrier. A non-null code marks it as one,
            // and the current system's station list is then brought in line with it.
            var (name, fcCarrierCode) = StatusManager.CleanFleetCarrierName("FleetCarrier", e.From);
            if (fcCarrierCode != null) {
                var system = Ctx.StatusManager.CurrentSystem;
                if (system?.Stations != null) {
                    // Carriers are matched by code, case-insensitively, and a known carrier only
                    // gets its display name updated.
                    var existing = system.Stations.FirstOrDefault(s =>
                        s.IsFleetCarrier() && s.Name.Equals(fcCarrierCode, StringComparison.OrdinalIgnoreCase));
                    if (existing != null) {
                        if (existing.CarrierName != name) {
                            existing.CarrierName = name;
                        }
                    } else {
                        // An unknown carrier is added at distance 0. The topology snapshot refresh
                        // and the traffic manager call both come after the Add, so both see the
                        // new station.
                        var newCarrier = new EDDBInfo.Models.Spansh.Station {
                            Name = fcCarrierCode,
                            CarrierName = name,
                            Type = "Drake-Class Carrier",
                            DistanceToArrival = 0,
                            System = system
                        };
                        system.Stations.Add(newCarrier);
                        system.RefreshStationTopologySnapshot();
                        Ctx.ScreenManager.SpaceTrafficManager.AddCarrierStationToSystem(newCarrier);
                    }
                }
            }
            // This blocks until the position update finishes, so the nearby-station announcement
            // below runs after it.
            Ctx.StatusManager.UpdatePosition(Ctx.Location).Wait();
            // No station is announced on leaving the no-fire zone or when not in an actual ship.
            if (!noFireZoneExited && Ctx.StatusManager.IsInActualShip) {
                Ctx.TravelNavigation.AnnounceNearbyStation();
            }
        }
        // On foot, the no-fire-zone-entered message is kept out of both NPC and CMDR chatter,
        // although the location update above has still run.
        var suppressNoFireZoneChatter = Ctx.StatusManager.IsOnFoot
            && e.Message != null
            && e.Message.Equals("$STATION_NoFireZone_entered;", StringComparison.OrdinalIgnoreCase);
        // Chatter is live only and skips $COMMS and $STATION_docking messages.
        if (Ctx.IsLive && !e.Message.StartsWith("$COMMS") && !e.Message.StartsWith("$STATION_docking")) {
            // A plain sender name without a $ key becomes its own localised name, which lets it
            // pass the NPC voice check below.
            if (e.From_Localised == null && !e.From.StartsWith("$")) {
                e.From_Localised = e.From;
            }
            // NPC voices
            if (Ctx.ScreenManager.Options.SpaceTrafficControlOptions.NPCVoicesEnabled
                    && e.Channel == TextChannel.Station
                    && e.From_Localised != null
                    && Ctx.Location != null
                    && !e.From.StartsWith("$ShipName_PassengerLiner_")
                    && !e.From.StartsWith("$PassengerLiner_")
                    && !e.From.StartsWith("$CruiseLiner_")
                    && (!e.Message.StartsWith("$STATION_") || Ctx.StatusManager.IsInMainShip)
                    && !suppressNoFireZoneChatter) {

                // The voice's allegiance comes from the location's station, otherwise from the
                // current system.
                var allegiance = Ctx.Location.Station?.Allegiance ?? Ctx.StatusManager.CurrentSystem?.Allegiance;
                var stationContext = CreateStationVoiceContext(e.From_Localised);
                var timeout = DetermineMessageTimeout(e.Message);
                // The chatter task is handed to FireAndForget rather than awaited by this handler.
                Ctx.ScreenManager.SpaceTrafficManager.AddNPCChatter(
                    e.From_Localised,
                    e.Message_Localised,
                    e.From,
                    e.Message,
                    allegiance,
                    Ctx.StatusManager.Language,
                    Ctx.StatusManager.IsAdditionalInterference,
                    e.Timestamp,
                    timeout,
                    Ctx.SystemSpeechCancellationToken,
                    stationContext).FireAndForget();
            }
            // CMDR voices
            if (Ctx.ScreenManager.Options.SpaceTrafficControlOptions.CMDRVoicesEnabled
                    && e.Channel.IsPlayerChannel()
                    && (Ctx.ScreenManager.Options.SpaceTrafficControlOptions.CMDRChannels.TryGetValue(e.Channel.ToString(), out var enabled) && enabled)) {
                // Player/group/voice-chat channel sender names can arrive with a
                // local-specific display prefix (for example "&DD") before the CMDR
                // name. Channel voice indexing uses the name after that prefix.
                string? commanderName = e.Channel switch {
                    TextChannel.Player or TextChannel.Wing or TextChannel.Local or TextChannel.Friend
                        or TextChannel.SquadronVoice => NormalizePlayerChannelCommanderName(e.From),
                    _ => string.IsNullOrEmpty(e.From_Localised) ? e.From : e.From_Localised,
                };

                // CMDR voices use their own configured language, and when GetLanguage returns null
                // the status language is used.
                var cMDRVoiceLanguage = Ctx.ScreenManager.Options.SpaceTrafficControlOptions.CMDRVoiceLanguage;
                var cmdrLanguage = Ctx.StatusManager.GetLanguage(cMDRVoiceLanguage) ?? Ctx.StatusManager.Language;
                if (!suppressNoFireZoneChatter) {
                    // A self-emote, meaning a message starting with CMDR and the sender's name, is
                    // spoken by the ship AI as a literal line in place of CMDR chatter.
                    if (TryCreateShipAiEmoteSpeechText(e.From, e.Message, out var shipAiEmoteSpeech)) {
                        Ctx.ShipSpeak(new LiteralSpeechMessage(shipAiEmoteSpeech)).FireAndForget();
                    } else {
                        Ctx.ScreenManager.SpaceTrafficManager.AddCMDRChatter(
                            commanderName,
                            e.Message,
                            e.Channel,
                            cmdrLanguage,
                            Ctx.StatusManager.IsAdditionalInterference).FireAndForget();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each field comes from the most specific source available: the location's station, then the
    /// location, then the current system. Ids of zero or less become null. For example, a
    /// Location.SystemAddress of 0 with a system Id64 of 42 gives systemId 42, and both zero give
    /// null. The station name falls back to the localised sender passed in.
    /// </summary>
    private SpaceTrafficControl.StationVoiceContext CreateStationVoiceContext(string fallbackStationName) {
        var station = Ctx.Location?.Station;
        var system = Ctx.StatusManager.CurrentSystem;
        var systemAddress = Ctx.Location?.SystemAddress > 0
            ? Ctx.Location.SystemAddress
            : (system?.Id64 ?? 0L);
        long? marketId = station?.MarketID > 0 ? station.MarketID : null;
        long? systemId = systemAddress > 0 ? systemAddress : null;
        var systemName = Ctx.Location?.SystemName ?? system?.Name;
        var stationName = station?.Name ?? fallbackStationName;
        var stationType = station?.Type;
        var allegiance = station?.Allegiance ?? Ctx.Location?.Allegiance ?? system?.Allegiance;
        var government = station?.Government ?? Ctx.Location?.Government ?? system?.Government;
        return new StationVoiceContext(
            marketId,
            systemId,
            systemName,
            stationName,
            stationType,
            allegiance,
            government,
            Ctx.StatusManager.Language);
    }

    /// <summary>
    /// Announces a wing add event.
    /// </summary>
    private void OnWingAddEvent(object? sender, WingAddEvent.WingAddEventArgs e) {
        // Wing add and invite lines are spoken only live, using the name straight from the event.
        if (Ctx.IsLive) {
            Ctx.ShipSpeak("ShipAI_WingMemberJoined", e.Name);
        }
    }

    /// <summary>
    /// Announces a wing invite event.
    /// </summary>
    private void OnWingInviteEvent(object? sender, WingInviteEvent.WingInviteEventArgs e) {
        if (Ctx.IsLive) {
            Ctx.ShipSpeak("ShipAI_WingInviteReceived", e.Name);
        }
    }

    /// <summary>
    /// Announces a wing join event.
    /// </summary>
    private void OnWingJoinEvent(object? sender, WingJoinEvent.WingJoinEventArgs e) {
        if (Ctx.IsLive) {
            // With one other member the text names them, for example Commander Nova, and with
            // three it reads 3 commanders. A null or empty list uses the plain joined line.
            if (e.Others is { Length: > 0 }) {
                var messageText = e.Others.Length == 1 ? "Commander " + e.Others[0] : $"{e.Others.Length} commanders";
                Ctx.ShipSpeak("ShipAI_WingJoinedWithCommanders", messageText);
            } else {
                Ctx.ShipSpeak("ShipAI_WingJoined");
            }
        }
    }

    /// <summary>
    /// Announces a wing leave event.
    /// </summary>
    private void OnWingLeaveEvent(object? sender, WingLeaveEvent.WingLeaveEventArgs e) {
        if (Ctx.IsLive) {
            Ctx.ShipSpeak("ShipAI_WingLeft");
        }
    }

    /// <summary>
    /// Determines the appropriate timeout for a message based on its type.
    /// </summary>
    /// <param name="message">The message text to analyze.</param>
    /// <returns>The timeout duration for the message.</returns>
    private TimeSpan DetermineMessageTimeout(string message) {
        // This prefix check is case-sensitive, and only $Military_Passthrough messages get the 15
        // second timeout.
        if (message.StartsWith("$Military_Passthrough")) {
            return MilitaryMessageTimeout;
        }
        return NPCMessageTimeout;
    }

    // Channel voice bindings derive <CMDR> from the player/squadron channel sender.
    // When a CMDR emotes about themselves via !me, Elite still adds CMDR to both science and text,
    // so ShipAI must skip the CMDR voice and speak the derived ShipAI line instead.
    internal static bool TryCreateShipAiEmoteSpeechText(string? from, string? message, out string? shipAiEmoteSpeech) {
        // The output stays null on every path that returns false.
        shipAiEmoteSpeech = null;

        // The & prefix is stripped first, so a sender of &Nova with the message CMDR Nova waves
        // gives the prefix CMDR Nova.
        var commanderName = NormalizePlayerChannelCommanderName(from);
        if (string.IsNullOrWhiteSpace(commanderName)
            || string.IsNullOrWhiteSpace(message)) {
            return false;
        }

        var prefix = "CMDR " + commanderName;
        if (!message.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        // The prefix must be followed by whitespace, so CMDR Novak waves fails for Nova instead of
        // matching on the shared letters. A message that is only the prefix also fails.
        if (message.Length <= prefix.Length || !char.IsWhiteSpace(message[prefix.Length])) {
            return false;
        }

        // Everything after the one separating character is trimmed, so CMDR Nova waves yields
        // Commander Nova waves. Trailing blanks alone make the method return false.
        var emoteText = message[(prefix.Length + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(emoteText)) {
            return false;
        }

        shipAiEmoteSpeech = "Commander " + commanderName + " " + emoteText;
        return true;
    }

    /// <summary>
    /// Strips exactly one leading &amp; when at least one character follows it. A lone &amp;, null,
    /// or a name without the prefix comes back unchanged.
    /// </summary>
    internal static string? NormalizePlayerChannelCommanderName(string? from) {
        if (from is { Length: > 1 } && from[0] == '&') {
            return from[1..];
        }
        return from;
    }
}
