/*
 * Event data naming an edited item, with delete-request and handled flags that both start false.
 */
namespace EliteG19s.Windows.Controls
{
    public class EditItemEventArgs<TItem> : EventArgs
    {
        public TItem? Item { get; set; }
        public bool DeleteRequested { get; set; }
        public bool Handled { get; set; } = false;
    }
}
