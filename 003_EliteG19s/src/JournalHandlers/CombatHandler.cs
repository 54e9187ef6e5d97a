/*
 * Subscribes to combat journal events and routes each one through Ctx.QueueEvent to a private
 * handler. Interdiction, death and PvP kill events go to the external API in both live and replay
 * mode. Under-attack effects, target panel updates, scan announcements and bounty speech happen
 * only live. Ship targeting keeps a small state in Ctx.Location.TargetedShip: scan stage 1 records
 * the pilot, stage 3 for that same pilot triggers the animation and speech, and a lost lock clears
 * it. CreateShipTargetedSpeech is static and depends only on its arguments.
 */
using EliteG19s.Animations;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;

namespace EliteG19s.JournalHandlers;

/// <summary>
/// Handles combat-related journal events.
/// </summary>
internal sealed class CombatHandler : JournalHandlerBase
{
    /// <summary>
    /// Initializes a new combat handler.
    /// </summary>
    /// <param name="context">The journal handler context.</param>
    public CombatHandler(IJournalHandlerContext context) : base(context) { }

    /// <inheritdoc />
    public override void SetupEventListeners(JournalWatcher watcher) {
        // Handlers are invoked through Ctx.QueueEvent with the sender, arguments and handler,
        // rather than directly from the watcher's Fired callback.
        watcher.GetEvent<BountyEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnBountyEvent);
        watcher.GetEvent<DiedEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnDiedEvent);
        watcher.GetEvent<EscapeInterdictionEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnEscapeInterdictionEvent);
        watcher.GetEvent<InterdictedEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnInterdictedEvent);
        watcher.GetEvent<InterdictionEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnInterdictionEvent);
        watcher.GetEvent<PVPKillEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnPVPKillEvent);
        watcher.GetEvent<ShipTargetedEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnShipTargetedEvent);
        watcher.GetEvent<UnderAttackEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnUnderAttackEvent);
    }

    /// <summary>
    /// Handles ship interdicted events.
    /// </summary>
    private void OnInterdictedEvent(object? sender, InterdictedEvent.InterdictedEventArgs e) {
        // External API records are sent during replay as well as live, unlike the speech, panel
        // and shaker output in this class, which all require IsLive.
        if (Ctx.IsLive || Ctx.IsReplaying) {
            Ctx.ExternalAPI.AddCommanderCombatInterdicted(e);
        }
    }

    /// <summary>
    /// Handles interdiction events.
    /// </summary>
    private void OnInterdictionEvent(object? sender, InterdictionEvent.InterdictionEventArgs e) {
        if (Ctx.IsLive || Ctx.IsReplaying) {
            Ctx.ExternalAPI.AddCommanderCombatInterdiction(e);
        }
    }

    /// <summary>
    /// Handles interdiction escape events.
    /// </summary>
    private void OnEscapeInterdictionEvent(object? sender, EscapeInterdictionEvent.EscapeInterdictionEventArgs e) {
        if (Ctx.IsLive || Ctx.IsReplaying) {
            Ctx.ExternalAPI.AddCommanderCombatInterdictionEscape(e);
        }
    }

    /// <summary>
    /// Plays an effect when the commander is under attack.
    /// </summary>
    private void OnUnderAttackEvent(object? sender, UnderAttackEvent.UnderAttackEventArgs e) {
        // Only live hits on the commander's own ship, whose Target reads "You", trigger the bass
        // shaker effect.
        if (Ctx.IsLive && (e.Target == "You")) {
            Ctx.ScreenManager.BassShakerManager.PlayUnderAttackEffect();
        }
    }

    /// <summary>
    /// Handles commander death events.
    /// </summary>
    private void OnDiedEvent(object? sender, DiedEvent.DiedEventArgs e) {
        if (Ctx.IsLive || Ctx.IsReplaying) {
            Ctx.ExternalAPI.AddCommanderCombatDeath(e);
        }
    }

    /// <summary>
    /// Handles PVP kill events.
    /// </summary>
    private void OnPVPKillEvent(object? sender, PVPKillEvent.PVPKillEventArgs e) {
        if (Ctx.IsLive || Ctx.IsReplaying) {
            Ctx.ExternalAPI.AddCommanderCombatKill(e);
        }
    }

    /// <summary>
    /// Handles ship targeted events and displays the scan animation.
    /// </summary>
    private void OnShipTargetedEvent(object? sender, ShipTargetedEvent.ShipTargetedEventArgs e) {
        if (Ctx.IsLive) {
            // The panel flag is true only for a locked target at scan stage 3. The text is chosen
            // in order: unlocked gives target lost, stage 3 gives fully scanned, and anything else
            // gives incomplete.
            Ctx.StatusManager.SetExternalPanelTargetState(
                e.TargetLocked && e.ScanStage == 3,
                !e.TargetLocked ? "target lost" :
                e.ScanStage == 3 ? "ship fully scanned" : "target scan incomplete");
        }
        // A lost lock clears the remembered pilot even outside live mode and then returns, so no
        // scan result can be announced for a ship that is no longer locked.
        if (!e.TargetLocked) {
            if (Ctx.Location != null) Ctx.Location.TargetedShip = null;
            return;
        }
        // Stage 1 starts a new scan by remembering the pilot, and locking onto another ship
        // overwrites it.
        if (Ctx.Location != null && e.ScanStage == 1 && Ctx.IsLive) {
            Ctx.Location.TargetedShip = e.PilotName;
        }
        // The announcement needs the stage 3 pilot to match the one recorded at stage 1. If pilot
        // A is locked, then B reaches stage 1, a late stage 3 for A is not spoken. Clearing
        // afterwards stops a repeated stage 3 from announcing twice.
        if (Ctx.Location != null && e.ScanStage == 3 && Ctx.IsLive && e.PilotName == Ctx.Location.TargetedShip) {
            Ctx.ScreenManager.ShowMessage<ShipTargetedAnimation, ShipTargetedAnimation>(e);
            Ctx.ShipSpeak(CreateShipTargetedSpeech(e, Ctx.StatusManager.Language));
            Ctx.Location.TargetedShip = null;
        }
    }

    /// <summary>
    /// Creates the combined speech payload used when the ship AI announces a fully scanned target.
    /// </summary>
    /// <param name="e">The target-locked journal event.</param>
    /// <param name="language">The UI/speech language for localized lookups.</param>
    /// <returns>The combined speech message.</returns>
    internal static CombinedSpeechMessage CreateShipTargetedSpeech(
        ShipTargetedEvent.ShipTargetedEventArgs e,
        System.Globalization.CultureInfo language) {

        List<SpeechMessage> messages = [];
        // Dots and underscores become spaces for speech, so Sky_Hawk.II is spoken as Sky Hawk II,
        // and a missing localised name is spoken as unknown.
        string pilotName = e.PilotName_Localised == null ? "unknown" : e.PilotName_Localised.Replace(".", " ").Replace("_", " ");
        messages.Add(new("ShipAI_ScannedPilot", pilotName));

        string? legalStatus = e.LegalStatus?.Trim();
        // Legal status picks one of three messages. Clean is spoken without the rank. Any other
        // non-blank status except Unknown is spoken with the rank. A blank, missing or Unknown
        // status gives the rank alone.
        if (string.Equals(legalStatus, "Clean", StringComparison.OrdinalIgnoreCase)) {
            messages.Add(new("ShipAI_PilotStatus", legalStatus));
        } else if (!string.IsNullOrWhiteSpace(legalStatus)
            && !string.Equals(legalStatus, "Unknown", StringComparison.OrdinalIgnoreCase)) {
            messages.Add(new("ShipAI_PilotStatusAndRank", legalStatus, EnumHelpers.StringValue(e.PilotRank)));
        } else {
            messages.Add(new("ShipAI_PilotRank", EnumHelpers.StringValue(e.PilotRank)));
        }

        // A zero or negative bounty adds nothing.
        if (e.Bounty > 0) {
            string bounty = Speech.NumberToFamiliarWording(e.Bounty, language);
            messages.Add(new("ShipAI_PilotBounty", bounty));
        }

        return new CombinedSpeechMessage(messages);
    }

    /// <summary>
    /// Handles bounty events.
    /// </summary>
    private void OnBountyEvent(object? sender, BountyEvent.BountyEventArgs e) {
        // Outside live mode the bounty is ignored completely and nothing is spoken.
        if (!Ctx.IsLive) {
            return;
        }
        List<SpeechMessage> messages = [];
        string pilotName = e.PilotName_Localised == null ? "unknown" : e.PilotName_Localised.Replace(".", " ").Replace("_", " ");
        messages.Add(new("ShipAI_KilledPilot", pilotName));
        // The killed-pilot line is always first, and the reward follows only when it is positive.
        if (e.TotalReward > 0) {
            string reward = Speech.NumberToFamiliarWording(e.TotalReward, Ctx.StatusManager.Language);
            messages.Add(new("ShipAI_TotalReward", reward));
        }
        Ctx.ShipSpeak(new CombinedSpeechMessage(messages));
    }
}
