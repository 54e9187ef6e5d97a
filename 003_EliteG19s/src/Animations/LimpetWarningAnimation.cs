/*
 * Shows a five-second, full-screen, modal reminder centered on the display. One scene type serves
 * both the color animation and the nested Mono variant. On a color display the scene uses a large
 * font with a yellow brush; otherwise it uses the compact mono font with a white brush.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Animations
{
  public class LimpetWarningAnimation : MonoAnimation, IGlobalAnimation
  {
    private sealed class Scene : AnimationScene
    {
      private readonly DisplayText text;

      public Scene(Display display)
        : base(display)
      {
        this.SetDurationInSeconds(5.0);

        var str = $"Don't forget your limpets!";
        this.text = display.IsColor
            ? display.CreateText(EliteFont.EuroCaps, FontSize.Large, str, this.Display.Width - 20f, float.MaxValue, TextAlignment.Center)
            : display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, str, this.Display.Width - 10f, float.MaxValue, TextAlignment.Center);
      }

      protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
      {
        // x centers the layout box, whose own Center alignment then centers the text inside it; y
        // centers the measured text height.
        var x = (this.Display.Width - this.text.Layout.MaxWidth) / 2.0f;
        var y = (this.Display.Height - this.text.Metrics.Height) / 2.0f;

        this.text.Draw(new Vector2(x, y), this.Display.GetBrush(this.Display.IsColor ? EliteBrush.Yellow : EliteBrush.White));

        return vector;
      }

      protected override void Dispose(bool disposing)
      {
        if (disposing)
        {
          this.text?.Dispose();
        }

        base.Dispose(disposing);
      }
    }

    public LimpetWarningAnimation(Display display)
      : base(display)
    {
      this.IsFullScreen = true;
      this.IsModal = true;
      this.Scenes.Add(new Scene(display));
    }

    /// <summary>
    /// Returning true consumes every button while the warning is shown.
    /// </summary>
    public override bool OnButton(Calbelia.CalbeliaButtons button)
    {
      return true;
    }

    public class Mono : MonoAnimation
    {
      public Mono(Display display)
        : base(display)
      {
        this.IsFullScreen = true;
        this.IsModal = true;

        this.Scenes.Add(new Scene(display));
      }
    }

  }
}
