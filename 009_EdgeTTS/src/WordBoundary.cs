/*
 * Describes one spoken word's timing offset, duration, text and length.
 */
using System;

namespace EdgeTTS;

public sealed class WordBoundary
{
    public TimeSpan Offset { get; set; }

    public TimeSpan Duration { get; set; }

    public string Text { get; set; }

    public int Length { get; set; }
}
