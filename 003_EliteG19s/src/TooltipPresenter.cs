using SharpDX;

namespace EliteG19s
{
    /// <summary>
    /// The single hover tooltip of a display. Owners set their target while the pointer is over it and clear it
    /// when it leaves; the screen calls Render last in its frame, so the tip is drawn above everything else,
    /// beside its anchor on the preferred side (the opposite side when that does not fit) and kept on the display.
    /// </summary>
    internal sealed class TooltipPresenter : IDisposable
    {
        private const float Padding = 4, Gap = 6;
        private readonly Display display;
        private readonly object gate = new();
        private TooltipTarget target;
        private DisplayText text;
        private string shownText;

        public TooltipPresenter(Display display)
        {
            this.display = display;
        }

        public void SetTarget(TooltipTarget newTarget)
        {
            lock (gate)
            {
                if (ReferenceEquals(target, newTarget))
                    return;
                target = string.IsNullOrEmpty(newTarget?.Text) ? null : newTarget;
            }
            display.RequestRedraw();
        }

        public void Clear() => ClearIf(_ => true);

        /// <summary>Clears the tip only when it belongs to the given owner.</summary>
        public void Clear(object owner) => ClearIf(t => ReferenceEquals(t.Owner, owner));

        private void ClearIf(Func<TooltipTarget, bool> condition)
        {
            lock (gate)
            {
                if (target == null || !condition(target))
                    return;
                target = null;
            }
            display.RequestRedraw();
        }

        public void Render()
        {
            TooltipTarget current;
            lock (gate)
                current = target;
            var renderTarget = display.RenderTarget;
            if (current == null || renderTarget == null || renderTarget.IsDisposed)
                return;

            if (text == null || shownText != current.Text)
            {
                text?.Dispose();
                shownText = current.Text;
                text = display.CreateText(EliteFont.Sintony, display.IsMono ? FontSize.Mono : FontSize.ExtraSmall, shownText, Math.Max(40, display.Width / 2f));
            }

            var rect = Place(current, new Size2F(text.Metrics.Width + 2 * Padding, text.Metrics.Height + 2 * Padding));
            var foreground = display.GetBrush(display.IsMono ? EliteBrush.Black : EliteBrush.Orange);
            renderTarget.FillRectangle(rect, display.GetBrush(display.IsMono ? EliteBrush.White : EliteBrush.Background));
            renderTarget.DrawRectangle(rect, foreground);
            text.Draw(new Vector2(rect.X + Padding, rect.Y + Padding), foreground);
        }

        private RectangleF Place(TooltipTarget tip, Size2F size)
        {
            var anchor = tip.AnchorBounds;
            float centerX = anchor.X + (anchor.Width - size.Width) / 2, centerY = anchor.Y + (anchor.Height - size.Height) / 2;
            RectangleF At(TooltipPlacement placement) => placement switch
            {
                TooltipPlacement.Above => new RectangleF(centerX, anchor.Top - Gap - size.Height, size.Width, size.Height),
                TooltipPlacement.Left => new RectangleF(anchor.Left - Gap - size.Width, centerY, size.Width, size.Height),
                TooltipPlacement.Right => new RectangleF(anchor.Right + Gap, centerY, size.Width, size.Height),
                _ => new RectangleF(centerX, anchor.Bottom + Gap, size.Width, size.Height),
            };
            bool Fits(RectangleF r) => r.Left >= 0 && r.Top >= 0 && r.Right <= display.Width && r.Bottom <= display.Height;

            TooltipPlacement[] order = tip.PreferredPlacement switch
            {
                TooltipPlacement.Above => [TooltipPlacement.Above, TooltipPlacement.Below],
                TooltipPlacement.Left => [TooltipPlacement.Left, TooltipPlacement.Right],
                TooltipPlacement.Right => [TooltipPlacement.Right, TooltipPlacement.Left],
                _ => [TooltipPlacement.Below, TooltipPlacement.Above],
            };
            var rect = order.Select(At).Where(Fits).DefaultIfEmpty(At(order[0])).First();
            rect.X = Math.Max(0, Math.Min(rect.X, display.Width - rect.Width));
            rect.Y = Math.Max(0, Math.Min(rect.Y, display.Height - rect.Height));
            return rect;
        }

        public void Dispose()
        {
            text?.Dispose();
            text = null;
        }
    }
}
