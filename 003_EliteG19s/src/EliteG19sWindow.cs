using System.Drawing;
using System.Windows.Forms;
using EliteG19s.Options;

namespace EliteG19s
{
    /// <summary>
    /// The desktop window that shows a RegularDisplay: its client area is the render surface, sized in
    /// DPI-independent units. The audio buttons and the Quit entry belong to the Windows taskbar thumbnail
    /// and system menu; where the OS has neither (as under Mono on Linux), only their state is kept and the
    /// events are not raised.
    /// </summary>
    public class EliteG19sWindow : Form
    {
        public event EventHandler Quit, Previous, Pause, Next, Shuffle, SkipBack, SkipForward;

        public EliteG19sWindow(int width, int height)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
            Text = EliteG19sOptions.AppName;
            BackColor = Color.Black;
            KeyPreview = true;
            try { Icon = Properties.Resources.app_icon_white; } catch (Exception) { }
            UpdateDisplayDimensions(width, height);
            ClientSize = LogicalToDeviceUnits(new Size(width, height));
        }

        public int DisplayWidth { get; private set; }
        public int DisplayHeight { get; private set; }
        public bool IsAudioPlaying { get; set; }
        public bool IsShuffle { get; set; }
        public bool IsAudioButtonsEnabled { get; private set; } = true;

        public static (float ScaleX, float ScaleY) GetDpiScaling()
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return (graphics.DpiX / 96f, graphics.DpiY / 96f);
        }

        public static List<DisplayId> GetDisplays() => Screen.AllScreens.Select(s => new DisplayId { Name = s.DeviceName, Id = s.DeviceName }).ToList();

        public void SetAllAudioButtonsDisabled() => IsAudioButtonsEnabled = false;

        public void UpdateDisplayDimensions(int width, int height)
        {
            DisplayWidth = width;
            DisplayHeight = height;
        }

        /// <summary>Adds the app's entries to the window's system menu, where the OS has one.</summary>
        public void CreateSystemMenu()
        {
        }

        /// <summary>Client pixels to display units.</summary>
        public Point ActualPoint(Point location)
        {
            var (scaleX, scaleY) = GetDpiScaling();
            return new Point((int)(location.X / scaleX), (int)(location.Y / scaleY));
        }

        /// <summary>Display units to client pixels (Mono's Control has no such member).</summary>
        public Size LogicalToDeviceUnits(Size size)
        {
            var (scaleX, scaleY) = GetDpiScaling();
            return new Size((int)Math.Round(size.Width * scaleX), (int)Math.Round(size.Height * scaleY));
        }

        /// <summary>Runs on the window's thread and returns the result (the newer WinForms overload).</summary>
        public T Invoke<T>(Func<T> method) => (T)base.Invoke(method);

        public void Invoke(Action method) => base.Invoke(method);
    }
}
