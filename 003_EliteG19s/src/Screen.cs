using System.Windows.Forms;
using Calbelia;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Direct2D1;
using Point = System.Drawing.Point;

namespace EliteG19s
{
    /// <summary>
    /// Base of every screen: its options (kept as serialized strings between runs), activation, the
    /// input defaults (nothing handled) and the draw frame, which clears the target to BackgroundColor.
    /// </summary>
    public abstract class Screen<TOptions> : IScreen<TOptions> where TOptions : class
    {
        private SolidColorBrush backgroundBrush;
        private RenderTarget backgroundBrushTarget;
        private Vector4 backgroundBrushColor;

        protected Screen(string name, Display display)
        {
            Name = name;
            Display = display;
            ScreenManager = display.ScreenManager;
            Options = CreateDefaultOptions();
        }

        public string Name { get; }
        public Display Display { get; }
        public ScreenManager ScreenManager { get; }
        public TOptions Options { get; set; }
        public bool IsActive { get; private set; }
        public bool IsModal { get; protected set; }
        public bool IsAnimationsSuppressed { get; protected set; }
        public Vector4 BackgroundColor { get; set; } = EliteColors.Background;
        public RenderTarget RenderTarget => Display.RenderTarget;

        /// <summary>A brush of BackgroundColor on the current render target, made again when either changes.</summary>
        public SolidColorBrush BackgroundBrush
        {
            get
            {
                var target = RenderTarget;
                if (target == null || target.IsDisposed)
                    return null;
                if (backgroundBrush == null || backgroundBrush.IsDisposed || backgroundBrushTarget != target || backgroundBrushColor != BackgroundColor)
                {
                    backgroundBrush?.Dispose();
                    backgroundBrush = Display.CreateBrush(BackgroundColor);
                    (backgroundBrushTarget, backgroundBrushColor) = (target, BackgroundColor);
                }
                return backgroundBrush;
            }
        }

        public SharpDXManager DXManager => Display.DXManager;

        public event ScreenEventHandler OnActivated;
        public event ScreenEventHandler OnDeactivated;

        protected abstract TOptions CreateDefaultOptions();

        protected virtual IEnumerable<string> SerializeOptions() => Options == null ? null : new[] { Options.TrySerialize() };

        protected virtual TOptions DeserializeOptions(IEnumerable<string> serializedOptions) => serializedOptions?.FirstOrDefault().TryDeserialize<TOptions>();

        public void SetOptions(IEnumerable<string> serializedOptions) => Options = DeserializeOptions(serializedOptions) ?? Options;

        protected void ExecuteSynchronized(Action action) => Display.ExecuteSynchronized(action);

        public void Activate()
        {
            IsActive = true;
            OnActivated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Takes the request's options, typed or serialized; a request without options keeps the current ones.</summary>
        public void Activate(ScreenSwitchRequest request)
        {
            if (request is ScreenSwitchRequest<TOptions> typed && typed.Options != null)
                Options = typed.Options;
            else if (request is ScreenSwitchRequest<IEnumerable<string>> serialized && serialized.Options != null)
                Options = DeserializeOptions(serialized.Options) ?? Options;
            Activate();
        }

        public void Deactivate()
        {
            IsActive = false;
            OnDeactivated?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<string> Stop()
        {
            StopScreen();
            return SerializeOptions();
        }

        public virtual void StopScreen()
        {
        }

        public ScreenSwitchRequest CreateScreenSwitchRequest() => new ScreenSwitchRequest<TOptions> { Display = Display, Name = Name, Options = Options };

        public bool IsEqualToRequest(ScreenSwitchRequest request) => request != null && request.Name == Name && request switch
        {
            ScreenSwitchRequest<TOptions> typed => typed.Options == null || Equals(typed.Options, Options),
            ScreenSwitchRequest<IEnumerable<string>> serialized => serialized.Options == null || serialized.Options.SequenceEqual(SerializeOptions() ?? []),
            _ => true,
        };

        public void BeginDraw()
        {
            RenderTarget.BeginDraw();
            RenderTarget.Clear(Display.IsMono ? BackgroundColor.ToSharpDXColor() : DXManager.GetColor(BackgroundColor));
        }

        public virtual void EndDraw() => RenderTarget.EndDraw();

        public virtual void Draw(long ticks)
        {
            BeginDraw();
            try
            {
                DrawScreen(ticks);
            }
            finally
            {
                EndDraw();
            }
        }

        public virtual void DrawScreen(long ticks)
        {
        }

        public void HandleRenderTargetRecreated() => OnRenderTargetRecreated();

        protected virtual void OnRenderTargetRecreated()
        {
        }

        public virtual void HandleResize()
        {
        }

        public virtual bool HandleMouseClick(int x, int y) => false;
        public virtual bool HandleMouseMove(Point location, MouseButtons button) => false;
        public virtual bool HandleMouseDown(MouseButtons button, Point location) => false;
        public virtual bool HandleMouseUp(MouseButtons button, Point location) => false;
        public virtual bool HandleMouseWheel(int delta, Point location, Keys modifiers) => false;
        public virtual bool HandleHeaderClick(int x, int y) => false;
        public virtual bool HandleKeyDown(KeyEventArgs e) => false;
        public virtual bool HandleKeyUp(KeyEventArgs e) => false;
        public virtual bool HandleKeyPress(KeyPressEventArgs e) => false;
        public virtual bool OnButton(CalbeliaButtonEventArgs args) => false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                backgroundBrush?.Dispose();
        }
    }
}
