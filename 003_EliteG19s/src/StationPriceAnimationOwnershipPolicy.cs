/*
 * Chooses what to do with a station's price animation: with no market data, any existing animation
 * is removed; otherwise a new one is created, or an existing one is kept for the same station and
 * replaced for a different station.
 */
using EliteG19s.Screens;

namespace EliteG19s
{
	internal static class StationPriceAnimationOwnershipPolicy
	{
		internal static StationPriceAnimationTransition Resolve(bool hasExistingAnimation, bool isSameStation, bool hasStationMarketData)
		{
			if (!hasStationMarketData)
			{
				return hasExistingAnimation ? StationPriceAnimationTransition.RemoveExisting : StationPriceAnimationTransition.None;
			}

			if (!hasExistingAnimation)
			{
				return StationPriceAnimationTransition.CreateNew;
			}

			return isSameStation
				? StationPriceAnimationTransition.ReuseExisting
				: StationPriceAnimationTransition.RemoveAndCreate;
		}
	}
}
