/*
 * Raises ScrollStateChanged after the list box handles a mouse-wheel, vertical-scroll, resize or
 * key-down window message, so listeners can react once the scroll position may have moved.
 */
using System;
using System.Windows.Forms;

namespace EliteG19s.Windows.Controls
{
    internal sealed class ScrollAwareListBox : ListBox
    {
        private const int WmMouseWheel = 0x020A;
        private const int WmSize = 0x0005;
        private const int WmVScroll = 0x0115;
        private const int WmKeyDown = 0x0100;

        public event EventHandler? ScrollStateChanged;

        protected override void WndProc(ref Message m)
        {
            // The message id is read first because base processing takes m by reference, and the
            // event fires only after the list box has applied the message.
            int message = m.Msg;
            base.WndProc(ref m);

            if (!IsDisposed && message is WmMouseWheel or WmVScroll or WmSize or WmKeyDown)
            {
                ScrollStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
