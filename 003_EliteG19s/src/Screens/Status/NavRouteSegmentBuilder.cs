/*
 * Turns a route analysis into a row of separately laid-out, coloured text pieces. These are a bold
 * status lead-in, the start system, each numbered jump with its fuel percentage, yellow arrow
 * glyphs between them, and an optional refuel or scoop hint. All text layout and brush creation
 * runs inside display.ExecuteSynchronized. The local AddSegment appends to six parallel lists of
 * NavRouteSegments together, so index i in each list describes the same segment. The summed padded
 * width is stored at the end.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using EliteG19s.Utilities;

namespace EliteG19s.Screens.Status
{
    /// <summary>
    /// Builds styled DisplayText segments from a NavRouteAnalysis so the footer ticker
    /// can render the route with colored star names and yellow arrow separators.
    /// All DirectWrite/SharpDX layout work must be dispatched onto the display's render thread.
    /// </summary>
    public static class NavRouteSegmentBuilder
    {
        private const string arrow = "\uF178"; // FontAwesome arrow-right (U+F178)

        public static NavRouteSegments Build(Display display, NavRouteAnalysis analysis)
        {
            var result = new NavRouteSegments();

            // Null analyses and missing or empty leg lists return an empty result with TotalWidth
            // 0, and nothing is dispatched to the display.
            if (analysis == null || analysis.LegDetails == null || analysis.LegDetails.Count == 0)
                return result;

            display.ExecuteSynchronized(() =>
            {
                // Percentages are taken against the tank capacity. When the capacity is not
                // positive, fuel available is used instead.
                double totalCapacity = analysis.TotalFuelCapacity > 0 ? analysis.TotalFuelCapacity : analysis.TotalFuelAvailable;

                // Preamble (ticker lead-in, bold, yellow) and separator
                AddSegment(analysis.GetTickerStatusText(), EliteFont.Sintony, FontSize.Small, EliteColors.Yellow, makeBold: true, padRight: 8f);
                AddSegment(" — ", EliteFont.Sintony, FontSize.Small, EliteColors.Orange, padRight: 4f);
                AddSegment("Route:", EliteFont.Sintony, FontSize.Small, EliteColors.Orange, padRight: 6f);

                // Start system: starting fuel for leg 0
                if (analysis.StartSystem != null)
                {
                    string startName = analysis.StartSystem.Name;
                    if (analysis.LegDetails.Count > 0)
                    {
                        // Example: FuelBefore 16 with a capacity of 32 gives 50%, shown in blue as
                        // "[50%]". Below 5% it turns red, and below 1% dark red.
                        double startFuelPct = analysis.LegDetails[0].FuelBefore / totalCapacity * 100;
                        Vector4 startColorVec = startFuelPct < 1 ? EliteColors.DarkRed
                            : startFuelPct < 5 ? EliteColors.Red
                            : EliteColors.Blue;
                        // Systems are matched by name. The preferred refuel system replaces the
                        // fuel colour with bold light blue.
                        bool isPreferredStart = analysis.PreferredRefuelSystem != null &&
                            analysis.PreferredRefuelSystem.Name == analysis.StartSystem.Name;
                        Vector4 startVec = isPreferredStart ? EliteColors.LightBlue : startColorVec;
                        AddSegment(startName, EliteFont.Sintony, FontSize.Small, startVec, makeBold: isPreferredStart);
                        AddSegment($" [{startFuelPct:F0}%]", EliteFont.Sintony, FontSize.Small, startVec);
                    }
                    else
                    {
                        AddSegment(startName, EliteFont.Sintony, FontSize.Small, EliteColors.Blue);
                    }

                    // The arrow gets 4 px of padding on each side and is shifted 2 px down through
                    // yOffset. isArrowSeg flags it as an arrow in the IsArrow list.
                    AddSegment(" " + arrow + " ", EliteFont.FontAwesome, FontSize.Small, EliteColors.Yellow, isArrowSeg: true, padLeft: 4f, padRight: 4f, yOffset: 2f);
                }

                // Each leg: system name + arrow (no trailing arrow)
                for (int i = 0; i < analysis.LegDetails.Count; i++)
                {
                    var leg = analysis.LegDetails[i];
                    // A leg's colour reflects the fuel left after the jump, using different
                    // colours from the start system: below 1% red, below 5% yellow, otherwise
                    // blue. For example, 1.2 of 32 is 3.75%, which is yellow and printed as "[4%]"
                    // by F0 rounding.
                    double fuelAfterPct = (leg.FuelAfter / totalCapacity) * 100;

                    Vector4 colorVec;
                    if (fuelAfterPct < 1)
                        colorVec = EliteColors.Red;
                    else if (fuelAfterPct < 5)
                        colorVec = EliteColors.Yellow;
                    else
                        colorVec = EliteColors.Blue;

                    bool isPreferredSystem = analysis.PreferredRefuelSystem != null &&
                        analysis.PreferredRefuelSystem.Name == leg.ToSystem;
                    Vector4 legVec = isPreferredSystem ? EliteColors.LightBlue : colorVec;

                    // Legs are numbered from 1 and labelled with their destination system.
                    AddSegment($"{i + 1}. {leg.ToSystem}", EliteFont.Sintony, FontSize.Small, legVec, makeBold: isPreferredSystem);
                    AddSegment($" [{fuelAfterPct:F0}%]", EliteFont.Sintony, FontSize.Small, legVec);

                    // Arrows go only between legs, so none follows the last one.
                    if (i < analysis.LegDetails.Count - 1)
                    {
                        AddSegment(" " + arrow + " ", EliteFont.FontAwesome, FontSize.Small, EliteColors.Yellow, isArrowSeg: true, padLeft: 4f, padRight: 4f, yOffset: 2f);
                    }
                }

                // Suffix: refuel info
                if (!analysis.EnoughFuelForRoute)
                {
                    if (!string.IsNullOrEmpty(analysis.PreferredRefuelStation))
                    {
                        AddSegment(" — Refuel at station " + analysis.PreferredRefuelStation, EliteFont.Sintony, FontSize.Small, EliteColors.LightBlue);
                        if (analysis.PreferredRefuelSystem != null)
                        {
                            AddSegment(" in", EliteFont.Sintony, FontSize.Small, EliteColors.LightBlue, padRight: 4f);
                            AddSegment(analysis.PreferredRefuelSystem.Name, EliteFont.Sintony, FontSize.Small, EliteColors.LightBlue, makeBold: true);
                        }
                    }
                    else if (display.ScreenManager.StatusManager.HasFuelScoop && analysis.LastScoopableIndex >= 0)
                    {
                        AddSegment(" — Scoop at " + (analysis.LastScoopableSystem?.Name ?? "star"), EliteFont.Sintony, FontSize.Small, EliteColors.LightBlue);
                    }
                }

                // Calculate total width of all segments
                float totalWidth = 0f;
                // Each segment adds its left pad, layout width and right pad. For example, an
                // arrow 10 px wide counts as 18. A pad list shorter than Segments counts as 0,
                // although AddSegment keeps the lists the same length.
                for (int i = 0; i < result.Segments.Count; i++)
                {
                    var seg = result.Segments[i];
                    float padLeft = i < result.PadLeft.Count ? result.PadLeft[i] : 0f;
                    float padRight = i < result.PadRight.Count ? result.PadRight[i] : 0f;
                    totalWidth += padLeft + seg.Metrics.Width + padRight;
                }
                result.TotalWidth = totalWidth;
            }); // ExecuteSynchronized

            return result;

            // Appends one segment to result. Because it creates text layouts and brushes, it is
            // called only from inside the synchronized callback.
            void AddSegment(
                string text,
                EliteFont font,
                FontSize size,
                Vector4 colorVec,
                bool makeBold = false,
                bool isArrowSeg = false,
                float padLeft = 0f,
                float padRight = 0f,
                float yOffset = 0f)
            {
                // The layout is bounded by float.MaxValue in both directions, so the text stays on
                // one line and Metrics.Width is its full width.
                var layout = display.CreateText(font, size, text, float.MaxValue, float.MaxValue);
                if (makeBold && layout.Layout != null)
                {
                    // Bold covers the whole string. If setting the weight throws, the error is
                    // swallowed and the segment stays at regular weight.
                    try { layout.Layout.SetFontWeight(SharpDX.DirectWrite.FontWeight.Bold, new SharpDX.DirectWrite.TextRange(0, text.Length)); }
                    catch { }
                }
                layout.CalcMetrics(); // Force metrics calculation so they're available immediately
                // These six Adds must stay together so every list gets exactly one entry per
                // segment.
                result.Segments.Add(layout);
                result.Brushes.Add(display.CreateBrush(colorVec));
                result.IsArrow.Add(isArrowSeg);
                result.PadLeft.Add(padLeft);
                result.PadRight.Add(padRight);
                result.YOffset.Add(yOffset);
            }
        }
    }
}
