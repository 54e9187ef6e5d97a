/*
 * Drives a looping market ticker for a star system with two scrolling bands. The import band lists
 * commodities that stations demand, priced at their sell price, in orange; the export band lists
 * commodities they supply, priced at their buy price, in yellow. LoadPrices gathers every
 * station's market rows, filters and de-duplicates them through CommodityTickerDataPolicy, and
 * hands both lists to the single CommodityTicker scene. That scene turns each row into a
 * CommodityPrice with formatted price, remembered average and trend, sorts the rows and replaces
 * each band's queue. A CommodityTickerRenderer draws each queued item, and a blank leading item
 * becomes a quarter-screen gap.
 */
using EDDBInfo.Models.Spansh;
using EliteG19s.Animations;
using EliteG19s.Fonts;
using EliteG19s.Memories;
using System.Globalization;
using System.Linq;
using EliteG19s.Properties;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using EliteG19s.Utilities;

namespace EliteG19s.Screens.Status;

public class CommodityPriceAnimation : LoopingAnimation
{
    /// <summary>
    /// The ticker is the only scene added, which LoadPrices relies on when it casts Scenes[0].
    /// </summary>
    public CommodityPriceAnimation(Display display) : base(display)
    {
        CommodityTicker commodityTicker = new(display);
        Scenes.Add(commodityTicker);
    }

    public void LoadPrices(StarSystem system)
    {
        // A null system gives an empty station list, so both bands receive empty data.
        IEnumerable<Station> stations = system?.GetAllStations() ?? [];
        // Stations lacking a market or a commodity list are skipped. Rows from the rest are
        // flattened into one list, so a commodity traded at several stations appears several times
        // until the policy keeps one row per commodity.
        List<Commodity> commodities = [.. stations
            .Where((station) => station?.Market?.Commodities != null)
            .SelectMany((station) => station.Market.Commodities)];
        CommodityTicker commoditiesTicker = (CommodityTicker)Scenes[0];
        commoditiesTicker.SetCommodities(
            CommodityTickerDataPolicy.NormalizeForImport(commodities),
            CommodityTickerDataPolicy.NormalizeForExport(commodities));
    }

    /// <summary>
    /// Owns the import and export bands and their headings; SetCommodities replaces all band data
    /// at once and RenderScene draws it.
    /// </summary>
    private class CommodityTicker : AnimationScene
    {
        private readonly TickerBand<CommodityPrice, CommodityTickerRenderer> importBand;
        private readonly TickerBand<CommodityPrice, CommodityTickerRenderer> exportBand;
        private readonly DisplayText importLayout;
        private readonly DisplayText exportLayout;
        /// <summary>
        /// Item durations passed to each band: 20 seconds per import item and 30 seconds per export
        /// item.
        /// </summary>
        private readonly long importItemDuration = SecondsToTicks(20);
        private readonly long exportItemDuration = SecondsToTicks(30);

        public CommodityTicker(Display display) : base(display)
        {
            importBand = new TickerBand<CommodityPrice, CommodityTickerRenderer>(display, importItemDuration);
            exportBand = new TickerBand<CommodityPrice, CommodityTickerRenderer>(display, exportItemDuration);
            // Duration is set to the largest possible value, so no finite tick count reaches it.
            Duration = long.MaxValue;

            // Heading layouts are created once with unbounded size and leading alignment, reused
            // every frame, and released in Dispose.
            importLayout = display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, Resources.ImportCommodities + ":", float.MaxValue, float.MaxValue, TextAlignment.Leading);
            exportLayout = display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, Resources.ExportCommodities + ":", float.MaxValue, float.MaxValue, TextAlignment.Leading);
        }

        /// <summary>
        /// Rebuilds both band queues on every call. The inputs are normalized again; this leaves
        /// lists already normalized by LoadPrices unchanged and gives direct callers the same
        /// demand/supply filter and de-duplication.
        /// </summary>
        public void SetCommodities(
            IEnumerable<Commodity> importCommodities,
            IEnumerable<Commodity> exportCommodities)
        {
            List<CommodityPrice> importData = [];
            List<CommodityPrice> exportData = [];
            Memory memory = Display.ScreenManager.MemoryManager.Memory;
            IReadOnlyList<Commodity> normalizedImports = CommodityTickerDataPolicy.NormalizeForImport(importCommodities);
            IReadOnlyList<Commodity> normalizedExports = CommodityTickerDataPolicy.NormalizeForExport(exportCommodities);

            // An empty import list leaves importData empty, without even the leading spacer.
            if (normalizedImports.Count > 0)
            {
                // The average comes from remembered sell prices, looked up by symbol and then by
                // name. With no positive result the row's own price is used, so the difference is
                // zero and the trend flat. A zero average gives a quotient of 1 instead of
                // dividing by zero. Rows with cargo in the hold come first, then rows with the
                // higher integer quotient of price over average.
                List<CommodityPrice> sellCommodities = normalizedImports
                    .Select((c) => new { c, price = c.SellPrice })
                    .Select((a) => new { a.c, a.price, avgPrice = CommodityTickerDataPolicy.ResolveAveragePrice(
                        (name) => Display.ScreenManager.MemoryManager.GetAverageSellPrice(name),
                        a.c.Symbol,
                        a.c.Name) ?? a.c.SellPrice }).Select((a) => new { a.c, a.price, a.avgPrice, perc = a.avgPrice == 0 ? 1 : (a.price / a.avgPrice) })
                    .Select((a) => new { a.c, a.price, a.avgPrice, a.perc, cargo = Math.Sign(memory?.GetCargoCount(a.c.Name) ?? 0) })
                    .OrderByDescending((a) => a.cargo)
                    .ThenByDescending((a) => a.perc)
                    .Select((a) => new CommodityPrice(a.c.Name, a.price, (int)Math.Round((double)a.avgPrice))
                    {
                        Brush = EliteBrush.Orange
                    }).ToList();

                // A nameless item leads the queue; the renderer draws it as an empty gap a quarter
                // of the display wide.
                importData.Add(new CommodityPrice() { Brush = EliteBrush.Orange });
                importData.AddRange(sellCommodities);   
            }

            if (normalizedExports.Count > 0)
            {
                // Export rows use buy prices with the same symbol-then-name average lookup and
                // fallback. They are sorted ascending by average over price, or 0 when the average
                // is 0. Each row carries its supply bracket so the renderer can show a stock-level
                // icon.
                List<CommodityPrice> buyCommodities = normalizedExports
                    .Select((c) => new { c, price = c.BuyPrice })
                    .Select((a) => new { a.c, a.price, avgPrice = CommodityTickerDataPolicy.ResolveAveragePrice(
                        (name) => Display.ScreenManager.MemoryManager.GetAverageBuyPrice(name),
                        a.c.Symbol,
                        a.c.Name) ?? a.c.BuyPrice }).Select((a) => new { a.c, a.price, a.avgPrice, perc = a.avgPrice == 0 ? 0 : a.avgPrice / a.price })
                    .OrderBy((a) => a.perc)
                    .Select((a) => new CommodityPrice(a.c.Name, a.price, (int)Math.Round((double)a.avgPrice), a.c.SupplyBracket)
                    {
                        Brush = EliteBrush.Yellow
                    }).ToList();

                exportData.Add(new CommodityPrice() { Brush = EliteBrush.Yellow });
                exportData.AddRange(buyCommodities);
            }

            // Colour Calbelia displays use the flushing replacement on both bands; other displays
            // only swap the queue.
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
        /// Stacks the heading and band for imports, then for exports, skipping a band without
        /// items. vector.Y moves down by what each part uses, and the advanced vector is returned.
        /// </summary>
        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            // Non-Calbelia displays get a small top margin.
            if (Display is not CalbeliaDisplay)
            {
                vector.Y += 4.0f;
            }

            if (importBand.HasItems)
            {
                importLayout.Draw(vector, Display.GetBrush(EliteBrush.Orange), DrawTextOptions.None);
                // The band starts right under the heading, at the heading's measured height.
                vector.Y += importLayout.Metrics.Height;

                importBand.Render(vector.Y, Display.Width, ticksInScene);
                // The import band takes a fixed 29 units before the export heading; the export
                // band advances by 25.
                vector.Y += 29;
            }

            if (exportBand.HasItems)
            {
                exportLayout.Draw(vector, Display.GetBrush(EliteBrush.Yellow), DrawTextOptions.None);
                vector.Y += exportLayout.Metrics.Height;

                exportBand.Render(vector.Y, Display.Width, ticksInScene);
                vector.Y += 25;
            }

            return vector;
        }

        /// <summary>
        /// On explicit disposal, releases the two heading layouts and both bands, then lets the
        /// base scene clean up.
        /// </summary>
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

    /// <summary>
    /// One ticker entry: display-ready strings, a Trend of 0, 1 or 2, and the brush to draw with.
    /// An entry with no name is the spacer.
    /// </summary>
    private class CommodityPrice
    {
        public string Name { get; set; }
        public int Trend { get; set; }
        public string Price { get; set; }
        public string AveragePrice { get; set; }
        public string PriceDiff { get; set; }
        public int? StockBracket { get; set; }
        public EliteBrush Brush { get; set; }

        public CommodityPrice()
        {
        }

        public CommodityPrice(string name, int? price, int? avgPrice, int? stockBracket = null)
        {
            Name = name;
            // Prices are grouped with commas whatever the system culture, e.g. 1234567 becomes
            // "1,234,567"; a null price stays null.
            Price = price?.ToString("#,0", CultureInfo.InvariantCulture);
            AveragePrice = avgPrice?.ToString("#,0", CultureInfo.InvariantCulture);

            // Missing values count as zero. Example: price 950 and average 1,000 give -50, so
            // PriceDiff is "-50" and Trend is 0, which selects the down arrow.
            var priceDiff = (price ?? 0) - (avgPrice ?? 0);

            PriceDiff = priceDiff.ToString("#,0", CultureInfo.InvariantCulture);

            // Maps the sign of the difference to 0 (below average), 1 (equal) or 2 (above),
            // matching the renderer's arrow indexes.
            this.Trend = Math.Sign(priceDiff) + 1;

            if (string.IsNullOrEmpty(Name))
            {
                // The spacer is always flat, so it never asks for an arrow.
                this.Trend = 1;
            }

            StockBracket = stockBracket;
        }
    }

    /// <summary>
    /// Lays out and draws one CommodityPrice as it slides across the band: an optional stock icon,
    /// then name and price, and for a non-flat trend an arrow and the difference.
    /// </summary>
    private class CommodityTickerRenderer : TickerRenderer<CommodityPrice>
    {
        public const float Margin = 10.0f;

        /// <summary>
        /// Indexed by Trend: 0 down, 1 right, 2 up.
        /// </summary>
        private static readonly FontAwesome[] arrows = [FontAwesome.arrow_down, FontAwesome.arrow_right, FontAwesome.arrow_up];
        private DisplayText layout;
        private EliteBrush brush;
        private bool isEmpty;
        /// <summary>
        /// IconBitmap.NULL means no icon; both Initialize and Render compare against it.
        /// </summary>
        private IconBitmap iconBitmap = IconBitmap.NULL;

        public CommodityTickerRenderer() { }

        /// <summary>
        /// Safe to call again on the same renderer: the previous layout is disposed, and icon and
        /// brush are reset before the new entry is read.
        /// </summary>
        public override void Initialize(Display display, CommodityPrice commodity)
        {
            base.Initialize(display, commodity);

            this.layout?.Dispose();
            this.layout = null;
            this.iconBitmap = IconBitmap.NULL;
            this.brush = commodity.Brush;

            this.isEmpty = string.IsNullOrEmpty(commodity.Name);

            if (!this.isEmpty)
            {
                // A Trend outside 0 to 2 falls back to the right arrow.
                char arrow = commodity.Trend >= 0 && commodity.Trend < arrows.Length ? (char)arrows[commodity.Trend] : (char)arrows[1];

                // A flat trend omits the arrow and the difference, and the range styling below
                // differs for the two shapes.
                string text = commodity.Trend == 1 ? $"{commodity.Name} {commodity.Price}cr" : $"{commodity.Name} {commodity.Price}cr {arrow} {commodity.PriceDiff}";
                TextRange priceRange = default;

                if (commodity.StockBracket != null)
                {
                    // Brackets 0 to 2 map to their own icon; every other value, including
                    // negatives, uses StockLevel3.
                    var iconType = commodity.StockBracket.Value switch
                    {
                        0 => IconType.StockLevel0,
                        1 => IconType.StockLevel1,
                        2 => IconType.StockLevel2,
                        _ => IconType.StockLevel3,
                    };
                    iconBitmap = display.Icons[iconType].GetBitmap(IconSize.ExtraSmall, IconColor.Orange);
                }

                this.layout = display.CreateText(EliteFont.Sintony, FontSize.Medium, text, false);
                // The price follows the name and one space. For "Gold 9,500cr ↓ -120" the name is
                // 4 characters long, so the price range starts at 5 with length 5.
                priceRange = new TextRange(commodity.Name.Length + 1, commodity.Price.Length);

                if (commodity.Trend != 1)
                {
                    // The arrow sits 3 characters past the price, after "cr" and a space, and the
                    // difference 1 past the arrow. In the example that puts the arrow at 13 and
                    // the difference at 15, 4 long. These offsets must change if the text format
                    // above changes.
                    TextRange arrowRange = new(priceRange.StartPosition + priceRange.Length + 3, 1);
                    TextRange percentRange = new(arrowRange.StartPosition + arrowRange.Length + 1, commodity.PriceDiff.Length);

                    this.layout.Layout.SetFontFamilyName("FontAwesome", arrowRange);
                    this.layout.Layout.SetFontSize(12.0f, arrowRange);

                    this.layout.Layout.SetFontFamilyName("Telegrama Render", priceRange);
                    this.layout.Layout.SetFontSize(14.0f, priceRange);

                    this.layout.Layout.SetFontFamilyName("Telegrama Render", percentRange);
                    this.layout.Layout.SetFontSize(12.0f, percentRange);
                }
                else
                {
                    this.layout.Layout.SetFontFamilyName("Telegrama Render", priceRange);
                    this.layout.Layout.SetFontSize(14.0f, priceRange);
                }

                // Metrics are recalculated after the font changes so the width and height below
                // match the styled text.
                this.layout.CalcMetrics();

                var iconWidth = iconBitmap != IconBitmap.NULL ? iconBitmap.Size.Width + 4 : 0;

                // Width adds 20 to the text width, plus the icon and its 4-unit gap when an icon
                // is present; height is the taller of text and icon.
                this.Width = this.layout.Metrics.Width + 20 + iconWidth;
                this.Height = System.Math.Max(this.layout.Metrics.Height, iconBitmap != IconBitmap.NULL ? iconBitmap.Size.Height : 0);                
            }
            else
            {
                // A spacer takes a quarter of the display width and no height, and Render draws
                // nothing for it.
                this.Width = 0.25f * display.Width;
                this.Height = 0;
            }
        }

        public override float Render(float y, long ticks)
        {
            // Ticks become relative to this item's start, and x moves linearly from StartX to
            // TargetEndX over Duration.
            ticks -= this.StartTick;
            float targetEnd = this.TargetEndX;
            float x = EasingFunctions.LinearTween(ticks, this.StartX, targetEnd, this.Duration);

            // Once the item and its margin lie wholly left of x = 0, it is marked invisible and 0
            // is returned.
            if ((x + this.Width + CommodityTickerRenderer.Margin) < 0)
            {
                this.IsVisible = false;
                return 0;
            }

            if (!isEmpty)
            {
                var actualX = x;
                float offset = 0;

                // Maybe render icon
                if (iconBitmap != IconBitmap.NULL)
                {
                    var rect = new SharpDX.RectangleF(x, y, iconBitmap.Size.Width, iconBitmap.Size.Height);
                    Display.DrawBitmap(iconBitmap.Bitmap, rect, 1f, SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
                    offset = iconBitmap.Size.Width + 4;
                    // Text is pushed right by the icon width plus the same 4-unit gap counted into
                    // Width.
                    actualX = offset + x;
                }

                // Draw main text.
                this.layout.Draw(new Vector2(actualX, y), Display.GetBrush(this.brush), DrawTextOptions.None);
            }

            // Returns the item's right edge including its trailing margin.
            return x + this.Width + CommodityTickerRenderer.Margin;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Free any other managed objects here.
                layout?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
