/*
 * Pairs a MemoryKey with the Memory stored under it.
 */
namespace EliteG19s.Memories
{
    public class MemoryArrayItem
    {

        public MemoryKey Key
        {
            get;
            set;
        }

        public Memory Memory
        {
            get;
            set;
        }

    }
}
