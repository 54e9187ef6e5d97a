/*
 * Builds a looping animation with one text row for each station attribute that is present:
 * allegiance, economy, government and controlling faction. Each row is formatted in the status
 * language and becomes its own fly-in, fade-out scene, in that fixed order. Any attribute that is
 * missing adds no scene. The animation keeps every text layout and brush it creates and disposes
 * of them itself.
 */
using System.Globalization;
using System.Linq;
using EliteG19s.Animations;
using EliteG19s.Fonts;
using EliteG19s.Utilities;
using EDDBInfo.Models.Spansh;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;

namespace EliteG19s.Screens;

internal class StationInfoAnimation : LoopingAnimation
{
    private static readonly CultureInfo invariantCulture = CultureInfo.InvariantCulture;
    private readonly System.Collections.Generic.List<(DisplayText, Brush)> infoRows = new();

    public StationInfoAnimation(Display display, Station station) : base(display)
    {
        // Each format string puts the resource label first, so "{1}: {0}" reads as "Label: value".
        CultureInfo cm = display.ScreenManager.StatusManager.Language;
        if (!string.IsNullOrEmpty(station.Allegiance))
        {
            AddInfo(string.Format(cm, "{1}: {0}", station.Allegiance, Properties.Resources.Allegiance));
        }

        if (!string.IsNullOrEmpty(station.PrimaryEconomy))
        {
            // When there is more than one economy, the second economy named is the first key that
            // differs from the primary one, in key enumeration order.
            if (station.Economies != null && station.Economies.Count > 1)
            {
                string other = station.Economies.Keys.FirstOrDefault(e => e != station.PrimaryEconomy);
                AddInfo(string.Format(cm, "{2}: {0} {3} {1}", station.PrimaryEconomy, other, Properties.Resources.Economy, Properties.Resources.and));
            }
            else
            {
                AddInfo(string.Format(cm, "{1}: {0}", station.PrimaryEconomy, Properties.Resources.Economy));
            }
        }

        // Government is checked only for null, so an empty string still adds a row with an empty
        // value.
        if (station.Government != null)
        {
            AddInfo(string.Format(cm, "{1}: {0}", station.Government, Properties.Resources.Government));
        }

        if (station.ControllingFaction != null && !string.IsNullOrEmpty(station.ControllingFaction))
        {
            AddInfo(string.Format(cm, "{1}: {0}", station.ControllingFaction, Properties.Resources.OwnedBy));
        }
    }

    private void AddInfo(string message)
    {
        // Each row gets its own new brush. It is stored in infoRows alongside the layout so both
        // can be disposed of together.
        var textLayout = Display.CreateText(EliteFont.Sintony, FontSize.Small, message, float.MaxValue, float.MaxValue);
        SolidColorBrush brush = Display.CreateBrush(EliteColors.Orange);
        infoRows.Add((textLayout, brush));
        // The scene draws the same layout and brush that infoRows holds, but ownership stays with
        // this class.
        Scenes.Add(new TextFlyInFadeOutAnimationScene(Display, 5, textLayout, brush));
    }

    protected override void Dispose(bool disposing)
    {
        // The IsDisposed check and the Clear call keep layouts and brushes from being disposed of
        // a second time.
        if (disposing && !IsDisposed)
        {
            foreach (var (layout, brush) in infoRows)
            {
                layout.Dispose();
                brush.Dispose();
            }

            infoRows.Clear();
        }
        base.Dispose(disposing);
    }
}
