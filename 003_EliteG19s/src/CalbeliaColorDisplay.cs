/*
 * Renders the color panel into the base class's WIC-backed target and hands each finished frame to
 * the Calbelia manager through DisplayColor. When the render target is created, a splash frame is
 * drawn and published at once: the embedded image is centered on opaque black. This gives the
 * device an image before normal drawing begins. After that, EndDrawing publishes each frame only
 * while the LCD setting is enabled, and PublishFrame is the one push point that subclasses can
 * extend.
 */
using EliteG19s.Animations;
using EliteG19s.Options;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace EliteG19s;

/// <summary>
/// Color LCD display. The Calbelia manager pushes the rendered WIC bitmap to the device.
/// </summary>
public class CalbeliaColorDisplay : CalbeliaDisplay
{
    public CalbeliaColorDisplay(ScreenManager screenManager, int id, CalbeliaDisplayOptions? options) :
        base(screenManager, new Size2(Calbelia.CalbeliaManager.ColorWidth, Calbelia.CalbeliaManager.ColorHeight), isColor: true, id, options)
    {
        IsAvailable = true;
    }

    // The color panel shows opaque black while soft-suspended.
    protected override SharpDX.Color SoftSuspendBackgroundColor => new SharpDX.Color(0, 0, 0, 255);

    private const string SplashResourceName = "EliteG19s.Images.appicon-128.png";

    protected override RenderTarget? CreateRenderTarget()
    {
        // The base call allocates the WIC bitmap and wraps it in a target; the null-forgiving
        // operator assumes a target always comes back.
        var renderTarget = base.CreateRenderTarget()!;
        renderTarget.TextAntialiasMode = TextAntialiasMode.Cleartype;
        // Seed the panel with a logo-on-black frame so the very first publish ships a
        // valid image.
        PrefillSplash(renderTarget as WicRenderTarget);
        return renderTarget;
    }

    /// <summary>
    /// A null argument means the target was not a WicRenderTarget (the cast above yields null), and
    /// then nothing is drawn or published.
    /// </summary>
    private void PrefillSplash(WicRenderTarget? renderTarget)
    {
        if (renderTarget is null)
        {
            return;
        }

        Bitmap? splash = null;
        bool rendering = false;
        try
        {
            splash = DXManager.LoadBitmap(SplashResourceName, isTransformColors: false, renderTarget);
            renderTarget.BeginDraw();
            renderTarget.Clear(new RawColor4(0f, 0f, 0f, 1f));
            if (splash is not null)
            {
                float w = splash.Size.Width;
                float h = splash.Size.Height;
                // Example: a 128-wide bitmap on a 320-wide panel gives x = (320 - 128) * 0.5 = 96;
                // a bitmap wider than the panel gives a negative value, which Max clamps to 0 so
                // drawing starts at the left edge.
                float x = System.Math.Max(0f, (Width - w) * 0.5f);
                float y = System.Math.Max(0f, (Height - h) * 0.5f);
                var dest = new RawRectangleF(x, y, x + w, y + h);
                renderTarget.DrawBitmap(splash, dest, 1f, BitmapInterpolationMode.Linear);
            }
            renderTarget.EndDraw();
            // Set only after EndDraw returns, so a frame is published only when the draw pair has
            // been closed.
            rendering = true;
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"Failed to initialize Calbelia color splash: {ex.Message}");
            // If the failure came before EndDraw, this closes the draw so the target is not left
            // mid-draw; when that succeeds, whatever was drawn is still published below, and a
            // second failure is swallowed.
            if (!rendering)
            {
                try
                {
                    renderTarget.EndDraw();
                    rendering = true;
                }
                catch
                { }
            }
        }
        finally
        {
            // The splash bitmap is needed only for the single DrawBitmap call and is released on
            // every path.
            splash?.Dispose();
        }

        if (rendering)
        {
            try
            {
                // Publishing errors are only logged, so CreateRenderTarget still returns the
                // target.
                PublishFrame();
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Failed to push Calbelia splash: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The ticks value is unused; with the LCD disabled the frame is still rendered but never sent.
    /// </summary>
    protected override void EndDrawing(long ticks)
    {
        if (ScreenManager.Options.CalbeliaSettings.IsLcdEnabled)
        {
            PublishFrame();
        }
    }

    /// <summary>
    /// Pushes the rendered bitmap to the device; subclasses may add per-frame work.
    /// </summary>
    protected virtual void PublishFrame()
    {
        ScreenManager.CalbeliaManager.DisplayColor(this, WicBitmap);
    }
}
