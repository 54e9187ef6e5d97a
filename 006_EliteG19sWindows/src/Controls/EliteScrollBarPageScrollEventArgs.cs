namespace EliteG19s.Windows.Controls
{
    public class EliteScrollBarPageScrollEventArgs : EventArgs
    {
        public EliteScrollBarPageScrollEventArgs(int direction) => Direction = direction;

        /// <summary>-1 for a page up, +1 for a page down.</summary>
        public int Direction { get; }
    }
}
