/*
 * Splits screens into two kinds, Color and Mono.
 */
namespace EliteG19s
{
    public enum ScreenType
    {
        Color,
        Mono
    }
}
