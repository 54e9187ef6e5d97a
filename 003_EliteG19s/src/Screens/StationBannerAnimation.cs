/*
 * Builds a full-screen animation from two scenes, added in this order. First the station's
 * allegiance icon grows from the centre of the screen while it fades out. Then a welcome message
 * with the station's name scrolls across the screen from right to left. The icon is looked up once
 * in the constructor. The scroller owns its text layout and disposes of it.
 */
using EliteG19s.Animations;
using EliteG19s.Fonts;
using EliteG19s.Utilities;
using EliteG19s.Screens.Status;
using EDDBInfo.Models.Spansh;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using System.Globalization;

namespace EliteG19s.Screens;

public class StationBannerAnimation : DisplayAnimation
{
    public StationBannerAnimation(Display display, Station station) : base(display)
    {
        // The icon is chosen from the station's allegiance string, not from the station type.
        Icon icon = StatusScreen.FindIcon(display, station.Allegiance);
        IsFullScreen = true;
        Scenes.Add(new ZoomEliteLogoScene(display, icon));
        Scenes.Add(new ScrollerScene(display, station));
    }

    private class ZoomEliteLogoScene : AnimationScene
    {
        readonly Icon icon;
        
        public ZoomEliteLogoScene(Display display, Icon icon) : base(display)
        {
            this.icon = icon;
            SetDurationInSeconds(1);
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            // Zoom eases from 0 to 1 over the scene, while opacity eases from 1 by a change of -1
            // down to 0, so the logo grows as it fades.
            var currentZoom = EasingFunctions.EaseInOutQuart(ticksInScene, 0, 1, Duration);
            var fadeOutOpacity = EasingFunctions.EaseInSine(ticksInScene, 1, -1, Duration);

            var bitmap = icon.GetBitmap(IconSize.Huge, IconColor.Orange);
            var newWidth = bitmap.Size.Width * currentZoom;
            var newHeight = bitmap.Size.Height * currentZoom;
            // This centres the scaled bitmap. For example, a 256-pixel-wide Huge bitmap at zoom
            // 0.5 on a 320-pixel screen is 128 wide and is drawn at x = 96.
            var x = (ScreenWidth - newWidth) / 2;
            var y = (ScreenHeight - newHeight) / 2;
            RectangleF scaledRect = new RectangleF(x, y, newWidth, newHeight);
            Display.DrawBitmap(bitmap.Bitmap, scaledRect, fadeOutOpacity, BitmapInterpolationMode.Linear);

            // The vector is returned unchanged because this full-screen scene takes up no layout
            // space.
            return vector;
        }
    }

    private class ScrollerScene : AnimationScene
    {
        readonly DisplayText layout;
        readonly float scrollLength;
        
        public ScrollerScene(Display display, Station station) : base(display)
        {
            // This sets the current thread's culture to the status language before the message is
            // built, and the setting stays on the thread after the constructor returns.
            CultureInfo.CurrentCulture = display.ScreenManager.StatusManager.Language;
            string welcomeMessage = Properties.Resources.WelcomeTo + " " + station.DisplayName + "!";
            // The maximum width and height keep the message on a single line, so Metrics.Width is
            // the full width of the text.
            layout = display.CreateText(EliteFont.Orbitron, FontSize.Large, welcomeMessage, float.MaxValue, float.MaxValue, TextAlignment.Leading);
            SetDurationInSeconds(3);
            // The text starts just past the right edge and must travel the screen width plus its
            // own width to leave on the left. For example, with a 320-pixel screen and 200-pixel
            // text, x goes from 320 to -200.
            scrollLength = ScreenWidth + this.layout.Metrics.Width;
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            var currentX = EasingFunctions.LinearTween(ticksInScene, ScreenWidth, -scrollLength, Duration);
            // Only the vertical position is centred; the horizontal position comes from the
            // scroll.
            var y = (ScreenHeight - layout.Metrics.Height) / 2;

            layout.Draw(new Vector2(currentX, y), Display.GetBrush(EliteBrush.Orange));
            return vector;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The layout is disposed of only on an explicit dispose, not from a finalizer.
                layout?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
