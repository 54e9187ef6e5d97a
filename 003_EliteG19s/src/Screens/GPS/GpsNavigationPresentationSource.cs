/*
 * Wraps a GPSManager and a RaceExperienceOrchestrator behind source interfaces, forwarding their
 * events and properties directly. GpsNavigationPresentationSnapshot freezes one moment of
 * navigation and race state. Capture reads the two sources, letting an optional update override
 * them, and the constructor pre-formats the display strings. Equality compares the raw values and
 * race fields rather than the formatted text, and the hash uses a subset of those same fields, so
 * equal snapshots hash alike.
 */
using System;
using System.Globalization;
using EliteG19s.GPS;

namespace EliteG19s.Screens.GPS
{
    /// <summary>
    /// Adapter with no state of its own; every member reads through to the wrapped manager at call
    /// time.
    /// </summary>
    internal sealed class GpsManagerNavigationSource : IGpsNavigationSource
    {
        private readonly GPSManager gpsManager;

        internal GpsManagerNavigationSource(GPSManager gpsManager)
        {
            this.gpsManager = gpsManager ?? throw new ArgumentNullException(nameof(gpsManager));
        }

        /// <summary>
        /// The add and remove accessors subscribe handlers straight onto the manager's event, so
        /// unsubscribing must go through this same adapter or the manager.
        /// </summary>
        public event EventHandler<UpdateReceivedEventArgs> UpdateReceived
        {
            add => gpsManager.UpdateReceived += value;
            remove => gpsManager.UpdateReceived -= value;
        }

        public event EventHandler<NewWaypointEventArgs> NewWaypoint
        {
            add => gpsManager.NewWaypoint += value;
            remove => gpsManager.NewWaypoint -= value;
        }

        public event EventHandler<WaypointReachedEventArgs> WaypointReached
        {
            add => gpsManager.WaypointReached += value;
            remove => gpsManager.WaypointReached -= value;
        }

        public Position CurrentPosition => gpsManager.CurrentPosition;
        public Position Waypoint => gpsManager.Waypoint;
        public bool IsReceiving => gpsManager.IsReceiving;
    }

    /// <summary>
    /// Like the GPS adapter, this reads the orchestrator live and forwards its FeedbackRaised
    /// subscriptions to it.
    /// </summary>
    internal sealed class RaceExperiencePresentationSource : IGpsRacePresentationSource
    {
        private readonly RaceExperienceOrchestrator raceExperience;

        internal RaceExperiencePresentationSource(RaceExperienceOrchestrator raceExperience)
        {
            this.raceExperience = raceExperience ?? throw new ArgumentNullException(nameof(raceExperience));
        }

        public event EventHandler<RaceTransientFeedbackEventArgs> FeedbackRaised
        {
            add => raceExperience.FeedbackRaised += value;
            remove => raceExperience.FeedbackRaised -= value;
        }

        public RaceHeadingCue CurrentHeadingCue => raceExperience.CurrentHeadingCue;
        public RacePresentationModel GetCurrentPresentation() => raceExperience.GetCurrentPresentation();
    }

    internal sealed class GpsNavigationPresentationSnapshot : IEquatable<GpsNavigationPresentationSnapshot>
    {
        /// <summary>
        /// Shared instance with unknown positions and a -1 distance, so its BearingDegrees comes
        /// out as -1.
        /// </summary>
        internal static GpsNavigationPresentationSnapshot Empty { get; } = new GpsNavigationPresentationSnapshot(
            Position.UNKNOWN,
            Position.UNKNOWN,
            false,
            -1d,
            0d,
            0d,
            TimeSpan.Zero,
            RaceHeadingCue.None,
            RacePresentationModel.Inactive);

        internal GpsNavigationPresentationSnapshot(
            Position currentPosition,
            Position waypoint,
            bool isReceiving,
            double distanceToWaypoint,
            double bearingToWaypoint,
            double headingRadians,
            TimeSpan eta,
            RaceHeadingCue headingCue,
            RacePresentationModel racePresentation)
        {
            CurrentPosition = currentPosition;
            Waypoint = waypoint;
            IsReceiving = isReceiving;
            DistanceToWaypoint = distanceToWaypoint;
            BearingToWaypoint = bearingToWaypoint;
            HeadingRadians = headingRadians;
            // A negative ETA is stored as zero, and EtaText is built from this clamped value.
            ETA = eta < TimeSpan.Zero ? TimeSpan.Zero : eta;
            HeadingCue = headingCue;
            // A null race model is replaced with Inactive, so RacePresentation is never null on a
            // constructed snapshot.
            RacePresentation = racePresentation ?? RacePresentationModel.Inactive;

            // The sentinel -1 is used only when the position is unknown and the distance is
            // negative. Otherwise the degrees are truncated toward zero by the int cast and then
            // wrapped into 0..359.
            BearingDegrees = currentPosition.IsUnknown && distanceToWaypoint < 0d
                ? -1
                : NormalizeBearing((int)GPSUtil.RadiansToDegrees(bearingToWaypoint));
            // Falls back to "n/a" when the distance helper returns null.
            DistanceText = GPSUtil.CreateDistanceText(distanceToWaypoint) ?? "n/a";
            EtaText = GPSUtil.CreateETAText(ETA);
            // An unknown waypoint reads "NO TARGET"; a known one with a blank name reads "TARGET".
            WaypointText = waypoint.IsUnknown ? "NO TARGET" : string.IsNullOrWhiteSpace(waypoint.Name) ? "TARGET" : waypoint.Name;
            // The three-section format prints "+" for positive values, "-" for negative ones and a
            // leading space for zero, each padded to three integer and four decimal digits. For
            // example, 12.5 becomes "+012.5000". Altitude is rounded to whole metres.
            PositionText = currentPosition.IsUnknown
                ? "n/a"
                : string.Format(CultureInfo.InvariantCulture, "{0} / {1} / {2:0}m", currentPosition.Latitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture), currentPosition.Longitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture), currentPosition.Altitude);
        }

        /// <summary>
        /// Either source and the update may be null; any missing value falls back to UNKNOWN,
        /// false, -1, zero, None or Inactive.
        /// </summary>
        internal static GpsNavigationPresentationSnapshot Capture(
            IGpsNavigationSource gpsSource,
            IGpsRacePresentationSource raceSource,
            UpdateReceivedEventArgs update = null)
        {
            // A position carried by the update wins over the source's live position.
            Position currentPosition = update?.CurrentPosition ?? gpsSource?.CurrentPosition ?? Position.UNKNOWN;
            Position waypoint = gpsSource?.Waypoint ?? Position.UNKNOWN;
            RaceHeadingCue cue = raceSource?.CurrentHeadingCue ?? RaceHeadingCue.None;
            // An active race cue's heading takes priority; otherwise the update's heading is used,
            // and failing that the position's own heading.
            double heading = cue.HasCue ? cue.HeadingRadians : update?.Heading ?? currentPosition.HeadingRadians;
            // Without an update, the bearing falls back to the heading and the distance to -1.
            return new GpsNavigationPresentationSnapshot(
                currentPosition,
                waypoint,
                gpsSource?.IsReceiving ?? false,
                update?.DistanceToNextWaypoint ?? -1d,
                update?.BearingToNextWaypoint ?? heading,
                heading,
                update?.ETA ?? TimeSpan.Zero,
                cue,
                raceSource?.GetCurrentPresentation() ?? RacePresentationModel.Inactive);
        }

        internal Position CurrentPosition { get; }
        internal Position Waypoint { get; }
        internal bool IsReceiving { get; }
        internal double DistanceToWaypoint { get; }
        internal double BearingToWaypoint { get; }
        internal double HeadingRadians { get; }
        internal TimeSpan ETA { get; }
        internal RaceHeadingCue HeadingCue { get; }
        internal RacePresentationModel RacePresentation { get; }
        internal int BearingDegrees { get; }
        internal string DistanceText { get; }
        internal string EtaText { get; }
        internal string WaypointText { get; }
        internal string PositionText { get; }

        /// <summary>
        /// Only the HasCue flag and two angle fields of the heading cue are compared, and the race
        /// model is compared field by field through RaceEquals.
        /// </summary>
        public bool Equals(GpsNavigationPresentationSnapshot other)
        {
            return other != null
                && CurrentPosition == other.CurrentPosition
                && Waypoint == other.Waypoint
                && IsReceiving == other.IsReceiving
                && DistanceToWaypoint.Equals(other.DistanceToWaypoint)
                && BearingToWaypoint.Equals(other.BearingToWaypoint)
                && HeadingRadians.Equals(other.HeadingRadians)
                && ETA == other.ETA
                && HeadingCue.HasCue == other.HeadingCue.HasCue
                && HeadingCue.ArrowAngleRadians.Equals(other.HeadingCue.ArrowAngleRadians)
                && HeadingCue.NorthMarkerOffsetRadians.Equals(other.HeadingCue.NorthMarkerOffsetRadians)
                && RaceEquals(RacePresentation, other.RacePresentation);
        }

        public override bool Equals(object obj) => Equals(obj as GpsNavigationPresentationSnapshot);
        /// <summary>
        /// Combines seven navigation fields plus the race phase and feedback sequence, all of which
        /// Equals also compares.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
            HashCode.Combine(
                CurrentPosition,
                Waypoint,
                IsReceiving,
                DistanceToWaypoint,
                BearingToWaypoint,
                HeadingRadians,
                ETA),
            RacePresentation?.Phase,
            RacePresentation?.LatestFeedback?.Sequence);

        /// <summary>
        /// Two nulls, or the same instance, count as equal; one null never equals a non-null model.
        /// Feedback is matched only by its Sequence number.
        /// </summary>
        private static bool RaceEquals(RacePresentationModel left, RacePresentationModel right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            return left != null
                && right != null
                && left.HasActiveRace == right.HasActiveRace
                && left.State == right.State
                && left.Mode == right.Mode
                && left.Phase == right.Phase
                && string.Equals(left.PhaseText, right.PhaseText, StringComparison.Ordinal)
                && string.Equals(left.StatusText, right.StatusText, StringComparison.Ordinal)
                && left.Urgency == right.Urgency
                && left.TimerVisible == right.TimerVisible
                && left.Timer == right.Timer
                && left.ScoreVisible == right.ScoreVisible
                && left.Score == right.Score
                && left.Progress.Completed == right.Progress.Completed
                && left.Progress.Remaining == right.Progress.Remaining
                && left.Progress.Total == right.Progress.Total
                && left.LatestFeedback?.Sequence == right.LatestFeedback?.Sequence;
        }

        /// <summary>
        /// The C# remainder keeps the sign of the dividend, so -30 gives -30 and is shifted to 330,
        /// while 725 gives 5.
        /// </summary>
        private static int NormalizeBearing(int degrees)
        {
            degrees %= 360;
            return degrees >= 0 ? degrees : degrees + 360;
        }
    }
}
