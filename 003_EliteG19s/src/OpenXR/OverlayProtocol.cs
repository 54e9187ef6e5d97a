using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EliteG19s.OpenXR;

/// <summary>
/// Defines the shared memory overlay protocol used for communication between
/// the EliteG19s application and the OpenXR overlay layer process.
/// </summary>
public static class OverlayProtocol
{
	/// <summary>Binary magic identifying the shared overlay layout.</summary>
	public const uint Magic = 0x454C4954;
	/// <summary>
	/// IsValid rejects any block whose Magic or Version differs, so both processes must use the
	/// same value.
	/// </summary>
	public const uint Version = 17;

	/// <summary>
	/// The Local\ prefix puts these objects in the current Windows session's namespace, so both
	/// processes must run in the same session.
	/// </summary>
	public const string MmfName = "Local\\EliteG19s_Overlay";
	public const string HostMutexName = "Local\\EliteG19s_Overlay_Mutex";
	public const string ReverseMutexName = "Local\\EliteG19s_Overlay_Reverse_Mutex";
	public const int MutexTimeoutMs = 2;

	/// <summary>Time after which a host heartbeat that is no longer refreshed
	/// is treated as stale.</summary>
	public const uint HostHeartbeatTimeoutMs = 5000;

	/// <summary>Layout constants of the shared memory block, checked by
	/// the `AssertSharedLayout()` debug helper.</summary>
	public const int ReverseDataOffset = 280;
	/// <summary>
	/// The host part ends where the consumer part begins, so ReverseDataOffset must equal
	/// HostDataSize. The consumer part is 568 - 280 = 288 bytes.
	/// </summary>
	public const int HostDataSize = 280;
	public const int ExpectedSize = 568;

	/// <summary>
	/// Sentinel for byte slot-index fields such as LastSeenMainSlotIndex.
	/// </summary>
	public const byte MainSlotIndexNone = 255;
	/// <summary>
	/// These are distinct bits, so they can be combined in LastMainSelectionFlags.
	/// </summary>
	public const uint MainSelectionFlagReusedPreviousImage = 1;
	public const uint MainSelectionFlagNewerCompletedFrame = 2;
	public const uint MainSelectionFlagNewerPublishedPending = 4;
	/// <summary>
	/// This is the one PublishFlags bit that ProjectHostMetadataForWrite keeps without diagnostics.
	/// </summary>
	public const uint PublishFlagControllerInputEnabled = 0x80000;

	[Conditional("DEBUG")]
	public static void AssertSharedLayout()
	{
		// This checks only the total size. Because of the Conditional attribute, it runs only in
		// DEBUG builds.
		Debug.Assert(Unsafe.SizeOf<OverlayMetadata>() == ExpectedSize,
			   $"OverlayMetadata size mismatch (expected {ExpectedSize})");
	}

	internal static OverlayMetadata ProjectHostMetadataForWrite(in OverlayMetadata metadata, bool includeDiagnostics)
	{
		// This is a copy, so the caller's metadata keeps its diagnostics.
		var snapshot = metadata;
		if (!includeDiagnostics)
		{
			// Without diagnostics only the controller-input flag is kept
			// and the diagnostic counters are cleared.
			snapshot.PublishFlags &= PublishFlagControllerInputEnabled;
			snapshot.PublishedInputFrameCounter = 0;
			snapshot.PublishedTickCount = 0;
		}
		return snapshot;
	}
}

/// <summary>
/// Names of the shared memory block and its mutexes.
/// </summary>
public readonly record struct OverlaySharedMemoryNames(
	string MmfName,
	string HostMutexName,
	string ReverseMutexName)
{
	/// <summary>
	/// Alias of <see cref="HostMutexName"/>.
	/// </summary>
	public string MutexName => HostMutexName;

	/// <summary>The default names from <see cref="OverlayProtocol"/>.</summary>
	public static OverlaySharedMemoryNames Default { get; } = new(
		MmfName: OverlayProtocol.MmfName,
		HostMutexName: OverlayProtocol.HostMutexName,
		ReverseMutexName: OverlayProtocol.ReverseMutexName);
}

/// <summary>
/// Shared memory metadata exchanged with the overlay process.
/// Pack=1 layout, size checked via <see cref="OverlayProtocol.AssertSharedLayout"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct OverlayMetadata
{
	/// <summary>
	/// Pack=1 with this exact field order is the layout both processes read. Adding, moving or
	/// resizing a field changes ExpectedSize and needs a new Version.
	/// </summary>
	public uint Magic;
	public uint Version;
	public uint HostProcessId;
	public uint HostGeneration;
	public uint ResourceGeneration;
	public uint HostConnected;
	/// <summary>
	/// IsHostHeartbeatStale uses unchecked subtraction, so 32-bit tick wraparound is tolerated. A
	/// heartbeat of 4294967196 and a current value of 100 differ by 200 ms, which is not stale.
	/// </summary>
	public uint HostHeartbeatTickCount;
	public ulong ProducerAdapterLuid;

	// Main overlay quad.
	public uint Width;
	public uint Height;
	public uint FrameCounter;
	public uint Visible;
	public float PositionX;
	public float PositionY;
	public float PositionZ;
	public float RotationX;
	public float RotationY;
	public float RotationZ;
	public float RotationW;
	public float QuadWidth;
	public float QuadHeight;
	public float Opacity;
	/// <summary>
	/// The size of the slot struct also counts toward ExpectedSize.
	/// </summary>
	public OverlayMainFrameSlot MainSlot0;
	public OverlayMainFrameSlot MainSlot1;

	// Waypoint marker quad.
	public uint WaypointWidth;
	public uint WaypointHeight;
	/// <summary>
	/// An NT handle value widened to 64 bits. It is zero while the waypoint is hidden.
	/// </summary>
	public ulong WaypointHandle;
	public uint WaypointVisible;
	public float WaypointPosX;
	public float WaypointPosY;
	public float WaypointPosZ;
	public float WaypointRotX;
	public float WaypointRotY;
	public float WaypointRotZ;
	public float WaypointRotW;
	public float WaypointQuadWidth;
	public float WaypointQuadHeight;

	// Publish state.
	public ulong PublishSequence;
	public uint PublishFlags;
	public uint PublishedInputFrameCounter;
	public uint PublishedTickCount;
	public ulong RightHapticRequestSequence;
	public ulong LeftHapticRequestSequence;

	// Consumer-written status.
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
	/// The enum's underlying size is part of the layout. Changing it shifts every later field.
	/// </summary>
	public MainSlotSelectionReason LastMainSelectionReason;
	public uint LastMainSelectionFlags;
	public ulong LastCompletedMainPublishSequence;
	public uint LastCompletedMainFenceTickCount;
	public ulong PendingMainFencePublishSequence;

	// Consumer-written handshake row.
	public uint ConsumerProcessId;
	public uint ConsumerSessionGeneration;
	public uint ConsumerHeartbeatCounter;
	public uint ConsumerConnected;
	public ulong ConsumerAdapterLuid;
	// VR input/haptics diagnostics.
	public uint InputFrameCounter;

	// Right hand controller state.
	public uint RightConnected;
	public float RightAimPosX, RightAimPosY, RightAimPosZ;
	public float RightAimRotX, RightAimRotY, RightAimRotZ, RightAimRotW;
	public float RightTrigger;
	public float RightGrip;

	// Left hand controller state.
	public uint LeftConnected;
	public float LeftAimPosX, LeftAimPosY, LeftAimPosZ;
	public float LeftAimRotX, LeftAimRotY, LeftAimRotZ, LeftAimRotW;
	public float LeftTrigger;
	public float LeftGrip;

	// Controller Diagnostic State
	public float RightThumbstickX;
	public float RightThumbstickY;
	public float LeftThumbstickX;
	public float LeftThumbstickY;
	public uint RightThumbUp;
	public uint RightThumbDown;
	public uint RightThumbLeft;
	public uint RightThumbRight;
	public uint RightTriggerButton;
	public uint RightGrabButton;
	public uint RightAButton;
	public uint RightBButton;
	public uint LeftThumbUp;
	public uint LeftThumbDown;
	public uint LeftThumbLeft;
	public uint LeftThumbRight;
	public uint LeftTriggerButton;
	public uint LeftGrabButton;
	public uint LeftXButton;
	public uint LeftYButton;
	
	/// <summary>Returns true when the magic and version match this binary's expected layout.</summary>
	public readonly bool IsValid() => Magic == OverlayProtocol.Magic && Version == OverlayProtocol.Version;

	/// <summary>Returns true when the host's heartbeat is older than the configured timeout window.</summary>
	public readonly bool IsHostHeartbeatStale(uint currentHeartbeatTickCount)
		=> unchecked(currentHeartbeatTickCount - HostHeartbeatTickCount) > OverlayProtocol.HostHeartbeatTimeoutMs;
}

/// <summary>
/// Result of a shared memory write attempt.
/// </summary>
public readonly record struct OverlaySharedMemoryWriteResult
{
	public OverlaySharedMemoryWriteResult(OverlaySharedMemoryWriteOutcome outcome, int attemptCount)
	{
		// At least one attempt is always recorded. WithAttemptCount goes through this check too.
		if (attemptCount < 1)
			throw new ArgumentOutOfRangeException(nameof(attemptCount));

		Outcome = outcome;
		AttemptCount = attemptCount;
	}

	public OverlaySharedMemoryWriteOutcome Outcome { get; }
	public int AttemptCount { get; }

	/// <summary>
	/// A write that recovered an abandoned mutex still counts as success.
	/// </summary>
	public bool Succeeded => Outcome is OverlaySharedMemoryWriteOutcome.Success or OverlaySharedMemoryWriteOutcome.SuccessAfterAbandonedMutexRecovery;
	public OverlaySharedMemoryWriteResult WithAttemptCount(int attemptCount) => new(Outcome, attemptCount);
}
