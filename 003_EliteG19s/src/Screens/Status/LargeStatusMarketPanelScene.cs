using System;
using System.Collections.Generic;
using EliteG19s.Animations;
using EliteG19s.Properties;
using SharpDX;

namespace EliteG19s.Screens.Status
{
    /// <summary>
    /// Bottom panel of the large status screen: pages (cargo to sell, best sell, best buy) of
    /// commodity cards, switched with the navigation dots. A scene built from a previous one keeps
    /// its page where that page still exists.
    /// </summary>
    internal sealed class LargeStatusMarketPanelScene : PaginatedAnimationScene<MarketPage>
    {
        private readonly LargeStatusMarketPanelState state;
        private float contentTop = float.NaN;

        internal LargeStatusMarketPanelScene(Display display, LargeStatusMarketPanelState state, LargeStatusMarketPanelScene previousScene = null)
            : base(
                display,
                (state ?? LargeStatusMarketPanelState.Empty).AvailablePages,
                previousScene?.SelectedPage ?? state?.SelectedPage,
                LargeStatusMarketPanelState.PreserveSelection,
                LargeStatusMarketPanelNavigation.Adapter,
                LargeStatusMarketPanelNavigation.Style,
                page => CreatePageScene(display, state ?? LargeStatusMarketPanelState.Empty, page, CreateGeometry(GetInitialBounds(display, previousScene), previousScene?.contentTop ?? float.NaN)),
                GetInitialBounds(display, previousScene))
        {
            this.state = state ?? LargeStatusMarketPanelState.Empty;
            contentTop = previousScene?.contentTop ?? float.NaN;
            SetPageFactory(page => CreatePageScene(Display, this.state, page, CreateGeometry(PanelBounds, contentTop)));
        }

        /// <summary>The state with the page currently shown.</summary>
        internal LargeStatusMarketPanelState State => state.WithSelection(SelectedPage);

        internal static string GetPageTitle(MarketPage page, LargeStatusMarketPanelState state)
        {
            string title = page.Kind switch
            {
                MarketPageKind.CargoSell => Resources.LargeStatus_MarketCargoSellingTitle,
                MarketPageKind.TopSell => Resources.LargeStatus_MarketSellingTitle,
                _ => Resources.LargeStatus_MarketBuyingTitle,
            };
            string context = state?.ContextKind switch
            {
                MarketContextKind.Station when !string.IsNullOrWhiteSpace(state.StationName) => string.Format(Resources.LargeStatus_MarketStationContext, state.StationName),
                MarketContextKind.System when !string.IsNullOrWhiteSpace(state.SystemName) => string.Format(Resources.LargeStatus_MarketSystemContext, state.SystemName),
                _ => null,
            };
            return context == null ? title : title + " " + context;
        }

        /// <summary>New bounds change the card grid, so the shown page is rebuilt.</summary>
        internal override void SetPanelBounds(RectangleF bounds)
        {
            bool changed = bounds != PanelBounds;
            base.SetPanelBounds(bounds);
            if (changed)
            {
                ReplacePages(NavigationPages, SelectedPage);
            }
        }

        /// <summary>The cards start below the card header, which is known once the content origin is set.</summary>
        internal override void SetContentOrigin(Vector2 origin)
        {
            base.SetContentOrigin(origin);
            if (origin.Y != contentTop)
            {
                contentTop = origin.Y;
                ReplacePages(NavigationPages, SelectedPage);
            }
        }

        private static RectangleF GetInitialBounds(Display display, LargeStatusMarketPanelScene previousScene) =>
            previousScene?.PanelBounds ?? new RectangleF(0f, (display?.Height ?? 0) * 0.6f, display?.Width ?? 0, (display?.Height ?? 0) * 0.4f);

        private static MarketGridGeometry CreateGeometry(RectangleF panel, float top)
        {
            var style = LargeStatusMarketPanelNavigation.Style;
            float cardTop = (float.IsNaN(top) ? panel.Top : top) + style.ContentTopOffset;
            float bottom = panel.Bottom - LargeStatusRightPanelNavigation.NavigationHitClearance;
            return new MarketGridGeometry(panel, new RectangleF(
                panel.Left + style.ContentPadding,
                cardTop,
                Math.Max(0f, panel.Width - 2 * style.ContentPadding),
                Math.Max(0f, bottom - cardTop)));
        }

        private static AnimationScene CreatePageScene(Display display, LargeStatusMarketPanelState state, MarketPage page, MarketGridGeometry geometry)
        {
            IReadOnlyList<MarketCommoditySnapshot> opportunities = page.Kind switch
            {
                MarketPageKind.CargoSell => state.CargoOpportunities,
                MarketPageKind.TopSell => state.SellOpportunities,
                _ => state.BuyOpportunities,
            };
            return new MarketCommodityGridPageScene(display, page, opportunities, geometry);
        }
    }
}
