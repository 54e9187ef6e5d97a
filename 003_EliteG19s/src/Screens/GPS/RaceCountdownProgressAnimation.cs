using System.Linq;
using EliteG19s.Animations;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens.GPS
{
    /// <summary>
    /// Start lights: three red lights and a green one that come on as the countdown runs down.
    /// Reusable, so one instance keeps receiving SecondsLeft updates while shown.
    /// </summary>
    internal class RaceCountdownProgressAnimation : DisplayAnimation
    {
        internal RaceCountdownProgressAnimation(Display display) : base(display)
        {
            IsReusable = true;
            IsFullScreen = true;
            Scenes.Add(new Scene(display));
        }

        internal int SecondsLeft
        {
            get => Scenes.OfType<Scene>().First().SecondsLeft;
            set => Scenes.OfType<Scene>().First().SecondsLeft = value;
        }

        private class Scene : AnimationScene
        {
            private readonly Ellipse[] lights = new Ellipse[4];
            internal int SecondsLeft = 4;

            internal Scene(Display display) : base(display)
            {
                SetDurationInSeconds(SecondsLeft + 0.5);
                float radius = display.Width / 16f, spacing = display.Width * 0.2f;
                for (int i = 0; i < lights.Length; i++)
                {
                    // Light 0 (the green one) is the rightmost.
                    lights[i] = new Ellipse(new Vector2((4 - i) * spacing, display.Height / 2f), radius, radius);
                }
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    // Light i is lit once SecondsLeft drops to i or below; at 0 the green one is on too.
                    var brush = i >= SecondsLeft ? Display.GetBrush(i == 0 ? EliteBrush.Green : EliteBrush.Red) : Display.GetBrush(EliteBrush.BackgroundHighlight);
                    Display.RenderTarget.FillEllipse(lights[i], brush);
                    Display.RenderTarget.DrawEllipse(lights[i], Display.GetBrush(EliteBrush.Orange), 2f);
                }
                return vector;
            }
        }
    }
}
