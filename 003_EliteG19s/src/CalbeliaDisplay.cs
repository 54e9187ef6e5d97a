/*
 * Shared base for both Calbelia panels, which allocates a premultiplied 32-bit BGRA WIC bitmap
 * sized to the panel and wraps it in a Direct2D WIC render target. Subclasses read the bitmap
 * through WicBitmap and push it to the device in their EndDrawing overrides. The class halves the
 * draw rate by flipping a flag on each CanDraw call, and it applies saved per-screen options once
 * per screen name. On entering soft suspend it clears the whole frame to
 * SoftSuspendBackgroundColor and runs EndDrawing so the blank frame is sent. The bitmap is
 * disposed with the display.
 */
using EliteG19s.Options;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DXGI;
using SharpDX.WIC;
using AlphaMode = SharpDX.Direct2D1.AlphaMode;
using Bitmap = SharpDX.WIC.Bitmap;
using PixelFormat = SharpDX.WIC.PixelFormat;

namespace EliteG19s;

/// <summary>
/// Abstract base for Calbelia-backed displays. Renders into a WIC bitmap whose final
/// image is pushed to the device via the Calbelia manager.
/// Concrete subclasses (CalbeliaColorDisplay, CalbeliaMonoDisplay) own their target
/// dimensions.
/// </summary>
public abstract class CalbeliaDisplay : Display
{
    public int Id { get; }

    /// <summary>
    /// A null options argument is replaced with a new default CalbeliaDisplayOptions before
    /// reaching the base constructor.
    /// </summary>
    protected CalbeliaDisplay(ScreenManager screenManager, Size2 size, bool isColor, int id, CalbeliaDisplayOptions? options) :
        base(screenManager, size, isColor, options ?? new CalbeliaDisplayOptions())
    {
        Id = id;
    }

    public new CalbeliaDisplayOptions Options => (CalbeliaDisplayOptions)DisplayOptions;

    protected override void SetSavedOptions(IScreen? screen)
    {
        if (Options?.Screens is null || screen is null)
        {
            return;
        }

        // Saved options are consumed: the entry is removed after it is applied, so a later call
        // for the same screen name leaves that screen's current options alone.
        if (Options.Screens.TryGetValue(screen.Name, out var screenOptions))
        {
            screen.SetOptions(screenOptions);
            Options.Screens.Remove(screen.Name);
        }
    }

    private bool showFrame;
    /// <summary>
    /// Per-instance toggle: successive calls return true, false, true, false, so only every second
    /// frame is drawn.
    /// </summary>
    protected override bool CanDraw()
    {
        // Drop every other frame.
        showFrame = !showFrame;
        return showFrame;
    }

    protected override RenderTarget? CreateRenderTarget()
    {
        // The WIC format and the Direct2D pixel format below both describe premultiplied 8-bit
        // BGRA, so the render target writes straight into this bitmap.
        var pixelFormat = PixelFormat.Format32bppPBGRA;
        WicBitmap = new Bitmap(DXManager.WICFactory, Width, Height, pixelFormat, BitmapCreateCacheOption.CacheOnLoad);

        var renderTargetProperties = new RenderTargetProperties
        {
            PixelFormat = new SharpDX.Direct2D1.PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
            Type = RenderTargetType.Default,
            Usage = RenderTargetUsage.None,
        };

        var target = new WicRenderTarget(DXManager.D2DFactory, WicBitmap, renderTargetProperties)
        {
            TextAntialiasMode = TextAntialiasMode.Cleartype
        };

        return target;
    }

    protected Bitmap? WicBitmap { get; private set; }

    private bool disposedValue;
    /// <summary>
    /// Base disposal runs first; disposedValue keeps repeated Dispose calls from releasing the
    /// bitmap twice.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposedValue)
        {
            if (disposing)
            {
                WicBitmap?.Dispose();
            }

            disposedValue = true;
        }
    }

    /// <summary>
    /// Color to draw when the app is soft-suspended.
    /// </summary>
    protected virtual Color SoftSuspendBackgroundColor => BackgroundColor;

    protected override void OnSoftSuspendStateChanged(bool isSoftSuspended)
    {
        // Only entering suspend paints anything; leaving suspend, or a missing target, bitmap or
        // manager, returns at once.
        if (!isSoftSuspended || RenderTarget is null || WicBitmap is null ||
            ScreenManager?.CalbeliaManager is null)
        {
            return;
        }

        lock (renderLock)
        {
            // The checks are repeated under renderLock because the target or bitmap may have been
            // disposed between the unlocked test and taking the lock.
            if (RenderTarget is null || RenderTarget.IsDisposed ||
                WicBitmap is null || WicBitmap.IsDisposed)
            {
                return;
            }

            RenderTarget.BeginDraw();
            RenderTarget.Clear(SoftSuspendBackgroundColor);
            RenderTarget.EndDraw();
            // Routes the cleared frame through the subclass publish path, which still honours the
            // LCD-enabled setting.
            EndDrawing(0);
        }
    }
}
