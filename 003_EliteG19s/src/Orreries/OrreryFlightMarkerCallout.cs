/*
 * Immutable screen-space placement of a flight callout: where its leader line starts, bends and
 * ends, where the label is drawn, and which side the label sits on.
 */
using SharpDX;

namespace EliteG19s.Orreries {
    internal readonly struct OrreryFlightMarkerCallout {
        internal OrreryFlightMarkerCallout(
            Vector2 leaderStart,
            Vector2 leaderElbow,
            Vector2 leaderEnd,
            Vector2 labelOrigin,
            bool labelOnRight
        ) {
            LeaderStart = leaderStart;
            // OrreryFlightCallout.Draw strokes start to elbow, then elbow to end.
            LeaderElbow = leaderElbow;
            LeaderEnd = leaderEnd;
            LabelOrigin = labelOrigin;
            LabelOnRight = labelOnRight;
        }

        internal Vector2 LeaderStart { get; }

        internal Vector2 LeaderElbow { get; }

        internal Vector2 LeaderEnd { get; }

        internal Vector2 LabelOrigin { get; }

        internal bool LabelOnRight { get; }
    }
}
