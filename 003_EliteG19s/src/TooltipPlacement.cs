/*
 * Sets where a tooltip is placed; Auto is the zero default.
 */
namespace EliteG19s
{
    internal enum TooltipPlacement
    {
        Auto,
        Above,
        Below,
        Left,
        Right
    }
}
