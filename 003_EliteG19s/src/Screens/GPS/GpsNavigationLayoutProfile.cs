/*
 * Provides three fixed layout presets and turns a host rectangle into the positions and sizes used
 * to draw a compass circle, its arrow and a text block beneath it. Each preset fixes which extras
 * are shown, how much of the content area the compass may take, and the spacing. Measure works in
 * a zero-origin copy of the host bounds: it insets by padding and bottom clearance, sizes the
 * compass radius to fit both its fractions and the text block below it, and returns the result as
 * an immutable metrics value.
 */
using System;
using SharpDX;

namespace EliteG19s.Screens.GPS
{
    /// <summary>
    /// Immutable preset; the constructor is private, so only the three static instances exist.
    /// </summary>
    internal sealed class GpsNavigationLayoutProfile
    {
        internal static GpsNavigationLayoutProfile Standalone { get; } = new GpsNavigationLayoutProfile(
            name: nameof(Standalone),
            showCoordinates: true,
            showHeadingMarkers: true,
            showRace: true,
            compassWidthFraction: 0.55f,
            compassHeightFraction: 0.46f,
            contentPadding: 8f,
            rowGap: 4f,
            bottomContentClearance: 0f,
            textBlockHeight: 0f,
            arrowScaleReference: 210f);

        /// <summary>
        /// Compared with Standalone, the LargeStatus presets hide coordinates, use smaller compass
        /// fractions and reserve a 24-unit bottom clearance plus a 42-unit text block below the
        /// compass.
        /// </summary>
        internal static GpsNavigationLayoutProfile LargeStatusCompass { get; } = new GpsNavigationLayoutProfile(
            name: nameof(LargeStatusCompass),
            showCoordinates: false,
            showHeadingMarkers: true,
            showRace: true,
            compassWidthFraction: 0.35f,
            compassHeightFraction: 0.38f,
            contentPadding: 5f,
            rowGap: 2f,
            bottomContentClearance: 24f,
            textBlockHeight: 42f,
            arrowScaleReference: 300f);

        /// <summary>
        /// Same spacing as LargeStatusCompass, but with heading markers off and a still smaller
        /// compass.
        /// </summary>
        internal static GpsNavigationLayoutProfile LargeStatusTrail { get; } = new GpsNavigationLayoutProfile(
            name: nameof(LargeStatusTrail),
            showCoordinates: false,
            showHeadingMarkers: false,
            showRace: true,
            compassWidthFraction: 0.24f,
            compassHeightFraction: 0.23f,
            contentPadding: 5f,
            rowGap: 2f,
            bottomContentClearance: 24f,
            textBlockHeight: 42f,
            arrowScaleReference: 300f);

        private GpsNavigationLayoutProfile(
            string name,
            bool showCoordinates,
            bool showHeadingMarkers,
            bool showRace,
            float compassWidthFraction,
            float compassHeightFraction,
            float contentPadding,
            float rowGap,
            float bottomContentClearance,
            float textBlockHeight,
            float arrowScaleReference)
        {
            Name = name;
            ShowCoordinates = showCoordinates;
            ShowHeadingMarkers = showHeadingMarkers;
            ShowRace = showRace;
            CompassWidthFraction = compassWidthFraction;
            CompassHeightFraction = compassHeightFraction;
            ContentPadding = contentPadding;
            RowGap = rowGap;
            // Clearance and text height are clamped to zero or more, because Measure subtracts
            // them from the available height.
            BottomContentClearance = Math.Max(0f, bottomContentClearance);
            TextBlockHeight = Math.Max(0f, textBlockHeight);
            // ArrowScaleReference is kept at least 1, because Measure divides the compass radius
            // by it.
            ArrowScaleReference = Math.Max(1f, arrowScaleReference);
        }

        internal string Name { get; }
        internal bool ShowCoordinates { get; }
        internal bool ShowHeadingMarkers { get; }
        internal bool ShowRace { get; }
        internal float CompassWidthFraction { get; }
        internal float CompassHeightFraction { get; }
        internal float ContentPadding { get; }
        internal float RowGap { get; }
        internal float BottomContentClearance { get; }
        internal float TextBlockHeight { get; }
        internal float ArrowScaleReference { get; }

        /// <summary>
        /// For example, Standalone with a 320x240 host gives padding 8, content (8,8,304,224),
        /// reserved 224-2-4-0=218 and radius min(167.2, 103.04, 109)=103.04. That places the centre
        /// at (160, 113.04), the arrow scale at 103.04/210≈0.49 and the text top at 220.08.
        /// </summary>
        internal GpsNavigationLayoutMetrics Measure(RectangleF hostBounds)
        {
            // Negative host sizes collapse to zero; the host's X and Y are dropped, so all metrics
            // are relative to its top-left corner.
            float width = Math.Max(0f, hostBounds.Width);
            float height = Math.Max(0f, hostBounds.Height);
            var localBounds = new RectangleF(0f, 0f, width, height);
            // Padding is capped at half the smaller side, so the two insets can never exceed the
            // rectangle; a 10x6 host with padding 8 uses 3.
            float horizontalPadding = Math.Min(ContentPadding, Math.Min(width, height) / 2f);
            // The bottom edge is pulled up by padding and clearance, but never above the top
            // inset, so the content height below never goes negative.
            float contentBottom = Math.Max(horizontalPadding, height - horizontalPadding - BottomContentClearance);
            var contentBounds = new RectangleF(
                horizontalPadding,
                horizontalPadding,
                Math.Max(0f, width - (2f * horizontalPadding)),
                Math.Max(0f, contentBottom - horizontalPadding));

            // The compass sits 2 units below the content top, so this subtracts that offset, the
            // row gap and the text block; half the remainder is the largest radius that still
            // leaves the text block room underneath.
            float reservedTextHeight = Math.Max(0f, contentBounds.Height - 2f - RowGap - TextBlockHeight);
            // The radius is the smallest of the width limit, the height limit and the text-room
            // limit, floored at zero.
            float compassRadius = Math.Max(0f, Math.Min(
                Math.Min(contentBounds.Width * CompassWidthFraction, contentBounds.Height * CompassHeightFraction),
                reservedTextHeight / 2f));

            var compassCenter = new Vector2(
                contentBounds.Left + (contentBounds.Width * 0.5f),
                contentBounds.Top + compassRadius + 2f);

            // The arrow scale grows with the radius up to the reference and is capped at 1; a zero
            // radius gives scale 0.
            float arrowScale = compassRadius <= 0f ? 0f : Math.Min(compassRadius / ArrowScaleReference, 1f);
            // Text starts one row gap below the compass circle, clamped so it never lies below the
            // content area.
            float textTop = Math.Min(contentBounds.Bottom, compassCenter.Y + compassRadius + RowGap);

            return new GpsNavigationLayoutMetrics(
                localBounds,
                contentBounds,
                compassCenter,
                compassRadius,
                arrowScale,
                textTop,
                RowGap);
        }
    }

    /// <summary>
    /// Read-only result of Measure; all rectangles and points are in host-local coordinates.
    /// </summary>
    internal readonly struct GpsNavigationLayoutMetrics
    {
        internal GpsNavigationLayoutMetrics(
            RectangleF localBounds,
            RectangleF contentBounds,
            Vector2 compassCenter,
            float compassRadius,
            float arrowScale,
            float textTop,
            float rowGap)
        {
            LocalBounds = localBounds;
            ContentBounds = contentBounds;
            CompassCenter = compassCenter;
            CompassRadius = compassRadius;
            ArrowScale = arrowScale;
            TextTop = textTop;
            RowGap = rowGap;
        }

        internal RectangleF LocalBounds { get; }

        internal RectangleF ContentBounds { get; }

        internal Vector2 CompassCenter { get; }

        internal float CompassRadius { get; }

        internal float ArrowScale { get; }

        internal float TextTop { get; }

        internal float RowGap { get; }

        /// <summary>
        /// This is false whenever the host had zero or negative width or height, since Measure
        /// clamped those to zero.
        /// </summary>
        internal bool IsUsable => LocalBounds.Width > 0f && LocalBounds.Height > 0f;
    }
}
