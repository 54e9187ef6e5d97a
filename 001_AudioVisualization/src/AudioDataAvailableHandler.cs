using System;

namespace AudioVisualization;

/// <summary>
/// Raw captured audio as it arrives. The span is valid only during the call.
/// </summary>
public delegate void AudioDataAvailableHandler(ReadOnlySpan<byte> buffer);
