/*
 * Presents one monitor output as a selectable menu entry. Activating it hands its adapter, output
 * and device id to a caller-supplied callback. When drawn as a button, it adds a scaled preview
 * bitmap at the right edge of its box. The entry disposes the adapter and output when it is
 * disposed, unless TransferOwnership was called first to leave their lifetime to whoever now holds
 * them.
 */
namespace EliteG19s.Menus
{
    using System;
    using EliteG19s.Memories;

    using SharpDX;
    using SharpDX.Direct2D1;
    using SharpDX.DXGI;

    /// <summary>
    /// Represents a DXGI monitor output that can be selected as a render target.
    /// </summary>
    public class MonitorOutputCommand : MenuCommand
    {
        /// <summary>
        /// Receives the adapter, output and device id on activation; may be null, in which case
        /// activation does nothing.
        /// </summary>
        private readonly Action<Adapter1, Output, string> onActivate;
        /// <summary>
        /// Supplies the bitmap drawn as a thumbnail each frame; a null function or null result
        /// simply skips the preview.
        /// </summary>
        private readonly Func<Bitmap> getPreview;

        public Adapter1 Adapter { get; private set; }
        public Output Output { get; private set; }
        public string DeviceId { get; private set; }
        public string FriendlyName { get; private set; }
        /// <summary>
        /// Starts true, so disposing this command releases the adapter and output until
        /// TransferOwnership clears it.
        /// </summary>
        private bool ownsComObjects = true;

        /// <summary>
        /// The menu label falls back from friendlyName to the output's device name to "Unknown".
        /// FriendlyName itself stays null when both are missing, so it can differ from the label.
        /// </summary>
        public MonitorOutputCommand(
            Display display,
            Adapter1 adapter,
            Output output,
            string deviceId,
            string friendlyName,
            Action<Adapter1, Output, string> onActivate,
            Func<Bitmap> getPreview)
            : base(display, friendlyName ?? (output != null ? output.Description.DeviceName : "Unknown"))
        {
            Adapter = adapter;
            Output = output;
            DeviceId = deviceId;
            FriendlyName = friendlyName ?? (output != null ? output.Description.DeviceName : null);
            this.onActivate = onActivate;
            this.getPreview = getPreview;
            Initialize();
        }

        public void TransferOwnership()
        {
            ownsComObjects = false;
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Callback exceptions are traced and swallowed so a failed switch does not escape the
        /// menu.
        /// </summary>
        public override void Activate()
        {
            try
            {
                onActivate?.Invoke(Adapter, Output, DeviceId);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"MonitorOutputCommand activation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Both properties are nulled whether or not ownership was kept, so a second dispose cannot
        /// release them again and later readers see null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Always let the base class clean up first.
            base.Dispose(disposing);

            if (disposing)
            {
                // DXGI wrappers are SharpDX COM objects. Dispose them through
                // their SharpDX COM lifetime.
                // Only dispose if we retained ownership (TransferOwnership was not called)
                if (ownsComObjects)
                {
                    try { Output?.Dispose(); } catch { }
                    try { Adapter?.Dispose(); } catch { }
                }

                Output = null;
                Adapter = null;
            }
        }

        /// <summary>
        /// Take a 240×40 box and a 1920×1080 preview. The limits are 80 wide by 36 high, the scale
        /// is min(0.0417, 0.0333), and the drawn size is 64×36, placed 4 units from the right edge
        /// and 2 below the top.
        /// </summary>
        protected override void DrawCommand(long ticks, bool asButton, bool isHovered)
        {
            // Draw the normal hold ring/border/text first.
            base.DrawCommand(ticks, asButton, isHovered);

            if (!asButton || getPreview == null)
                return;

            try
            {
                var preview = getPreview();
                if (preview == null || Display.RenderTarget == null || Display.RenderTarget.IsDisposed)
                    return;

                var rect = BoundingBox;

                float maxWidth = Math.Min(120f, rect.Width / 3f);
                float maxHeight = Math.Min(80f, rect.Height - 4f);

                var size = preview.Size;

                float scaleX = maxWidth / size.Width;
                float scaleY = maxHeight / size.Height;
                float scale = Math.Min(scaleX, scaleY);

                // This also rejects NaN and the non-positive scale that arises when the box is 4
                // units high or less.
                if (!(scale > 0))
                    return;

                float width = size.Width * scale;
                float height = size.Height * scale;

                float x = rect.Right - width - 4f;
                float y = rect.Y + ((rect.Height - height) / 2f);

                var dest = new RectangleF(x, y, width, height);

                Display.DrawBitmap(preview, dest, 1.0f, BitmapInterpolationMode.Linear);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation( ex.ToString() );
            }
        }
    }
}
