// Stand-in for the OpenVR (SteamVR) C# binding. The SteamVR runtime is not installed on this machine:
// IsRuntimeInstalled and IsHmdPresent are false, Init returns the "installation not found" error, and the overlay and
// system interfaces stay null, which the callers already treat as "runtime unavailable".
namespace Valve.VR;

public enum EVRInitError { None, Init_InstallationNotFound, Init_HmdNotFoundPresenceFailed, IPC_NamespaceUnavailable, Driver_WirelessHmdNotConnected }

public enum EVRApplicationType { VRApplication_Overlay }

public enum EVROverlayError { None, UnknownOverlay, InvalidHandle, RequestFailed }

public enum ETextureType { DirectX, DXGISharedHandle }

public enum EColorSpace { Auto }

public enum ETrackingUniverseOrigin { TrackingUniverseStanding }

public enum ETrackedControllerRole { Invalid, LeftHand, RightHand }

public enum ETrackedDeviceClass { Invalid, Controller }

public enum EVREventType { VREvent_None, VREvent_MouseMove, VREvent_MouseButtonDown, VREvent_MouseButtonUp, VREvent_Quit }

/// <summary>Button ids are bit numbers in VRControllerState_t.ulButtonPressed.</summary>
public enum EVRButtonId { k_EButton_ApplicationMenu = 1, k_EButton_A = 7, k_EButton_Axis0 = 32, k_EButton_SteamVR_Trigger = 33 }

public enum VROverlayFlags { None, MakeOverlaysInteractiveIfVisible }

public enum VROverlayInputMethod { None, Mouse }

public enum EVRTrackedCameraFrameType { Distorted }

public struct HmdMatrix34_t
{
    public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11;
}

public struct HmdVector3_t
{
    public float v0, v1, v2;
}

public struct TrackedDevicePose_t
{
    public HmdMatrix34_t mDeviceToAbsoluteTracking;
    public HmdVector3_t vVelocity;
    public HmdVector3_t vAngularVelocity;
    public bool bPoseIsValid;
    public bool bDeviceIsConnected;
}

public struct VRControllerAxis_t
{
    public float x, y;
}

public struct VRControllerState_t
{
    public ulong ulButtonPressed;
    public VRControllerAxis_t rAxis0, rAxis1, rAxis2;
}

public struct Texture_t
{
    public IntPtr handle;
    public ETextureType eType;
    public EColorSpace eColorSpace;
}

public struct VRTextureBounds_t
{
    public float uMin, vMin, uMax, vMax;
}

public struct VREvent_Mouse_t
{
    public float x, y;
    public uint button;
}

public struct VREvent_Data_t
{
    public VREvent_Mouse_t mouse;
}

public struct VREvent_t
{
    public uint eventType;
    public uint trackedDeviceIndex;
    public VREvent_Data_t data;
}

public class CVRSystem
{
    internal CVRSystem()
    {
    }

    public bool GetControllerStateWithPose(ETrackingUniverseOrigin eOrigin, uint unControllerDeviceIndex, ref VRControllerState_t pControllerState, uint unControllerStateSize, ref TrackedDevicePose_t pTrackedDevicePose) => false;
    public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole unDeviceType) => uint.MaxValue;
    public bool IsTrackedDeviceConnected(uint unDeviceIndex) => false;
    public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex) => ETrackedDeviceClass.Invalid;
    public void GetDXGIOutputInfo(ref int pnAdapterIndex) => pnAdapterIndex = -1;
    public void TriggerHapticPulse(uint unControllerDeviceIndex, uint unAxisId, ushort usDurationMicroSec)
    {
    }

    public void AcknowledgeQuit_Exiting()
    {
    }
}

public class CVROverlay
{
    internal CVROverlay()
    {
    }

    public EVROverlayError CreateOverlay(string pchOverlayKey, string pchOverlayName, ref ulong pOverlayHandle) => EVROverlayError.RequestFailed;
    public string GetOverlayErrorNameFromEnum(EVROverlayError error) => error.ToString();
    public EVROverlayError SetOverlayWidthInMeters(ulong ulOverlayHandle, float fWidthInMeters) => EVROverlayError.InvalidHandle;
    public EVROverlayError SetOverlayAlpha(ulong ulOverlayHandle, float fAlpha) => EVROverlayError.InvalidHandle;
    public EVROverlayError SetOverlayTransformAbsolute(ulong ulOverlayHandle, ETrackingUniverseOrigin eTrackingOrigin, ref HmdMatrix34_t pmatTrackingOriginToOverlayTransform) => EVROverlayError.InvalidHandle;
    public EVROverlayError SetOverlayInputMethod(ulong ulOverlayHandle, VROverlayInputMethod eInputMethod) => EVROverlayError.InvalidHandle;
    public EVROverlayError SetOverlayFlag(ulong ulOverlayHandle, VROverlayFlags eOverlayFlag, bool bEnabled) => EVROverlayError.InvalidHandle;
    public EVROverlayError SetOverlayTexture(ulong ulOverlayHandle, ref Texture_t pTexture) => EVROverlayError.InvalidHandle;
    public EVROverlayError DestroyOverlay(ulong ulOverlayHandle) => EVROverlayError.InvalidHandle;
    public EVROverlayError ShowOverlay(ulong ulOverlayHandle) => EVROverlayError.InvalidHandle;
    public EVROverlayError HideOverlay(ulong ulOverlayHandle) => EVROverlayError.InvalidHandle;
    public bool PollNextOverlayEvent(ulong ulOverlayHandle, ref VREvent_t pEvent, uint uncbVREvent) => false;
}

public static class OpenVR
{
    public static bool IsRuntimeInstalled() => false;

    public static bool IsHmdPresent() => false;

    public static CVRSystem? Init(ref EVRInitError peError, EVRApplicationType eApplicationType)
    {
        peError = EVRInitError.Init_InstallationNotFound;
        return null;
    }

    public static string GetStringForHmdError(EVRInitError error) =>
        error == EVRInitError.Init_InstallationNotFound ? "The SteamVR runtime is not installed" : error.ToString();

    public static void Shutdown()
    {
    }

    /// <summary>Null while no runtime is initialized, which is always here.</summary>
    public static CVRSystem? System => null;

    public static CVROverlay? Overlay => null;
}
