/*
 * Plain data types in the Valve.VR namespace: a calibration state enum and structs holding native
 * pointers, camera frame header fields, benchmark figures and key and value pointers. The structs
 * have no StructLayout attribute, so they use C#'s default sequential layout with natural
 * alignment.
 */
using System;
using Valve.VR;

namespace Valve.VR
{
    /// <summary>
    /// The values group by hundreds: OK is 1, warnings are 100 to 103 and errors are 200 to 204, so
    /// a range check separates the levels.
    /// </summary>
    public enum ChaperoneCalibrationState
    {
        OK = 1,
        Warning = 100,
        Warning_BaseStationMayHaveMoved = 101,
        Warning_BaseStationRemoved = 102,
        Warning_SeatedBoundsInvalid = 103,
        Error = 200,
        Error_BaseStationUninitialized = 201,
        Error_BaseStationConflict = 202,
        Error_PlayAreaInvalid = 203,
        Error_CollisionBoundsInvalid = 204,
    }

    public struct CVRPropertyHelpers
    {
        /// <summary>
        /// An IntPtr is 4 or 8 bytes depending on process bitness, so the size of this struct
        /// changes with it.
        /// </summary>
        public IntPtr m_pProperties;
    }

    public struct CVRSettingHelper
    {
        public IntPtr m_pSettings;
    }

    public struct CameraVideoStreamFrameHeader_t
    {
        public EVRTrackedCameraFrameType eFrameType;
        public uint nWidth;
        public uint nHeight;
        public uint nBytesPerPixel;
        public uint nFrameSequence;
        public TrackedDevicePose_t trackedDevicePose;
        public ulong ulFrameExposureTime;
    }

    public struct Compositor_BenchmarkResults
    {
        public float m_flMegaPixelsPerSecond;
        public float m_flHmdRecommendedMegaPixelsPerSecond;
    }

    public struct AppOverrideKeys_t
    {
        public IntPtr pchKey;
        public IntPtr pchValue;
    }
}
