using System;
using System.Numerics;

namespace EliteG19s.OpenXR;

/// <summary>Per-controller motion history read and written by OpenXRControllerActivityTracker.</summary>
internal sealed class OpenXRControllerActivityState
{
    public bool HasPose { get; set; }
    public bool HasActivityPose { get; set; }
    public Vector3 LastAimPosition { get; set; }
    public Quaternion LastAimRotation { get; set; } = Quaternion.Identity;
    public Vector3 LastActivityAimPosition { get; set; }
    public Quaternion LastActivityAimRotation { get; set; } = Quaternion.Identity;
    public DateTime LastActivityUtc { get; set; } = DateTime.MinValue;
    public int MotionSamples { get; set; }

    public void Reset()
    {
        HasPose = HasActivityPose = false;
        LastAimPosition = LastActivityAimPosition = Vector3.Zero;
        LastAimRotation = LastActivityAimRotation = Quaternion.Identity;
        LastActivityUtc = DateTime.MinValue;
        MotionSamples = 0;
    }
}
