/*
 * Draws a station panel on the mono display. At the top is a header with the station icon, the
 * fitted station name and the service icons; below it is a timed sequence of commodity lines, each
 * an icon and name above a price-delta text. Update stores the station, rebuilds the commodity
 * presentation and discards every cached layout. Render then rebuilds them lazily through
 * EnsureResources whenever the presentation object or the display size changes.
 * MonoStationRenderPolicy picks which line shows and its horizontal position. A separate policy
 * maps dock, data and boundary events to create, refresh or remove decisions.
 */
using Device = SharpDX.Direct2D1.RenderTarget;
using DirectWriteTextAlignment = SharpDX.DirectWrite.TextAlignment;
using SharpDX;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Threading;
using EddbInfo = EDDBInfo.Models.Spansh;
using EliteG19s.Memories;
using EliteG19s.Animations;
using EliteG19s.Screens;
using EliteG19s.Screens.Status;

namespace EliteG19s.MonoScreens
{
    internal sealed class MonoStationAnimation : DisplayAnimation
    {
        /// <summary>
        /// One-unit spacings given to the header layout. CommodityIconGap also separates a
        /// commodity icon from its name when the detail line is drawn.
        /// </summary>
        private const float StationNameGap = 1f;
        private const float CommodityIconGap = 1f;
        private const float CommodityDetailRowGap = 1f;

        private DisplayText? stationNameLayout;
        private MonoStationHeaderLayout? headerLayout;
        /// <summary>
        /// The presentation the cached resources were built from. EnsureResources compares it by
        /// reference, so any new presentation from Update forces a rebuild even if its contents are
        /// equal.
        /// </summary>
        private MonoStationCommodityPresentation? renderedPresentation;
        private bool resourcesReady;
        /// <summary>
        /// Display size at build time. A resize makes the cache stale and triggers a rebuild.
        /// </summary>
        private int resourceWidth;
        private int resourceHeight;
        /// <summary>
        /// Set on the first frame that draws a detail line. Resetting resources clears it, so each
        /// rebuild restarts the sequence from its first line.
        /// </summary>
        private bool detailTimelineStarted;
        private long detailStartTicks;
        private IconBitmap stationBitmap = IconBitmap.NULL;
        /// <summary>
        /// Built in the same order as the measures handed to the header layout, so a laid-out
        /// service's SourceIndex indexes this list.
        /// </summary>
        private readonly List<ServiceIconResource> serviceIcons = new();
        /// <summary>
        /// One entry per CommodityPresentation.Sequence item, in the same order. This list owns the
        /// text layouts, which are disposed on reset.
        /// </summary>
        private readonly List<DetailLineResource> detailLines = new();

        internal MonoStationAnimation(Display display)
            : base(display)
        {
            // Starts with a presentation built without system, station or market data, so
            // CommodityPresentation is not null before the first Update.
            CommodityPresentation = MonoStationCommodityPolicy.Build(null, null, null, null, 158f, null);
        }

        internal EddbInfo.StarSystem? CurrentSystem { get; private set; }
        internal EddbInfo.Station? CurrentStation { get; private set; }
        internal CancellationToken CancellationToken { get; private set; }
        internal MonoStationCommodityPresentation CommodityPresentation { get; private set; }

        internal void Update(EddbInfo.StarSystem system,
            EddbInfo.Station station, CancellationToken cancellationToken,
            IReadOnlyDictionary<string, CargoItem> cargo,
            IReadOnlyDictionary<string, CommodityAveragePrice> averagePrices)
        {
            // A cancelled token discards the update and keeps the previous station and
            // presentation.
            if (cancellationToken.IsCancellationRequested)
                return;

            CurrentSystem = system;
            CurrentStation = station;
            CancellationToken = cancellationToken;
            CommodityPresentation = MonoStationCommodityPolicy.Build(system, station, cargo, averagePrices, 158f, null);
            // Drops the cached layouts so the next Render builds them against the new
            // presentation.
            ResetRenderResources();
        }

        internal void ResetRenderResources()
        {
            // Only the text layouts are disposed here; the bitmap references are just cleared.
            stationNameLayout?.Dispose();
            stationNameLayout = null;

            foreach (var item in detailLines)
                item.Dispose();

            detailLines.Clear();
            serviceIcons.Clear();
            stationBitmap = IconBitmap.NULL;
            headerLayout = null;
            renderedPresentation = null;
            resourcesReady = false;
            resourceWidth = 0;
            resourceHeight = 0;
            detailTimelineStarted = false;
            detailStartTicks = 0;
        }

        public override Vector2 Render(Vector2 vector, long ticks)
        {
            // The panel never shifts the position it is given, so later animations draw from the
            // same point. Frames without a live render target or icons draw nothing.
            if (IsDisposed || !IsRunning || Display?.RenderTarget == null
                || Display.RenderTarget.IsDisposed || Display.Icons == null)
            {
                return vector;
            }

            if (!EnsureResources())
                return vector;

            DrawHeader();
            DrawDetail(ticks);
            return vector;
        }

        private bool EnsureResources()
        {
            // Fast path: the cache still matches the current presentation and display size.
            if (resourcesReady && ReferenceEquals(renderedPresentation,
                CommodityPresentation) && resourceWidth == Display.Width
                && resourceHeight == Display.Height)
            {
                return true;
            }

            ResetRenderResources();
            BuildResources();
            return resourcesReady;
        }

        private void BuildResources()
        {
            // With no station or no icons, empty resources are marked ready so later frames take
            // the fast path instead of retrying. DrawHeader then returns because headerLayout is
            // null, and DrawDetail returns because detailLines is empty.
            if (CurrentStation == null || Display?.Icons == null)
            {
                renderedPresentation = CommodityPresentation;
                resourceWidth = Display?.Width ?? 0;
                resourceHeight = Display?.Height ?? 0;
                resourcesReady = true;
                return;
            }

            var labelFont = MonoFontPolicy.GetFont(MonoFontRole.Compact);
            var stationName = CurrentStation.DisplayName ?? string.Empty;
            var stationIconType = StatusIconResolver.GetStationIconType(CurrentStation);
            stationBitmap = Display.Icons[stationIconType].GetBitmap(IconSize.Tiny, IconColor.Black);

            var services = StationServiceCatalog.GetIconEntries(
                StationServiceCatalog.GetServices(CurrentStation));
            var serviceMeasures = new List<MonoStationServiceMeasure>(services.Count);
            for (var index = 0; index < services.Count; index++)
            {
                var service = services[index];
                var bitmap = Display.Icons[service.IconType].GetBitmap(IconSize.Tiny, IconColor.Black);
                serviceIcons.Add(new ServiceIconResource(service, bitmap));
                serviceMeasures.Add(new MonoStationServiceMeasure(
                    service.IconType,
                    service.Tooltip,
                    service.IsMain,
                    bitmap.Size.Width,
                    bitmap.Size.Height));
            }

            // Collected in Sequence order and read back by index in the build loop further down.
            var detailIcons = new List<IconBitmap>(CommodityPresentation.Sequence.Count);
            var measuredDetailIconHeight = 0f;
            foreach (var line in CommodityPresentation.Sequence)
            {
                var bitmapSize = MonoStationIconPolicy.GetCommodityIconSize(line.IconType);
                var icon = Display.Icons[line.IconType].GetBitmap(bitmapSize, IconColor.Black);
                detailIcons.Add(icon);
                // Any present icon counts as 12 units tall whatever its bitmap size, matching the
                // 12-unit cap in GetRenderedDetailIconSize.
                if (icon.Bitmap != null)
                    measuredDetailIconHeight = Math.Max(measuredDetailIconHeight, 12f);
            }
            // A blank name is measured as a single space, so the height is that of a line of text
            // rather than that of an empty string.
            var stationNameHeight = MeasureTextHeight(labelFont, string.IsNullOrEmpty(stationName) ? " " : stationName);
            var commodityLabelHeight = MeasureTextHeight(labelFont, "Commodity");
            // A sample with digits and letters stands in for the price row when measuring its
            // height.
            var priceLabelHeight = MeasureTextHeight(labelFont, "0cr n/a");
            // A detail row is at least 9 units tall. Labels of 8 with an icon give 12; labels of 7
            // with no icon give 9.
            var detailLineHeight = Math.Max(9f, Math.Max(measuredDetailIconHeight,
                Math.Max(commodityLabelHeight, priceLabelHeight)));
            // The width callback lets the header layout fit the station name using real text
            // measurements on this display.
            var measuredHeaderLayout = MonoStationLayoutPolicy.MeasureHeader(
                stationName,
                stationBitmap.Size.Width,
                stationBitmap.Size.Height,
                stationNameHeight,
                serviceMeasures,
                value => DisplayTextFitting.MeasureWidth(Display, labelFont, FontSize.Mono, value),
                Display.Width,
                Display.Height,
                detailLineHeight,
                StationNameGap,
                CommodityIconGap,
                CommodityDetailRowGap,
                2,
                1f);
            headerLayout = measuredHeaderLayout;

            // The layout width is held at 1 or more so a zero-width name bound still produces a
            // valid layout. Its height is unbounded.
            stationNameLayout = Display.CreateTextNoWrap(labelFont, FontSize.Mono,
                headerLayout.FittedStationName, Math.Max(1f,
                    headerLayout.StationNameBounds.Width), float.MaxValue,
                DirectWriteTextAlignment.Leading);
            MonoFontPolicy.ApplyNumericRuns(stationNameLayout, headerLayout.FittedStationName);

            for (var index = 0; index < CommodityPresentation.Sequence.Count; index++)
            {
                var entry = CommodityPresentation.Sequence[index];
                var icon = detailIcons[index];
                var renderedIconSize = GetRenderedDetailIconSize(icon);
                var renderedIconWidth = renderedIconSize.Width;
                var renderedIconHeight = renderedIconSize.Height;
                // The name row loses the icon width plus the gap when an icon exists. A detail
                // width of 150 with a 12-wide icon leaves 137.
                var availableCommodityWidth = Math.Max(0f,
                    headerLayout.DetailBounds.Width - renderedIconWidth -
                    (renderedIconWidth > 0f ? CommodityIconGap : 0f));
                var fittedName = DisplayTextFitting.FitToWidth(Display, labelFont,
                    FontSize.Mono, entry.CommodityName, availableCommodityWidth);
                var nameText = Display.CreateTextNoWrap(labelFont, FontSize.Mono, fittedName,
                    Math.Max(1f, availableCommodityWidth), float.MaxValue,
                    DirectWriteTextAlignment.Leading);
                MonoFontPolicy.ApplyNumericRuns(nameText, fittedName);
                // The price-delta row has no icon, so it is fitted to the full detail width.
                var fittedDeltaText = DisplayTextFitting.FitToWidth(Display,
                    labelFont, FontSize.Mono, entry.PriceDeltaText,
                    headerLayout.DetailBounds.Width);
                var priceDeltaText = Display.CreateTextNoWrap(labelFont, FontSize.Mono, fittedDeltaText,
                    Math.Max(1f, headerLayout.DetailBounds.Width), float.MaxValue,
                    DirectWriteTextAlignment.Leading);
                MonoFontPolicy.ApplyNumericRuns(priceDeltaText, fittedDeltaText);
                // The line width is the wider of the two rows. Name 60 plus icon 12 plus gap 1
                // gives 73; with a delta of 50 the line is 73 wide. This width drives the
                // horizontal position in DrawDetail.
                var nameWidth = nameText.Metrics.Width + (renderedIconWidth > 0f
                    ? renderedIconWidth + CommodityIconGap : 0f);
                var contentWidth = Math.Max(nameWidth, priceDeltaText.Metrics.Width);
                detailLines.Add(new DetailLineResource(icon, nameText,
                    priceDeltaText, contentWidth, renderedIconWidth, renderedIconHeight));
            }

            // Records what the cache was built from, for the fast-path check in EnsureResources.
            renderedPresentation = CommodityPresentation;
            resourceWidth = Display.Width;
            resourceHeight = Display.Height;
            resourcesReady = true;
        }

        private static (float Width, float Height) GetRenderedDetailIconSize(IconBitmap bitmap)
        {
            // A missing or empty bitmap counts as zero size, so no icon gap is reserved for it.
            if (bitmap.Bitmap == null || bitmap.Size.Width <= 0f || bitmap.Size.Height <= 0f)
                return (0f, 0f);

            // Scales down to fit a 12 by 12 box and never scales up. A 24 by 16 icon becomes 12 by
            // 8; an 8 by 8 icon stays 8 by 8.
            var scale = Math.Min(1f, Math.Min(12f / bitmap.Size.Width, 12f / bitmap.Size.Height));
            return (bitmap.Size.Width * scale, bitmap.Size.Height * scale);
        }

        private float MeasureTextHeight(EliteFont font, string value)
        {
            // A throwaway layout at full display width without wrapping; the using statement
            // disposes it after reading the height.
            using var layout = Display.CreateTextNoWrap(font, FontSize.Mono,
                value, Math.Max(1f, Display.Width), float.MaxValue,
                DirectWriteTextAlignment.Leading);
            return Math.Max(0f, layout.Metrics.Height);
        }

        private void DrawHeader()
        {
            if (headerLayout == null)
                return;

            var black = Display.GetBrush(EliteBrush.Black);

            // Missing bitmaps are skipped rather than drawn.
            if (stationBitmap.Bitmap != null)
            {
                Display.DrawBitmap(stationBitmap.Bitmap, headerLayout.StationIconBounds, 1f,
                    SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
            }

            if (stationNameLayout != null && !string.IsNullOrEmpty(headerLayout.FittedStationName))
            {
                stationNameLayout.Draw(new Vector2(headerLayout.StationNameBounds.Left,
                    headerLayout.StationNameBounds.Top), black, SharpDX.Direct2D1.DrawTextOptions.None);
            }

            for (var index = 0; index < headerLayout.Services.Count; index++)
            {
                var service = headerLayout.Services[index];
                // A SourceIndex outside serviceIcons is skipped, so a layout entry with no
                // matching bitmap draws nothing.
                if (service.SourceIndex < 0 || service.SourceIndex >= serviceIcons.Count)
                    continue;

                var icon = serviceIcons[service.SourceIndex].Bitmap;
                if (icon.Bitmap != null)
                    Display.DrawBitmap(icon.Bitmap, service.Bounds, 1f,
                        SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
            }
        }

        private void DrawDetail(long ticks)
        {
            if (detailLines.Count == 0 || headerLayout == null)
                return;

            // The timeline starts at the first frame that has lines, not when the animation
            // starts, so the first line gets its full time on screen.
            if (!detailTimelineStarted)
            {
                detailTimelineStarted = true;
                detailStartTicks = ticks;
            }

            // If ticks ever go backwards relative to the start, elapsed time is held at zero
            // instead of going negative.
            var elapsedTicks = ticks >= detailStartTicks ? ticks - detailStartTicks : 0;
            var frame = MonoStationRenderPolicy.GetDetailFrame(detailLines.Count, elapsedTicks);
            if (!frame.HasLine)
                return;

            var line = detailLines[frame.LineIndex];
            // The icon, the name and the price delta all share this X, so the whole line moves
            // together.
            var scrollX = MonoStationRenderPolicy.GetLineX(headerLayout.CanvasBounds.Width,
                headerLayout.ContentBounds.Left, line.Width, frame);
            // Row 0 holds the icon and name; row 1 holds the price delta.
            var commodityNameRowBounds = headerLayout.GetDetailRowBounds(0);
            var priceDeltaRowBounds = headerLayout.GetDetailRowBounds(1);

            var commodityNameHeight = line.NameText.Metrics.Height;
            var commodityLineHeight = Math.Max(line.IconHeight, commodityNameHeight);
            // Center the complete icon/name line inside the commodity row.
            var commodityLineTop = commodityNameRowBounds.Top +
                (commodityNameRowBounds.Height - commodityLineHeight) / 2f;

            if (line.Bitmap.Bitmap != null)
            {
                Display.DrawBitmap(line.Bitmap.Bitmap, new RectangleF(scrollX,
                    commodityLineTop + (commodityLineHeight - line.IconHeight) / 2f,
                    line.IconWidth, line.IconHeight), 1f,
                    SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
            }

            var black = Display.GetBrush(EliteBrush.Black);
            // The name starts after the icon and its gap, or at scrollX when there is no icon.
            line.NameText.Draw(new Vector2(scrollX + (line.IconWidth > 0f
                ? line.IconWidth + CommodityIconGap : 0f),
                    commodityLineTop + (commodityLineHeight - commodityNameHeight) / 2f), black,
                SharpDX.Direct2D1.DrawTextOptions.None);

            var priceDeltaHeight = line.PriceDeltaText.Metrics.Height;
            line.PriceDeltaText.Draw(new Vector2(scrollX,
                priceDeltaRowBounds.Top + (priceDeltaRowBounds.Height - priceDeltaHeight) / 2f),
                black, SharpDX.Direct2D1.DrawTextOptions.None);
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the cached text layouts before the base disposal runs.
            if (disposing)
                ResetRenderResources();

            base.Dispose(disposing);
        }

        private sealed class ServiceIconResource
        {
            internal ServiceIconResource(StationServiceEntry service, IconBitmap bitmap)
            {
                Service = service;
                Bitmap = bitmap;
            }

            internal StationServiceEntry Service { get; }
            internal IconBitmap Bitmap { get; }
        }

        /// <summary>
        /// Holds one prepared commodity line. It owns the two text layouts, and Width is the wider
        /// of its two rows. Disposal releases the text layouts but not the bitmap.
        /// </summary>
        private sealed class DetailLineResource : IDisposable
        {
            internal DetailLineResource(IconBitmap bitmap, DisplayText nameText,
                DisplayText priceDeltaText, float width, float iconWidth, float iconHeight)
            {
                Bitmap = bitmap;
                NameText = nameText;
                PriceDeltaText = priceDeltaText;
                Width = width;
                IconWidth = iconWidth;
                IconHeight = iconHeight;
            }

            internal IconBitmap Bitmap { get; }
            internal DisplayText NameText { get; }
            internal DisplayText PriceDeltaText { get; }
            internal float Width { get; }
            internal float IconWidth { get; }
            internal float IconHeight { get; }

            public void Dispose()
            {
                NameText?.Dispose();
                PriceDeltaText?.Dispose();
            }
        }
    }

    internal static class MonoStationAnimationOwnershipPolicy
    {
        /// <summary>
        /// For docking, an existing owner is always replaced when a station is present, whether or
        /// not it is the same station. Without a station, any existing owner is removed.
        /// </summary>
        internal static MonoStationAnimationTransition ResolveDockTransition(
            bool hasExistingOwner, bool hasStation, bool isSameStation)
        {
            if (!hasStation)
                return hasExistingOwner ? MonoStationAnimationTransition.RemoveExisting
                    : MonoStationAnimationTransition.None;

            if (!hasExistingOwner)
                return MonoStationAnimationTransition.CreateNew;

            return MonoStationAnimationTransition.RemoveAndCreate;
        }

        /// <summary>
        /// For new station data, the same station is refreshed in place and a different one
        /// replaces the owner. Without a station, any existing owner is removed.
        /// </summary>
        internal static MonoStationAnimationTransition ResolveStationDataTransition(
            bool hasExistingOwner, bool hasStation, bool isSameStation)
        {
            if (!hasStation)
                return hasExistingOwner ? MonoStationAnimationTransition.RemoveExisting
                    : MonoStationAnimationTransition.None;

            if (!hasExistingOwner)
                return MonoStationAnimationTransition.CreateNew;

            return isSameStation ? MonoStationAnimationTransition.RefreshExisting
                : MonoStationAnimationTransition.RemoveAndCreate;
        }

        /// <summary>
        /// At a boundary, any existing owner is removed; without one, nothing happens.
        /// </summary>
        internal static MonoStationAnimationTransition ResolveBoundaryTransition(
            bool hasExistingOwner)
        {
            return hasExistingOwner ? MonoStationAnimationTransition.RemoveExisting
                : MonoStationAnimationTransition.None;
        }
    }
}
