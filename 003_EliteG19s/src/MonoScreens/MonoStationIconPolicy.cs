/*
 * Fixes the icon size and color for station screens; every commodity icon type gets the same tiny
 * inline size.
 */
using EliteG19s.Utilities;

namespace EliteG19s.MonoScreens;

internal static class MonoStationIconPolicy
{
    internal const float DetailIconSize = 12f;
    internal const IconSize InlineIconSize = IconSize.Tiny;
    internal const IconColor InlineIconColor = IconColor.Black;

    internal static IconSize GetCommodityIconSize(IconType iconType)
    {
        return InlineIconSize;
    }
}
