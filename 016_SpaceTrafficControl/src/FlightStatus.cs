namespace SpaceTrafficControl
{
    /// <summary>
    /// Flight status reported by a status refresh.
    /// </summary>
    public class FlightStatus
    {
        /// <summary>
        /// Outcome of the speech request, if any.
        /// </summary>
        public SpeechDeliveryResult? SpeechDelivery { get; internal set; } = null;

        /// <summary>
        /// Outcome of timeline progress gating.
        /// </summary>
        public ScriptTimelineProgressResult TimelineProgress { get; internal set; } = ScriptTimelineProgressResult.None;

        /// <summary>
        /// Whether the timeline advanced.
        /// </summary>
        public bool ScriptElementProcessed => TimelineProgress == ScriptTimelineProgressResult.Advanced;

        /// <summary>
        /// Whether the additional-interference script was reached.
        /// </summary>
        public bool IsAdditionalInterference { get; set; } = false;

        /// <summary>
        /// Current runtime snapshot.
        /// </summary>
        public FlightRuntimeSnapshot? RuntimeSnapshot { get; internal set; }

        /// <summary>
        /// Alias for <see cref="RuntimeSnapshot"/>.
        /// </summary>
        public FlightRuntimeSnapshot? Snapshot => RuntimeSnapshot;
    }
}
