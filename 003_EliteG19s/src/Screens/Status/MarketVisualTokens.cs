/*
 * Enums for market rows: buy or sell, a price trend with Unknown as zero, the context level, and
 * the page type.
 */
using SharpDX;

namespace EliteG19s.Screens.Status;

public enum MarketActionKind
{
    Sell = 0,
    Buy = 1
}

public enum MarketTrend
{
    Unknown = 0,
    Down = 1,
    Neutral = 2,
    Up = 3
}

public enum MarketContextKind
{
    None = 0,
    System = 1,
    Station = 2
}

public enum MarketPageKind
{
    CargoSell = 0,
    TopSell = 1,
    TopBuy = 2
}
