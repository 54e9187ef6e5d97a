/*
 * Builds the status screen's system and station animations from StarSystem and Station data.
 * StationServicesAnimation takes the catalog's service list and shows either a fixed "no services"
 * text or a ticker scene that scrolls the service names. SystemBannerAnimation plays a full-screen
 * logo zoom followed by a scrolling "entered system" message. SystemFactionZoomAnimation shrinks a
 * faction icon from the screen centre to the position passed in at render time.
 * SystemInfoAnimation adds one fly-in, hold and fade-out scene per available system fact, and
 * SystemNameAnimation draws an icon beside the system name. Scenes that draw inline content return
 * the vector moved down by the height they used, which positions whatever renders next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization.Json;
using EDDBInfo.Models.Spansh;
using EliteG19s.Animations;
using EliteG19s.Utilities;
using Newtonsoft.Json.Linq;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using Brush = SharpDX.Direct2D1.Brush;
using Color = SharpDX.Color;
using Icon = EliteG19s.Icon;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens.Status
{
    internal class StationServicesAnimation : LoopingAnimation
    {
        /// <summary>
        /// Set only in the no-services case; Render uses it being non-null to decide whether to
        /// draw the message.
        /// </summary>
        private readonly DisplayText? textLayout;

        public StationServicesAnimation(Display display, Station station) : base(display)
        {
            // A null station leaves both the message and the scene list empty, so Render only
            // delegates to the base class.
            if (station == null)
            {
                return;
            }

            var services = StationServiceCatalog.GetServices(station);
            // An empty list shows the static message and returns before any ticker scene is added,
            // so the message and the ticker never appear together.
            if (services.Count == 0)
            {
                textLayout = display.CreateText(EliteFont.Sintony, FontSize.Small, Properties.Resources.NoServicesAvailable);
                return;
            }

            var ticker = new Ticker(display, services);
            Scenes.Add(ticker);
        }

        public override Vector2 Render(Vector2 vector, long ticks)
        {
            // The message is drawn first, and the vector is advanced by its height so that any
            // base scenes render below it.
            if (textLayout is not null)
            {
                textLayout.Draw(vector, Display.GetBrush(EliteBrush.Orange));
                vector.Y += textLayout.Metrics.Height;
            }

            return base.Render(vector, ticks);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                // The IsDisposed check keeps a repeated Dispose call from disposing the message
                // layout twice.
                textLayout?.Dispose();
            }

            base.Dispose(disposing);
        }

        private class Ticker : AnimationScene
        {
            private readonly TickerBand<string, ServiceTickerRenderer> tickerBand;
            private readonly DisplayText textLayout;
            private bool hasItems;

            public Ticker(Display display, IReadOnlyList<StationServiceEntry> services) : base(display)
            {
                // The band gets a 20-second duration, while the scene's own Duration is
                // long.MaxValue, so the scene does not end on time.
                var tickerDuration = SecondsToTicks(20);
                Duration = long.MaxValue;
                tickerBand = new TickerBand<string, ServiceTickerRenderer>(display, tickerDuration);
                textLayout = display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, Properties.Resources.StationServices + ":");
                if (services is not null)
                {
                    foreach (var service in services)
                    {
                        // Only the display name reaches the ticker; icon, tooltip and priority are
                        // not used here.
                        tickerBand.AddItem(service.Name);
                    }
                }

                hasItems = tickerBand.HasItems;
                // When the band reports no items, a placeholder is added, so hasItems is true
                // after every construction.
                if (!hasItems)
                {
                    tickerBand.AddItem(Properties.Resources.None);
                    hasItems = true;
                }
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                if (hasItems)
                {
                    textLayout.Draw(vector, Display.GetBrush(EliteBrush.Orange));
                    vector.Y += textLayout.Metrics.Height;
                    // The label is drawn, then the band on the next line, and the vector then
                    // advances by a fixed 29 rather than a measured band height.
                    tickerBand.Render(vector.Y, Display.Width, ticksInScene);
                    vector.Y += 29;
                }

                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    textLayout?.Dispose();
                    tickerBand.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        private class ServiceTickerRenderer : TickerRenderer<string>
        {
            private const float margin = 10;
            private DisplayText? layout;
            private bool isEmpty;

            public override void Initialize(Display display, string text)
            {
                base.Initialize(display, text);
                // Disposes any layout from an earlier Initialize call so that re-initializing the
                // renderer does not leak it.
                layout?.Dispose();
                layout = null;
                // Empty text gets no layout, just a blank gap of a quarter of the display width; a
                // display 320 wide gives a gap of 80.
                isEmpty = string.IsNullOrEmpty(text);
                if (!isEmpty)
                {
                    layout = display.CreateTextNoWrap(EliteFont.Sintony, FontSize.Medium, text);
                    // Metrics are calculated before Width is read, so the item's width matches the
                    // unwrapped text.
                    layout.CalcMetrics();
                    Width = layout!.Metrics.Width;
                }
                else
                {
                    Width = 0.25f * display.Width;
                }
            }

            public override float Render(float y, long currentTicks)
            {
                if (!IsVisible)
                {
                    return 0;
                }

                // The position is derived from the ticks elapsed since this item's StartTick, so
                // each item moves on its own schedule.
                var ticksInScene = currentTicks - StartTick;
                var x = EasingFunctions.LinearTween(ticksInScene, StartX, TargetEndX, Duration);

                if (!isEmpty)
                {
                    layout!.Draw(new Vector2(x, y), Display.GetBrush(EliteBrush.Orange));
                }

                // The return value is the item's right edge plus the margin, which the caller can
                // use to place the next item. At x=100 and Width=60 it returns 170; at x=-50 and
                // Width=40 the right edge is -10, so the item is marked invisible and 0 is
                // returned.
                if (x + Width < 0)
                {
                    IsVisible = false;
                    return 0;
                }

                return x + Width + margin;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    layout?.Dispose();
                }

                base.Dispose(disposing);
            }
        }
    }

    public class SystemBannerAnimation : DisplayAnimation
    {
        public SystemBannerAnimation(Display display, StarSystem system) : base(display)
        {
            // Runs full-screen: the 1-second logo scene plays first, then the 3-second scroller.
            IsFullScreen = true;
            Scenes.Add(new ZoomEliteLogoScene(display));
            Scenes.Add(new ScrollerScene(display, system));
        }

        private class ZoomEliteLogoScene : AnimationScene
        {
            private readonly Icon icon;

            public ZoomEliteLogoScene(Display display) : base(display)
            {
                icon = display.Icons[IconType.Elite];

                SetDurationInSeconds(1);
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                // Zoom eases from 0 to 1 while opacity eases from 1 to 0, so the logo grows from
                // the centre as it fades out. The rectangle is re-centred each frame from the
                // scaled size.
                var zoom = EasingFunctions.EaseInOutQuart(ticksInScene, 0, 1, Duration);
                var opacity = EasingFunctions.EaseInSine(ticksInScene, 1, -1, Duration);
                var iconBitmap = icon.GetBitmap(IconSize.Huge, IconColor.Orange);
                var iconWidth = iconBitmap.Size.Width * zoom;
                var iconHeight = iconBitmap.Size.Height * zoom;
                var iconX = (ScreenWidth - iconWidth) / 2;
                var iconY = (ScreenHeight - iconHeight) / 2;
                var rectangle = new RectangleF(iconX, iconY, iconWidth, iconHeight);
                Display.DrawBitmap(
                    iconBitmap.Bitmap,
                    rectangle,
                    opacity,
                    BitmapInterpolationMode.Linear);

                return vector;
            }
        }

        private class ScrollerScene : AnimationScene
        {
            private readonly DisplayText layout;
            private readonly float scrollLength;

            public ScrollerScene(Display display, StarSystem system) : base(display)
            {
                var text = Properties.Resources.YouHaveEntered + " " + system.Name;
                layout = display.CreateText(EliteFont.Orbitron, FontSize.Large, text);
                SetDurationInSeconds(3);
                // The text starts at the right screen edge and ends at ScreenWidth - scrollLength,
                // which is minus the text width, so it leaves the screen fully. A 320-wide screen
                // with 500-wide text moves x from 320 to -500 over 3 seconds.
                scrollLength = ScreenWidth + layout.Metrics.Width;
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                var x = EasingFunctions.LinearTween(ticksInScene, ScreenWidth, -scrollLength, Duration);
                // Centres the text vertically using its measured height.
                var y = (ScreenHeight - layout.Metrics.Height) / 2;
                layout.Draw(new Vector2(x, y), Display.GetBrush(EliteBrush.Orange));
                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    layout?.Dispose();
                }

                base.Dispose(disposing);
            }
        }
    }

    public class SystemFactionZoomAnimation : DisplayAnimation
    {
        public SystemFactionZoomAnimation(Display display, Icon icon) : base(display)
        {
            IsFullScreen = true;
            Scenes.Add(new ZoomFactionLogoScene(display, icon));
        }

        private class ZoomFactionLogoScene : AnimationScene
        {
            private readonly Icon icon;
            private readonly float deltaZoom;
            private readonly float iconWidth;
            private readonly float iconHeight;
            private readonly float centeredIconX;
            private readonly float centeredIconY;

            public ZoomFactionLogoScene(Display display, Icon factionIcon) : base(display)
            {
                icon = factionIcon;
                SetDurationInSeconds(0.5);
                // Gives a change of -0.95, so zoom eases from 1 down to 0.05 and the icon ends at
                // 5% of its Huge size.
                deltaZoom = 1 - 1.95f;
                // The Huge size and its centred position are measured once, because every frame
                // scales from them.
                var iconBitmap = icon.GetBitmap(IconSize.Huge, IconColor.Orange).Size;
                iconWidth = iconBitmap.Width;
                iconHeight = iconBitmap.Height;

                centeredIconX = (ScreenWidth - iconWidth) / 2;
                centeredIconY = (ScreenHeight - iconHeight) / 2;
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                var zoom = EasingFunctions.EaseInOutQuart(ticksInScene, 1, deltaZoom, Duration);
                // Opacity rises from 0 to 1, so the icon fades in while it shrinks.
                var opacity = EasingFunctions.EaseOutSine(ticksInScene, 0, 1, Duration);

                var renderWidth = iconWidth * zoom;
                var renderHeight = iconHeight * zoom;

                // Choose image size based on sizing
                Bitmap bitmap;
                // The bitmap tier follows the drawn width, while the rectangle keeps renderWidth.
                // A 256-wide Huge icon at zoom 0.4 is 102.4 wide and uses the Normal bitmap,
                // scaled linearly.
                if (renderWidth < 32)
                {
                    bitmap = icon.GetBitmap(IconSize.Small, IconColor.Orange).Bitmap;
                }
                else if (renderWidth < 128)
                {
                    bitmap = icon.GetBitmap(IconSize.Normal, IconColor.Orange).Bitmap;
                }
                else
                {
                    bitmap = icon.GetBitmap(IconSize.Huge, IconColor.Orange).Bitmap;
                }

                // Scroll into center
                var x = EasingFunctions.EaseInOutQuart(ticksInScene, centeredIconX, vector.X - centeredIconX, Duration) + 4; // add padding
                // Both coordinates ease from the centred position toward the vector passed in, so
                // at the end the icon's top-left sits at that vector plus 4. The vector itself is
                // returned unchanged.
                var y = EasingFunctions.EaseInOutQuart(ticksInScene, centeredIconY, vector.Y - centeredIconY, Duration) + 4; // add padding

                var rectangle = new RectangleF(x, y, renderWidth, renderHeight);

                Display.DrawBitmap(
                    bitmap,
                    (RawRectangleF)rectangle,
                    opacity,
                    BitmapInterpolationMode.Linear);

                return vector;
            }
        }
    }

    internal class SystemInfoAnimation : LoopingAnimation
    {
        private static readonly System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

        public SystemInfoAnimation(Display display, StarSystem system) : base(display)
        {
            // Used as the format provider below, so it controls separators such as the
            // population's digit grouping.
            var language = display.ScreenManager.StatusManager.Language;
            // Requires a non-empty allegiance or government other than "None"; otherwise no scenes
            // are added, even when population or economy data exists. A null system also gives
            // false, which protects the member accesses below. Allegiance "None" with government
            // "Anarchy" still counts as present.
            var systemDataPresent = system is not null && ((!string.IsNullOrEmpty(system.Allegiance) && "None" != system.Allegiance) || (!string.IsNullOrEmpty(system.Government) && "None" != system.Government));

            if (systemDataPresent)
            {
                // Only emptiness is checked here, so "Allegiance: None" is still shown when the
                // government qualifies.
                if (!string.IsNullOrEmpty(system.Allegiance))
                {
                    // The format puts the label argument first even though it is passed second,
                    // producing "Label: value".
                    AddInfo(string.Format(language, "{1}: {0}", system.Allegiance, Properties.Resources.Allegiance));
                }

                if (system.Population.HasValue)
                {
                    // "#,0" adds digit grouping with no decimals; with a comma-grouping culture,
                    // 1234567 becomes "1,234,567".
                    AddInfo(string.Format(language, "{1}: {0:#,0}", system.Population.Value, Properties.Resources.Population));
                }

                if (!string.IsNullOrEmpty(system.PrimaryEconomy))
                {
                    // The secondary economy is appended with the localized "and" only when it is
                    // present and is not "None".
                    if (!string.IsNullOrEmpty(system.SecondaryEconomy) && "None" != system.SecondaryEconomy)
                    {
                        AddInfo(string.Format(language, "{2}: {0} {3} {1}", system.PrimaryEconomy, system.SecondaryEconomy, Properties.Resources.Economy, Properties.Resources.and));
                    }
                    else
                    {
                        AddInfo(string.Format(language, "{1}: {0}", system.PrimaryEconomy, Properties.Resources.Economy));
                    }
                }

                if (!string.IsNullOrEmpty(system.Government))
                {
                    AddInfo(string.Format(language, "{1}: {0}", system.Government, Properties.Resources.Government));
                }
            }
        }

        private void AddInfo(string text)
        {
            // Each fact becomes its own scene, added to Scenes in the order the facts are checked
            // above.
            Scenes.Add(new SystemInfoScene(Display, text));
        }

        private class SystemInfoScene : MultiAnimationScene
        {
            private readonly DisplayText infoLayout;
            private readonly Brush infoBrush;

            /// <summary>
            /// Three sub-scenes share one layout and one brush: a 0.5-second fly-in, a 5-second
            /// hold and a 0.5-second fade-out. The scene creates its own brush because FlyIn and
            /// FadeOut change its Opacity.
            /// </summary>
            public SystemInfoScene(Display display, string text) : base(display, false)
            {
                infoLayout = display.CreateText(EliteFont.Sintony, FontSize.Small, text);
                infoBrush = display.CreateBrush(EliteColors.Orange);
                AddScene(new FlyIn(display, 0.5, this));
                AddScene(new DisplayInfo(display, 5, this));
                AddScene(new FadeOut(display, 0.5, this));
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    infoLayout?.Dispose();
                    infoBrush?.Dispose();
                }

                base.Dispose(disposing);
            }

            private class DisplayInfo : AnimationScene
            {
                /// <summary>
                /// Protected so the subclasses can reach the parent scene's layout and brush.
                /// </summary>
                protected SystemInfoScene mainScene;

                internal DisplayInfo(Display display, double durationInSeconds, SystemInfoScene mainScene) : base(display)
                {
                    SetDurationInSeconds(durationInSeconds);
                    this.mainScene = mainScene;
                }

                protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
                {
                    // The hold phase never sets opacity, so it draws at whatever the last FlyIn
                    // frame left, which is near 1.
                    mainScene.infoLayout.Draw(new Vector2(CalcX(vector, ticksInScene), vector.Y), mainScene.infoBrush);
                    // Advances by the text height plus a gap of 10, so the next content starts
                    // below this line.
                    vector.Y += mainScene.infoLayout.Metrics.Height + 10;
                    return vector;
                }

                /// <summary>
                /// By default the text stays at the incoming x; FlyIn and FadeOut override this to
                /// move it.
                /// </summary>
                protected virtual float CalcX(Vector2 vector, long ticksInScene) => vector.X;
            }

            private class FlyIn : DisplayInfo
            {
                internal FlyIn(Display display, double duration, SystemInfoScene mainScene) : base(display, duration, mainScene)
                {
                }

                protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
                {
                    // Opacity rises from 0 to 1 while x eases from ScreenWidth to vector.X, so the
                    // text slides in from the right edge.
                    mainScene.infoBrush.Opacity = EasingFunctions.EaseInCubic(ticksInScene, 0, 1, Duration);
                    return base.RenderScene(vector, ticksInScene);
                }

                protected override float CalcX(Vector2 vector, long ticksInScene)
                {
                    return EasingFunctions.EaseOutQuad(ticksInScene, ScreenWidth, vector.X - ScreenWidth, Duration);
                }
            }

            private class FadeOut : DisplayInfo
            {
                internal FadeOut(Display display, double duration, SystemInfoScene mainScene) : base(display, duration, mainScene)
                {
                }

                protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
                {
                    // Opacity falls from 1 to 0 while x moves from vector.X to minus the text
                    // width, so the text leaves fully to the left.
                    mainScene.infoBrush.Opacity = EasingFunctions.EaseOutCubic(ticksInScene, 1, -1, Duration);
                    return base.RenderScene(vector, ticksInScene);
                }

                protected override float CalcX(Vector2 vector, long ticksInScene)
                {
                    return EasingFunctions.EaseInQuad(ticksInScene, vector.X, (-vector.X) - mainScene.infoLayout.Metrics.Width, Duration);
                }
            }
        }
    }

    public class SystemNameAnimation : LoopingAnimation
    {
        public SystemNameAnimation(Display display, StarSystem system, Icon icon) : base(display)
        {
            Scenes.Add(new ShowSystemName(display, system, icon));
        }

        private class ShowSystemName : AnimationScene
        {
            private readonly Icon starSystemIcon;
            private readonly DisplayText systemLayout;
            /// <summary>
            /// Static, so it is measured only once, while it is still zero, and shared by every
            /// instance. "Gg" gives the height of one MediumLarge line including ascender and
            /// descender.
            /// </summary>
            private static float singleLineHeight;

            public ShowSystemName(Display display, StarSystem system, Icon icon) : base(display)
            {
                Duration = long.MaxValue;
                if (singleLineHeight == 0)
                {
                    using var layout = display.CreateText(EliteFont.Sintony, FontSize.MediumLarge, "Gg");
                    singleLineHeight = layout.Metrics.Height;
                }

                starSystemIcon = icon;
                // Wraps at the display width minus 50, leaving room beside the icon; long names
                // may span several lines.
                systemLayout = display.CreateText(EliteFont.Sintony, FontSize.MediumLarge, system.Name, display.Width - 50);
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                // The padding goes into the vector that is returned, so content rendered below is
                // also shifted by 4.
                vector.X += 4;
                vector.Y += 4;
                var iconBitmap = starSystemIcon.GetBitmap(IconSize.Normal, IconColor.Orange);
                var textHeight = systemLayout.Metrics.Height;
                // Centres the first text line against the icon using the single-line height, so a
                // wrapped name does not shift its first line. A 32-high icon with a 24-high line
                // gives an offset of 4; the offset is negative when the line is taller than the
                // icon.
                var iconAdjustment = (iconBitmap.Size.Height - singleLineHeight) / 2;
                Display.DrawBitmap(
                    iconBitmap.Bitmap,
                    new RectangleF(vector.X, vector.Y, iconBitmap.Size.Width, iconBitmap.Size.Height),
                    1,
                    BitmapInterpolationMode.Linear);

                systemLayout.Draw(
                    Vector2.Add(vector, new Vector2(iconBitmap.Size.Width + 5, iconAdjustment)),
                    Display.GetBrush(EliteBrush.Orange)
                );

                // Advances by the taller of the icon and the possibly wrapped text.
                vector.Y += Math.Max(iconBitmap.Size.Height, textHeight);

                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    systemLayout.Dispose();
                }

                base.Dispose(disposing);
            }
        }
    }
}
