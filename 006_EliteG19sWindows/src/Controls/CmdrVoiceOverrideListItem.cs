/*
 * Wraps a commander name and locale pair so it can sit in a reorderable list. Name is a read-only
 * label built from both fields, and its setter discards any value, so edits must go through Item.
 */
namespace EliteG19s.Windows.Controls
{
    public class CmdrVoiceOverride
    {
        public string CmdrName { get; set; }
        public string Locale { get; set; }
    }

    public class CmdrVoiceOverrideListItem : IReorderableListItem<CmdrVoiceOverride>
    {
        public CmdrVoiceOverride Item { get; set; }

        public CmdrVoiceOverrideListItem()
        {
            // A row added with no arguments starts with placeholder text and the en-US locale.
            Item = new CmdrVoiceOverride { CmdrName = "New CMDR", Locale = "en-US" };
        }

        public CmdrVoiceOverrideListItem(string cmdrName, string locale)
        {
            Item = new CmdrVoiceOverride { CmdrName = cmdrName, Locale = locale };
        }

        public CmdrVoiceOverrideListItem(CmdrVoiceOverride item)
        {
            // A null argument yields an override whose name and locale are both null.
            Item = item ?? new CmdrVoiceOverride();
        }

        public string Name
        {
            // Null fields concatenate as empty, so a null-filled override shows just " - ";
            // "Alpha" with "en-GB" gives "Alpha - en-GB".
            get => Item.CmdrName + " - " + Item.Locale;
            set { }
        }

        public CmdrVoiceOverride Value => Item;

        public override string ToString() => Name ?? base.ToString();
    }
}
