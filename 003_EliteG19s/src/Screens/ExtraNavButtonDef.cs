using System;

namespace EliteG19s.Screens
{
    /// <summary>
    /// An extra button for a selector's nav frame: its label, the font it is drawn in, and what it does.
    /// </summary>
    public class ExtraNavButtonDef
    {
        public string Label { get; set; }
        public EliteFont Font { get; set; } = EliteFont.EuroCaps;
        public Action Action { get; set; }
    }
}
