/*
 * Tells whether a station price animation is kept, created, removed or replaced.
 */
using EliteG19s.Screens.Status;

namespace EliteG19s.Screens;

internal enum StationPriceAnimationTransition
{
    None = 0,
    ReuseExisting = 1,
    CreateNew = 2,
    RemoveExisting = 3,
    RemoveAndCreate = 4
}
