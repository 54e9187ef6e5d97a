using System.Diagnostics;
using System.Threading;

namespace EliteG19s.Utilities
{
    public static class WindowsClipboard
    {
        /// <summary>Puts the text on the clipboard. The clipboard needs an STA thread, so one is used; a failure is traced.</summary>
        public static void SetText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var thread = new Thread(() =>
            {
                try { System.Windows.Forms.Clipboard.SetText(text); }
                catch (Exception e) { Trace.TraceWarning("Clipboard not available: " + e.GetErrorMessage()); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join(TimeSpan.FromSeconds(2));
        }
    }
}
