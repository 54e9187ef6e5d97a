/*
 * Picks a VR runtime: Auto as zero, or OpenVR or OpenXR explicitly.
 */
using EliteG19s.OpenXR;
using Newtonsoft.Json;

namespace EliteG19s.Options;

public enum VRRuntimePreference
{
    Auto = 0,
    OpenVR = 1,
    OpenXR = 2
}
