/*
 * Lets screens that need no options use the generic base class, with plain object as their options
 * type.
 */
using Calbelia;

namespace EliteG19s.Screens
{
    public abstract class RegularScreen : RegularScreen<object>
    {
        protected RegularScreen(string name, Display display)
            : base(name, display)
        {
        }
    }
}
