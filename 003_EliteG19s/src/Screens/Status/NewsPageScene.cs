/*
 * Shows up to three news headlines with their dates in a panel, and maps mouse positions to
 * headlines for hover, selection and tooltips. SetPanelBounds, also reached through
 * ILayoutBoundsAware, creates the rows: one HeadlineRow per headline, with text cut to fit the
 * panel width. Hit testing splits panelBounds into equal bands. Drawing and tooltip rectangles are
 * laid out from the origin passed to RenderScene, which also rebuilds and publishes the tooltip
 * target list whenever that origin moves. HandleMouseMove reads that list to choose a tooltip, and
 * it updates the hovered index that RenderScene highlights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Drawing;
using EliteG19s;
using EliteG19s.Animations;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.DirectWrite;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens.Status
{
    internal sealed class NewsPageScene : AnimationScene, ILayoutBoundsAware
    {
        /// <summary>
        /// This cap is applied both when filtering the input and when computing hit regions.
        /// </summary>
        private const int MaximumHeadlineCount = 3;
        private const float ContentPadding = 10f;
        private const float RowGap = 3f;
        private const float DateGap = 1f;
        private const float HeadlineTopOffset = 4f;
        /// <summary>
        /// This is an assumed glyph width in pixels, used to estimate how many characters fit;
        /// actual text widths are not measured.
        /// </summary>
        private const float ApproximateCharacterWidth = 6f;

        private readonly IReadOnlyList<NewsHeadlineSnapshot> headlines;
        private readonly List<HeadlineRow> rows = new List<HeadlineRow>();
        private SharpDX.RectangleF panelBounds;
        /// <summary>
        /// -1 means no headline is hovered; the same holds for the selected index.
        /// </summary>
        private int hoveredHeadlineIndex = -1;
        private int selectedHeadlineIndex = -1;
        private Vector2 tooltipOrigin;
        /// <summary>
        /// False forces RebuildTooltipTargetsIfNeeded to rebuild on the next render, whatever the
        /// origin is.
        /// </summary>
        private bool hasTooltipOrigin;
        /// <summary>
        /// This array is replaced as a whole and never changed in place, and it is accessed through
        /// Volatile, so a reader sees either the old complete array or the new one.
        /// </summary>
        private IReadOnlyList<TooltipTarget> tooltipTargets = Array.Empty<TooltipTarget>();

        internal NewsPageScene(Display display, IReadOnlyList<NewsHeadlineSnapshot> headlines)
            : base(display)
        {
            // Null input becomes empty. Null or unusable entries are dropped, the first three are
            // kept, and ToArray copies them so later changes to the source list do not reach the
            // scene.
            this.headlines = headlines == null
                ? Array.Empty<NewsHeadlineSnapshot>()
                : headlines.Where(headline => headline?.IsUsable == true).Take(MaximumHeadlineCount).ToArray();
            Duration = long.MaxValue;
        }

        internal int HoveredHeadlineIndex => hoveredHeadlineIndex;
        internal int SelectedHeadlineIndex => selectedHeadlineIndex;
        public override bool RequiresContinuousRedraw => false;
        /// <summary>
        /// Computed from the current bounds on every access, not cached.
        /// </summary>
        internal IReadOnlyList<SharpDX.RectangleF> HeadlineHitRegions => GetHeadlineHitRegions(panelBounds, headlines.Count);

        internal void SetPanelBounds(SharpDX.RectangleF bounds)
        {
            panelBounds = bounds;
            // The tooltip and targets are cleared because their rectangles belong to the old
            // layout. Resetting hasTooltipOrigin makes the next render rebuild them.
            Display?.TooltipPresenter.Clear(this);
            Volatile.Write(ref tooltipTargets, Array.Empty<TooltipTarget>());
            hasTooltipOrigin = false;
            DisposeRows();
            // The width is floored at 1, so row layout never gets a width that is not positive.
            CreateRows(Math.Max(1f, bounds.Width));
        }

        void ILayoutBoundsAware.SetLayoutBounds(SharpDX.RectangleF bounds) => SetPanelBounds(bounds);

        internal bool TryHitHeadline(int x, int y, out NewsHeadlineSnapshot headline)
        {
            headline = null;
            IReadOnlyList<SharpDX.RectangleF> regions = GetHeadlineHitRegions(panelBounds, headlines.Count);
            for (int index = 0; index < regions.Count && index < headlines.Count; index++)
            {
                if (!Contains(regions[index], x, y)) continue;
                headline = headlines[index];
                return true;
            }
            return false;
        }

        internal bool SelectHeadline(int x, int y)
        {
            // A miss returns false and leaves the current selection as it was.
            if (!TryGetHeadlineIndex(x, y, out int index))
                return false;

            selectedHeadlineIndex = index;
            return true;
        }

        internal static IReadOnlyList<SharpDX.RectangleF> GetHeadlineHitRegions(SharpDX.RectangleF panelBounds, int headlineCount)
        {
            var regions = new List<SharpDX.RectangleF>();
            // Counts above three are capped. A zero count or an empty panel returns an empty list.
            headlineCount = Math.Min(MaximumHeadlineCount, headlineCount);
            if (headlineCount <= 0 || panelBounds.Width <= 0f || panelBounds.Height <= 0f) return regions;

            float top = panelBounds.Top + HeadlineTopOffset;
            // The bottom 18 px of the panel is kept out of the rows; RenderScene and the tooltip
            // rebuild use the same limit.
            float bottom = panelBounds.Bottom - 18f;
            float rowHeight = Math.Max(1f, (bottom - top) / headlineCount);
            for (int index = 0; index < headlineCount; index++)
            {
                float rowTop = top + index * rowHeight;
                // Each row except the last leaves a RowGap strip below it, and the last row runs
                // to the bottom. Example: a panel from 0 to 100 with three headlines gives top 4,
                // bottom 82 and a row height of 26, so the regions are 4–27, 30–53 and 56–82.
                float rowBottom = index == headlineCount - 1 ? bottom : rowTop + rowHeight - RowGap;
                regions.Add(new SharpDX.RectangleF(
                    panelBounds.Left,
                    Math.Max(panelBounds.Top, rowTop),
                    panelBounds.Width,
                    Math.Max(0f, Math.Min(panelBounds.Bottom, rowBottom) - Math.Max(panelBounds.Top, rowTop))));
            }
            return regions;
        }

        internal static int GetMaximumHeadlineCharacters(float contentWidth)
        {
            // Example: a content width of 140 allows floor(140/6) = 23 characters. Any width under
            // 6 still allows 1.
            return Math.Max(1, (int)Math.Floor(Math.Max(1f, contentWidth) / ApproximateCharacterWidth));
        }

        internal static string FormatHeadlineTitle(string title, int maximumCharacters)
        {
            string text = string.IsNullOrWhiteSpace(title) ? "Untitled" : title.Trim();
            // A limit of zero or less means no truncation.
            if (maximumCharacters <= 0 || text.Length <= maximumCharacters) return text;
            if (maximumCharacters <= 1) return text.Substring(0, maximumCharacters);
            // The ellipsis counts as one character, and trailing spaces before it are trimmed. For
            // example, "Hello World" with a limit of 5 becomes "Hell…".
            return text.Substring(0, maximumCharacters - 1).TrimEnd() + "…";
        }

        public override bool HandleMouseMove(System.Drawing.Point location)
        {
            int previousHoveredHeadlineIndex = hoveredHeadlineIndex;
            // The hover index is updated before the tooltip check, so a headline hover and a
            // tooltip can both apply.
            hoveredHeadlineIndex = TryGetHeadlineIndex(location.X, location.Y, out int index) ? index : -1;
            IReadOnlyList<TooltipTarget> targets = Volatile.Read(ref tooltipTargets);
            for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
            {
                TooltipTarget target = targets[targetIndex];
                // The first target that contains the point wins, and the method returns true even
                // if the hover did not change.
                if (!target.HitBounds.Contains(location.X, location.Y)) continue;
                Display?.TooltipPresenter.SetTarget(target);
                return true;
            }
            Display?.TooltipPresenter.Clear(this);
            // With no tooltip hit, the tooltip is cleared and the method returns true only when
            // the hovered index changed.
            return previousHoveredHeadlineIndex != hoveredHeadlineIndex;
        }

        protected override Vector2 RenderScene(Vector2 origin, long ticksInScene)
        {
            // Targets are rebuilt before drawing, so they match this frame's origin.
            RebuildTooltipTargetsIfNeeded(origin);
            float y0 = origin.Y + HeadlineTopOffset;
            float bottom = panelBounds.Bottom - 18f;
            // Rows stop once the next one would start at or below the panel bottom minus 18. A row
            // that starts above that line may still extend past it.
            for (int index = 0; index < rows.Count && y0 < bottom; index++)
            {
                rows[index].Draw(
                    origin.X,
                    y0,
                    index == selectedHeadlineIndex || index == hoveredHeadlineIndex);
                y0 += rows[index].Height + RowGap;
            }
            return origin;
        }

        private void RebuildTooltipTargetsIfNeeded(Vector2 origin)
        {
            // The rebuild is cached by origin, so frames drawn at the same origin reuse the
            // existing targets.
            if (hasTooltipOrigin && tooltipOrigin.X == origin.X && tooltipOrigin.Y == origin.Y) return;

            var targets = new List<TooltipTarget>();
            float y = origin.Y + HeadlineTopOffset;
            float bottom = panelBounds.Bottom - 18f;
            for (int index = 0; index < rows.Count && y < bottom; index++)
            {
                // The x position is offset by ContentPadding to match where HeadlineRow.Draw
                // places the text.
                rows[index].AddTooltipTargets(targets, this, origin.X + ContentPadding, y);
                y += rows[index].Height + RowGap;
            }
            IReadOnlyList<TooltipTarget> currentTargets = Volatile.Read(ref tooltipTargets);
            // Targets are compared by count and then by reference. AddTooltipTarget builds new
            // instances on every rebuild, so any non-empty rebuild counts as changed and clears
            // the shown tooltip.
            bool changed = currentTargets.Count != targets.Count;
            if (!changed)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    if (ReferenceEquals(currentTargets[i], targets[i])) continue;
                    changed = true;
                    break;
                }
            }
            Volatile.Write(ref tooltipTargets, targets.ToArray());
            tooltipOrigin = origin;
            hasTooltipOrigin = true;
            if (changed) Display?.TooltipPresenter.Clear(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tooltip and targets are cleared before the rows they were built from are
                // disposed.
                Display?.TooltipPresenter.Clear(this);
                Volatile.Write(ref tooltipTargets, Array.Empty<TooltipTarget>());
                DisposeRows();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns the first band that contains the point. The bands come from panelBounds, not
        /// from the render origin.
        /// </summary>
        private bool TryGetHeadlineIndex(int x, int y, out int index)
        {
            index = -1;
            IReadOnlyList<SharpDX.RectangleF> regions = GetHeadlineHitRegions(panelBounds, headlines.Count);
            for (int i = 0; i < regions.Count; i++)
            {
                if (!Contains(regions[i], x, y)) continue;
                index = i;
                return true;
            }
            return false;
        }

        private void CreateRows(float width)
        {
            // Without a display no rows are created, so the scene draws nothing until the bounds
            // are set again.
            if (Display == null) return;
            // There are 10 px of padding on each side; for example, a 160 px panel leaves 140 px
            // for content.
            float contentWidth = Math.Max(1f, width - ContentPadding * 2f);
            int maximumCharacters = GetMaximumHeadlineCharacters(contentWidth);
            foreach (NewsHeadlineSnapshot headline in headlines)
            {
                string visibleTitle = FormatHeadlineTitle(headline.Title, maximumCharacters);
                // When GetTooltipTextIfTruncated returns blank text, AddTooltipTarget adds no
                // target for the title.
                string titleTooltip = DisplayTextFitting.GetTooltipTextIfTruncated(headline.Title, visibleTitle);
                DisplayText title = Display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, visibleTitle, contentWidth);
                // A blank date gets no layout, no height and no tooltip. Other dates are cut to
                // the same character limit as titles.
                string visibleDate = string.IsNullOrWhiteSpace(headline.Date)
                    ? null
                    : FormatHeadlineTitle(headline.Date, maximumCharacters);
                string dateTooltip = DisplayTextFitting.GetTooltipTextIfTruncated(headline.Date, visibleDate);
                DisplayText date = visibleDate == null
                    ? null
                    : Display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, visibleDate, contentWidth);
                rows.Add(new HeadlineRow(
                    title,
                    date,
                    titleTooltip,
                    dateTooltip,
                    Display.GetBrush(EliteBrush.White),
                    Display.GetBrush(EliteBrush.Orange),
                    Display.GetBrush(EliteBrush.Yellow)));
            }
        }

        private void DisposeRows()
        {
            foreach (HeadlineRow row in rows) row.Dispose();
            rows.Clear();
        }

        private static bool Contains(SharpDX.RectangleF bounds, float x, float y)
        {
            // Edges are inclusive, so a point on the right or bottom edge counts as inside.
            return x >= bounds.Left && x <= bounds.Right && y >= bounds.Top && y <= bounds.Bottom;
        }

        /// <summary>
        /// Holds one headline's title layout and optional date layout and draws them stacked.
        /// Height, AddTooltipTargets and Draw all place the date at the title height plus DateGap,
        /// so the tooltip rectangles sit over the drawn text.
        /// </summary>
        private sealed class HeadlineRow : IDisposable
        {
            private readonly DisplayText title;
            private readonly DisplayText date;
            private readonly string titleTooltipText;
            private readonly string dateTooltipText;
            private readonly SharpDX.Direct2D1.Brush titleBrush;
            private readonly SharpDX.Direct2D1.Brush dateBrush;
            private readonly SharpDX.Direct2D1.Brush selectedBrush;

            internal HeadlineRow(
                DisplayText title,
                DisplayText date,
                string titleTooltipText,
                string dateTooltipText,
                SharpDX.Direct2D1.Brush titleBrush,
                SharpDX.Direct2D1.Brush dateBrush,
                SharpDX.Direct2D1.Brush selectedBrush)
            {
                this.title = title;
                this.date = date;
                this.titleTooltipText = titleTooltipText;
                this.dateTooltipText = dateTooltipText;
                this.titleBrush = titleBrush;
                this.dateBrush = dateBrush;
                this.selectedBrush = selectedBrush;
            }

            /// <summary>
            /// Example: a title 12 px tall and a date 10 px tall give 12 + 1 + 10 = 23.
            /// </summary>
            internal float Height => (title?.Metrics.Height ?? 0f) + (date == null ? 0f : DateGap + date.Metrics.Height);

            internal void AddTooltipTargets(ICollection<TooltipTarget> targets, object owner, float x, float y)
            {
                AddTooltipTarget(targets, owner, titleTooltipText, title, new Vector2(x, y));
                AddTooltipTarget(targets, owner, dateTooltipText, date, new Vector2(x, y + (title?.Metrics.Height ?? 0f) + DateGap));
            }

            private static void AddTooltipTarget(ICollection<TooltipTarget> targets, object owner, string tooltipText, DisplayText text, Vector2 origin)
            {
                if (string.IsNullOrWhiteSpace(tooltipText) || text == null) return;
                // Hit bounds are at least 1×1, so even empty text can be hit.
                SharpDX.RectangleF hitBounds = new SharpDX.RectangleF(
                    origin.X,
                    origin.Y,
                    Math.Max(1f, text.Metrics.Width),
                    Math.Max(1f, text.Metrics.Height));
                targets.Add(new TooltipTarget(owner, tooltipText, hitBounds));
            }

            internal void Draw(float x, float y, bool selected)
            {
                title?.Draw(new Vector2(x + ContentPadding, y), selected ? selectedBrush : titleBrush);
                if (date != null) date.Draw(new Vector2(x + ContentPadding, y + (title?.Metrics.Height ?? 0f) + DateGap), dateBrush);
            }

            public void Dispose()
            {
                // Only the two layouts are disposed here; the brushes came from Display.GetBrush
                // and are not disposed.
                title?.Dispose();
                date?.Dispose();
            }
        }
    }
}
