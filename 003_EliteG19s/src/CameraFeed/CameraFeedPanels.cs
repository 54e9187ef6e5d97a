/*
 * Camera feed enums: what triggered activity, the stream's connection state and the transport
 * used.
 */
using System;
using EliteG19s;
using EliteG19s.Utilities;

namespace EliteG19s.CameraFeed
{
    /// <summary>
    /// Flags, so Motion and Sound combine; both set gives 3.
    /// </summary>
    [Flags]
    public enum CameraActivitySource
    {
        None = 0,
        Motion = 1 << 0,
        Sound = 1 << 1
    }

    public enum CameraStreamState
    {
        Stopped,
        NotConfigured,
        Connecting,
        Streaming,
        Degraded,
        Reconnecting,
        Error
    }

    public enum CameraTransportSelection
    {
        Rtsp,
        Mjpeg
    }
}
