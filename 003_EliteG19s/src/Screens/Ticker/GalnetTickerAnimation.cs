/*
 * Scrolls a Galnet RSS item with the FontAwesome globe as its icon. Layout, motion and click
 * handling all come from the shared item-ticker base class.
 */
namespace EliteG19s.Screens.Ticker;

public class GalnetTickerAnimation : ScrollItemTickerAnimation
{
    public GalnetTickerAnimation(
        Display display,
        RssReader.RssItem item,
        float duration,
        FontSize textSize,
        FontSize dateSize,
        bool useMonoFonts = false)
        : base(
            display,
            item,
            EliteG19s.Fonts.FontAwesomeExtensions.AsString(EliteG19s.Fonts.FontAwesome.globe),
            duration,
            textSize,
            dateSize,
            useMonoFonts)
    {
    }
}
