/*
 * Exposes one read-write string Value for code that sets an item's value.
 */
namespace EliteG19s.Menus
{
    public interface IMenuItemValueSetter
    {
        string Value { get; set; }
    }
}
