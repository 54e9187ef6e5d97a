/*
 * Places a card inside a drawing area by percentages, optionally tops it with an icon, title and
 * divider header, and hosts animations and scenes that are started, drawn, looped or discarded
 * together. CalculateBounds (or Layout) must run before Render draws anything, because a card
 * whose Bounds have no width or height is inactive and skipped. Render clips to Bounds, draws the
 * header and then each running animation and unfinished scene at the body origin, restarts or
 * removes finished items, and draws the border outside the clip. Content and header changes invoke
 * the redraw callback. Selection turns the border yellow for a window measured in Stopwatch ticks.
 */
using System.Collections.Generic;

using EliteG19s.Animations;
using EliteG19s.Fonts;
using System;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Screens
{
	public sealed class DisplayCard : IDisposable
	{
		private const float MaximumPercent = 100f;
		private const float BorderThickness = 2f;
		private const float MaximumCornerRadius = 3f;
		internal static readonly TimeSpan SelectionHighlightDuration = TimeSpan.FromSeconds(3);
		/// <summary>
		/// Converts the highlight duration into Stopwatch timestamp units so it can be added
		/// directly to GetTimestamp values; at a 10 MHz frequency, 3 seconds become 30,000,000
		/// ticks.
		/// </summary>
		private static readonly long SelectionHighlightDurationTicks = (long)(System.Diagnostics.Stopwatch.Frequency * SelectionHighlightDuration.TotalSeconds);

		private DisplayCardHeader header;
		/// <summary>
		/// Invoked on every content or header change; cleared by Dispose so nothing is called back
		/// afterwards.
		/// </summary>
		private Action redrawRequested;
		private bool isSelected;
		/// <summary>
		/// Stopwatch timestamp at which the yellow highlight ends; zero while the card is not
		/// selected.
		/// </summary>
		private long selectionHighlightExpiresAtTicks;
		private bool disposed;

		internal void SetRedrawCallback(Action callback)
		{
			redrawRequested = callback;
		}

		private void NotifyContentChanged()
		{
			redrawRequested?.Invoke();
		}

		private readonly List<DisplayAnimation> animations = new List<DisplayAnimation>();
		private readonly List<AnimationScene> scenes = new List<AnimationScene>();
		/// <summary>
		/// Items in these sets are restarted instead of removed when they finish while the card is
		/// started.
		/// </summary>
		private readonly HashSet<DisplayAnimation> loopingAnimations = new HashSet<DisplayAnimation>();
		private readonly HashSet<AnimationScene> loopingScenes = new HashSet<AnimationScene>();

		public DisplayCard(
			string name,
			float xPercent,
			float yPercent,
			float widthPercent,
			float heightPercent)
		{
			Name = name ?? string.Empty;
			XPercent = xPercent;
			YPercent = yPercent;
			WidthPercent = widthPercent;
			HeightPercent = heightPercent;
		}

		public string Name { get; }

		public float XPercent { get; set; }

		public float YPercent { get; set; }

		public float WidthPercent { get; set; }

		public float HeightPercent { get; set; }

		public float MarginPercent { get; set; }

		public int? MinimumHeightPixels { get; set; }

		public DisplayCardHeaderConfiguration Header { get; private set; }

		/// <summary>
		/// When the header exists and is visible, the body starts BodyOffset pixels below the top
		/// of Bounds; otherwise it starts at the top-left corner of Bounds.
		/// </summary>
		public Vector2 BodyOrigin => header != null && Header.IsVisible
				? header.GetBodyOrigin(Bounds)
				: new Vector2(Bounds.Left, Bounds.Top);

		public DisplayCardHeaderLayout HeaderLayout => header?.Layout ?? default;

		/// <summary>
		/// The header object is created on first use. Its SetConfiguration ignores an equal
		/// configuration, and otherwise drops cached resources so the next Render rebuilds them.
		/// The redraw callback fires either way.
		/// </summary>
		public void SetHeader(DisplayCardHeaderConfiguration configuration)
		{
			ThrowIfDisposed();
			Header = configuration;
			if (header == null)
			{
				header = new DisplayCardHeader();
			}

			header.SetConfiguration(configuration);
			NotifyContentChanged();
		}

		public RectangleF AvailableDrawingRectangle { get; private set; }

		public RectangleF PercentageBounds { get; private set; }

		public RectangleF Bounds { get; private set; }

		public int EffectiveMinimumHeightPixels { get; private set; }

		public IList<DisplayAnimation> Animations => animations;

		public IList<AnimationScene> Scenes => scenes;

		internal bool IsSelected
		{
			get => isSelected;
			// Setting true, even on a card that is already selected, restarts the highlight
			// window; setting false zeroes the expiry so the highlight ends at once.
			set
			{
				isSelected = value;
				if (value)
				{
					RefreshSelectionHighlight();
				}
				else
				{
					selectionHighlightExpiresAtTicks = 0;
				}
			}
		}

		internal long SelectionHighlightExpiresAtTicks => selectionHighlightExpiresAtTicks;

		internal bool IsSelectionHighlightActive =>
				IsSelectionHighlightActiveAt(System.Diagnostics.Stopwatch.GetTimestamp());

		/// <summary>
		/// Uses a strict comparison, so a highlight refreshed at timestamp t is active up to t +
		/// duration - 1 and inactive at exactly t + duration.
		/// </summary>
		internal bool IsSelectionHighlightActiveAt(long timestamp) =>
				isSelected && timestamp < selectionHighlightExpiresAtTicks;

		/// <summary>
		/// Has no effect on a card that is not selected, so refreshing never highlights an
		/// unselected card.
		/// </summary>
		internal void RefreshSelectionHighlight()
		{
			if (isSelected)
			{
				selectionHighlightExpiresAtTicks = System.Diagnostics.Stopwatch.GetTimestamp() +
						SelectionHighlightDurationTicks;
			}
		}

		internal EliteBrush BorderBrush => GetBorderBrush(System.Diagnostics.Stopwatch.GetTimestamp());

		/// <summary>
		/// Yellow while the highlight window is open, dark orange otherwise.
		/// </summary>
		internal EliteBrush GetBorderBrush(long timestamp) =>
				IsSelectionHighlightActiveAt(timestamp)
						? EliteBrush.Yellow
						: EliteBrush.DarkOrange;

		public bool IsActive => Bounds.Width > 0f && Bounds.Height > 0f;

		/// <summary>
		/// A stopped card reports false. Otherwise true if any animation is running, or any
		/// unfinished scene asks for continuous redraw; other scenes are covered by RedrawInterval.
		/// </summary>
		public bool HasActiveContent
		{
			get
			{
				if (!IsStarted)
				{
					return false;
				}

				for (var index = 0; index < animations.Count; index++)
				{
					if (animations[index] != null && animations[index].IsRunning)
					{
						return true;
					}
				}

				for (var index = 0; index < scenes.Count; index++)
				{
					var scene = scenes[index];
					if (scene != null && !scene.IsFinished && scene.RequiresContinuousRedraw)
					{
						return true;
					}
				}

				return false;
			}
		}

		public bool IsContentActive => IsActive && HasActiveContent;

		public bool RequiresContinuousRedraw => IsContentActive || IsSelectionHighlightActive;

		/// <summary>
		/// Shortest positive interval among unfinished scenes, or null when the card is inactive,
		/// stopped, or no scene gives one. For scenes reporting 500 ms, 200 ms and zero, the result
		/// is 200 ms.
		/// </summary>
		internal TimeSpan? RedrawInterval
		{
			get
			{
				if (!IsActive || !IsStarted)
				{
					return null;
				}

				TimeSpan? result = null;
				for (var index = 0; index < scenes.Count; index++)
				{
					var scene = scenes[index];
					var interval = scene?.RedrawInterval;
					if (scene == null || scene.IsFinished || !interval.HasValue ||
							interval.Value <= TimeSpan.Zero)
					{
						continue;
					}

					if (!result.HasValue || interval.Value < result.Value)
					{
						result = interval;
					}
				}

				return result;
			}
		}

		public bool IsStarted { get; private set; }

		public bool IsDisposed => disposed;

		public int ContentCount => animations.Count + scenes.Count;

		public void AddAnimation(DisplayAnimation animation)
		{
			AddAnimation(animation, false);
		}

		/// <summary>
		/// Null is ignored. An animation already in the list is neither added again nor restarted,
		/// but its looping flag is still updated. On a started card a new animation starts
		/// immediately.
		/// </summary>
		public void AddAnimation(DisplayAnimation animation, bool loop)
		{
			ThrowIfDisposed();
			if (animation == null)
			{
				return;
			}

			bool contentChanged = !animations.Contains(animation);
			if (contentChanged)
			{
				animations.Add(animation);
				if (IsStarted)
				{
					animation.Start();
				}

				NotifyContentChanged();
			}

			SetLooping(animation, loop);
		}

		public void AddScene(AnimationScene scene)
		{
			AddScene(scene, false);
		}

		public void AddScene(AnimationScene scene, bool loop)
		{
			ThrowIfDisposed();
			if (scene == null)
			{
				return;
			}

			if (AddSceneCore(scene, loop))
			{
				NotifyContentChanged();
			}
		}

		/// <summary>
		/// Returns whether the list changed, so each caller decides whether to notify. Layout
		/// bounds are handed over only when the card already has a non-zero size; otherwise the
		/// scene gets none here.
		/// </summary>
		private bool AddSceneCore(AnimationScene scene, bool loop)
		{
			bool contentChanged = !scenes.Contains(scene);
			if (contentChanged)
			{
				scenes.Add(scene);
				if (IsActive && scene is ILayoutBoundsAware layoutBoundsAware)
				{
					layoutBoundsAware.SetLayoutBounds(Bounds);
				}

				if (IsStarted)
				{
					scene.Start();
				}
			}

			SetLooping(scene, loop);
			return contentChanged;
		}

		/// <summary>
		/// Passing the same reference twice does nothing. The previous scene is stopped and
		/// disposed only if it was in the list. The replacement is added without looping even when
		/// the previous scene was absent, and a single notification covers both steps.
		/// </summary>
		public void ReplaceScene(
			AnimationScene previous,
			AnimationScene replacement)
		{
			ThrowIfDisposed();
			if (ReferenceEquals(previous, replacement))
			{
				return;
			}

			bool contentChanged = false;
			if (previous != null && scenes.Remove(previous))
			{
				loopingScenes.Remove(previous);
				previous.Stop();
				previous.Dispose();
				contentChanged = true;
			}

			if (replacement != null)
			{
				contentChanged |= AddSceneCore(replacement, false);
			}

			if (contentChanged)
			{
				NotifyContentChanged();
			}
		}

		private void SetLooping(DisplayAnimation animation, bool loop)
		{
			if (loop)
			{
				loopingAnimations.Add(animation);
			}
			else
			{
				loopingAnimations.Remove(animation);
			}
		}

		private void SetLooping(AnimationScene scene, bool loop)
		{
			if (loop)
			{
				loopingScenes.Add(scene);
			}
			else
			{
				loopingScenes.Remove(scene);
			}
		}

		/// <summary>
		/// IsStarted is set only after every item has been started.
		/// </summary>
		public void Start()
		{
			ThrowIfDisposed();
			for (var index = 0; index < animations.Count; index++)
			{
				animations[index]?.Start();
			}

			for (var index = 0; index < scenes.Count; index++)
			{
				scenes[index]?.Start();
			}

			IsStarted = true;
		}

		/// <summary>
		/// Returns silently on a disposed card rather than throwing. Animations use StopRunning
		/// while scenes use Stop.
		/// </summary>
		public void Stop()
		{
			if (disposed)
			{
				return;
			}

			for (var index = 0; index < animations.Count; index++)
			{
				animations[index]?.StopRunning();
			}

			for (var index = 0; index < scenes.Count; index++)
			{
				scenes[index]?.Stop();
			}

			IsStarted = false;
		}

		public void Reset()
		{
			ThrowIfDisposed();
			Stop();
			Start();
		}

		/// <summary>
		/// NaN and non-positive values become 0; positive infinity and values of 100 or more become
		/// 100. For example, -5 gives 0 and 150 gives 100.
		/// </summary>
		public static float ClampPercent(float value)
		{
			if (float.IsNaN(value) || value <= 0f)
			{
				return 0f;
			}

			if (float.IsPositiveInfinity(value) || value >= MaximumPercent)
			{
				return MaximumPercent;
			}

			return value;
		}

		/// <summary>
		/// Scales a clamped percentage of a pixel length; 25% of 320 gives 80. An infinite length
		/// yields float.MaxValue for any percentage, and a NaN or non-positive length yields 0.
		/// </summary>
		public static float PercentToPixels(float percent, float pixelSize)
		{
			if (float.IsNaN(pixelSize) || pixelSize <= 0f)
			{
				return 0f;
			}

			if (float.IsPositiveInfinity(pixelSize))
			{
				return float.MaxValue;
			}

			return pixelSize * ClampPercent(percent) / MaximumPercent;
		}

		public void CalculateBounds(RectangleF availableRectangle)
		{
			CalculateBounds(availableRectangle, YPercent, HeightPercent);
		}

		/// <summary>
		/// Lets a caller override the vertical position and height percentages while X and width
		/// still come from the card's own properties.
		/// </summary>
		internal void CalculateBounds(
			RectangleF availableRectangle,
			float yPercent,
			float heightPercent)
		{
			RectangleF available = NormalizeRectangle(availableRectangle);
			AvailableDrawingRectangle = available;

			float xPercent = ClampPercent(XPercent);
			float clampedYPercent = ClampPercent(yPercent);
			float widthPercent = ClampPercent(WidthPercent);
			float clampedHeightPercent = ClampPercent(heightPercent);

			// Caps the right and bottom edges at 100%, so X 80 with width 50 ends at 100 and is
			// effectively 20% wide.
			float rightPercent = Math.Min(MaximumPercent, xPercent + widthPercent);
			float bottomPercent = Math.Min(MaximumPercent, clampedYPercent + clampedHeightPercent);

			// With a 320×240 area at the origin and X 10, Y 0, W 50, H 50, this gives left 32, top
			// 0, right 192 and bottom 120.
			float left = available.Left + PercentToPixels(xPercent, available.Width);
			float top = available.Top + PercentToPixels(clampedYPercent, available.Height);
			float right = available.Left + PercentToPixels(rightPercent, available.Width);
			float bottom = available.Top + PercentToPixels(bottomPercent, available.Height);

			float outerWidth = Math.Max(0f, right - left);
			float outerHeight = Math.Max(0f, bottom - top);
			PercentageBounds = new RectangleF(left, top, outerWidth, outerHeight);
			// A missing or negative minimum height counts as zero.
			EffectiveMinimumHeightPixels = Math.Max(0, MinimumHeightPixels.GetValueOrDefault());

			// A zero-sized card keeps its position but gets empty Bounds, which makes IsActive
			// false, so Render skips it and added scenes receive no layout bounds.
			if (outerWidth <= 0f || outerHeight <= 0f)
			{
				Bounds = new RectangleF(left, top, 0f, 0f);
				return;
			}

			// Margins are computed per axis from the available area, so a 5% margin on 320×240 is
			// 16 pixels horizontally and 12 vertically.
			var marginX = PercentToPixels(MarginPercent, available.Width);
			var marginY = PercentToPixels(MarginPercent, available.Height);
			var contentWidth = Math.Max(0f, outerWidth - marginX * 2f);
			var contentHeight = Math.Max(0f, outerHeight - marginY * 2f);
			// Capping the offset at half the outer size keeps the content origin inside the outer
			// rectangle when the margins exceed it; the content size is already floored at zero.
			var contentLeft = left + Math.Min(marginX, outerWidth / 2f);
			var contentTop = top + Math.Min(marginY, outerHeight / 2f);
			// The minimum height can make Bounds taller than PercentageBounds and reach past the
			// available area; content 40 pixels high with a 60-pixel minimum becomes 60.
			var actualHeight = Math.Max(contentHeight, EffectiveMinimumHeightPixels);

			Bounds = new RectangleF(
					contentLeft,
					contentTop,
					contentWidth,
					actualHeight);
		}

		public void Layout(RectangleF availableRectangle) => CalculateBounds(availableRectangle);

		internal void Render(Display display, RenderTarget renderTarget, long ticks)
		{
			if (!IsRenderTargetUsable(renderTarget) || !IsActive)
			{
				return;
			}

			// The flag makes sure the clip is popped only if the push succeeded, even when content
			// rendering throws.
			bool clipPushed = false;
			try
			{
				renderTarget.PushAxisAlignedClip(
						new SharpDX.Mathematics.Interop.RawRectangleF(
								Bounds.Left,
								Bounds.Top,
								Bounds.Right,
								Bounds.Bottom),
						AntialiasMode.PerPrimitive);
				clipPushed = true;

				if (header != null)
				{
					header.EnsureResources(display, renderTarget, Bounds);
					header.Render(renderTarget, Bounds);
				}

				// Read after EnsureResources, so the origin reflects the header layout just
				// measured.
				var content = BodyOrigin;
				for (var index = 0; index < animations.Count; index++)
				{
					var animation = animations[index];
					if (animation != null && animation.IsRunning)
					{
						animation.SetContentOrigin(content);
						animation.Render(content, ticks);
					}
				}

				for (var index = 0; index < scenes.Count; index++)
				{
					var scene = scenes[index];
					if (scene != null && !scene.IsFinished)
					{
						(scene as IContentOriginAware)?.SetContentOrigin(content);
						scene.Render(content, ticks);
					}
				}

				// Runs after drawing, so an item that finishes during this frame has already been
				// drawn once more.
				ProcessCompletedContent();
			}
			finally
			{
				if (clipPushed)
				{
					renderTarget.PopAxisAlignedClip();
				}
			}

			// Drawn after the clip is popped, so the 2-pixel stroke, which Direct2D centers on the
			// rectangle edge, is not cut off by the clip.
			DrawBorder(display, renderTarget, Bounds);
		}

		/// <summary>
		/// A zero direction is rejected. Scenes are tried newest first, then animations newest
		/// first, and the first item that accepts the move stops the search.
		/// </summary>
		internal bool TryMovePage(int direction)
		{
			if (direction == 0) return false;

			for (int index = scenes.Count - 1; index >= 0; index--)
			{
				if (scenes[index] is IPaginatedAnimation paginatedScene &&
						paginatedScene.TryMovePage(direction))
				{
					return true;
				}
			}

			for (int index = animations.Count - 1; index >= 0; index--)
			{
				if (animations[index] is IPaginatedAnimation paginatedAnimation &&
						paginatedAnimation.TryMovePage(direction))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Uses the same newest-first order as paging but skips finished scenes and animations that
		/// are not running; the first handler returning true consumes the move.
		/// </summary>
		internal bool HandleMouseMove(System.Drawing.Point location)
		{
			for (int index = scenes.Count - 1; index >= 0; index--)
			{
				var scene = scenes[index];
				if (scene != null && !scene.IsFinished && scene.HandleMouseMove(location))
				{
					return true;
				}
			}

			for (int index = animations.Count - 1; index >= 0; index--)
			{
				var animation = animations[index];
				if (animation != null && animation.IsRunning && animation.HandleMouseMove(location))
				{
					return true;
				}
			}

			return false;
		}

		internal void ProcessCompletedContent()
		{
			bool contentChanged = RemoveCompletedAnimations();
			contentChanged |= RemoveCompletedScenes();
			if (contentChanged)
			{
				NotifyContentChanged();
			}
		}

		/// <summary>
		/// Walks backwards so RemoveAt does not shift entries still to be visited. A looping
		/// animation that is not running is restarted only while the card is started; on a stopped
		/// card it is removed and disposed like any other. A restart also counts as a change.
		/// </summary>
		private bool RemoveCompletedAnimations()
		{
			bool contentChanged = false;
			for (var index = animations.Count - 1; index >= 0; index--)
			{
				var animation = animations[index];
				if (animation == null || animation.IsRunning)
				{
					continue;
				}

				if (IsStarted && loopingAnimations.Contains(animation))
				{
					animation.Start();
					contentChanged = true;
				}
				else
				{
					animations.RemoveAt(index);
					loopingAnimations.Remove(animation);
					animation?.Dispose();
					contentChanged = true;
				}
			}

			return contentChanged;
		}

		/// <summary>
		/// Same rule as for animations: finished looping scenes restart only on a started card;
		/// otherwise they are removed, dropped from the looping set and disposed.
		/// </summary>
		private bool RemoveCompletedScenes()
		{
			bool contentChanged = false;
			for (var index = scenes.Count - 1; index >= 0; index--)
			{
				var scene = scenes[index];
				if (scene == null || !scene.IsFinished)
				{
					continue;
				}

				if (IsStarted && loopingScenes.Contains(scene))
				{
					scene.Start();
					contentChanged = true;
				}
				else
				{
					scenes.RemoveAt(index);
					loopingScenes.Remove(scene);
					scene?.Dispose();
					contentChanged = true;
				}
			}

			return contentChanged;
		}

		private void DrawBorder(Display display, RenderTarget renderTarget, RectangleF bounds)
		{
			if (display == null)
			{
				return;
			}

			// The radius is the smaller of 3 and half the shorter side, so bounds 4 pixels tall
			// get a radius of 2.
			float cornerRadius = Math.Min(
					MaximumCornerRadius,
					Math.Min(bounds.Width, bounds.Height) / 2f);
			var borderRectangle = new RoundedRectangle
			{
				Rect = bounds,
				RadiusX = cornerRadius,
				RadiusY = cornerRadius
			};

			// The color is chosen at draw time from the current timestamp, so the border turns
			// dark orange on the first frame after the window ends.
			var brush = display.GetBrush(BorderBrush);
			if (brush == null || brush.IsDisposed)
			{
				return;
			}

			renderTarget.DrawRoundedRectangle(
					borderRectangle,
					brush,
					BorderThickness);
		}

		internal static bool IsRenderTargetUsable(RenderTarget renderTarget)
		{
			return renderTarget != null && !renderTarget.IsDisposed;
		}

		private void ThrowIfDisposed()
		{
			if (disposed)
			{
				throw new ObjectDisposedException(nameof(DisplayCard));
			}
		}

		/// <summary>
		/// Scenes reported by any animation are collected before that animation is disposed. The
		/// card then disposes only its own scenes that are not in that set, which also avoids
		/// disposing a scene listed twice. Scenes that appear in an animation's Scenes list are
		/// left to that animation.
		/// </summary>
		public void Dispose()
		{
			if (disposed)
			{
				return;
			}

			Stop();

			var sharedScenes = new HashSet<AnimationScene>();
			for (var index = 0; index < animations.Count; index++)
			{
				var animation = animations[index];
				if (animation != null)
				{
					foreach (var scene in animation.Scenes)
					{
						if (scene != null)
						{
							sharedScenes.Add(scene);
						}
					}
				}
				animation?.Dispose();
			}

			for (var index = 0; index < scenes.Count; index++)
			{
				var scene = scenes[index];
				if (scene != null && sharedScenes.Add(scene))
				{
					scene.Dispose();
				}
			}

			animations.Clear();
			scenes.Clear();
			loopingAnimations.Clear();
			loopingScenes.Clear();
			header?.Dispose();
			header = null;
			redrawRequested = null;
			disposed = true;
		}

		/// <summary>
		/// Non-finite coordinates become 0. Sizes that are NaN or non-positive become 0, and a
		/// positive-infinite size becomes float.MaxValue.
		/// </summary>
		private static RectangleF NormalizeRectangle(RectangleF rectangle)
		{
			var left = SanitizeCoordinate(rectangle.Left);
			var top = SanitizeCoordinate(rectangle.Top);
			var width = SanitizeSize(rectangle.Width);
			var height = SanitizeSize(rectangle.Height);
			return new RectangleF(left, top, width, height);
		}

		private static float SanitizeCoordinate(float value)
		{
			if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
			return value;
		}

		private static float SanitizeSize(float value)
		{
			if (float.IsNaN(value) || value <= 0f) return 0f;
			if (float.IsPositiveInfinity(value)) return float.MaxValue;
			return value;
		}
	}

	/// <summary>
	/// Immutable header settings: a null title becomes empty and negative spacings are raised to
	/// zero. The header is visible when the title has non-whitespace text or an icon is set.
	/// Equality compares every field, with an ordinal title comparison.
	/// </summary>
	public readonly struct DisplayCardHeaderConfiguration : IEquatable<DisplayCardHeaderConfiguration>
	{
		public DisplayCardHeaderConfiguration(
			string title,
			FontAwesome? icon = null,
			FontSize fontSize = FontSize.Medium,
			EliteBrush color = EliteBrush.Orange,
			float horizontalPadding = 10f,
			float iconTextGap = 5f,
			float separatorGap = 3f,
			float bodyTopGap = 4f)
		{
			Title = title ?? string.Empty;
			Icon = icon;
			FontSize = fontSize;
			Color = color;
			HorizontalPadding = Math.Max(0f, horizontalPadding);
			IconTextGap = Math.Max(0f, iconTextGap);
			SeparatorGap = Math.Max(0f, separatorGap);
			BodyTopGap = Math.Max(0f, bodyTopGap);
		}

		public string Title { get; }
		public FontAwesome? Icon { get; }
		public FontSize FontSize { get; }
		public EliteBrush Color { get; }
		public float HorizontalPadding { get; }
		public float IconTextGap { get; }
		public float SeparatorGap { get; }
		public float BodyTopGap { get; }
		public bool IsVisible => !string.IsNullOrWhiteSpace(Title) || Icon.HasValue;

		public DisplayCardHeaderLayout Measure(
			float iconWidth,
			float iconHeight,
			float titleWidth,
			float titleHeight) => DisplayCardHeaderLayout.Measure(this, iconWidth, iconHeight, titleWidth, titleHeight);

		public bool Equals(DisplayCardHeaderConfiguration other) =>
				string.Equals(Title, other.Title, StringComparison.Ordinal) &&
				Icon == other.Icon && FontSize == other.FontSize && Color == other.Color &&
				HorizontalPadding.Equals(other.HorizontalPadding) &&
				IconTextGap.Equals(other.IconTextGap) &&
				SeparatorGap.Equals(other.SeparatorGap) &&
				BodyTopGap.Equals(other.BodyTopGap);

		public override bool Equals(object obj) =>
				obj is DisplayCardHeaderConfiguration other && Equals(other);

		public override int GetHashCode() => HashCode.Combine(
				Title,
				Icon,
				FontSize,
				Color,
				HorizontalPadding,
				IconTextGap,
				SeparatorGap,
				BodyTopGap);

		public static bool operator ==(
			DisplayCardHeaderConfiguration left,
			DisplayCardHeaderConfiguration right) => left.Equals(right);

		public static bool operator !=(
			DisplayCardHeaderConfiguration left,
			DisplayCardHeaderConfiguration right) => !left.Equals(right);
	}

	/// <summary>
	/// Header metrics measured in pixels. DividerOffset and BodyOffset are distances from the top
	/// of the card's Bounds.
	/// </summary>
	public readonly struct DisplayCardHeaderLayout
	{
		private DisplayCardHeaderLayout(
			float iconWidth,
			float titleWidth,
			float headerHeight,
			float dividerOffset,
			float bodyOffset)
		{
			IconWidth = iconWidth;
			TitleWidth = titleWidth;
			HeaderHeight = headerHeight;
			DividerOffset = dividerOffset;
			BodyOffset = bodyOffset;
		}

		public float IconWidth { get; }
		public float TitleWidth { get; }
		public float HeaderHeight { get; }
		public float DividerOffset { get; }
		public float BodyOffset { get; }

		/// <summary>
		/// The header height is the taller of icon and title. HorizontalPadding doubles as top
		/// padding, so with the defaults and 20-pixel text the divider sits at 10 + 20 + 3 = 33 and
		/// the body at 33 + 4 = 37.
		/// </summary>
		public static DisplayCardHeaderLayout Measure(
			DisplayCardHeaderConfiguration configuration,
			float iconWidth,
			float iconHeight,
			float titleWidth,
			float titleHeight)
		{
			iconWidth = Sanitize(iconWidth);
			iconHeight = Sanitize(iconHeight);
			titleWidth = Sanitize(titleWidth);
			titleHeight = Sanitize(titleHeight);

			var headerHeight = Math.Max(iconHeight, titleHeight);
			var dividerOffset = configuration.HorizontalPadding + headerHeight + configuration.SeparatorGap;
			var bodyOffset = dividerOffset + configuration.BodyTopGap;
			return new DisplayCardHeaderLayout(
					iconWidth,
					titleWidth,
					headerHeight,
					dividerOffset,
					bodyOffset);
		}

		/// <summary>
		/// Unlike the card's size sanitizer, this turns infinity into 0, not float.MaxValue.
		/// </summary>
		private static float Sanitize(float value)
		{
			if (float.IsNaN(value) || value <= 0f || float.IsInfinity(value)) return 0f;
			return value;
		}
	}

	/// <summary>
	/// Builds the header's icon and title layouts and brush for a single render target and width,
	/// and reuses them until either changes or the configuration changes.
	/// </summary>
	internal sealed class DisplayCardHeader : IDisposable
	{
		private DisplayText iconText;
		private DisplayText titleText;
		private SolidColorBrush brush;
		private RenderTarget resourceRenderTarget;
		/// <summary>
		/// Paired with resourcesReady; reset to -1 whenever resources are dropped.
		/// </summary>
		private float resourceWidth = -1f;
		private bool resourcesReady;

		internal DisplayCardHeaderConfiguration Configuration { get; private set; }
		internal DisplayCardHeaderLayout Layout { get; private set; }

		internal void SetConfiguration(DisplayCardHeaderConfiguration configuration)
		{
			if (Configuration == configuration)
			{
				return;
			}

			Configuration = configuration;
			DisposeResources();
		}

		/// <summary>
		/// Rebuilds only when nothing is cached, the render target is a different object, or the
		/// width changed by at least 0.01. An unusable target or a null display returns before
		/// anything is disposed, so cached resources are kept.
		/// </summary>
		internal void EnsureResources(Display display, RenderTarget renderTarget, RectangleF bounds)
		{
			var configuration = Configuration;
			if (!configuration.IsVisible)
			{
				return;
			}

			var width = Math.Max(0f, bounds.Width);
			if (!NeedsResourceRebuild(
					resourcesReady,
					resourceRenderTarget,
					resourceWidth,
					renderTarget,
					width))
			{
				return;
			}

			if (!IsRenderTargetUsable(renderTarget) || display == null)
			{
				return;
			}

			DisposeResources();
			resourceWidth = width;
			if (Configuration.Icon.HasValue)
			{
				iconText = display.CreateText(
						EliteFont.FontAwesome,
						Configuration.FontSize,
						Configuration.Icon.Value.AsString(),
						float.MaxValue,
						float.MaxValue,
						TextAlignment.Leading);
			}

			// Wrap width for the title: card width minus padding on both sides, the icon width and
			// the gap, and at least 1. A 200-wide card with padding 10, a 16-wide icon and gap 5
			// leaves 159.
			var titleWidth = Math.Max(
					1f,
					width - 2f * Configuration.HorizontalPadding -
							(iconText?.Metrics.Width ?? 0f) -
							(iconText != null ? Configuration.IconTextGap : 0f));
			if (!string.IsNullOrWhiteSpace(Configuration.Title))
			{
				titleText = display.CreateText(
						EliteFont.Sintony,
						Configuration.FontSize,
						Configuration.Title,
						titleWidth,
						float.MaxValue,
						TextAlignment.Leading);
			}

			brush = display.CreateBrush(GetColor(Configuration.Color));
			Layout = Configuration.Measure(
					iconText?.Metrics.Width ?? 0f,
					iconText?.Metrics.Height ?? 0f,
					titleText?.Metrics.Width ?? 0f,
					titleText?.Metrics.Height ?? 0f);
			resourceRenderTarget = renderTarget;
			resourcesReady = true;
		}

		/// <summary>
		/// Before resources are built, Layout is default, so the body starts at the top of Bounds.
		/// </summary>
		internal Vector2 GetBodyOrigin(RectangleF bounds) => new Vector2(
				bounds.Left,
				bounds.Top + Layout.BodyOffset);

		/// <summary>
		/// Draws only with resources built for this exact render target. The icon and title are
		/// each centered vertically within the header height, and the title starts after the icon
		/// plus the gap.
		/// </summary>
		internal void Render(RenderTarget renderTarget, RectangleF bounds)
		{
			if (!Configuration.IsVisible || !resourcesReady || !ReferenceEquals(resourceRenderTarget, renderTarget))
			{
				return;
			}

			var x = bounds.Left + Configuration.HorizontalPadding;
			var y = bounds.Top + Configuration.HorizontalPadding;
			var headerHeight = Layout.HeaderHeight;

			if (iconText != null)
			{
				renderTarget.DrawTextLayout(
						new Vector2(x, y + (headerHeight - iconText.Metrics.Height) / 2f),
						iconText.Layout,
						brush);
				x += iconText.Metrics.Width + Configuration.IconTextGap;
			}

			if (titleText != null)
			{
				renderTarget.DrawTextLayout(
						new Vector2(x, y + (headerHeight - titleText.Metrics.Height) / 2f),
						titleText.Layout,
						brush);
			}

			renderTarget.DrawLine(
					new Vector2(bounds.Left + Configuration.HorizontalPadding, bounds.Top + Layout.DividerOffset),
					new Vector2(bounds.Right - Configuration.HorizontalPadding, bounds.Top + Layout.DividerOffset),
					brush);
		}

		public void Dispose() => DisposeResources();

		/// <summary>
		/// Rebuild is needed when nothing is cached, the targets differ by reference, or the widths
		/// differ by 0.01 or more.
		/// </summary>
		internal static bool NeedsResourceRebuild(
			bool resourcesReady,
			object resourceTarget,
			float resourceWidth,
			object renderTarget,
			float width) => !resourcesReady ||
				!ReferenceEquals(resourceTarget, renderTarget) ||
				Math.Abs(resourceWidth - width) >= 0.01f;

		private static bool IsRenderTargetUsable(RenderTarget renderTarget) =>
				renderTarget != null && !renderTarget.IsDisposed;

		private void DisposeResources()
		{
			iconText?.Dispose();
			titleText?.Dispose();
			brush?.Dispose();
			iconText = null;
			titleText = null;
			brush = null;
			resourceRenderTarget = null;
			resourceWidth = -1f;
			resourcesReady = false;
			Layout = default;
		}

		/// <summary>
		/// The fallback arm covers Orange and any value not listed.
		/// </summary>
		private static Vector4 GetColor(EliteBrush color)
		{
			return color switch
			{
				EliteBrush.DarkOrange => EliteColors.DarkOrange,
				EliteBrush.Yellow => EliteColors.Yellow,
				EliteBrush.White => EliteColors.White,
				EliteBrush.Red => EliteColors.Red,
				EliteBrush.Blue => EliteColors.Blue,
				EliteBrush.LightBlue => EliteColors.LightBlue,
				EliteBrush.Green => EliteColors.Green,
				_ => EliteColors.Orange,
			};
		}
	}
}
