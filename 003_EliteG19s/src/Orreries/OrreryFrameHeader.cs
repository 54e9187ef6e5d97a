/*
 * Captures the frame-wide inputs: model, body, style and overlay revisions, framing mode,
 * neighbourhood, viewport, camera pose and orientation, and orbit-line style. The constructor
 * turns each float into an integer bucket, so headers compare exactly yet ignore movement smaller
 * than one bucket. OrreryFrameChangeDetector treats any header difference as a forced change, so a
 * single field crossing into another bucket is enough to make the whole frame count as changed.
 * Equality, hashing and the operators all cover the same twenty-five fields.
 */
using System;
using System.Numerics;
using SharpDX;

using SysVector3 = System.Numerics.Vector3;

#nullable enable

namespace EliteG19s.Orreries
{
    internal readonly struct OrreryFrameHeader : IEquatable<OrreryFrameHeader>
    {
        public OrreryFrameHeader(
            long modelRevision,
            long bodyRevision,
            OrreryFramingMode framingMode,
            long neighborhoodIdentity,
            OrreryViewport viewport,
            OrreryCameraPose camera,
            SharpDX.Vector3 cameraOrientation,
            OrreryRenderStyle style,
            long styleRevision,
            long overlayRevision = 0)
        {
            // Revisions and the neighbourhood identity are kept whole, so any increment registers
            // as a difference.
            ModelRevision = modelRevision;
            BodyRevision = bodyRevision;
            // The enum is stored as its integer value for plain comparison.
            FramingMode = (int)framingMode;
            NeighborhoodIdentity = neighborhoodIdentity;
            // Viewport sizes use quarter-pixel buckets: width 319.9 gives 1279.6, rounded to 1280,
            // the same as 320, so the two headers compare equal.
            ViewportWidth = OrreryFrameSignature.QuantizePixels(viewport.Width, 0.25f);
            ViewportHeight = OrreryFrameSignature.QuantizePixels(viewport.Height, 0.25f);
            ViewportMargin = OrreryFrameSignature.QuantizePixels(viewport.Margin, 0.25f);
            // Camera position and target use 0.001-unit buckets: X 12.3456 gives 12345.6, rounded
            // to 12346, and 12.3458 lands in the same bucket.
            CameraPositionX = OrreryFrameSignature.QuantizeWorld(camera.Position.X);
            CameraPositionY = OrreryFrameSignature.QuantizeWorld(camera.Position.Y);
            CameraPositionZ = OrreryFrameSignature.QuantizeWorld(camera.Position.Z);
            CameraTargetX = OrreryFrameSignature.QuantizeWorld(camera.Target.X);
            CameraTargetY = OrreryFrameSignature.QuantizeWorld(camera.Target.Y);
            CameraTargetZ = OrreryFrameSignature.QuantizeWorld(camera.Target.Z);
            // The camera's distance is what fills CameraScale.
            CameraScale = OrreryFrameSignature.QuantizeWorld(camera.Distance);
            // Orientation components go through the same world tolerance as positions, not an
            // angular one.
            CameraOrientationX = OrreryFrameSignature.QuantizeWorld(cameraOrientation.X);
            CameraOrientationY = OrreryFrameSignature.QuantizeWorld(cameraOrientation.Y);
            CameraOrientationZ = OrreryFrameSignature.QuantizeWorld(cameraOrientation.Z);
            // Style and overlay revisions are stored whole, alongside the quantized style values
            // that follow.
            StyleRevision = styleRevision;
            OverlayRevision = overlayRevision;
            // Style values use 0.001 buckets, and each of the four colour channels gets its own
            // field so any channel change registers.
            StyleOrbitLineLength = OrreryFrameSignature.QuantizeStyle(style.OrbitLineLength);
            StyleRingStepSize = OrreryFrameSignature.QuantizeStyle(style.RingStepSize);
            StyleColorX = OrreryFrameSignature.QuantizeStyle(style.OrbitLineColor.X);
            StyleColorY = OrreryFrameSignature.QuantizeStyle(style.OrbitLineColor.Y);
            StyleColorZ = OrreryFrameSignature.QuantizeStyle(style.OrbitLineColor.Z);
            StyleColorW = OrreryFrameSignature.QuantizeStyle(style.OrbitLineColor.W);
        }

        public long ModelRevision { get; }
        public long BodyRevision { get; }
        public int FramingMode { get; }
        public long NeighborhoodIdentity { get; }
        public int ViewportWidth { get; }
        public int ViewportHeight { get; }
        public int ViewportMargin { get; }
        public int CameraPositionX { get; }
        public int CameraPositionY { get; }
        public int CameraPositionZ { get; }
        public int CameraTargetX { get; }
        public int CameraTargetY { get; }
        public int CameraTargetZ { get; }
        public int CameraScale { get; }
        public int CameraOrientationX { get; }
        public int CameraOrientationY { get; }
        public int CameraOrientationZ { get; }
        public long StyleRevision { get; }
        public long OverlayRevision { get; }
        public int StyleOrbitLineLength { get; }
        public int StyleRingStepSize { get; }
        public int StyleColorX { get; }
        public int StyleColorY { get; }
        public int StyleColorZ { get; }
        public int StyleColorW { get; }

        public bool Equals(OrreryFrameHeader other)
        {
            // All twenty-five fields must match, in the same order the constructor sets them.
            return ModelRevision == other.ModelRevision &&
                BodyRevision == other.BodyRevision &&
                FramingMode == other.FramingMode &&
                NeighborhoodIdentity == other.NeighborhoodIdentity &&
                ViewportWidth == other.ViewportWidth &&
                ViewportHeight == other.ViewportHeight &&
                ViewportMargin == other.ViewportMargin &&
                CameraPositionX == other.CameraPositionX &&
                CameraPositionY == other.CameraPositionY &&
                CameraPositionZ == other.CameraPositionZ &&
                CameraTargetX == other.CameraTargetX &&
                CameraTargetY == other.CameraTargetY &&
                CameraTargetZ == other.CameraTargetZ &&
                CameraScale == other.CameraScale &&
                CameraOrientationX == other.CameraOrientationX &&
                CameraOrientationY == other.CameraOrientationY &&
                CameraOrientationZ == other.CameraOrientationZ &&
                StyleRevision == other.StyleRevision &&
                OverlayRevision == other.OverlayRevision &&
                StyleOrbitLineLength == other.StyleOrbitLineLength &&
                StyleRingStepSize == other.StyleRingStepSize &&
                StyleColorX == other.StyleColorX &&
                StyleColorY == other.StyleColorY &&
                StyleColorZ == other.StyleColorZ &&
                StyleColorW == other.StyleColorW;
        }

        public override bool Equals(object? obj)
        {
            return obj is OrreryFrameHeader header && Equals(header);
        }

        public override int GetHashCode()
        {
            // Mixes every field that Equals compares, so headers that are equal always hash alike.
            int hash = 17;
            hash = hash * 31 + ModelRevision.GetHashCode();
            hash = hash * 31 + BodyRevision.GetHashCode();
            hash = hash * 31 + FramingMode;
            hash = hash * 31 + NeighborhoodIdentity.GetHashCode();
            hash = hash * 31 + ViewportWidth;
            hash = hash * 31 + ViewportHeight;
            hash = hash * 31 + ViewportMargin;
            hash = hash * 31 + CameraPositionX;
            hash = hash * 31 + CameraPositionY;
            hash = hash * 31 + CameraPositionZ;
            hash = hash * 31 + CameraTargetX;
            hash = hash * 31 + CameraTargetY;
            hash = hash * 31 + CameraTargetZ;
            hash = hash * 31 + CameraScale;
            hash = hash * 31 + CameraOrientationX;
            hash = hash * 31 + CameraOrientationY;
            hash = hash * 31 + CameraOrientationZ;
            hash = hash * 31 + StyleRevision.GetHashCode();
            hash = hash * 31 + OverlayRevision.GetHashCode();
            hash = hash * 31 + StyleOrbitLineLength;
            hash = hash * 31 + StyleRingStepSize;
            hash = hash * 31 + StyleColorX;
            hash = hash * 31 + StyleColorY;
            hash = hash * 31 + StyleColorZ;
            return hash * 31 + StyleColorW;
        }

        public static bool operator ==(OrreryFrameHeader left, OrreryFrameHeader right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(OrreryFrameHeader left, OrreryFrameHeader right)
        {
            return !left.Equals(right);
        }
    }
}
