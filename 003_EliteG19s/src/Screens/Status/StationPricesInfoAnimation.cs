/*
 * Shows a station's market as two scrolling tickers: imports the station is buying (Demand > 0)
 * and exports it is selling (Supply > 0). The outer looping animation holds a single
 * CommodityTicker scene and feeds it new prices while the station stays the same. The ticker turns
 * each commodity list into CommodityPrice rows ranked against average prices from the memory
 * manager, and hands them to two TickerBand instances. Each band lays out and scrolls its rows
 * through StationCommodityTickerRenderer. The ticker draws a header above each band only while
 * that band has something to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDDBInfo.Models.Spansh;
using EliteG19s.Animations;
using EliteG19s.Fonts;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;

using TextAlignment = SharpDX.DirectWrite.TextAlignment;

namespace EliteG19s.Screens.Status
{
    internal class StationPricesInfoAnimation : LoopingAnimation
    {
        private readonly Station station;

        /// <summary>
        /// Reusable because the caller can push new prices through UpdatePrices instead of building
        /// a new animation for the same station.
        /// </summary>
        public StationPricesInfoAnimation(Display display, Station station) : base(display)
        {
            IsReusable = true;
            var ticker = new CommodityTicker(display, station);
            this.station = station;
            Scenes.Add(ticker);
        }

        /// <summary>
        /// A different station stops this animation, so the caller can replace it; the same station
        /// leaves it running.
        /// </summary>
        public bool CheckSameStation(Station station)
        {
            var same = this.station.Equals(station);
            if (!same)
                IsRunning = false;
            return same;
        }

        public void UpdatePrices(Station station)
        {
            // Prices for any other station are ignored; Scenes[0] is always the CommodityTicker
            // added in the constructor.
            if (this.station.Equals(station))
            {
                var scene = (CommodityTicker)Scenes[0];
                scene.SetCommodities(station.Market.Commodities.Where(c => c.Demand > 0), station.Market.Commodities.Where(c => c.Supply > 0));
            }
        }

        private class CommodityTicker : AnimationScene
        {
            private readonly TickerBand<CommodityPrice, StationCommodityTickerRenderer> importBand;
            private readonly TickerBand<CommodityPrice, StationCommodityTickerRenderer> exportBand;
            private readonly DisplayText importLayout;
            private readonly DisplayText exportLayout;
            /// <summary>
            /// Tick values per item handed to each band; imports get 20 seconds and exports 30, so
            /// the export band scrolls more slowly.
            /// </summary>
            private readonly long importItemDuration;
            private readonly long exportItemDuration;
            /// <summary>
            /// Set by the last SetCommodities call; RenderScene also checks the band's own
            /// HasItems, so a section stays drawn while old items are still scrolling.
            /// </summary>
            private bool hasImportItems;
            private bool hasExportItems;

            public CommodityTicker(Display display, Station station) : base(display)
            {
                importItemDuration = SecondsToTicks(20);
                exportItemDuration = SecondsToTicks(30);
                // Effectively endless, so the scene never finishes on its own.
                Duration = long.MaxValue;

                importBand = new TickerBand<CommodityPrice, StationCommodityTickerRenderer>(display, importItemDuration);
                exportBand = new TickerBand<CommodityPrice, StationCommodityTickerRenderer>(display, exportItemDuration);
                importLayout = display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, Properties.Resources.ImportCommodities + ":", float.MaxValue, float.MaxValue, TextAlignment.Leading);
                exportLayout = display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, Properties.Resources.ExportCommodities + ":", float.MaxValue, float.MaxValue, TextAlignment.Leading);

                SetCommodities(station.Market.Commodities.Where(c => c.Demand > 0), station.Market.Commodities.Where(c => c.Supply > 0));
            }

            /// <summary>
            /// Rebuilds both band queues from scratch; the two flags are reset first so an empty
            /// list hides its section on the next frame.
            /// </summary>
            public void SetCommodities(IEnumerable<Commodity> importCommodities, IEnumerable<Commodity> exportCommodities)
            {
                var importData = new List<CommodityPrice>();
                var exportData = new List<CommodityPrice>();

                hasImportItems = false;
                hasExportItems = false;

                var highestImport = CommodityTickerDataPolicy.NormalizeForImport(importCommodities);
                var highestExport = CommodityTickerDataPolicy.NormalizeForExport(exportCommodities);

                if (highestImport.Count > 0)
                {
                    // Imports are ranked by how far the station's sell price is above the average,
                    // best first. When no average is found, the station's own price is used, so
                    // the difference is 0. Example: 1,200 against an average of 1,000 gives +200
                    // and sorts ahead of +50.
                    List<CommodityPrice> buySortedImport =
                        highestImport
                        .Select(c => new { c, price = c.SellPrice })
                        .Select(a => new
                        {
                            a.c,
                            a.price,
                            avgPrice = CommodityTickerDataPolicy.ResolveAveragePrice(
                                name => Display.ScreenManager.MemoryManager.GetAverageSellPrice(name),
                                new[] { a.c.Symbol, a.c.Name }
                            ) ?? a.c.SellPrice
                        })
                        .Select(a => new { a.c, a.avgPrice, diff = a.price - a.avgPrice })
                        .OrderByDescending(a => a.diff)
                        .Select(a => new CommodityPrice(a.c.Name,
                            a.c.SellPrice, (int)Math.Round((double)a.avgPrice), null)
                            {Brush = EliteBrush.Orange})
                        .ToList();

                    // A blank lead entry with no name becomes a gap a quarter of the display wide
                    // before the first real item.
                    if (buySortedImport.Count > 0)
                    {
                        importData.Add(new CommodityPrice("", null, null, null) {Brush = EliteBrush.Orange});
                        importData.AddRange(buySortedImport);
                        hasImportItems = true;
                    }
                }

                if (highestExport.Count > 0)
                {
                    // Exports are ranked by buy price minus the average, lowest first, so the
                    // cheapest relative to the average leads. Only exports carry SupplyBracket,
                    // which adds a stock-level icon.
                    List<CommodityPrice> sellSortedExport =
                        highestExport
                        .Select(c => new { c, price = c.BuyPrice })
                        .Select(a => new
                        {
                            a.c,
                            a.price,
                            avgPrice = CommodityTickerDataPolicy.ResolveAveragePrice(
                                name => Display.ScreenManager.MemoryManager.GetAverageBuyPrice(name),
                                new[] { a.c.Symbol, a.c.Name }
                            ) ?? a.c.BuyPrice
                        })
                        .Select(a => new { a.c, a.avgPrice, diff = a.price - a.avgPrice })
                        .OrderBy(a => a.diff)
                        .Select(a => new CommodityPrice(a.c.Name,
                            a.c.BuyPrice, (int)Math.Round((double)a.avgPrice),
                            a.c.SupplyBracket)
                        {
                            Brush = EliteBrush.Yellow
                        })
                        .ToList();

                    if (sellSortedExport.Count > 0)
                    {
                        exportData.Add(new CommodityPrice("", null, null, null) {Brush = EliteBrush.Yellow});
                        exportData.AddRange(sellSortedExport);
                        hasExportItems = true;
                    }
                }

                // Calbelia colour displays replace the queue and also flush it; other displays
                // only replace the queue.
                if (Display is CalbeliaColorDisplay)
                {
                    importBand.ReplaceDataQueueAndFlush(importData);
                    exportBand.ReplaceDataQueueAndFlush(exportData);
                }
                else
                {
                    importBand.ReplaceDataQueue(importData);
                    exportBand.ReplaceDataQueue(exportData);
                }
            }

            /// <summary>
            /// Stacks the optional import and export sections from the given position and returns
            /// the position below the last one drawn, so a caller can place whatever comes next.
            /// </summary>
            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                // Non-Calbelia displays get a 4-pixel top offset.
                if (Display is not CalbeliaDisplay)
                    vector.Y += 4;
                // Import section header and band
                if (hasImportItems || importBand.HasItems)
                {
                    importLayout.Draw(vector, Display.GetBrush(EliteBrush.Orange));
                    vector.Y += importLayout.Metrics.Height;
                    // Each band is drawn at the current height across the full display width. The
                    // fixed steps after it (29 below imports, 25 below exports) reserve room for
                    // the band's row.
                    importBand.Render(vector.Y, Display.Width, ticksInScene);
                    vector.Y += 29;
                }

                // Export section header and band
                if (hasExportItems || exportBand.HasItems)
                {
                    exportLayout.Draw(vector, Display.GetBrush(EliteBrush.Yellow));
                    vector.Y += exportLayout.Metrics.Height;
                    exportBand.Render(vector.Y, Display.Width, ticksInScene);
                    vector.Y += 25;
                }

                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    importLayout?.Dispose();
                    exportLayout?.Dispose();
                    importBand.Dispose();
                    exportBand.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        private class CommodityPrice
        {
            /// <summary>
            /// Null arguments are used for the blank gap entry. Missing prices count as 0 in the
            /// difference, so that entry gets Trend 1.
            /// </summary>
            public CommodityPrice(string name, int? price, int? avgPrice, int? stockBracket)
            {
                Name = name;
                // Grouped with the invariant culture, so 12345 always reads "12,345" whatever the
                // system locale.
                Price = price?.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
                AveragePrice = avgPrice?.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

                var priceDiff = (price ?? 0) - (avgPrice ?? 0);
                PriceDiff = priceDiff.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
                // Maps the sign of price minus average onto 0, 1 or 2, the index into the
                // renderer's arrow table. Example: 1,200 - 1,000 = +200 gives 2 (up), and equal
                // prices give 1 (right).
                Trend = Math.Sign(priceDiff) + 1;
                StockBracket = stockBracket;
            }

            public string Name { get; set; }
            public int Trend { get; set; }
            public string Price { get; set; }
            public string AveragePrice { get; set; }
            public string PriceDiff { get; set; }
            public int? StockBracket { get; set; }
            public EliteBrush Brush { get; set; }
        }

        private class StationCommodityTickerRenderer : TickerRenderer<CommodityPrice>
        {
            private const float Margin = 10;

            /// <summary>
            /// Indexed by CommodityPrice.Trend: down for below average, right for equal, up for
            /// above.
            /// </summary>
            private static readonly FontAwesome[] arrows = [FontAwesome.arrow_down, FontAwesome.arrow_right, FontAwesome.arrow_up];

            private static readonly FontAwesome[] brackets =
            [
                FontAwesome.hourglass_o,
                FontAwesome.hourglass_3,
                FontAwesome.hourglass_2,
                FontAwesome.hourglass
            ];

            private IconBitmap iconBitmap = IconBitmap.NULL;
            private DisplayText layout;
            private EliteBrush brushKey;
            private bool isEmpty;

            /// <summary>
            /// A renderer can be initialised again for a new item, so the previous layout is
            /// disposed and the icon cleared before anything is built. Width is set here because
            /// the band needs it to space items.
            /// </summary>
            public override void Initialize(Display display, CommodityPrice commodity)
            {
                base.Initialize(display, commodity);

                layout?.Dispose();
                layout = null;
                iconBitmap = IconBitmap.NULL;

                brushKey = commodity.Brush;
                isEmpty = string.IsNullOrEmpty(commodity.Name);

                if (!isEmpty)
                {
                    var arrow = (char)arrows[commodity.Trend];
                    // When the price equals the average, the arrow and difference are left out of
                    // the text.
                    var text = commodity.Trend == 1
                        ? $"{commodity.Name} {commodity.Price}cr"
                        : $"{commodity.Name} {commodity.Price}cr {arrow} {commodity.PriceDiff}";

                    if (commodity.StockBracket.HasValue)
                    {
                        // Brackets 0 to 2 map to their own icon; any other value, including
                        // negative ones, shows the highest stock level.
                        var iconType = commodity.StockBracket.Value switch
                        {
                            0 => IconType.StockLevel0,
                            1 => IconType.StockLevel1,
                            2 => IconType.StockLevel2,
                            _ => IconType.StockLevel3
                        };

                        iconBitmap = display.Icons[iconType].GetBitmap(IconSize.ExtraSmall, IconColor.Orange);
                    }

                    layout = display.CreateText(EliteFont.Sintony, FontSize.Medium, text, false);

                    // Offsets follow the text format. For "Gold 9,401cr ↑ 512", the first range
                    // starts at 5 and covers "9,401" (the price, not the name). The arrow sits 3
                    // characters after it, past "cr ", at 13. The difference starts one character
                    // after the arrow, at 15.
                    var commodityRange = new TextRange(commodity.Name.Length + 1, commodity.Price.Length);
                    var arrowRange = new TextRange(commodityRange.StartPosition + commodityRange.Length + 3, 1);
                    var diffRange = new TextRange(arrowRange.StartPosition + arrowRange.Length + 1, commodity.PriceDiff.Length);

                    layout.Layout.SetFontFamilyName("FontAwesome", arrowRange);
                    layout.Layout.SetFontSize(12, arrowRange);

                    layout.Layout.SetFontFamilyName("Telegrama Render", commodityRange);
                    layout.Layout.SetFontSize(14, commodityRange);

                    if (commodity.Trend != 1)
                    {
                        layout.Layout.SetFontFamilyName("Telegrama Render", diffRange);
                        layout.Layout.SetFontSize(12, diffRange);
                    }

                    // Metrics are measured only after all the per-range font changes, because
                    // those changes alter the width.
                    layout.CalcMetrics();

                    // The icon adds its own width plus a 4-pixel gap. Margin is counted on both
                    // sides, so neighbouring items do not touch.
                    var iconWidth = iconBitmap != IconBitmap.NULL ? iconBitmap.Size.Width + 4 : 0;
                    Width = layout.Metrics.Width + Margin * 2 + iconWidth;
                }
                else
                {
                    Width = 0.25f * display.Width;
                }
            }

            /// <summary>
            /// Moves the item linearly from StartX to TargetEndX over Duration, using the ticks
            /// since its start. Hidden items return 0.
            /// </summary>
            public override float Render(float y, long currentTicks)
            {
                if (!IsVisible)
                    return default;

                var elapsedTicks = currentTicks - StartTick;
                var vectorX = EasingFunctions.LinearTween(elapsedTicks, StartX, TargetEndX, Duration);

                if (!isEmpty)
                {
                    var contentX = vectorX;

                    if (iconBitmap != IconBitmap.NULL)
                    {
                        RectangleF iconRect = new(vectorX, y, iconBitmap.Size.Width, iconBitmap.Size.Height);
                        Display.DrawBitmap(iconBitmap.Bitmap, iconRect, 1, BitmapInterpolationMode.Linear);
                        // The text is shifted right by the same icon width plus 4-pixel gap that
                        // Initialize counted into Width.
                        contentX += iconBitmap.Size.Width + 4;
                    }

                    layout.Draw(new Vector2(contentX, y), Display.GetBrush(brushKey));
                }

                // Hidden once its right edge has passed the left edge of the display.
                if (vectorX + Width < 0)
                    IsVisible = false;

                // Returns the x just past this item's right edge plus one margin.
                return vectorX + Width + Margin;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    layout?.Dispose();

                base.Dispose(disposing);
            }
        }
    }
}
