using System;
using System.Collections.Generic;
using EliteG19s.Screens;
using EliteG19s.Utilities;

namespace EliteG19s.Orreries {
    /// <summary>
    /// An Animation of for ie stacked zoomFrames
    /// </summary>
    public class ZoomAnimation {
        private readonly OrreryScreen screen;
        private readonly (double durationSec, int startZoom, int endZoom, Action<ZoomAnimation, long> keyFrameCompleted)[] keyframes;

        private struct KeyFrame {
            public long startTicks, duration;
            public int startZoom, endZoom;
            public Action<ZoomAnimation, long> keyframeCompleted;
        }
        public ZoomAnimation(OrreryScreen screen, (double durationSec, int startZoom, int endZoom, Action<ZoomAnimation, long> keyframeCompleted)[] keyframes)
        {
            this.screen = screen;
            this.keyframes = keyframes;
        }

        LinkedList<KeyFrame> timedKeyframes;
        private LinkedListNode<KeyFrame> currentFrame;

        public bool Update(long ticks)
        {
            // Keyframes are timed lazily on the first call, so the whole sequence starts at that
            // first tick rather than at construction.
            if (timedKeyframes == null)
                TimeKeyFrames(ticks);

            // A step ends only once ticks pass its end; on that tick the next step is drawn at its
            // own start.
            if (ticks > currentFrame.Value.startTicks + currentFrame.Value.duration)
            {
                // The callback gets the current tick, and runs before the next step is drawn.
                currentFrame.Value.keyframeCompleted?.Invoke(this, ticks);

                //move to the next frame and check if the full motion is complete
                currentFrame = currentFrame.Next;
                // True means every step has ended; the last step's callback has already run.
                if (currentFrame == null)
                    return true;
            }

            //animate the zoom
            var frame = currentFrame.Value;
            // Elapsed time is relative to this step's start, from 0 up to about its duration.
            Animate(ticks - frame.startTicks, frame.duration, frame.startZoom, frame.endZoom);
            return false;
        }

        /// <summary>
        /// Add a zoom transition
        /// </summary>
        /// <param name="startTicks"></param>
        /// <param name="durationSec"></param>
        /// <param name="startZoom"></param>
        /// <param name="endZoom"></param>
        /// <param name="keyframeCompleted">Invoke a function when the transition is complete</param>
        public void AddFrame(long startTicks, double durationSec, int startZoom, int endZoom, Action<ZoomAnimation, long> keyframeCompleted)
        {
            // Usable only after the first Update has built the list; the start tick is taken as
            // given, not chained after the previous step.
            timedKeyframes.AddLast(new KeyFrame() { startTicks = startTicks, duration = TimeSpan.FromSeconds(durationSec).ToAppTicks(), startZoom = startZoom, endZoom = endZoom, keyframeCompleted = keyframeCompleted});
        }

        /// <summary>
        /// Builds the timing of the animation
        /// </summary>
        /// <param name="ticks"></param>
        private void TimeKeyFrames(long ticks)
        {
            timedKeyframes = new LinkedList<KeyFrame>();
            for (var i = 0; i < keyframes.Length; i++)
            {
                var k = new KeyFrame()
                {
                    startTicks = ticks,
                    duration = TimeSpan.FromSeconds(keyframes[i].durationSec).ToAppTicks(),
                    startZoom = keyframes[i].startZoom,
                    endZoom = keyframes[i].endZoom,
                    keyframeCompleted = keyframes[i].keyFrameCompleted
                };
                timedKeyframes.AddLast(k);
                // Each step starts where the previous one ends, e.g. steps of 1 s and 2 s start at
                // t and t+1 s.
                ticks += k.duration;
            }

            // With no keyframes this is null, so Update cannot run on an empty array.
            currentFrame = timedKeyframes.First;
        }

        /// <summary>
        /// Animate the zoom
        /// </summary>
        /// <param name="ticks"></param>
        /// <param name="duration"></param>
        /// <param name="start"></param>
        /// <param name="target"></param>
        private void Animate(long ticks, long duration, int start, int target)
        {
            //ease the zoom
            var zoom = (float)EasingFunctions.EaseInQuad(ticks, start, target - start, duration);
            // Ease-in quad: halfway through, zoom has covered a quarter of target minus start.
            screen.Zoom(zoom);
        }

    }
}
