/*
 * Thin abstract Display subclass that exposes the base DisplayOptions publicly as Options and
 * forwards both constructor forms to Display unchanged.
 */
using EliteG19s.Options;
using SharpDX;

namespace EliteG19s;

public abstract class LargeDisplay : Display
{
    public DisplayOptions? Options => DisplayOptions;
    public LargeDisplay(ScreenManager screenManager, Size2 size, bool isColor, DisplayOptions? options) : base(screenManager, size, isColor, options)
    {
    }

    protected LargeDisplay(ScreenManager screenManager, DisplayOptions? options) : base(screenManager, options)
    {
    }
}
