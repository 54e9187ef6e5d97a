/*
 * Payload types for speech and system events: a speech request with its actor, flight, text,
 * timing and word boundaries; an immutable snapshot of speech-queue counts; and a system change
 * with an optional traffic-control actor and an enabled flag.
 */
using System;
using System.Collections.Generic;
using EdgeTTS;
using EDDBInfo.Models.Spansh;

namespace SpaceTrafficControl
{
    public class SpeechEventArgs : EventArgs
    {
        public Actor Actor { get; set; }
        public Flight Flight { get; set; }
        public string Text { get; set; }
        public TimeSpan DelayBeforeSpeech;
        public TimeSpan Duration { get; set; }
        public IReadOnlyList<WordBoundary> WordBoundaries { get; set; }
    }

    public sealed record SpeechQueueDiagnostics(
        int QueuedRequestCount,
        int PausedRequestCount,
        long EnqueuedRequestCount,
        long CanceledRequestCount,
        long DroppedRequestCount);

    public class SystemUpdatedEventArgs : EventArgs
    {
        public StarSystem? NewSystem { get; set; }
        public Actor? TrafficControlActor { get; set; }
        public bool IsTrafficControlEnabled { get; set; }
    }
}
