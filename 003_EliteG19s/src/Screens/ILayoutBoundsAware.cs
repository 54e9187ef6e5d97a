/*
 * Lets a component receive the rectangle it should lay itself out in.
 */
using SharpDX;

namespace EliteG19s.Screens;

internal interface ILayoutBoundsAware
{
    void SetLayoutBounds(RectangleF bounds);
}
