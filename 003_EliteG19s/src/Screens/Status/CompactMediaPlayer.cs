using System;
using System.Collections.Generic;
using EliteG19s.Fonts;
using SharpDX;
using SharpDX.Direct2D1;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens.Status;

/// <summary>
/// Now-playing panel of the large status screen: cover art, four metadata lines (title, album or
/// chapter, artist, source) that scroll once when too wide, a progress bar and transport buttons.
/// </summary>
internal sealed class CompactMediaPlayer : IDisposable
{
    private const float Padding = 6f;
    private readonly Display display;
    private readonly AudioProvider provider;
    private readonly MediaSnapshot media;
    private readonly CompactMediaPlayerCommands commands;
    private readonly CompactMediaMetadataLine[] lines = new CompactMediaMetadataLine[CompactMediaMetadata.MetadataLineCount];
    private readonly List<(RectangleF Rect, FontAwesome Glyph, Action Action)> buttons = new();
    private readonly Dictionary<FontAwesome, DisplayText> glyphs = new();
    private CompactMediaPlayerScrollState scrollState;
    private RectangleF bounds;
    private RectangleF coverRect, metadataRect, progressRect;
    private Bitmap coverArt;
    private RenderTarget coverArtTarget;
    private DisplayText emptyText;
    private bool isLaidOut;
    private bool disposed;

    internal CompactMediaPlayer(Display display, AudioProvider provider, MediaSnapshot media, CompactMediaPlayerScrollState scrollState = null)
    {
        this.display = display;
        this.provider = provider;
        this.media = media ?? MediaSnapshot.Empty;
        this.scrollState = scrollState;
        commands = CompactMediaPlayerCommands.FromProvider(provider);
        bounds = new RectangleF(0, 0, display?.Width / 2f ?? 0, display?.Height / 3f ?? 0);
    }

    internal bool RequiresContinuousRedraw => Array.Exists(lines, l => l?.RequiresContinuousRedraw == true);

    /// <summary>The progress bar moves once a second while a track with a known length plays.</summary>
    internal TimeSpan? RedrawInterval => media.IsPlaying && media.Duration > TimeSpan.Zero ? TimeSpan.FromSeconds(1) : null;

    internal void SetPanelBounds(RectangleF panelBounds)
    {
        if (panelBounds != bounds)
        {
            scrollState = CaptureScrollState();
            bounds = panelBounds;
            isLaidOut = false;
        }
    }

    internal CompactMediaPlayerScrollState CaptureScrollState() => !isLaidOut ? scrollState : new CompactMediaPlayerScrollState
    {
        Title = lines[0]?.CaptureScrollState(),
        AlbumOrChapter = lines[1]?.CaptureScrollState(),
        Artist = lines[2]?.CaptureScrollState(),
        Source = lines[3]?.CaptureScrollState(),
    };

    /// <summary>Clicks come in display coordinates; a hit runs the button's command.</summary>
    internal bool TryHandleClick(float x, float y)
    {
        foreach (var (rect, _, action) in buttons)
        {
            if (action != null && rect.Contains(x - bounds.X, y - bounds.Y))
            {
                action();
                return true;
            }
        }
        return false;
    }

    internal void Draw(Vector2 origin, long ticks)
    {
        if (disposed || display?.RenderTarget == null || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        EnsureLayout();
        var target = display.RenderTarget;
        if (!media.HasUsableMetadata)
        {
            emptyText ??= display.CreateText(EliteFont.EuroCaps, FontSize.Medium, "NO MEDIA PLAYING");
            emptyText.Draw(new Vector2(origin.X + (bounds.Width - emptyText.Metrics.Width) / 2f, origin.Y + (bounds.Height - emptyText.Metrics.Height) / 2f), display.GetBrush(EliteBrush.Orange));
            return;
        }

        var cover = Offset(coverRect, origin);
        EnsureCoverArt(target);
        if (coverArt != null)
        {
            display.DrawBitmap(coverArt, cover, 1f, BitmapInterpolationMode.Linear);
        }
        else
        {
            DrawGlyph(FontAwesome.music, cover, EliteBrush.DarkOrange);
        }

        for (int i = 0; i < lines.Length; i++)
        {
            var lineBounds = Offset(CompactMediaMetadata.GetLineBounds(metadataRect, i, lines.Length, CompactMediaMetadata.MetadataLineGap), origin);
            target.PushAxisAlignedClip(lineBounds, AntialiasMode.Aliased);
            lines[i].Draw(lineBounds.TopLeft, lineBounds, display.GetBrush(i == 0 ? EliteBrush.Orange : EliteBrush.Yellow), ticks);
            target.PopAxisAlignedClip();
        }

        var time = provider?.CurrentTime ?? media.CurrentTime;
        var duration = provider?.CurrentDuration ?? media.Duration;
        if (duration > TimeSpan.Zero && time.HasValue)
        {
            var bar = Offset(progressRect, origin);
            float progress = (float)Math.Max(0, Math.Min(1, time.Value.TotalSeconds / duration.Value.TotalSeconds));
            target.DrawRectangle(bar, display.GetBrush(EliteBrush.DarkOrange));
            target.FillRectangle(new RectangleF(bar.X, bar.Y, bar.Width * progress, bar.Height), display.GetBrush(EliteBrush.Orange));
        }

        foreach (var (rect, glyph, action) in buttons)
        {
            var r = Offset(rect, origin);
            target.DrawRectangle(r, display.GetBrush(action == null ? EliteBrush.DarkOrange : EliteBrush.Orange));
            DrawGlyph(glyph == FontAwesome.play && (provider?.IsPlaying ?? media.IsPlaying) ? FontAwesome.stop : glyph, r, EliteBrush.Orange);
        }
    }

    private void EnsureLayout()
    {
        if (isLaidOut)
        {
            return;
        }

        isLaidOut = true;
        float buttonSize = Math.Max(18f, Math.Min(40f, bounds.Height / 5f));
        float coverSize = Math.Max(0f, Math.Min(bounds.Height - buttonSize - 3 * Padding, bounds.Width / 3f));
        coverRect = new RectangleF(Padding, Padding, coverSize, coverSize);
        float textLeft = coverRect.Right + Padding;
        metadataRect = new RectangleF(textLeft, Padding, Math.Max(0f, bounds.Width - textLeft - Padding), coverSize);
        progressRect = new RectangleF(Padding, coverRect.Bottom + Padding / 2f, Math.Max(0f, bounds.Width - 2 * Padding), 3f);

        buttons.Clear();
        var row = new (FontAwesome, Action)[]
        {
            (FontAwesome.step_backward, commands.Previous), (FontAwesome.backward, commands.SkipBack), (FontAwesome.play, commands.TogglePlayPause),
            (FontAwesome.forward, commands.SkipForward), (FontAwesome.step_forward, commands.Next),
        };
        float rowLeft = (bounds.Width - row.Length * (buttonSize + Padding) + Padding) / 2f;
        for (int i = 0; i < row.Length; i++)
        {
            buttons.Add((new RectangleF(rowLeft + i * (buttonSize + Padding), bounds.Height - buttonSize - Padding, buttonSize, buttonSize), row[i].Item1, row[i].Item2));
        }

        var values = new[] { media.Title, media.Chapter ?? media.Album, media.Artist, media.Source };
        var snapshots = new[] { scrollState?.Title, scrollState?.AlbumOrChapter, scrollState?.Artist, scrollState?.Source };
        bool scrolling = CompactMediaMetadata.ShouldEnableScrolling(display is VRDisplay);
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i]?.Dispose();
            lines[i] = new CompactMediaMetadataLine(display, EliteFont.Sintony, i == 0 ? FontSize.Medium : FontSize.Small, values[i], metadataRect.Width, snapshots[i], scrolling);
        }
    }

    private void EnsureCoverArt(RenderTarget target)
    {
        if (!media.HasArtwork || ReferenceEquals(coverArtTarget, target))
        {
            return;
        }

        coverArt?.Dispose();
        coverArt = null;
        coverArtTarget = target;
        using var snapshot = provider?.GetCurrentArtSnapshot();
        if (snapshot != null)
        {
            coverArt = display.DXManager.LoadBitmap(snapshot, target);
        }
    }

    private void DrawGlyph(FontAwesome glyph, RectangleF rect, EliteBrush brush)
    {
        if (!glyphs.TryGetValue(glyph, out var text))
        {
            glyphs[glyph] = text = display.CreateText(EliteFont.FontAwesome, FontSize.Small, glyph.AsString());
        }
        text.Draw(new Vector2(rect.X + (rect.Width - text.Metrics.Width) / 2f, rect.Y + (rect.Height - text.Metrics.Height) / 2f), display.GetBrush(brush));
    }

    private static RectangleF Offset(RectangleF rect, Vector2 origin) => new(rect.X + origin.X, rect.Y + origin.Y, rect.Width, rect.Height);

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        foreach (var line in lines)
        {
            line?.Dispose();
        }
        foreach (var text in glyphs.Values)
        {
            text.Dispose();
        }
        glyphs.Clear();
        emptyText?.Dispose();
        coverArt?.Dispose();
    }
}
