/*
 * Fixed-layout value types and enums for overlay input and frame publishing. InputData and
 * OverlayMainFrameSlot use sequential layout with Pack = 1, so field order and field widths alone
 * set every byte offset. Reordering, inserting or resizing one field shifts every field after it.
 * Several enums give a second name to an existing value, and OverlayPublishFlags packs independent
 * bits into one uint so they can be combined.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace EliteG19s.OpenXR
{
    /// <summary>
    /// No padding is inserted. PendingMainFencePublishSequence lands at byte 92: six ulongs end at
    /// 48, six uints at 72, four one-byte fields at 76, then a uint ends at 80, a ulong at 88 and a
    /// uint at 92. Default alignment would push it to 96.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InputData
    {
        // Consumer liveness and heartbeat
        public ulong LastSeenPublishSequence;
        public ulong LastAcknowledgedPublishSequence;
        public ulong LastConsumedPublishSequence;
        public ulong LastSeenMainFenceValue;
        public ulong LastConsumedMainFenceValue;
        public ulong LastCompletedMainFenceValue;
        public uint LastSeenPublishTickCount;
        public uint LastSuccessfulMainCopyTickCount;
        public uint LastMainDecisionTickCount;
        public uint PendingMainFenceReuseStreak;
        public uint LastMainFenceWaitResult;
        public uint LastMainCopyResult;
        public byte LastSeenMainSlotIndex;
        public byte LastCompletedMainSlotMask;
        public byte LastSelectedMainSlotIndex;
        /// <summary>
        /// The enum's byte base type keeps this field one byte wide, so the uint after it starts at
        /// offset 76; an int base would move every later field by three bytes.
        /// </summary>
        public MainSlotSelectionReason LastMainSelectionReason;
        public uint LastMainSelectionFlags;
        public ulong LastCompletedMainPublishSequence;
        public uint LastCompletedMainFenceTickCount;
        public ulong PendingMainFencePublishSequence;
        public uint ConsumerProcessId;
        public uint ConsumerSessionGeneration;
        public uint ConsumerHeartbeatCounter;
        public uint ConsumerConnected;
        public ulong ConsumerAdapterLuid;
        public uint InputFrameCounter;
        public uint RightConnected;
        public float RightAimPosX;
        public float RightAimPosY;
        public float RightAimPosZ;
        public float RightAimRotX;
        public float RightAimRotY;
        public float RightAimRotZ;
        public float RightAimRotW;
        public float RightTrigger;
        public float RightGrip;

        public uint LeftConnected;
        public float LeftAimPosX;
        public float LeftAimPosY;
        public float LeftAimPosZ;
        public float LeftAimRotX;
        public float LeftAimRotY;
        public float LeftAimRotZ;
        public float LeftAimRotW;
        public float LeftTrigger;
        public float LeftGrip;

        public float RightThumbstickX;
        public float RightThumbstickY;
        public float LeftThumbstickX;
        public float LeftThumbstickY;

        // Right controller
        public uint RightThumbUp;
        public uint RightThumbDown;
        public uint RightThumbLeft;
        public uint RightThumbRight;
        public uint RightTriggerButton;
        public uint RightGrabButton;
        public uint RightAButton;
        public uint RightBButton;

        // Left controller
        public uint LeftThumbUp;
        public uint LeftThumbDown;
        public uint LeftThumbLeft;
        public uint LeftThumbRight;
        public uint LeftTriggerButton;
        public uint LeftGrabButton;
        public uint LeftXButton;
        public uint LeftYButton;
    }

    public enum MainSlotSelectionReason : byte
    {
        None = 0,
        CopyNewestCompleted = 1,
        CopyLatestPublishedAfterWait = 2,
        ReuseNoNewFrame = 3,
        ReusePendingPublished = 4,
        ReuseAfterCopyTimeout = 5
    }

    public enum OpenXRSceneLocationKind : int
    {
        None = 0,
        Station = 1,
        Carrier = 2
    }

    /// <summary>
    /// Approach and MissionBoard are aliases equal to DockingGranted (2) and Undocked (1). A switch
    /// cannot list an alias and its original as separate cases, because the values are the same.
    /// </summary>
    public enum OpenXRScenePhase : int
    {
        Unknown = 0,
        Undocked = 1,
        DockingGranted = 2,
        Docked = 3,
        Approach = DockingGranted,
        MissionBoard = Undocked
    }

    /// <summary>
    /// Six ulongs with no padding make 48 bytes. Handles are held as ulong rather than IntPtr, so
    /// their width does not change with process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OverlayMainFrameSlot
    {
        public ulong SharedHandle;
        public ulong SharedFenceHandle;
        public ulong SharedFenceValue;
        public ulong ReleaseFenceHandle;
        public ulong ReleaseFenceValue;
        public ulong PublishSequence;
    }

    /// <summary>
    /// Each member is a single bit, so members combine with |. For example, FreshFrame |
    /// TriggerPressed is 1 + 64 = 65, so test a bit with a mask or HasFlag rather than ==.
    /// </summary>
    [Flags]
    public enum OverlayPublishFlags : uint
    {
        None = 0,
        FreshFrame = 1u << 0,
        Recovery = 1u << 1,
        ToolbarVisible = 1u << 2,
        PointerValid = 1u << 3,
        PointerInVisibleArea = 1u << 4,
        PointerInToolbarMargin = 1u << 5,
        TriggerPressed = 1u << 6,
        InteractionModeActive = 1u << 7,
        Grabbing = 1u << 8,
        MonitorMode = 1u << 9,
        FixedHeadAnchor = 1u << 10,
        TrackedHeadPose = 1u << 11,
        HostDisconnect = 1u << 12,
        WaypointVisible = 1u << 13,
        /// <summary>
        /// The scene phase bits and the scene context bits are separate bits, so nothing in the
        /// enum stops more than one of them being set at once.
        /// </summary>
        ScenePhaseUndocked = 1u << 14,
        ScenePhaseDockingGranted = 1u << 15,
        ScenePhaseDocked = 1u << 16,
        SceneContextCarrier = 1u << 17,
        SceneContextStation = 1u << 18,
        ControllerInputEnabled = 1u << 19
    }

    /// <summary>
    /// Succeeded and RecoveredAbandonedMutex alias 0 and 1, so both success outcomes sit below
    /// Disposed (2) and the failure values are 2 to 4.
    /// </summary>
    public enum OverlaySharedMemoryWriteOutcome
    {
        Success = 0,
        SuccessAfterAbandonedMutexRecovery = 1,
        Disposed = 2,
        OwnershipUnavailable = 3,
        MutexTimeout = 4,
        Succeeded = Success,
        RecoveredAbandonedMutex = SuccessAfterAbandonedMutexRecovery
    }

}
