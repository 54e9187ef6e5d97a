/*
 * Event data whose CreatedItem a handler fills in; it stays null if none is set.
 */
namespace EliteG19s.Windows.Controls
{
    public class CreateItemEventArgs<TItem> : EventArgs
    {
        public TItem? CreatedItem { get; set; }
    }
}
