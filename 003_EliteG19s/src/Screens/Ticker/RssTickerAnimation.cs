/*
 * Scrolls an RSS item with a caller-chosen separator drawn as its icon. The enum overload converts
 * a FontAwesome member to its string and calls the string overload, which hands everything to the
 * base class.
 */
namespace EliteG19s.Screens.Ticker;

/// <summary>
/// Animation class for RSS ticker that scrolls RSS items horizontally.
/// </summary>
public class RssTickerAnimation : ScrollItemTickerAnimation
{
    public RssTickerAnimation(Display display, RssReader.RssItem item, float duration, FontSize textSize, FontSize dateSize, EliteG19s.Fonts.FontAwesome separator, bool useMonoFonts = false)
        : this(display, item, duration, textSize, dateSize, EliteG19s.Fonts.FontAwesomeExtensions.AsString(separator), useMonoFonts)
    {
    }

    public RssTickerAnimation(Display display, RssReader.RssItem item, float duration, FontSize textSize, FontSize dateSize, string separator, bool useMonoFonts = false)
        : base(display, item, separator, duration, textSize, dateSize, useMonoFonts)
    {
    }
}
