using EliteJournalReader;
using EliteJournalReader.Events;

namespace EliteG19s.JournalHandlers
{
    /// <summary>
    /// Missions and powerplay allegiance: reports them to the commander's outside profile (the
    /// memory keeps the open missions through the event processor).
    /// </summary>
    internal sealed class MissionCommunityHandler : JournalHandlerBase
    {
        public MissionCommunityHandler(IJournalHandlerContext context) : base(context)
        {
        }

        public override void SetupEventListeners(JournalWatcher watcher)
        {
            watcher.GetEvent<MissionAcceptedEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnMissionAccepted);
            watcher.GetEvent<MissionCompletedEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, (_, a) => Report(() => Ctx.ExternalAPI.SetCommanderMissionCompleted(a)));
            watcher.GetEvent<MissionFailedEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, (_, a) => Report(() => Ctx.ExternalAPI.SetCommanderMissionFailed(a)));
            watcher.GetEvent<MissionAbandonedEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, (_, a) => Report(() => Ctx.ExternalAPI.SetCommanderMissionAbandoned(a)));
            watcher.GetEvent<PowerplayDefectEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, (_, a) => Report(() => Ctx.ExternalAPI.SetCommanderRankPower(a)));
        }

        private void OnMissionAccepted(object sender, MissionAcceptedEvent.MissionAcceptedEventArgs e)
            => Report(() => Ctx.ExternalAPI.AddCommanderMission(e, Ctx.StatusManager.CurrentSystem?.Name, Ctx.StatusManager.ClosestStation?.Name));

        /// <summary>Outside profiles hear of it live or while a journal is replayed for them, never from errors.</summary>
        private void Report(Action report)
        {
            if ((Ctx.IsLive || Ctx.IsReplaying) && !Ctx.ErrorDetected && Ctx.ScreenManager.MemoryManager?.Memory?.IsInaraUploadAllowed == true)
                report();
        }
    }
}
