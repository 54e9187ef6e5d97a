using SpaceTrafficControl;

namespace EliteG19s.Windows.Controls
{
    /// <summary>
    /// Adapter so VoiceOptions can be used in a reorderable list.
    /// </summary>
    public class VoiceOptionsListItem : IReorderableListItem<VoiceOptions>
    {
        /// <summary>The voice-alias key shown in the list.</summary>
        public string Key { get; set; }

        /// <summary>The actual VoiceOptions payload.</summary>
        public VoiceOptions Options { get; set; }

        public VoiceOptionsListItem()
        {
            this.Key = "";
            Options = new VoiceOptions();
        }

        public VoiceOptionsListItem(string key, VoiceOptions opts)
        {
            // Null key and options are normalised so the row always has text and a payload.
            this.Key = key ?? string.Empty;
            Options = opts ?? new VoiceOptions();
        }

        public string Name
        {
            get => Key;
            // Renaming the row changes the alias key itself, not anything inside the options.
            set => Key = value;
        }

        public VoiceOptions Value => Options;

        /// <summary>
        /// Key is never null after construction, so this shows an empty row for a blank key.
        /// </summary>
        public override string ToString() => Name ?? base.ToString();
    }
}
