/*
 * Drives the monochrome panel with a white background, aliased text and geometry, and frames
 * pushed through the Calbelia manager's DisplayMono while the LCD setting is on. It owns four
 * small button glyph bitmaps, loaded from embedded resources against the current render target on
 * the first DrawButtonGlyphs call. These glyphs are released whenever a new target is created or
 * the display is disposed, because Direct2D bitmaps belong to the target that made them. Only
 * MonoAnimation messages reach the base ShowMessage. The Vector4 brush overloads ignore opacity,
 * while the hex-string overloads pass it on.
 */
using EliteG19s.Animations;
using EliteG19s.Options;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace EliteG19s;

/// <summary>
/// Monochrome LCD display. Block-level animations (which would overwhelm the tiny
/// mono panel) are filtered out in ShowMessage.
/// </summary>
public class CalbeliaMonoDisplay : CalbeliaDisplay
{
    public CalbeliaMonoDisplay(ScreenManager screenManager, int id, CalbeliaDisplayOptions? options) :
        base(screenManager, new Size2(Calbelia.CalbeliaManager.MonoWidth, Calbelia.CalbeliaManager.MonoHeight), isColor: false, id, options)
    {
        IsAvailable = true;
    }

    private readonly Color backgroundColor = EliteColors.White.ToSharpDXColor();

    protected override Color BackgroundColor => backgroundColor;

    protected override RenderTarget? CreateRenderTarget()
    {
        // Glyphs loaded against the old target cannot be drawn on the new one, so they are freed
        // here and the loaded flag is reset so the next draw reloads them.
        DisposeButtonGlyphs();
        var renderTarget = base.CreateRenderTarget()!;
        // Aliased text and geometry modes draw edges without blended intermediate pixels.
        renderTarget.TextAntialiasMode = TextAntialiasMode.Aliased;
        renderTarget.AntialiasMode = AntialiasMode.Aliased;

        return renderTarget;
    }

    /// <summary>
    /// Index order here must match ButtonGlyphBounds and buttonGlyphs: each glyph i is drawn in
    /// bounds i.
    /// </summary>
    private static readonly string[] ButtonGlyphAssets =
    [
        "EliteG19s.Images.monobutton-up.png",
        "EliteG19s.Images.monobutton-down.png",
        "EliteG19s.Images.monobutton-ok.png",
        "EliteG19s.Images.monobutton-menu.png",
    ];

    private static readonly RawRectangleF[] ButtonGlyphBounds =
    [
        CreateButtonGlyphBounds(0),
        CreateButtonGlyphBounds(1),
        CreateButtonGlyphBounds(2),
        CreateButtonGlyphBounds(3),
    ];

    /// <summary>
    /// Each glyph occupies a 5-by-3 box from y 40 to 43, centered on the button's x; for example, a
    /// center of 20 gives left 17.5 and right 22.5.
    /// </summary>
    private static RawRectangleF CreateButtonGlyphBounds(int buttonIndex)
    {
        float center = MonoScreens.MonoButtonLayoutPolicy.GetButtonCenter(buttonIndex);
        float left = center - 2.5f;
        return new RawRectangleF(left, 40, left + 5, 43);
    }

    private readonly Bitmap?[] buttonGlyphs = new Bitmap?[ButtonGlyphAssets.Length];
    private bool buttonGlyphsLoaded;

    /// <summary>
    /// Must be called between BeginDraw and EndDraw on RenderTarget; a null or disposed glyph is
    /// skipped instead of failing.
    /// </summary>
    internal void DrawButtonGlyphs()
    {
        EnsureButtonGlyphs();
        for (int i = 0; i < buttonGlyphs.Length; i++)
        {
            var glyph = buttonGlyphs[i];
            if (glyph is null || glyph.IsDisposed)
            {
                continue;
            }

            RenderTarget.DrawBitmap(glyph, ButtonGlyphBounds[i], 1, BitmapInterpolationMode.NearestNeighbor);
        }
    }

    private void EnsureButtonGlyphs()
    {
        // The flag is set even if some loads returned null, so those glyphs are not retried until
        // DisposeButtonGlyphs clears it.
        if (buttonGlyphsLoaded)
        {
            return;
        }

        for (int i = 0; i < buttonGlyphs.Length; i++)
        {
            buttonGlyphs[i] = DXManager.LoadBitmap(ButtonGlyphAssets[i], false, RenderTarget);
        }

        buttonGlyphsLoaded = true;
    }

    private void DisposeButtonGlyphs()
    {
        for (int i = 0; i < buttonGlyphs.Length; i++)
        {
            buttonGlyphs[i]?.Dispose();
            buttonGlyphs[i] = null;
        }

        buttonGlyphsLoaded = false;
    }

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
        ScreenManager.CalbeliaManager.DisplayMono(this, WicBitmap);
    }

    /// <summary>
    /// Glyph bitmaps are released before the base class tears down the display.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeButtonGlyphs();
        }

        base.Dispose(disposing);
    }

    public override void ShowMessage(DisplayAnimation animation)
    {
        // Any other animation type is dropped without drawing.
        if (animation is MonoAnimation)
        {
            base.ShowMessage(animation);
        }

        // else ignore the block animations on the mono display
    }

    public override SolidColorBrush? CreateBrush(Vector4 color)
    {
        return CreateSolidColorBrush(color.ToSharpDXColor());
    }

    /// <summary>
    /// The opacity argument is ignored, and the result is the same brush the single-argument
    /// overload returns.
    /// </summary>
    public override SolidColorBrush? CreateBrush(Vector4 color, float opacity)
    {
        return CreateBrush(color);
    }

    public override SolidColorBrush? CreateBrush(string hexColor)
    {
        var color = ParseHexColor(hexColor);
        return CreateSolidColorBrush(new Color(color.R, color.G, color.B, color.A));
    }

    /// <summary>
    /// Unlike the Vector4 overload, this one passes opacity through to the brush.
    /// </summary>
    public override SolidColorBrush? CreateBrush(string hexColor, float opacity)
    {
        var color = ParseHexColor(hexColor);
        return CreateSolidColorBrush(new Color(color.R, color.G, color.B, color.A), opacity);
    }
}
