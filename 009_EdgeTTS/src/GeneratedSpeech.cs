/*
 * Holds synthesized audio bytes, their stream id and word timings; metadata starts marked
 * reliable.
 */
using System.Collections.Generic;

namespace EdgeTTS;

public sealed class GeneratedSpeech
{
    public bool MetadataReliable { get; set; } = true;

    public byte[] Audio { get; set; }

    public string StreamId { get; set; }

    public IReadOnlyList<WordBoundary> WordBoundaries { get; set; }
}
