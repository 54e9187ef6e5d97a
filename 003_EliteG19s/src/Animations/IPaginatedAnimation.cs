/*
 * Lets an animation be asked to change page by an integer direction, with a bool result.
 */
namespace EliteG19s.Animations
{
    using SharpDX;

    internal interface IPaginatedAnimation
    {
        bool TryMovePage(int direction);
    }
}
