/*
 * Lays out a screen's display cards from a tree of nodes whose sizes are percentages of what their
 * parent hands them, then draws the cards and routes button and mouse input to them. LayoutScreen
 * gets the tree from CreateLayout or InitializeLayout and flattens its cards into a list. On each
 * layout pass it gives the root the area between header and footer. Groups split that area among
 * their children, either stacked vertically or as equal columns. Each LayoutCard turns its pixel
 * rectangle back into percentages of the whole area, and the card then computes its own bounds
 * from them. Buttons step a selection through the navigable cards or page within the selected one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Utilities;
using Calbelia;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Base of the layout tree. How the four percentages are read depends on the parent group, and
    /// Bounds records the rectangle from the most recent Layout pass.
    /// </summary>
    public abstract class LayoutNode
    {
        protected LayoutNode(float xPercent, float yPercent, float widthPercent, float heightPercent)
        {
            XPercent = xPercent;
            YPercent = yPercent;
            WidthPercent = widthPercent;
            HeightPercent = heightPercent;
            // Nodes start visible; hidden nodes are laid out as zero-size rectangles rather than
            // removed from the tree.
            IsVisible = true;
        }

        public float XPercent { get; set; }

        public float YPercent { get; set; }

        public float WidthPercent { get; set; }

        public float HeightPercent { get; set; }

        public bool IsVisible { get; set; }

        public RectangleF Bounds { get; private set; }

        internal void SetBounds(RectangleF bounds)
        {
            Bounds = bounds;
        }

        internal abstract IEnumerable<DisplayCard> EnumerateCards();

        /// <summary>
        /// Returns the pixel height this node needs when its parent planned nominalHeight for it;
        /// hostHeight is the full card area height, used to resolve percentage margins. All three
        /// implementations return at least nominalHeight.
        /// </summary>
        internal abstract float RequiredHeight(float nominalHeight, float hostHeight);

        /// <summary>
        /// allocation is the pixel rectangle the parent picked; available is the whole card area,
        /// passed unchanged down the tree so cards can express their placement relative to it.
        /// </summary>
        internal abstract void Layout(RectangleF allocation, RectangleF available);
    }

    public sealed class LayoutCard : LayoutNode
    {
        public LayoutCard(DisplayCard card, float xPercent = 0, float yPercent = 0, float widthPercent = 100, float heightPercent = 100)
            : base(xPercent, yPercent, widthPercent, heightPercent)
        {
            Card = card ?? throw new ArgumentNullException(nameof(card));
        }

        public DisplayCard Card { get; }

        internal override IEnumerable<DisplayCard> EnumerateCards()
        {
            yield return Card;
        }


        /// <summary>
        /// A card needs its minimum pixel height, with negative or missing treated as zero, plus
        /// its margin above and below. Example: minimum 40 and a 5 px margin give 50, so a nominal
        /// 30 becomes 50 while a nominal 80 stays 80.
        /// </summary>
        internal override float RequiredHeight(float nominalHeight, float hostHeight)
        {
            var margin = DisplayCard.PercentToPixels(Card.MarginPercent, hostHeight);
            var chrome = Math.Max(0, Card.MinimumHeightPixels ?? 0) + 2f * margin;
            return Math.Max(nominalHeight, chrome);
        }

        internal override void Layout(RectangleF allocation, RectangleF available)
        {
            // Bounds is set to the allocation first, then replaced at the end with whatever the
            // card itself computes.
            SetBounds(allocation);

            if (!IsVisible)
            {
                // Skip all rendering work while collapsed, but retain our current
                // explicit percentage placement for the next time we become visible.
                allocation = new RectangleF(allocation.Right, allocation.Top, 0f, 0f);
            }

            // The card positions itself against available, not against the parent, so the pixel
            // rectangle is converted to percentages of the whole card area. Example: available
            // (0,35,320,180) and allocation (160,35,160,90) give X 50, Y 0, width 50, height 50. A
            // hidden card arrives here with zero size, so its width and height percentages become
            // 0.
            Card.XPercent = ToPercent(allocation.Left - available.Left, available.Width);
            Card.YPercent = ToPercent(allocation.Top - available.Top, available.Height);
            Card.WidthPercent = ToPercent(allocation.Width, available.Width);
            Card.HeightPercent = ToPercent(allocation.Height, available.Height);
            // The card derives its own Bounds from those percentages and available; the node's
            // Bounds then mirrors the card's result.
            Card.CalculateBounds(available);
            SetBounds(Card.Bounds);
        }

        private static float ToPercent(float pixels, float hostSize)
        {
            // A zero or negative host size yields 0 instead of dividing by zero.
            return hostSize <= 0f ? 0f : pixels * 100f / hostSize;
        }
    }

    public abstract class LayoutGroup : LayoutNode
    {
        /// <summary>
        /// Insertion order of children is the document order of cards, the stacking order in
        /// VerticalGroup and the column order in HorizontalGroup.
        /// </summary>
        private readonly List<LayoutNode> children = new();
        /// <summary>
        /// Lazily built flat list of descendant cards. Only this group's own Add clears it, so a
        /// child added later to a nested group does not appear here until this group's Add runs
        /// again.
        /// </summary>
        private List<DisplayCard>? cards;

        protected LayoutGroup(float xPercent = 0, float yPercent = 0, float widthPercent = 100, float heightPercent = 100)
            : base(xPercent, yPercent, widthPercent, heightPercent)
        {
        }

        public IReadOnlyList<LayoutNode> Children => children;

        /// <summary>
        /// Returns this group so calls can be chained while building a tree; a null child throws.
        /// </summary>
        public LayoutGroup Add(LayoutNode child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            children.Add(child);
            cards = null;
            return this;
        }

        /// <summary>All cards in document order.</summary>
        public IReadOnlyList<DisplayCard> Cards => cards ??= EnumerateCards().Where(card => card != null).ToList();

        /// <summary>
        /// Depth-first walk: all of one child's cards are yielded before the next child's.
        /// </summary>
        internal override IEnumerable<DisplayCard> EnumerateCards()
        {
            foreach (var child in children)
            {
                foreach (var card in child.EnumerateCards())
                    yield return card;
            }
        }

        internal override void Layout(RectangleF allocation, RectangleF available)
        {
            SetBounds(allocation);

            // A hidden group gives each child a zero-size rectangle at the allocation's
            // bottom-right corner, so its descendants are collapsed too, and LayoutChildren is
            // skipped.
            if (!IsVisible)
            {
                // Hide descendants.
                for (var i = 0; i < children.Count; i++)
                    children[i].Layout(new RectangleF(allocation.Right, allocation.Bottom, 0f, 0f), available);
                return;
            }

            LayoutChildren(allocation, available);
        }

        /// <summary>
        /// Maps a child's percentages onto the parent rectangle. The far edge is capped at 100
        /// percent before conversion, so X 80 with width 50 is treated as ending at 100, not 130,
        /// and a negative extent becomes zero.
        /// </summary>
        protected static RectangleF ChildRectangle(RectangleF parent, LayoutNode child)
        {
            var left = parent.Left + DisplayCard.PercentToPixels(child.XPercent, parent.Width);
            var top = parent.Top + DisplayCard.PercentToPixels(child.YPercent, parent.Height);
            var right = parent.Left + DisplayCard.PercentToPixels(Math.Min(100f, child.XPercent + child.WidthPercent), parent.Width);
            var bottom = parent.Top + DisplayCard.PercentToPixels(Math.Min(100f, child.YPercent + child.HeightPercent), parent.Height);

            return new RectangleF(
                left,
                top,
                Math.Max(0f, right - left),
                Math.Max(0f, bottom - top));
        }

        protected static void LayoutChild(LayoutNode child, RectangleF allocation, RectangleF available)
        {
            child.Layout(allocation, available);
        }

        /// <summary>
        /// Clamps a percentage into 0 to 100: NaN and non-positive values give 0, positive infinity
        /// gives 100, and 150 gives 100.
        /// </summary>
        protected static float SanitizePercent(float value)
        {
            return float.IsNaN(value) || value <= 0f ? 0f : float.IsInfinity(value) ? 100f : Math.Min(100f, value);
        }

        /// <summary>
        /// Turns pixels into a percentage of hostSize; a non-positive host size gives 0.
        /// </summary>
        protected static float PixelsToPercent(float pixels, float hostSize)
        {
            return hostSize <= 0f ? 0f : pixels * 100f / hostSize;
        }

        internal abstract void LayoutChildren(RectangleF allocation, RectangleF available);
    }

    /// <summary>Stacks direct children vertically. Extra height is offered to panels that need it.</summary>
    public sealed class VerticalGroup : LayoutGroup
    {
        public VerticalGroup(float xPercent = 0, float yPercent = 0, float widthPercent = 100, float heightPercent = 100)
            : base(xPercent, yPercent, widthPercent, heightPercent)
        {
        }

        /// <summary>
        /// Each child's nominal height is its sanitized height percentage of nominalHeight. The
        /// children's required heights are summed, hidden ones included, and the sum is raised to
        /// nominalHeight if smaller. Example: two children whose required heights come back as 50
        /// and 70 total 120.
        /// </summary>
        internal override float RequiredHeight(float nominalHeight, float hostHeight)
        {
            var second = nominalHeight;
            var total = 0f;
            for (var i = 0; i < Children.Count; i++)
            {
                var child = Children[i];
                var childNominal = DisplayCard.PercentToPixels(SanitizePercent(child.HeightPercent), second);
                total += child.RequiredHeight(childNominal, hostHeight);
            }
            return Math.Max(nominalHeight, total);
        }

        internal override void LayoutChildren(RectangleF allocation, RectangleF available)
        {
            if (Children.Count == 0)
                return;

            // Cards resolve percentage margins against the whole card area's height, not this
            // group's allocation.
            var hostHeight = available.Height;
            var baseY = new float[Children.Count];
            var nominalHeight = new float[Children.Count];
            var requiredHeight = new float[Children.Count];
            var top = allocation.Top;
            var growableIndex = -1;

            // The first pass stacks children top to bottom at their nominal heights, ignoring
            // YPercent. It also finds the first child whose required height exceeds its nominal
            // one. The 0.001 tolerance keeps float rounding from marking a child that already
            // fits.
            for (var i = 0; i < Children.Count; i++)
            {
                var child = Children[i];
                baseY[i] = top;
                nominalHeight[i] = DisplayCard.PercentToPixels(SanitizePercent(child.HeightPercent), allocation.Height);
                requiredHeight[i] = child.RequiredHeight(nominalHeight[i], hostHeight);
                if (growableIndex < 0 && requiredHeight[i] > nominalHeight[i] + 0.001f)
                    growableIndex = i;
                top += nominalHeight[i];
            }

            // No child needs more room, so every child keeps its nominal slot.
            if (growableIndex < 0)
            {
                for (var i = 0; i < Children.Count; i++)
                {
                    LayoutChild(Children[i], new RectangleF(
                        allocation.Left + DisplayCard.PercentToPixels(SanitizePercent(Children[i].XPercent), allocation.Width),
                        baseY[i],
                        DisplayCard.PercentToPixels(SanitizePercent(Children[i].WidthPercent), allocation.Width),
                        nominalHeight[i]), available);
                }
                return;
            }

            // Siblings before the card that wants more room keep their own offsets.
            for (var i = 0; i < growableIndex; i++)
                LayoutChild(Children[i], ChildRectangleAtY(allocation, Children[i], baseY[i], nominalHeight[i]), available);

            // The extra space is measured against the allocation bottom, or against the bottom of
            // the nominal stack when that lies further down.
            var bottom = Math.Max(allocation.Bottom, baseY[Children.Count - 1] + nominalHeight[Children.Count - 1]);
            var y = baseY[growableIndex];
            // What the allocation has left after the growable child takes its required height,
            // clamped at zero. For example, with 30/40/30 of 100 px and child 1 needing 60: bottom
            // = top+100, y = top+30, extra = 100-30-60 = 10.
            var extra = Math.Max(0f, bottom - y - requiredHeight[growableIndex]);
            // This is the total nominal height of the children after the growable one, used to
            // split the extra space among them in proportion.
            var followingNominal = 0f;
            for (var i = growableIndex + 1; i < Children.Count; i++)
                followingNominal += nominalHeight[i];

            // The growable child gets its full required height, even when that pushes later
            // children past the allocation.
            LayoutChild(Children[growableIndex], ChildRectangleAtY(allocation, Children[growableIndex], y, requiredHeight[growableIndex]), available);
            y += requiredHeight[growableIndex];

            // Continuing the example above, child 2 gets min(30, 10·30/30) = 10 px and the stack
            // ends at top+100. With two followers of 20 and 10 px and 15 px extra, they get 10 and
            // 5 px. Because of the Min, a follower's proportional share never exceeds its nominal
            // height.
            for (var i = growableIndex + 1; i < Children.Count; i++)
            {
                // Each following card keeps the share it had before the extra space was added.
                var share = followingNominal <= 0f ? 0f : Math.Min(nominalHeight[i], extra * nominalHeight[i] / followingNominal);
                // A follower that itself needs more than its nominal height still gets its
                // required height, even if that runs past the bottom.
                if (requiredHeight[i] > nominalHeight[i])
                    share = Math.Max(share, requiredHeight[i]);
                LayoutChild(Children[i], ChildRectangleAtY(allocation, Children[i], y, share), available);
                y += share;
            }
        }

        /// <summary>
        /// Builds a child rectangle from its horizontal percentages and an explicit top and height;
        /// a negative height becomes zero.
        /// </summary>
        private static RectangleF ChildRectangleAtY(RectangleF allocation, LayoutNode child, float y, float height)
        {
            return new RectangleF(
                allocation.Left + DisplayCard.PercentToPixels(SanitizePercent(child.XPercent), allocation.Width),
                y,
                DisplayCard.PercentToPixels(SanitizePercent(child.WidthPercent), allocation.Width),
                Math.Max(0f, height));
        }
    }

    /// <summary>Shares one horizontal band equally between visible direct children.</summary>
    public sealed class HorizontalGroup : LayoutGroup
    {
        public HorizontalGroup(float xPercent = 0, float yPercent = 0, float widthPercent = 100, float heightPercent = 100)
            : base(xPercent, yPercent, widthPercent, heightPercent)
        {
        }

        /// <summary>
        /// Children share the same band height, so the band needs the largest requirement among
        /// visible children, each measured against the same nominalHeight. Hidden children are
        /// ignored.
        /// </summary>
        internal override float RequiredHeight(float nominalHeight, float hostHeight)
        {
            var required = nominalHeight;
            for (var i = 0; i < Children.Count; i++)
            {
                var child = Children[i];
                if (child.IsVisible)
                    required = Math.Max(required, child.RequiredHeight(nominalHeight, hostHeight));
            }
            return required;
        }

        internal override void LayoutChildren(RectangleF allocation, RectangleF available)
        {
            var visibleCount = 0;
            for (var i = 0; i < Children.Count; i++)
            {
                if (Children[i].IsVisible)
                    visibleCount++;
            }

            // Visible children get equal columns in order, and their own percentages are ignored.
            // Example: 320 px with three visible children gives columns 106.67 px wide at x 0,
            // 106.67 and 213.33. With none visible, the width is 0.
            var width = visibleCount == 0 ? 0f : allocation.Width / visibleCount;
            var visibleIndex = 0;
            for (var i = 0; i < Children.Count; i++)
            {
                if (!Children[i].IsVisible)
                {
                    // A hidden child collapses to a zero-size rectangle at the top-right corner
                    // and takes no column.
                    LayoutChild(Children[i], new RectangleF(allocation.Right, allocation.Top, 0f, 0f), available);
                    continue;
                }
                LayoutChild(Children[i], new RectangleF(allocation.Left + visibleIndex * width, allocation.Top, width, allocation.Height), available);
                visibleIndex++;
            }
        }
    }

    /// <summary>
    /// Base for <see cref="RegularScreen"/> that want their cards laid out on a
    /// percentage tree. Derived screens override <see cref="CreateLayout"/>.
    /// </summary>
    public abstract class LayoutScreen : RegularScreen
    {
        /// <summary>
        /// Pixels left free between the header and the card area.
        /// </summary>
        private const float HeaderContentGap = 5f;
        /// <summary>
        /// Pixels kept free at the bottom of the display for the footer.
        /// </summary>
        private const float FooterReservedHeight = 25f;

        private LayoutGroup? layoutRoot;
        /// <summary>
        /// Flat copy of the tree's cards in document order. Drawing, hit testing, navigation and
        /// redraw callbacks all work from this list rather than from the tree.
        /// </summary>
        private List<DisplayCard>? cards;
        /// <summary>
        /// Display size at the last layout pass; EnsureLayoutIsCurrentCore and HandleResizeCore
        /// compare against it.
        /// </summary>
        private int laidOutWidth;
        private int laidOutHeight;
        /// <summary>
        /// Render target the current cards were built with, compared by reference in
        /// HandleResizeCore. It is null until a rebuild records one, and again after the cards are
        /// disposed.
        /// </summary>
        private object? cardsRenderTarget;
        private DisplayCard? selectedPanelValue;

        protected LayoutScreen(string name, Display display) : base(name, display)
        {
        }

        protected abstract LayoutGroup CreateLayout();

        public IReadOnlyList<DisplayCard>? Cards => cards;

        /// <summary>Full card area available before applying individual card margins.</summary>
        public RectangleF AvailableDrawingRectangle { get; private set; }

        /// <summary>
        /// Indicates whether screen options requested the screen to disable
        /// the standard header and footer chrome.
        /// </summary>
        public bool HeaderAndFooterDisabled => SuppressHeaderAndFooter;

        protected LayoutGroup? LayoutRoot => layoutRoot;

        /// <summary>
        /// Setting a new panel clears IsSelected on the old one and sets it on the new one; setting
        /// the same panel again only reasserts its flag.
        /// </summary>
        private DisplayCard? selectedPanel
        {
            get => selectedPanelValue;
            set
            {
                if (ReferenceEquals(selectedPanelValue, value))
                {
                    if (value != null)
                        value.IsSelected = true;
                    return;
                }

                if (selectedPanelValue != null)
                    selectedPanelValue.IsSelected = false;
                selectedPanelValue = value;
                if (selectedPanelValue != null)
                    selectedPanelValue.IsSelected = true;
            }
        }

        internal DisplayCard? SelectedPanel => selectedPanel;

        /// <summary>
        /// A null argument is not handled, and the base screen gets first claim on every button.
        /// Buttons 1 and 2 step the selection backward and forward through navigable cards; buttons
        /// 3 and 4 page the selected card.
        /// </summary>
        public override bool OnButton(CalbeliaButtonEventArgs args)
        {
            if (args == null)
                return false;
            if (base.OnButton(args))
                return true;

            switch (args.Button)
            {
                case Calbelia.CalbeliaButtons.Button1:
                    return TryMoveSelectedPanel(-1);
                case Calbelia.CalbeliaButtons.Button2:
                    return TryMoveSelectedPanel(1);
                case Calbelia.CalbeliaButtons.Button3:
                    return TryMoveSelectedPanelPage(-1);
                case Calbelia.CalbeliaButtons.Button4:
                    return TryMoveSelectedPanelPage(1);
                default:
                    return false;
            }
        }

        protected virtual bool TryMovePanelPage(DisplayCard panel, int direction)
        {
            // A null panel, or a card that refuses the move, reports false.
            return panel?.TryMovePage(direction) == true;
        }

        /// <summary>
        /// Normalizing first means a selection that has become inactive or empty is replaced before
        /// stepping from it. The redraw is requested outside the synchronized block, and only when
        /// a move was made.
        /// </summary>
        private bool TryMoveSelectedPanel(int direction)
        {
            var handled = false;
            ExecuteSynchronized(() =>
            {
                NormalizeSelectedPanel();
                if (LayoutPanelNavigation.TryMove(cards, selectedPanel, direction, out var next))
                {
                    selectedPanel = next;
                    handled = true;
                }
            });
            if (handled) Display?.RequestRedraw();
            return handled;
        }

        /// <summary>
        /// Paging acts only on the current selection; on success, the card's selection highlight is
        /// refreshed before the redraw is requested.
        /// </summary>
        private bool TryMoveSelectedPanelPage(int direction)
        {
            var handled = false;
            ExecuteSynchronized(() =>
            {
                NormalizeSelectedPanel();
                if (selectedPanel != null)
                {
                    handled = TryMovePanelPage(selectedPanel, direction);
                    if (handled)
                        selectedPanel.RefreshSelectionHighlight();
                }
            });
            if (handled) Display?.RequestRedraw();
            return handled;
        }

        /// <summary>
        /// Keeps a still-navigable selection; otherwise it falls back to the first navigable card,
        /// or to null when there is none.
        /// </summary>
        private void NormalizeSelectedPanel()
        {
            if (LayoutPanelNavigation.IsNavigable(selectedPanel))
                return;

            var panels = LayoutPanelNavigation.GetNavigablePanels(cards);
            selectedPanel = panels.Count == 0 ? null : panels[0];
        }

        /// <summary>Find the first layout leaf with the specified card name.</summary>
        protected LayoutCard? FindLayoutCard(string name)
        {
            if (layoutRoot == null || string.IsNullOrEmpty(name))
                return null;
            return FindLayoutCard(layoutRoot, name);
        }

        /// <summary>
        /// Depth-first search in child order with case-sensitive ordinal matching, so the first
        /// match in document order wins.
        /// </summary>
        private static LayoutCard? FindLayoutCard(LayoutNode node, string name)
        {
            if (node is LayoutCard card && string.Equals(card.Card.Name, name, StringComparison.Ordinal))
                return card;
            if (!(node is LayoutGroup group))
                return null;
            for (var i = 0; i < group.Children.Count; i++)
            {
                var found = FindLayoutCard(group.Children[i], name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Installs the given layout tree as the screen's layout.
        /// </summary>
        protected void InitializeLayout(LayoutGroup root)
        {
            // The whole install runs synchronized; a null root throws from inside that call.
            ExecuteSynchronized(() => InitializeLayoutCore(root));
        }

        /// <summary>
        /// Unlike RebuildLayoutCore, this does not record cardsRenderTarget. If none was recorded
        /// earlier, the next HandleResize goes through RebuildLayout, which disposes these cards
        /// and replaces the tree with CreateLayout's result.
        /// </summary>
        private void InitializeLayoutCore(LayoutGroup root)
        {
            layoutRoot = root ?? throw new ArgumentNullException(nameof(root));
            cards = layoutRoot.Cards.ToList();

            AttachRedrawCallbacks();
            // Layout runs without its own redraw request, so the end of this method asks for one
            // redraw only.
            RecalculateLayout(false);
            OnLayoutRebuilt();
            Display.RequestRedraw();
        }

        /// <summary>
        /// Called after the screen layout tree has been created and all cards have
        /// their final bounds.
        /// </summary>
        protected virtual void OnLayoutRebuilt()
        {
        }

        protected override bool RequiresContinuousRedrawForScreen => RequiresContinuousRedraw(cards);

        protected override TimeSpan? RedrawIntervalForScreen => GetRedrawInterval(cards);

        /// <summary>
        /// True when at least one card asks for continuous redraw; a null list or null entries
        /// count as no.
        /// </summary>
        internal static bool RequiresContinuousRedraw(IReadOnlyList<DisplayCard>? cards)
        {
            if (cards == null)
                return false;

            for (var i = 0; i < cards.Count; i++)
            {
                if (cards[i]?.RequiresContinuousRedraw == true)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the shortest positive interval among the cards, skipping null, zero and negative
        /// ones. Example: 500 ms, 0 and 250 ms give 250 ms; if no interval is left, the result is
        /// null.
        /// </summary>
        internal static TimeSpan? GetRedrawInterval(IReadOnlyList<DisplayCard>? cards)
        {
            if (cards == null)
                return null;

            TimeSpan? shortestInterval = null;
            for (var i = 0; i < cards.Count; i++)
            {
                var interval = cards[i]?.RedrawInterval;
                if (interval == null || interval.Value <= TimeSpan.Zero)
                    continue;

                if (shortestInterval == null || interval.Value < shortestInterval.Value)
                    shortestInterval = interval;
            }

            return shortestInterval;
        }

        protected override object? CreateDefaultOptions() => null;

        public override void HandleResize()
        {
            ExecuteSynchronized(HandleResizeCore);
        }

        /// <summary>
        /// After the base handles the resize, an unchanged render target and display size only need
        /// a new layout pass. Any other case disposes the cards and builds a fresh tree through
        /// CreateLayout.
        /// </summary>
        private void HandleResizeCore()
        {
            base.HandleResize();

            if (ReferenceEquals(cardsRenderTarget, Display.RenderTarget) &&
                cardsRenderTarget != null &&
                laidOutWidth == Display.Width &&
                laidOutHeight == Display.Height)
            {
                RecalculateLayout();
                return;
            }

            RebuildLayout();
        }

        public override bool HandleMouseMove(System.Drawing.Point location, MouseButtons buttons)
        {
            var handled = false;
            ExecuteSynchronized(() =>
            {
                handled = HandleMouseMoveCore(location, buttons);
            });
            return handled;
        }

        /// <summary>
        /// Cards are tried from last to first, the reverse of drawing order, so the card painted on
        /// top sees the move first. The first card that handles it ends the search.
        /// </summary>
        private bool HandleMouseMoveCore(System.Drawing.Point location, MouseButtons buttons)
        {
            if (base.HandleMouseMove(location, buttons))
                return true;
            if (cards == null)
                return false;

            for (var i = cards.Count - 1; i >= 0; i--)
            {
                if (cards[i]?.HandleMouseMove(location) == true)
                    return true;
            }
            return false;
        }

        protected override void OnRenderTargetRecreated()
        {
            ExecuteSynchronized(OnRenderTargetRecreatedCore);
        }

        /// <summary>
        /// After the base reacts, the cards are disposed and rebuilt through CreateLayout against
        /// the new target.
        /// </summary>
        private void OnRenderTargetRecreatedCore()
        {
            base.OnRenderTargetRecreated();
            RebuildLayout();
        }

        protected override void DrawScreen(Vector2 startPosition, long ticks)
        {
            ExecuteSynchronized(() => DrawScreenCore(startPosition, ticks));
        }

        private void DrawScreenCore(Vector2 startPosition, long ticks)
        {
            // A display size change since the last pass triggers a new layout before drawing.
            EnsureLayoutIsCurrent();
            if (cards == null)
                return;

            var renderTarget = Display.RenderTarget;

            // Nothing is drawn while the render target is unusable.
            if (!DisplayCard.IsRenderTargetUsable(renderTarget))
                return;

            // Cards draw in list order, so later cards paint over earlier ones.
            for (var i = 0; i < cards.Count; i++)
            {
                var card = cards[i];
                if (card != null)
                {
                    // A SharpDX or disposed-object failure is traced, and the loop continues with
                    // the next card; other exceptions propagate out of the draw.
                    try
                    {
                        card.Render(Display, renderTarget!, ticks);
                    }
                    catch (Exception ex) when (ex is SharpDXException || ex is ObjectDisposedException)
                    {
                        System.Diagnostics.Trace.TraceError($"Error rendering layout card '{card.Name}': {ex.Message}");
                        System.Diagnostics.Trace.TraceInformation(ex.ToString());
                    }
                }
            }
        }

        public override void StopScreen()
        {
            ExecuteSynchronized(StopScreenCore);
        }

        private void StopScreenCore()
        {
            // Cards are stopped before the base screen stops.
            StopCards();
            base.StopScreen();
        }

        protected override void Dispose(bool disposing)
        {
            // Managed disposal releases the cards under the display's synchronization before the
            // base disposes.
            if (disposing)
                ExecuteSynchronized(DisposeCardsCore);

            base.Dispose(disposing);
        }

        private void EnsureLayoutIsCurrent()
        {
            ExecuteSynchronized(EnsureLayoutIsCurrentCore);
        }
        private void EnsureLayoutIsCurrentCore()
        {
            // Only a size change triggers layout here; render target changes go through
            // HandleResize and OnRenderTargetRecreated.
            if (laidOutWidth != Display.Width || laidOutHeight != Display.Height)
                RecalculateLayoutCore();
        }

        protected void RecalculateLayout(bool requestRedraw = true)
        {
            ExecuteSynchronized(() => RecalculateLayoutCore(requestRedraw));
        }

        private void RecalculateLayoutCore(bool requestRedraw = true)
        {
            // Without a tree nothing happens and the recorded size stays unchanged, so each draw
            // retries.
            if (layoutRoot == null)
                return;

            AvailableDrawingRectangle = GetCardDrawingRectangle();
            // The root gets the whole card area as both its allocation and its reference area, so
            // the root's own percentages have no effect.
            layoutRoot.Layout(AvailableDrawingRectangle, AvailableDrawingRectangle);
            // Scenes that implement ILayoutBoundsAware receive the card bounds that this layout
            // pass just produced.
            UpdateLayoutBounds(cards);
            NormalizeSelectedPanel();
            // Recording the size marks the layout as current for EnsureLayoutIsCurrentCore.
            laidOutWidth = Display.Width;
            laidOutHeight = Display.Height;
            if (requestRedraw)
                Display.RequestRedraw();
        }

        protected void RebuildLayout()
        {
            ExecuteSynchronized(RebuildLayoutCore);
        }

        private void RebuildLayoutCore()
        {
            // Disposing first also empties the list and forgets the old tree and render target.
            DisposeCardsCore();
            layoutRoot = CreateLayout();
            // A null tree from CreateLayout leaves an empty card list, and the layout pass below
            // then does nothing.
            cards = layoutRoot?.Cards.ToList() ?? new List<DisplayCard>();
            AttachRedrawCallbacks();
            RecalculateLayoutCore(requestRedraw: false);
            // Recording the target lets HandleResizeCore avoid another rebuild while the target
            // stays the same.
            cardsRenderTarget = Display.RenderTarget;
            OnLayoutRebuilt();
            Display.RequestRedraw();
        }

        private void AttachRedrawCallbacks()
        {
            if (cards == null)
                return;

            for (var i = 0; i < cards.Count; i++)
                cards[i]?.SetRedrawCallback(this.Display.RequestRedraw);
        }

        /// <summary>
        /// The area spans the full display width, from below the header plus a 5 px gap down to 25
        /// px above the bottom; if that would be negative, the height is 0. Example: a 240 px
        /// display with a 30 px header gives top 35 and height 180.
        /// </summary>
        private RectangleF GetCardDrawingRectangle()
        {
            var top = HeaderHeight + HeaderContentGap;
            var bottom = Math.Max(top, Display.Height - FooterReservedHeight);
            return new RectangleF(0f, top, Display.Width, bottom - top);
        }

        private void StopCards()
        {
            ExecuteSynchronized(StopCardsCore);
        }
        private void StopCardsCore()
        {
            if (cards == null)
                return;
            for (var i = 0; i < cards.Count; i++)
                cards[i]?.Stop();
        }

        private void DisposeCards()
        {
            ExecuteSynchronized(DisposeCardsCore);
        }

        /// <summary>
        /// This clears the same list instance that Cards exposes. It also drops the tree and render
        /// target, so the next resize rebuilds.
        /// </summary>
        private void DisposeCardsCore()
        {
            if (cards == null)
                return;
            for (var i = 0; i < cards.Count; i++)
                cards[i]?.Dispose();
            cards.Clear();
            layoutRoot = null;
            cardsRenderTarget = null;
        }

        private static void UpdateLayoutBounds(IReadOnlyList<DisplayCard>? cards)
        {
            if (cards == null)
                return;

            for (var i = 0; i < cards.Count; i++)
            {
                var card = cards[i];
                if (card == null)
                    continue;

                for (var sceneIndex = 0; sceneIndex < card.Scenes.Count; sceneIndex++)
                {
                    if (card.Scenes[sceneIndex] is ILayoutBoundsAware boundsAware)
                        boundsAware.SetLayoutBounds(card.Bounds);
                }
            }
        }

        private void ExecuteSynchronized(Action action)
        {
            // Without a display the action runs directly on the caller's thread; otherwise the
            // display's own synchronization runs it.
            if (Display == null)
            {
                action();
                return;
            }

            Display.ExecuteSynchronized(action);
        }

        internal static class LayoutPanelNavigation
        {
            internal static IReadOnlyList<DisplayCard> GetNavigablePanels(IReadOnlyList<DisplayCard>? cards)
            {
                if (cards == null || cards.Count == 0)
                    return Array.Empty<DisplayCard>();

                var panels = new List<DisplayCard>();
                for (var i = 0; i < cards.Count; i++)
                {
                    if (IsNavigable(cards[i]))
                        panels.Add(cards[i]!);
                }
                return panels;
            }

            /// <summary>
            /// A card is navigable only if it exists, is not disposed, is active and has content.
            /// </summary>
            internal static bool IsNavigable(DisplayCard? card)
            {
                return card != null && !card.IsDisposed && card.IsActive && card.ContentCount > 0;
            }

            /// <summary>
            /// Only the sign of direction matters. If the selection is not among the navigable
            /// panels, forward picks the first and backward the last. Otherwise the index wraps:
            /// the C# remainder keeps the sign, so stepping backward from index 0 of 3 gives -1,
            /// which is corrected to 2.
            /// </summary>
            internal static bool TryMove(IReadOnlyList<DisplayCard>? cards, DisplayCard? selectedPanel, int direction, out DisplayCard? nextPanel)
            {
                nextPanel = null;
                if (direction == 0)
                    return false;

                var panels = GetNavigablePanels(cards);
                if (panels.Count == 0)
                    return false;

                var selectedIndex = -1;
                for (var i = 0; i < panels.Count; i++)
                {
                    if (ReferenceEquals(panels[i], selectedPanel))
                    {
                        selectedIndex = i;
                        break;
                    }
                }

                if (selectedIndex < 0)
                {
                    nextPanel = direction > 0 ? panels[0] : panels[panels.Count - 1];
                    return true;
                }

                var stride = direction > 0 ? 1 : -1;
                var next = (selectedIndex + stride) % panels.Count;
                if (next < 0)
                    next += panels.Count;

                nextPanel = panels[next];
                return true;
            }
        }
    }
}
