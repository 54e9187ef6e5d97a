/*
 * Adapts a NamedUrl to a reorderable list, passing Name reads and writes straight to the wrapped
 * object so a rename in the list changes it in place.
 */
using EliteG19s.Options;

namespace EliteG19s.Windows.Controls
{
    public class NamedUrlListItem : IReorderableListItem<NamedUrl>
    {
        public NamedUrl Item { get; set; }

        public NamedUrlListItem()
        {
            Item = new NamedUrl();
        }

        public NamedUrlListItem(NamedUrl n)
        {
            // A null argument is replaced with a fresh NamedUrl, so Item starts non-null.
            Item = n ?? new NamedUrl();
        }

        // Interface property: for display purposes, return the Name
        public string Name
        {
            get => Item?.Name;
            // Writes are dropped while Item is null.
            set { if (Item != null) Item.Name = value; }
        }

        public NamedUrl Value => Item;

        public override string ToString() => Name ?? base.ToString();
    }
}
