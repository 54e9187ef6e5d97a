namespace EliteG19s.Screens.Status;

/// <summary>One page of the large status market panel.</summary>
public readonly record struct MarketPage(MarketPageKind Kind);
