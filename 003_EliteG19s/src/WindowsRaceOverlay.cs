using System;
using System.Threading;
using System.Windows.Forms;
using EliteG19s.GPS;
using EliteG19s.Options;
using EliteMotionTelemetry;
using Drawing = System.Drawing;

namespace EliteG19s;

/// <summary>
/// Click-through, top-most desktop window over the game that shows the next race waypoint as a marker on a circle
/// of <see cref="RaceOverlay2DOptions.CircleRadiusPixels"/> around the screen centre (moved by CircleOffsetY when
/// OffsetCircleUpward is set), in the waypoint's direction relative to the vehicle heading. The marker grows as
/// the waypoint gets nearer than MaxDistance; the distance and the race timer/status are written beside it.
/// The window lives on its own UI thread, because GPS updates arrive on worker threads.
/// </summary>
internal sealed class WindowsRaceOverlay : IDisposable
{
    private readonly RaceOverlay2DOptions options;
    private OverlayForm? form;
    private Thread? uiThread;
    private ApplicationContext? loop;
    private volatile bool visible, disposed;
    private double relativeBearing, distance = -1;
    private float roll;
    private string? caption;
    private bool warning;

    public WindowsRaceOverlay(RaceOverlay2DOptions options) => this.options = options ?? new RaceOverlay2DOptions();

    public bool IsVisible => visible && !disposed;

    public bool Initialize()
    {
        using var ready = new ManualResetEventSlim(false);
        uiThread = new Thread(() =>
        {
            try
            {
                form = new OverlayForm(this);
                _ = form.Handle;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning("[RaceWaypoint2D] Overlay window unavailable: " + ex.Message);
                form = null;
            }
            ready.Set();
            if (form != null) Application.Run(loop = new ApplicationContext());
        }) { IsBackground = true, Name = "Race overlay" };
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
        return ready.Wait(TimeSpan.FromSeconds(10)) && form != null;
    }

    public void Show()
    {
        visible = true;
        Invoke(f => f.Show());
    }

    public void Hide()
    {
        visible = false;
        Invoke(f => f.Hide());
    }

    public void UpdatePresentation(RacePresentationModel? presentation)
    {
        caption = presentation == null ? null : presentation.TimerVisible ? presentation.TimerText : presentation.StatusText;
        warning = presentation != null && (presentation.IsTimerCritical || presentation.Urgency >= RacePresentationUrgency.Warning);
        Invoke(f => f.Invalidate());
    }

    /// <summary>Heading and bearing in radians, distance in metres; the vehicle's roll keeps the circle level with the horizon.</summary>
    public void UpdatePosition(double heading, double bearing, double distanceMeters, MotionAttitude? attitude)
    {
        relativeBearing = bearing - heading;
        distance = distanceMeters;
        roll = attitude?.RollRadians ?? 0f;
        Invoke(f => f.Invalidate());
    }

    private void Invoke(Action<OverlayForm> action)
    {
        OverlayForm? target = form;
        if (disposed || target == null || !target.IsHandleCreated) return;
        try { target.BeginInvoke(action, target); }
        catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        if (disposed) return;
        OverlayForm? target = form;
        if (target != null && target.IsHandleCreated)
        {
            // The loop's own context ends it: with the form as its main form the quit goes to this thread (under Mono,
            // Application.ExitThread and a context without a main form quit the program's first message loop).
            try { target.BeginInvoke(new Action(() => { loop!.MainForm = target; loop.ExitThread(); target.Dispose(); })); }
            catch (InvalidOperationException) { }
        }
        disposed = true;
        visible = false;
        form = null;
    }

    private sealed class OverlayForm : Form
    {
        private static readonly Drawing.Color Transparent = Drawing.Color.Magenta;
        private readonly WindowsRaceOverlay owner;

        public OverlayForm(WindowsRaceOverlay owner)
        {
            this.owner = owner;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen?.Bounds ?? new Drawing.Rectangle(0, 0, 1280, 720);
            BackColor = TransparencyKey = Transparent;
            DoubleBuffered = true;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: clicks go to the game.
                parameters.ExStyle |= 0x80000 | 0x20 | 0x80 | 0x08000000;
                return parameters;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            RaceOverlay2DOptions options = owner.options;
            if (owner.distance < 0 || double.IsNaN(owner.relativeBearing)) return;
            Drawing.Color color = owner.warning ? Drawing.Color.Red : ParseColor(options.IconColor);
            float radius = options.CircleRadiusPixels > 0 ? options.CircleRadiusPixels : 200f;
            float cx = ClientSize.Width / 2f, cy = ClientSize.Height / 2f + (options.OffsetCircleUpward ? options.CircleOffsetY : 0);
            double angle = owner.relativeBearing + owner.roll;
            float x = cx + radius * (float)Math.Sin(angle), y = cy - radius * (float)Math.Cos(angle);
            float span = Math.Max(1f, options.MaxDistance - options.MinDistance);
            float nearness = 1f - Math.Max(0f, Math.Min(1f, ((float)owner.distance - options.MinDistance) / span));
            float marker = 8f + 16f * nearness;
            Drawing.Graphics g = e.Graphics;
            g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var ring = new Drawing.Pen(Drawing.Color.FromArgb(90, color), 2f);
            using var fill = new Drawing.SolidBrush(color);
            using var font = new Drawing.Font(Drawing.FontFamily.GenericSansSerif, 12f, Drawing.FontStyle.Bold);
            g.DrawEllipse(ring, cx - radius, cy - radius, radius * 2, radius * 2);
            g.FillEllipse(fill, x - marker, y - marker, marker * 2, marker * 2);
            g.DrawString(GPSUtil.CreateDistanceText(owner.distance) ?? string.Empty, font, fill, x + marker + 4, y - 8);
            if (!string.IsNullOrEmpty(owner.caption))
                g.DrawString(owner.caption, font, fill, cx - radius / 2, cy - radius - 28);
        }

        private static Drawing.Color ParseColor(string hex)
        {
            try { return Drawing.ColorTranslator.FromHtml(hex); }
            catch (Exception) { return Drawing.Color.Orange; }
        }
    }
}
