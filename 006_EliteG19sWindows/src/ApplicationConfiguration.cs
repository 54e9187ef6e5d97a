using System.Windows.Forms;

namespace EliteG19s.Windows
{
    internal static class ApplicationConfiguration
    {
        /// <summary>
        /// Must run before the first window is created; the text-rendering default throws
        /// afterwards.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // SetHighDpiMode(PerMonitorV2) is not in net48 or Mono; there the DPI mode comes from the manifest.
        }
    }
}
