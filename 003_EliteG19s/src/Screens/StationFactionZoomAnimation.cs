/*
 * Runs a half-second, full-screen animation of a faction icon. The icon starts at its Huge size in
 * the centre of the screen, then shrinks to 5% of that size while moving toward the position
 * passed in as the scene's vector. Its opacity rises from 0 to 1 at the same time. Sizes and the
 * centred start position are measured once in the constructor, and the bitmap resolution is
 * switched each frame to match the current drawn width.
 */
using EliteG19s.Animations;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens;

public class StationFactionZoomAnimation : DisplayAnimation
{
    public StationFactionZoomAnimation(Display display, Icon icon) : base(display)
    {
        IsFullScreen = true;
        Scenes.Add(new ZoomFactionLogoScene(display, icon));
    }

    private class ZoomFactionLogoScene : AnimationScene
    {
        readonly Icon icon;
        readonly float deltaZoom;
        readonly float iconWidth;
        readonly float iconHeight;
        readonly float centeredIconX;
        readonly float centeredIconY;
        
        public ZoomFactionLogoScene(Display display, Icon factionIcon) : base(display)
        {
            icon = factionIcon;
            SetDurationInSeconds(0.5);
            // With a starting zoom of 1, a change of -0.95 ends at a scale of 0.05. For example, a
            // 256-pixel icon ends 12.8 pixels wide.
            deltaZoom = -0.95f;
            // All scaled sizes and the centred start position come from the Huge bitmap, even on
            // frames that draw a smaller bitmap.
            Size2F originalSize = icon.GetBitmap(IconSize.Huge, IconColor.Orange).Size;
            iconWidth = originalSize.Width;
            iconHeight = originalSize.Height;
            centeredIconX = (ScreenWidth - iconWidth) / 2;
            centeredIconY = (ScreenHeight - iconHeight) / 2;
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            // The opacity passes start 0 and change 1, so the icon goes from invisible to fully
            // opaque over the scene.
            var currentZoom = EasingFunctions.EaseInOutQuart(ticksInScene, 1f, deltaZoom, Duration);
            var fadeOutOpacity = EasingFunctions.EaseOutSine(ticksInScene, 0, 1, Duration);
            var iconNewWidth = iconWidth * currentZoom;
            var iconNewHeight = iconHeight * currentZoom;
            IconBitmap bitmap;
            // The source bitmap is picked by the drawn width: below 32 uses Small, below 128 uses
            // Normal, and anything wider uses Huge. The target rectangle always keeps the scaled
            // Huge dimensions.
            if (iconNewWidth < 32)
            {
                bitmap = icon.GetBitmap(IconSize.Small, IconColor.Orange);
            }
            else if (iconNewWidth < 128)
            {
                bitmap = icon.GetBitmap(IconSize.Normal, IconColor.Orange);
            }
            else
            {
                bitmap = icon.GetBitmap(IconSize.Huge, IconColor.Orange);
            }
            // Each axis eases from the centred start to the incoming vector position, since start
            // plus change equals vector.X. The 4-pixel offset applies on every frame, including
            // the first.
            var moveX = EasingFunctions.EaseInOutQuart(ticksInScene, centeredIconX, (vector.X-centeredIconX), Duration) + 4;
            var moveY = EasingFunctions.EaseInOutQuart(ticksInScene, centeredIconY, (vector.Y-centeredIconY), Duration) + 4;
            RectangleF movedRect = new RectangleF(moveX, moveY, iconNewWidth, iconNewHeight);
            Display.DrawBitmap(bitmap.Bitmap, movedRect, fadeOutOpacity, BitmapInterpolationMode.Linear);

            // The vector is returned unchanged, so the scene reserves no space.
            return vector;
        }
    }
}
