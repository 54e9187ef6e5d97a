using EliteJournalReader.Events;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Animations;

/// <summary>
/// Popup listing friends whose online status changed; further changes while it shows are added to it.
/// </summary>
public class FriendStatusAnimation : MonoAnimation
{
    private const double DURATION = 6;
    private readonly List<string> lines = [];
    private readonly FriendScene scene;

    public FriendStatusAnimation(Display display, FriendsEvent.FriendsEventArgs e) : base(display)
    {
        Scenes.Add(scene = new FriendScene(this));
        Add(e);
    }

    public void Add(FriendsEvent.FriendsEventArgs e)
    {
        lock (lines)
        {
            lines.RemoveAll(l => l.StartsWith(e.Name + ":", StringComparison.Ordinal));
            lines.Add($"{e.Name}: {e.Status}");
        }
        scene.Invalidate();
    }

    private class FriendScene : AnimationScene
    {
        private readonly FriendStatusAnimation animation;
        private TextLayout? text;

        public FriendScene(FriendStatusAnimation animation) : base(animation.Display)
        {
            this.animation = animation;
            SetDurationInSeconds(DURATION);
        }

        public void Invalidate()
        {
            var old = text;
            text = null;
            old?.Dispose();
            SetDurationInSeconds(DURATION);
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            if (text == null)
            {
                string content;
                lock (animation.lines) content = "Friends\n" + string.Join("\n", animation.lines);
                var font = MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.Orbitron);
                text = DXManager.CreateTextLayout(font, Display.IsColor ? FontSize.Medium : 0, content, TextAlignment.Center, WordWrapping.Wrap, Display.Width - 10, Single.MaxValue);
            }
            var brush = Display.IsMono ? Display.GetBrush(EliteBrush.Black) : Display.GetBrush(EliteBrush.Orange);
            vector.Y = Math.Max(0, (Display.Height - text.Metrics.Height) / 2f);
            Display.RenderTarget.DrawTextLayout(vector, text, brush);
            vector.Y += text.Metrics.Height;
            return vector;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { text?.Dispose(); } catch { }
                base.Dispose(disposing);
            }
        }
    }
}
