/*
 * Saved settings for one hotkey: the target function, which modifiers to hold, the key as text,
 * and an enabled flag.
 */
namespace EliteG19s.Options
{
    public class HotKeyOptions
    {
        public string Function { get; set; }
        public bool UseAlt { get; set; }
        public bool UseCtrl { get; set; }
        public bool UseShift { get; set; }
        public bool UseWin { get; set; }
        public string Key { get; set; }
        public bool IsEnabled { get; set; }
    }
}
