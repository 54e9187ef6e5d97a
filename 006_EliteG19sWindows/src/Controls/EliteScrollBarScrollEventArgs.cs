namespace EliteG19s.Windows.Controls
{
    public class EliteScrollBarScrollEventArgs : EventArgs
    {
        public EliteScrollBarScrollEventArgs(int offset) => Offset = offset;

        /// <summary>The content offset the user dragged to; the panel clamps it.</summary>
        public int Offset { get; }
    }
}
