using EliteG19s.Memories;

namespace EliteG19s.Windows.Controls
{
    public class CommanderApiListItem : IReorderableListItem<Memory>
    {
        public MemoryKey Key { get; }
        public Memory Memory { get; }

        public CommanderApiListItem(MemoryKey key, Memory memory)
        {
            Key = key;
            Memory = memory;
        }

        /// <summary>
        /// The commander name belongs to the memory key, so renaming through the list is ignored.
        /// </summary>
        public string Name
        {
            get => Key?.CommanderName;
            set { }
        }

        public Memory Value => Memory;

        public override string ToString() => $"{Name} ({Key?.Platform})";
    }
}
