/*
 * Speaks race checkpoint and finish announcements by queuing speech messages as ship chatter on a
 * TrafficManager, without waiting for them to play. The voice-guidance callback is read on every
 * event, so turning guidance off silences later announcements at once.
 */
using EliteG19s.Utilities;
using SpaceTrafficControl;

namespace EliteG19s.GPS;

internal sealed class RaceSpeechAnnouncer
{
    private readonly TrafficManager trafficManager;
    private readonly Func<bool> isVoiceGuidanceEnabled;
    private readonly CancellationToken cancellationToken;

    public RaceSpeechAnnouncer(
        TrafficManager trafficManager,
        Func<bool> isVoiceGuidanceEnabled,
        CancellationToken cancellationToken)
    {
        this.trafficManager = trafficManager ?? throw new ArgumentNullException(nameof(trafficManager));
        this.isVoiceGuidanceEnabled = isVoiceGuidanceEnabled ?? throw new ArgumentNullException(nameof(isVoiceGuidanceEnabled));
        this.cancellationToken = cancellationToken;
    }

    public void HandleCheckpoint(RaceCheckpointEventArgs e)
    {
        if (!isVoiceGuidanceEnabled())
            return;

        // The points earned go in as the message argument. A second clip follows when the altitude
        // multiplier is 2 or more, so 2.0 adds it and 1.9 does not.
        List<SpeechMessage> messages = new List<SpeechMessage>
        {
            new SpeechMessage("Race_Checkpoint", e.PointsEarned)
        };

        if (e.AltitudeMultiplier >= 2)
            messages.Add(new SpeechMessage("Race_LowAltitudeBonus"));

        // Both parts are sent as one combined message so they queue together, and the call is not
        // awaited.
        trafficManager.AddShipChatter(new CombinedSpeechMessage(messages), cancellationToken).FireAndForget();
    }

    public void HandleFinish(RaceFinishEventArgs e)
    {
        if (!isVoiceGuidanceEnabled())
            return;

        trafficManager.AddShipChatter(new SpeechMessage("Race_RaceComplete", e.FinalScore), cancellationToken).FireAndForget();
    }
}
