/*
 * Draws a grid of market commodity cards inside the scene's panel, and shows tooltips for card
 * text that had to be shortened to fit. The scene copies its snapshot list, then RebuildResources
 * builds one CardResource per snapshot against the display's current render target. Each card lays
 * out its texts and its demand or supply icon once, fitted to its card width. RenderScene walks
 * the geometry's card bounds and has each card draw itself. HandleMouseMove hit-tests the tooltip
 * targets that RebuildTooltipTargets computed with the same layout math as CardResource.Render,
 * and every change of panel bounds goes through SetPanelBounds, which rebuilds all cards and
 * targets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EliteG19s.Animations;
using EliteG19s.Fonts;
using SharpDX;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens.Status
{
    /// <summary>
    /// Renders market commodity cards using the normal Display.Render loop.
    /// </summary>
    internal class MarketCommodityGridPageScene : AnimationScene, ILayoutBoundsAware
    {
        /// <summary>
        /// Inset between a card's edge and its content on all four sides; a card's text width is
        /// its width minus twice this value.
        /// </summary>
        private const float CardPadding = 5f;
        /// <summary>
        /// Spacing between the card rows, between icons, and between the icon group and the
        /// commodity name.
        /// </summary>
        private const float TextGap = 2f;

        // Shared card border thickness used by the Display.Render path.
        private const float BorderThickness = 1f;
        /// <summary>
        /// Lower bound for every width handed to text fitting and for tooltip hit boxes, so a card
        /// narrower than its padding still yields a positive width.
        /// </summary>
        private const float MinimumTextWidth = 1f;
        private readonly MarketPage page;
        private readonly IReadOnlyList<MarketCommoditySnapshot> opportunities;
        /// <summary>
        /// Replaced as a whole by SetPanelBounds rather than changed in place.
        /// </summary>
        private MarketGridGeometry geometry;
        private RectangleF panelBounds;
        /// <summary>
        /// Render target the card texts were created against; RenderScene draws nothing once the
        /// display's target is a different object.
        /// </summary>
        private RenderTarget resourceRenderTarget;
        /// <summary>
        /// Brush keys for card fill and border, set to the card colours by RebuildResources and
        /// reset to Orange by DisposeResources.
        /// </summary>
        private EliteBrush cardFillBrush;
        private EliteBrush cardBorderBrush;
        /// <summary>
        /// One entry per opportunity in the same order, so index i pairs with opportunities[i] and
        /// card bound i.
        /// </summary>
        private CardResource[] cardResources = Array.Empty<CardResource>();
        /// <summary>
        /// Replaced as a whole array through Volatile writes and read through Volatile reads, so a
        /// reader sees either the old set or the complete new one.
        /// </summary>
        private IReadOnlyList<TooltipTarget> tooltipTargets = Array.Empty<TooltipTarget>();
        /// <summary>
        /// True only between a successful RebuildResources and the next DisposeResources; stays
        /// false when there was no live render target, no opportunities or no card bounds.
        /// </summary>
        private bool resourcesReady;


        /// <summary>
        /// Colour used for every demand and supply level icon on the cards.
        /// </summary>
        internal const IconColor MarketActivityIconColor = IconColor.Yellow;

        internal MarketCommodityGridPageScene(Display display, MarketPage page, IReadOnlyList<MarketCommoditySnapshot> opportunities, MarketGridGeometry geometry) : base(display)
        {
            this.page = page;
            // Copied so that later adds or removes on the caller's list cannot shift card indexes;
            // a null list becomes empty.
            this.opportunities = Copy(opportunities);
            this.geometry = geometry;
            this.panelBounds = geometry.PanelBounds;
            // Effectively unlimited, so the scene never ends by elapsed time.
            Duration = long.MaxValue;
            // Builds the cards at once if the display already has a live render target; otherwise
            // the scene stays blank until SetPanelBounds rebuilds.
            RebuildResources();
        }

        internal MarketPage Page => page;

        internal IReadOnlyList<MarketCommoditySnapshot> Opportunities => opportunities;

        internal MarketGridGeometry Geometry => geometry;

        internal RectangleF PanelBounds => panelBounds;

        /// <summary>
        /// Recomputed from the geometry on each access; used when building cards, when rendering
        /// and when placing tooltips.
        /// </summary>
        internal IReadOnlyList<RectangleF> CardBounds => geometry.GetCardBounds(opportunities.Count);

        internal IReadOnlyList<TooltipTarget> TooltipTargets => System.Threading.Volatile.Read(ref tooltipTargets);

        /// <summary>
        /// Cards are static between rebuilds, so no redraw loop is needed.
        /// </summary>
        public override bool RequiresContinuousRedraw => false;

        /// <summary>
        /// The first target whose hit box holds the pointer gets the tooltip and the move counts as
        /// handled; with no hit, only this scene's tooltip is cleared and false is returned.
        /// </summary>
        public override bool HandleMouseMove(System.Drawing.Point location)
        {
            // Read once so the loop works on one consistent array even if a rebuild publishes a
            // new one meanwhile.
            IReadOnlyList<TooltipTarget> targets = System.Threading.Volatile.Read(ref tooltipTargets);

            for (int i = 0; i < targets.Count; i++)
            {
                TooltipTarget target = targets[i];

                if (!target.HitBounds.Contains(location.X, location.Y))
                {
                    continue;
                }

                Display?.TooltipPresenter.SetTarget(target);

                return true;
            }

            Display?.TooltipPresenter.Clear(this);

            return false;
        }

        /// <summary>
        /// Example: an old panel (0,0,100,80) with card area (4,6,92,70) has insets of 4 left and 6
        /// top, and size differences of 8 and 10; new bounds (10,20,200,100) then give the card
        /// area (14,26,192,90). Widths and heights are floored at 0, and everything is rebuilt
        /// because text fitting depends on card width.
        /// </summary>
        internal void SetPanelBounds(RectangleF bounds)
        {
            // The card area keeps its insets from the panel's edges.
            geometry = new MarketGridGeometry(bounds, new RectangleF(
                bounds.Left + geometry.CardArea.Left - geometry.PanelBounds.Left,
                bounds.Top + geometry.CardArea.Top - geometry.PanelBounds.Top,
                Math.Max(0f, bounds.Width - (geometry.PanelBounds.Width - geometry.CardArea.Width)),
                Math.Max(0f, bounds.Height - (geometry.PanelBounds.Height - geometry.CardArea.Height))));
            panelBounds = bounds;
            RebuildResources();
        }

        void ILayoutBoundsAware.SetLayoutBounds(RectangleF bounds)
        {
            SetPanelBounds(bounds);
        }

        protected override Vector2 RenderScene(Vector2 origin, long ticksInScene)
        {
            // No cards were built, for example because the display had no render target at the
            // last rebuild.
            if (!resourcesReady)
            {
                return origin;
            }

            Display currentDisplay = Display;
            // Text layouts were made for one specific target; if the display now has another or a
            // disposed one, nothing is drawn until the next rebuild.
            if (currentDisplay == null || currentDisplay.RenderTarget is null || currentDisplay.RenderTarget.IsDisposed || !ReferenceEquals(resourceRenderTarget, currentDisplay.RenderTarget))
            {
                return origin;
            }

            IReadOnlyList<RectangleF> bounds = CardBounds;
            // The counts can differ when the geometry offers fewer slots than there are
            // opportunities; only cards that have both a slot and a resource are drawn.
            int cardCount = Math.Min(bounds.Count, cardResources.Length);

            for (int i = 0; i < cardCount; i++)
            {
                MarketCommoditySnapshot snapshot = opportunities[i];
                // A null snapshot leaves its slot empty instead of shifting later cards.
                if (snapshot == null)
                {
                    continue;
                }

                cardResources[i].Render(currentDisplay, bounds[i], cardFillBrush, cardBorderBrush);
            }

            return origin;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tooltip and targets are cleared before the text objects their hit boxes were
                // measured from are freed.
                Display?.TooltipPresenter.Clear(this);
                System.Threading.Volatile.Write(ref tooltipTargets, Array.Empty<TooltipTarget>());
                DisposeResources();
            }

            base.Dispose(disposing);
        }

        internal static FontAwesome GetTrendArrow(MarketTrend trend)
        {
            switch (trend)
            {
                case MarketTrend.Up:
                    return FontAwesome.arrow_up;
                case MarketTrend.Neutral:
                    return FontAwesome.arrow_right;
                case MarketTrend.Down:
                    return FontAwesome.arrow_down;
                // Unknown and any other value fall back to the right arrow, the same as Neutral.
                default:
                    return FontAwesome.arrow_right;
            }
        }

        internal static IconType GetMarketLevelIconType(bool demand, int activityBracket, int normalizedLevel)
        {
            // The level comes from the clamped bracket, unless that disagrees with
            // normalizedLevel, in which case the clamped normalizedLevel wins. Example: bracket 5
            // clamps to 3, normalizedLevel 2 differs, so level 2 is used.
            int level = MarketPresentationNormalizer.ClampActivityLevel(activityBracket);
            if (level != normalizedLevel)
            {
                level = MarketPresentationNormalizer.ClampActivityLevel(normalizedLevel);
            }

            if (demand)
            {
                switch (level)
                {
                    case 0:
                        return IconType.DemandLevel0;
                    case 1:
                        return IconType.DemandLevel1;
                    case 2:
                        return IconType.DemandLevel2;
                    // After clamping, the level lies between 0 and 3, so the default case covers
                    // level 3.
                    default:
                        return IconType.DemandLevel3;
                }
            }

            switch (level)
            {
                case 0:
                    return IconType.SupplyLevel0;
                case 1:
                    return IconType.SupplyLevel1;
                case 2:
                    return IconType.SupplyLevel2;
                default:
                    return IconType.SupplyLevel3;
            }
        }

        /// <summary>
        /// Exactly one of the two level icons is shown per page kind: supply on TopBuy pages,
        /// demand on every other kind.
        /// </summary>
        internal static bool ShouldShowDemandIcon(MarketPageKind pageKind)
        {
            return pageKind != MarketPageKind.TopBuy;
        }

        internal static bool ShouldShowSupplyIcon(MarketPageKind pageKind)
        {
            return pageKind == MarketPageKind.TopBuy;
        }

        internal static string FormatCredits(long? value)
        {
            if (value == null)
            {
                return "No price";
            }

            // Invariant culture fixes the group separator as a comma regardless of system locale;
            // 1234567 becomes 1,234,567cr.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:#,0}cr", value.Value);
        }

        internal static string FormatSignedCredits(long? value)
        {
            if (value == null)
            {
                return "n/a";
            }

            string amount = value.Value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
            // Negative values already carry a minus sign from formatting, and zero stays unsigned;
            // 1500 becomes +1,500 and -1500 becomes -1,500.
            return value.Value > 0 ? "+" + amount : amount;
        }

        internal static string FormatTrend(MarketCommoditySnapshot snapshot)
        {
            if (snapshot == null)
            {
                return FontAwesome.arrow_right.AsString() + " n/a";
            }

            string arrow = GetTrendArrow(snapshot.Trend).AsString();
            // Without a galactic average, or with an Unknown trend, only n/a follows the arrow;
            // the arrow still leads, which CreateTrendText relies on for its first character.
            if (!snapshot.GalacticAveragePrice.HasValue || snapshot.Trend == MarketTrend.Unknown)
            {
                return arrow + " n/a";
            }

            return arrow + " " + FormatSignedCredits(snapshot.PriceDelta);
        }

        internal static string FormatDistance(double? distance)
        {
            if (distance == null)
            {
                return "Distance n/a";
            }

            // The format rounds to a whole number: 1234.6 becomes 1,235 LS.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:#,0} LS", distance.Value);
        }

        internal static string FormatActivity(long quantity)
        {
            // Negative quantities show as 0.
            string formatted = Math.Max(0, quantity).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

            return formatted;
        }

        internal static string FormatProfit(double? profit, bool usesGalacticAverage, bool hasLocalBuyer)
        {
            // Missing, NaN or infinite profit reads as No local buyer, unless the snapshot reports
            // a local buyer, in which case the profit is shown as n/a.
            if (profit == null || double.IsNaN(profit.Value) || double.IsInfinity(profit.Value))
            {
                return hasLocalBuyer ? "Profit n/a" : "No local buyer";
            }

            // Est. marks a profit that was based on the galactic average.
            string prefix = usesGalacticAverage ? "Est. profit " : "Profit ";
            // Rounded to whole credits before grouping; 1234.6 with a galactic average gives Est.
            // profit +1,235cr.
            string amount = Math.Round(profit.Value).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

            if (profit.Value > 0)
            {
                amount = "+" + amount;
            }

            return prefix + amount + "cr";
        }

        internal static string TruncateWithEllipsis(string value, int maximumCharacters)
        {
            return DisplayTextFitting.TruncateWithEllipsis(value, maximumCharacters);
        }

        /// <summary>
        /// Old cards and tooltip targets are always dropped first, so each early return below
        /// leaves the scene blank with resourcesReady false rather than holding stale cards.
        /// </summary>
        private void RebuildResources()
        {
            Display currentDisplay = Display;
            currentDisplay?.TooltipPresenter.Clear(this);
            System.Threading.Volatile.Write(ref tooltipTargets, Array.Empty<TooltipTarget>());
            DisposeResources();

            if (currentDisplay == null || currentDisplay.RenderTarget is null || currentDisplay.RenderTarget.IsDisposed || opportunities.Count == 0)
            {
                return;
            }

            IReadOnlyList<RectangleF> bounds = CardBounds;
            if (bounds.Count == 0)
            {
                return;
            }

            // One card per opportunity even when there are fewer bounds; the extras get empty
            // bounds, are fitted to MinimumTextWidth and are never drawn, because RenderScene
            // stops at the bounds count.
            CardResource[] builtResources = new CardResource[opportunities.Count];
            for (int i = 0; i < opportunities.Count; i++)
            {
                builtResources[i] = new CardResource(currentDisplay, page.Kind, opportunities[i], i < bounds.Count ? bounds[i] : default(RectangleF));
            }

            cardFillBrush = EliteBrush.BackgroundHighlight;
            cardBorderBrush = EliteBrush.DarkOrange;
            cardResources = builtResources;
            // Recorded so RenderScene can tell when the display has switched to another target.
            resourceRenderTarget = currentDisplay.RenderTarget;
            resourcesReady = true;
            // Runs last because it reads the cardResources assigned just above.
            RebuildTooltipTargets(bounds);
        }

        private void RebuildTooltipTargets(IReadOnlyList<RectangleF> bounds)
        {
            List<TooltipTarget> targets = new List<TooltipTarget>();
            // A null bounds list yields no targets.
            int count = Math.Min(bounds == null ? 0 : bounds.Count, cardResources.Length);
            for (int i = 0; i < count; i++)
            {
                cardResources[i]?.AddTooltipTargets(targets, this, bounds[i]);
            }

            // Published as a new array in a single write.
            System.Threading.Volatile.Write(ref tooltipTargets, targets.ToArray());
        }

        private void DisposeResources()
        {
            for (int i = 0; i < cardResources.Length; i++)
            {
                cardResources[i]?.Dispose();
            }
            // Reset to an empty array rather than null, so loops over cardResources need no null
            // check.
            cardResources = Array.Empty<CardResource>();
            resourceRenderTarget = null;

            // Default brush keys while no cards exist; RebuildResources sets the card colours.
            cardFillBrush = EliteBrush.Orange;
            cardBorderBrush = EliteBrush.Orange;
            resourcesReady = false;
        }

        private static IReadOnlyList<MarketCommoditySnapshot> Copy(IReadOnlyList<MarketCommoditySnapshot> source)
        {
            return new ReadOnlyCollection<MarketCommoditySnapshot>(source == null ? new List<MarketCommoditySnapshot>() : new List<MarketCommoditySnapshot>(source));
        }

        /// <summary>
        /// Creates no-wrap text fitted to the given width and reports the original text as tooltip when it was shortened.
        /// </summary>
        private static DisplayText CreateFittedText(Display display, EliteFont font, FontSize size, string value, float maximumWidth, out string tooltipText)
        {
            // Trimmed first, so surrounding whitespace neither counts toward the width nor makes
            // the text look shortened.
            string originalValue = value?.Trim() ?? string.Empty;
            float width = Math.Max(MinimumTextWidth, maximumWidth);

            string renderedValue = FitTextToWidth(display, font, size, originalValue, width);
            // The result feeds AddTextTooltipTarget, which makes a hit box only when the tooltip
            // text is not blank.
            tooltipText = DisplayTextFitting.GetTooltipTextIfTruncated(originalValue, renderedValue);

            // Layout size is unbounded because the string itself is already fitted; no-wrap keeps
            // it on one line.
            return display.CreateTextNoWrap(font, size, renderedValue, float.MaxValue, float.MaxValue);
        }

        private static string FitTextToWidth(Display display, EliteFont font, FontSize size, string value, float maximumWidth)
        {
            return DisplayTextFitting.FitToWidth(display, font, size, value, Math.Max(MinimumTextWidth, maximumWidth));
        }

        /// <summary>
        /// Holds one card's prebuilt texts, tooltip strings and level icon, laid out in four rows:
        /// icon and name, price with trend on the right, station, and profit. Render and
        /// AddTooltipTargets repeat the same position math and must stay in step, or tooltips will
        /// not sit over the drawn text.
        /// </summary>
        private sealed class CardResource : IDisposable
        {
            private readonly MarketCommoditySnapshot snapshot;
            private DisplayText nameText;
            private DisplayText priceText;
            private DisplayText trendText;
            private DisplayText stationText;
            private EliteBrush nameBrushKey;
            private EliteBrush actionBrushKey;
            private EliteBrush stationBrushKey;
            private DisplayText profitText;
            private string nameTooltipText;
            private string priceTooltipText;
            private string trendTooltipText;
            private string stationTooltipText;
            private string profitTooltipText;
            /// <summary>
            /// Icons with a null Bitmap count as zero size and are skipped when drawing; these keep
            /// their initial value unless the page kind shows them.
            /// </summary>
            private IconBitmap demandIcon = IconBitmap.NULL;
            private IconBitmap supplyIcon = IconBitmap.NULL;

            internal CardResource(Display display, MarketPageKind pageKind, MarketCommoditySnapshot snapshot, RectangleF bounds)
            {
                this.snapshot = snapshot;
                // With no display or snapshot, every text stays null; Render returns early for a
                // null snapshot, and the size helpers treat null texts as zero.
                if (display == null || snapshot == null)
                {
                    return;
                }

                actionBrushKey = GetActionBrush(snapshot.Action);
                nameBrushKey = actionBrushKey;
                stationBrushKey = EliteBrush.White;

                // Example: a 120-wide card leaves 110 for text.
                float textWidth = Math.Max(MinimumTextWidth, bounds.Width - (CardPadding * 2f));

                if (ShouldShowDemandIcon(pageKind))
                {
                    demandIcon = GetMarketLevelIcon(display, true, snapshot.DemandBracket, snapshot.DemandLevel);
                }

                if (ShouldShowSupplyIcon(pageKind))
                {
                    supplyIcon = GetMarketLevelIcon(display, false, snapshot.SupplyBracket, snapshot.SupplyLevel);
                }

                string commodityName = string.IsNullOrWhiteSpace(snapshot.CommodityName) ? "Commodity" : snapshot.CommodityName;
                // The name gets what remains right of the icon group, e.g. 110 - 14 = 96 with one
                // 12-wide icon.
                float nameWidth = Math.Max(MinimumTextWidth, textWidth - GetIconGroupWidth(demandIcon, supplyIcon));
                nameText = CreateFittedText(display, EliteFont.Sintony, FontSize.Small, commodityName, nameWidth, out nameTooltipText);

                string price = FormatCredits(snapshot.MarketPrice);
                // The price may take up to 55% of the text width and the trend up to 42%, so both
                // normally fit on one row.
                string fittedPrice = FitTextToWidth(display, EliteFont.Sintony, FontSize.ExtraSmall, price, textWidth * 0.55f);
                priceTooltipText = DisplayTextFitting.GetTooltipTextIfTruncated(price, fittedPrice);
                priceText = display.CreateTextNoWrap(EliteFont.Sintony, FontSize.ExtraSmall, fittedPrice, float.MaxValue, float.MaxValue);
                // The whole fitted string, cr suffix included, switches to the numeric font at
                // size 13, and metrics are recalculated so layout uses the new size; No price
                // keeps the default font.
                if (snapshot.MarketPrice != null && priceText.Layout != null)
                {
                    TextRange valueOnly = new TextRange(0, fittedPrice.Length);
                    priceText.Layout.SetFontFamilyName("Telegrama Render", valueOnly);
                    priceText.Layout.SetFontSize(13f, valueOnly);
                    priceText.CalcMetrics();
                }

                trendText = CreateTrendText(display, snapshot, textWidth * 0.42f, out trendTooltipText);
                string stationLine = string.IsNullOrWhiteSpace(snapshot.SourceStationName) ? "Unknown station" : "@ " + snapshot.SourceStationName;
                stationText = CreateFittedText(display, EliteFont.Sintony, FontSize.ExtraSmall, stationLine, textWidth, out stationTooltipText);

                // The profit row exists only when CargoQuantity is positive; otherwise profitText
                // stays null and draws nothing.
                if (snapshot.CargoQuantity > 0)
                {
                    profitText = CreateFittedText(display, EliteFont.Sintony, FontSize.ExtraSmall, FormatProfit(snapshot.EstimatedProfit, snapshot.ProfitUsesGalacticAverage, snapshot.HasLocalBuyer), textWidth, out profitTooltipText);
                }
            }

            internal void AddTooltipTargets(ICollection<TooltipTarget> targets, object owner, RectangleF bounds)
            {
                // Cards with empty bounds get no targets.
                if (targets == null || bounds.Width <= 0f || bounds.Height <= 0f)
                {
                    return;
                }

                // Apply the same content inset as Render so targets match the drawn text origins.
                float left = bounds.Left + CardPadding;
                float right = bounds.Right - CardPadding;
                float y = bounds.Top + CardPadding;
                float headerHeight = GetCommodityHeaderHeight(demandIcon, supplyIcon, nameText);
                float iconWidth = GetIconGroupWidth(demandIcon, supplyIcon);
                // The name sits after the icon group, centred vertically on the header line,
                // exactly as DrawCommodityHeader places it.
                AddTextTooltipTarget(targets, owner, nameTooltipText, nameText, new Vector2(left + iconWidth, y + ((headerHeight - GetHeight(nameText)) / 2f)));

                y += headerHeight + TextGap;
                // The trend is right-aligned but pushed right of the price when they would
                // overlap. With left 5, price width 40, right 115 and trend width 30, trendX is 85
                // and max(47, 85) = 85; with trend width 80, trendX is 35 and the trend starts at
                // 47.
                float trendX = right - GetWidth(trendText);
                float priceMaximumRightEdge = Math.Max(left + GetWidth(priceText) + TextGap, trendX);
                AddTextTooltipTarget(targets, owner, priceTooltipText, priceText, new Vector2(left, y));
                AddTextTooltipTarget(targets, owner, trendTooltipText, trendText, new Vector2(priceMaximumRightEdge, y));

                // The row advances by the taller of price and trend.
                y += Math.Max(GetHeight(priceText), GetHeight(trendText)) + TextGap;
                AddTextTooltipTarget(targets, owner, stationTooltipText, stationText, new Vector2(left, y));

                y += GetHeight(stationText) + TextGap;
                AddTextTooltipTarget(targets, owner, profitTooltipText, profitText, new Vector2(left, y));
            }

            private static void AddTextTooltipTarget(ICollection<TooltipTarget> targets, object owner, string tooltipText, DisplayText text, Vector2 origin)
            {
                if (string.IsNullOrWhiteSpace(tooltipText) || text == null)
                {
                    return;
                }

                // The hit box matches the drawn text size but is never smaller than 1 by 1.
                RectangleF hitBounds = new RectangleF(origin.X, origin.Y, Math.Max(MinimumTextWidth, text.Metrics.Width), Math.Max(MinimumTextWidth, text.Metrics.Height));
                targets.Add(new TooltipTarget(owner, tooltipText, hitBounds, TooltipPlacement.Auto));
            }

            internal void Render(Display display, RectangleF bounds, EliteBrush fillBrushKey, EliteBrush borderBrushKey)
            {
                // Same empty-bounds rule as the tooltip targets, so cards without a slot size draw
                // nothing.
                if (display == null || snapshot == null || bounds.Width <= 0f || bounds.Height <= 0f)
                {
                    return;
                }

                // The clip is popped only after a successful push, so a failing push never pops an
                // outer clip.
                bool clipPushed = false;
                try
                {
                    // Clip to this exact card before drawing any text.
                    display.RenderTarget.PushAxisAlignedClip(new RawRectangleF(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom), AntialiasMode.PerPrimitive);
                    clipPushed = true;
                    Brush fillBrush = display.GetBrush(fillBrushKey);
                    Brush borderBrush = display.GetBrush(borderBrushKey);
                    Brush nameBrush = display.GetBrush(nameBrushKey);
                    Brush actionBrush = display.GetBrush(actionBrushKey);
                    Brush stationBrush = display.GetBrush(stationBrushKey);

                    // Fill and border are skipped when the display returns no brush or a disposed
                    // one; the text brushes are passed on unchecked.
                    if (fillBrush != null && !fillBrush.IsDisposed)
                    {
                        display.RenderTarget.FillRectangle(bounds, fillBrush);
                    }

                    if (borderBrush != null && !borderBrush.IsDisposed)
                    {
                        display.RenderTarget.DrawRectangle(bounds, borderBrush, BorderThickness);
                    }

                    float left = bounds.Left + CardPadding;
                    float right = bounds.Right - CardPadding;
                    float y = bounds.Top + CardPadding;
                    float headerHeight = GetCommodityHeaderHeight(demandIcon, supplyIcon, nameText);
                    DrawCommodityHeader(display, demandIcon, supplyIcon, nameText, new Vector2(left, y), nameBrush);

                    y += headerHeight + TextGap;
                    float trendX = right - GetWidth(trendText);
                    // Price, trend and profit share the action colour: yellow for Buy, orange
                    // otherwise.
                    DrawText(priceText, new Vector2(left, y), actionBrush);
                    float priceMaximumRightEdge = Math.Max(left + GetWidth(priceText) + TextGap, trendX);
                    DrawText(trendText, new Vector2(priceMaximumRightEdge, y), actionBrush);

                    y += Math.Max(GetHeight(priceText), GetHeight(trendText)) + TextGap;
                    DrawText(stationText, new Vector2(left, y), stationBrush);

                    y += GetHeight(stationText) + TextGap;
                    // Draws nothing when profitText is null.
                    DrawText(profitText, new Vector2(left, y), actionBrush);
                }
                finally
                {
                    if (clipPushed)
                    {
                        display.RenderTarget.PopAxisAlignedClip();
                    }
                }
            }

            /// <summary>
            /// Only the five text objects are disposed; the icons are left as they are.
            /// </summary>
            public void Dispose()
            {
                nameText?.Dispose();
                priceText?.Dispose();
                trendText?.Dispose();
                stationText?.Dispose();
                profitText?.Dispose();
            }

            /// <summary>
            /// Creates the trend text with the arrow glyph in FontAwesome and the value in the numeric font.
            /// </summary>
            private DisplayText CreateTrendText(Display display, MarketCommoditySnapshot value, float maximumWidth, out string tooltipText)
            {
                string originalText = FormatTrend(value);
                string text = FitTextToWidth(display, EliteFont.Sintony, FontSize.ExtraSmall, originalText, maximumWidth);
                tooltipText = DisplayTextFitting.GetTooltipTextIfTruncated(originalText, text);
                DisplayText trend = display.CreateTextNoWrap(EliteFont.Sintony, FontSize.ExtraSmall, text, float.MaxValue, float.MaxValue);

                // The default font stays when there is no layout or the fitted text is empty.
                if (trend.Layout == null || text.Length == 0)
                {
                    return trend;
                }

                // Keep the icon glyph and the commodity value as separate fonts.
                int iconLength = Math.Min(1, text.Length);
                trend.Layout.SetFontFamilyName("FontAwesome", new TextRange(0, iconLength));

                // Skipped when fitting cut the text down to the glyph and space or less.
                if (text.Length > iconLength + 1)
                {
                    int valueStart = iconLength + 1;
                    trend.Layout.SetFontFamilyName("Telegrama Render", new TextRange(valueStart, text.Length - valueStart));
                    trend.Layout.SetFontSize(12f, new TextRange(valueStart, text.Length - valueStart));
                }

                // Metrics must be recalculated after the font changes, because callers position
                // the trend by its width.
                trend.CalcMetrics();
                return trend;
            }

            private static EliteBrush GetActionBrush(MarketActionKind action)
            {
                switch (action)
                {
                    case MarketActionKind.Buy:
                        return EliteBrush.Yellow;
                    default:
                        return EliteBrush.Orange;
                }
            }

            private static void DrawText(DisplayText text, Vector2 origin, Brush brush)
            {
                text?.Draw(origin, brush);
            }

            private static float GetWidth(DisplayText text)
            {
                return text?.Metrics.Width ?? 0f;
            }

            private static float GetHeight(DisplayText text)
            {
                return text?.Metrics.Height ?? 0f;
            }

            private static float GetIconWidth(IconBitmap icon)
            {
                // A missing bitmap counts as zero width, so absent icons take no room.
                return icon.Bitmap == null ? 0f : icon.Size.Width;
            }

            private static float GetIconHeight(IconBitmap icon)
            {
                return icon.Bitmap == null ? 0f : icon.Size.Height;
            }

            /// <summary>
            /// Width of the icons plus the gap DrawCommodityIcon adds after each one: one 12-wide
            /// icon gives 12 + 2 = 14, two give 12 + 2 + 12 + 2 = 28, and none gives 0. This is how
            /// far the name is shifted right.
            /// </summary>
            private static float GetIconGroupWidth(IconBitmap demandIcon, IconBitmap supplyIcon)
            {
                float width = 0f;
                if (demandIcon.Bitmap != null)
                {
                    width += GetIconWidth(demandIcon);
                }

                if (supplyIcon.Bitmap != null)
                {
                    if (width > 0f)
                    {
                        width += TextGap;
                    }

                    width += GetIconWidth(supplyIcon);
                }

                return width > 0f ? width + TextGap : 0f;
            }

            private static float GetCommodityHeaderHeight(IconBitmap demandIcon, IconBitmap supplyIcon, DisplayText nameText)
            {
                // The header line is as tall as its tallest element, and the other elements are
                // centred on it.
                return Math.Max(GetHeight(nameText), Math.Max(GetIconHeight(demandIcon), GetIconHeight(supplyIcon)));
            }

            private static void DrawCommodityHeader(Display display, IconBitmap demandIcon, IconBitmap supplyIcon, DisplayText nameText, Vector2 origin, Brush brush)
            {
                float lineHeight = GetCommodityHeaderHeight(demandIcon, supplyIcon, nameText);
                float x = origin.X;
                DrawCommodityIcon(display, demandIcon, origin.Y, lineHeight, ref x);
                DrawCommodityIcon(display, supplyIcon, origin.Y, lineHeight, ref x);
                // By now DrawCommodityIcon has advanced x past each drawn icon.
                DrawText(nameText, new Vector2(x, origin.Y + ((lineHeight - GetHeight(nameText)) / 2f)), brush);
            }

            private static void DrawCommodityIcon(Display display, IconBitmap icon, float originY, float lineHeight, ref float x)
            {
                if (icon.Bitmap == null)
                {
                    return;
                }

                // Centred on the header line: an 8-high icon on a 14-high line sits 3 below the
                // top.
                display.DrawBitmap(icon.Bitmap, new RectangleF(x, originY + ((lineHeight - icon.Size.Height) / 2f), icon.Size.Width, icon.Size.Height), 1f, BitmapInterpolationMode.Linear);
                x += icon.Size.Width + TextGap;
            }

            private static IconBitmap GetMarketLevelIcon(Display display, bool demand, int activityBracket, int normalizedLevel)
            {
                // A missing icon table or icon type yields NULL, so the card shows the name
                // without an icon.
                if (display?.Icons == null)
                {
                    return IconBitmap.NULL;
                }

                IconType iconType = GetMarketLevelIconType(demand, activityBracket, normalizedLevel);
                Icon icon = display.Icons[iconType];
                // Extra-small size, in the shared market activity colour.
                return icon?.GetBitmap(IconSize.ExtraSmall, MarketActivityIconColor) ?? IconBitmap.NULL;
            }
        }
    }
}
