/*
 * Lists the choices for a bass shaker test preview, which pattern to play and which side to play
 * it on, and the reasons ship acceleration output can be silent.
 */
namespace EliteG19s.BassShakerEffects
{
    internal enum BassShakerTestPreviewPattern
    {
        RemapRumble,
        RemapBurstNoise,
        ShipAcceleration,
        FighterAcceleration,
        VesselAcceleration,
        SrvDriveHeave,
        SupercruiseThrottle,
        FrequencyTone
    }

    internal enum BassShakerTestPreviewTarget
    {
        Left,
        Both,
        Right
    }

    internal enum ShipAccelerationSilentReason
    {
        /// <summary>
        /// None is zero, the default, meaning no silence reason.
        /// </summary>
        None,
        TelemetryDisabled,
        TelemetryNotRunning,
        TravelStateSuppressed,
        NoMotionData,
        SrvGated,
        StaleData,
        BelowThreshold
    }
}
