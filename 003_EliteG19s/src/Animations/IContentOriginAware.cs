/*
 * Lets an animation be told the point its content is drawn from.
 */
namespace EliteG19s.Animations
{
    using SharpDX;

    internal interface IContentOriginAware
    {
        void SetContentOrigin(Vector2 origin);
    }
}
