/*
 * Reuses the limpet warning animation unchanged, passing the display through to its base.
 */
using SharpDX;

namespace EliteG19s.Animations
{
    public class NoLimpetsWarningAnimation : LimpetWarningAnimation
    {
        public NoLimpetsWarningAnimation(Display display) : base(display)
        {
        }
    }
}
