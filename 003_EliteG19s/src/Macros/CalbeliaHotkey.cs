using G19USB;

namespace EliteG19s.Macros
{
    /// <summary>
    /// A G-key of the keyboard in one of its banks.
    /// </summary>
    public class CalbeliaHotkey : Hotkey
    {
        public G19Keys Key { get; set; }
        public GKeyBank Bank { get; set; }
    }
}
