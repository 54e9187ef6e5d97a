/*
 * Enums for the station detail animation: its phase, whether an existing animation is refreshed,
 * created, removed or replaced, and which commodity list a section shows.
 */
using SharpDX;

namespace EliteG19s.MonoScreens;

internal enum MonoStationDetailPhase
{
    FlyIn = 0,
    Settled = 1,
    FadeOut = 2
}

internal enum MonoStationAnimationTransition
{
    None = 0,
    RefreshExisting = 1,
    CreateNew = 2,
    RemoveExisting = 3,
    RemoveAndCreate = 4
}

internal enum MonoStationCommoditySection
{
    CarriedCargo = 0,
    StationBuy = 1,
    StationSell = 2
}
