/*
 * Wraps a DirectWrite text layout that is built through the display's DXManager, and draws it onto
 * a Direct2D render target. Its metrics can be cached once at construction or later through
 * CalcMetrics. Drawing is skipped without error whenever the target, layout or brush is null or
 * disposed. Disposing releases the layout and clears it, so any later draw becomes a no-op.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using System;
using static EliteG19s.Display;

namespace EliteG19s
{
  public class DisplayText : IDisposable
  {
    private readonly Display display;

    /// <summary>
    /// Forwards with float.MaxValue bounds, leading alignment and word wrapping, so only the font,
    /// size and text shape the layout.
    /// </summary>
    public DisplayText(Display display, EliteFont font, FontSize size, string text, bool isCalcMetrics = true) :
      this(display, font, size, text, float.MaxValue, float.MaxValue, isCalcMetrics, TextAlignment.Leading, WordWrapping.Wrap)
    {
    }

    public DisplayText(Display display, EliteFont font, FontSize size, string text, float maxWidth = float.MaxValue, float maxHeight = float.MaxValue, bool isCalcMetrics = true, TextAlignment alignment = TextAlignment.Leading, WordWrapping wrapping = WordWrapping.Wrap)
    {
      this.display = display;
      Layout = display.DXManager.CreateTextLayout(font, size, text, alignment, wrapping, maxWidth, maxHeight);
      if (isCalcMetrics)
        CalcMetrics();
    }

    public DisplayText(Display display, EliteFont font, float size, string text, float maxWidth = float.MaxValue, float maxHeight = float.MaxValue, bool isCalcMetrics = true, TextAlignment alignment = TextAlignment.Leading, WordWrapping wrapping = WordWrapping.Wrap)
    {
      this.display = display;
      Layout = display.DXManager.CreateTextLayout(font, size, text, alignment, wrapping, maxWidth, maxHeight);
      if (isCalcMetrics)
        CalcMetrics();
    }

    /// <summary>
    /// Leaves both display and Layout null. Draw does nothing until Layout is assigned, and the
    /// Vector2 overload has no target to draw on while display is null.
    /// </summary>
    public DisplayText()
    {
    }

    public TextLayout Layout { get; set; }
    public TextMetrics Metrics { get; set; }
    /// <summary>
    /// Metrics is a snapshot, so this must be called again after Layout is replaced. It throws if
    /// Layout is null.
    /// </summary>
    public void CalcMetrics()
    {
      Metrics = Layout.Metrics;
    }

    public void Draw(Vector2 vector, Brush brush, DrawTextOptions options = DrawTextOptions.None)
    {
      // A null display passes a null target, which the other overload ignores.
      Draw(display?.RenderTarget, vector, brush, options);
    }

    public void Draw(RenderTarget renderTarget, Vector2 vector, Brush brush, DrawTextOptions options = DrawTextOptions.None)
    {
      if (renderTarget != null && !renderTarget.IsDisposed && Layout != null && !Layout.IsDisposed && brush != null && !brush.IsDisposed)
        renderTarget.DrawTextLayout(vector, Layout, brush, options);
    }

    #region IDisposable Support
    private bool disposedValue = false; // Dies erkennt überflüssige Aufrufe

    /// <summary>
    /// Dispose(false) only sets the flag. Any exception from Layout.Dispose is swallowed, and
    /// Layout is nulled either way so that Draw skips afterwards. A second call does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          if (Layout != null)
          {
            try
            {
              Layout.Dispose();
            }
            catch { }
            finally
            {
              Layout = null;
            }
          }
        }

        disposedValue = true;
      }
    }

    // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
    public void Dispose()
    {
      // Ändern Sie diesen Code nicht. Fügen Sie oben in Dispose(bool disposing) Bereinigungscode ein.
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
  }
}
