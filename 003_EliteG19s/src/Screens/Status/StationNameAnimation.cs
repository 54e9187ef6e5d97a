/*
 * Draws a station header: a station glyph, the station name, and the station's service glyphs laid
 * out in wrapping rows, with hover tooltips on the service glyphs. StationNameAnimation builds the
 * service list from the service catalog and passes it to a single ShowStationName scene. On each
 * render the scene picks a compact or wide layout from the display size and rebuilds the name text
 * only when the mode or available width changes. It then measures the service rows through
 * StationNameLayoutPolicy, draws everything and returns the Y position below the header. Tooltip
 * hit areas are rebuilt only when the display size or the name text changes, and HandleMouseMove
 * reads them through a volatile snapshot.
 */
using EDDBInfo.Models.Spansh;

using EliteG19s.Animations;
using EliteG19s.Utilities;

using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;

using System.Collections.Generic;
using System.Linq;

namespace EliteG19s.Screens.Status
{
	/// <summary>
	/// Describes station services using the existing compact service glyphs.
	/// </summary>
	public class StationNameAnimation : LoopingAnimation
	{
		/// <summary>
		/// The service list and the scene are built once here, so this loop plays a single scene.
		/// </summary>
		public StationNameAnimation(Display display, Station station, Icon icon) : base(display)
		{
			var services = GetServiceSymbols(station);

			this.Scenes.Add(new ShowStationName(display, station, icon, services));
		}

		/// <summary>
		/// Keeps the catalog's entry order, and that order is the order the glyphs are placed in
		/// the service rows.
		/// </summary>
		public static List<(IconType IconType, string Tooltip, bool IsMain)> GetServiceSymbols(Station station)
		{
			var services = StationServiceCatalog.GetServices(station);
			return StationServiceCatalog.GetIconEntries(services)
				.Select(service => (service.IconType, service.Tooltip, service.IsMain))
				.ToList();
		}

		/// <summary>
		/// Header scene; the layout constants are in pixels and are applied in the order the header
		/// is built: padding, then the station glyph, the name, and the service grid.
		/// </summary>
		public class ShowStationName : AnimationScene
		{
			private const float HeaderPadding = 4f;
			private const float StationIconNameGap = 5f;
			private const float NameRightPadding = 8f;
			private const float ServiceNameGap = 8f;
			private const float ServiceRowGap = 2f;
			private const float HeaderBottomGap = 12f;
			private const float MainServiceIconGap = 4f;
			private const float SecondaryServiceIconGap = 2f;

			private readonly Icon stationIcon;
			private readonly string stationName;
			/// <summary>
			/// Its order matches the measures given to the layout, so a placement's SourceIndex
			/// also indexes loadedIcons, which is built from this list frame by frame.
			/// </summary>
			private readonly List<(Icon Icon, string Tooltip, bool IsMain)> serviceIcons = new List<(Icon, string, bool)>();
			private DisplayText nameText;
			private bool lastNameWasCompact;
			/// <summary>
			/// A normalized width is always at least 1, so -1 can never match it.
			/// </summary>
			private float lastNameMaximumWidth = -1;
			/// <summary>
			/// The snapshot that HandleMouseMove reads. It is replaced as a whole array rather than
			/// changed in place, and it is volatile so a reader sees the newest reference.
			/// </summary>
			private volatile IReadOnlyList<TooltipTarget> iconTargets = System.Array.Empty<TooltipTarget>();
			/// <summary>
			/// Null until the first render, which forces the first frame to build the tooltip
			/// targets.
			/// </summary>
			private IReadOnlyList<TooltipTarget> cachedIconTargets;
			private int lastDisplayWidth;
			private int lastDisplayHeight;

			public ShowStationName(
				Display display,
				Station station,
				Icon icon,
				List<(IconType IconType, string Tooltip, bool IsMain)> serviceSymbols) : base(display)
			{
				// The largest possible duration, so the scene is not ended by elapsed ticks.
				this.Duration = long.MaxValue;

				this.stationIcon = icon;
				this.stationName = station?.DisplayName ?? string.Empty;

				// A null symbol list is treated as empty.
				foreach (var service in serviceSymbols ?? new List<(IconType, string, bool)>())
				{
					var iconType = service.IconType;
					var tooltip = service.Tooltip;
					var isMain = service.IsMain;
					var loadedIcon = display.Icons[iconType];
					serviceIcons.Add((loadedIcon, tooltip, isMain));
				}
			}

			protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
			{
				bool isCompact = StationNameLayoutPolicy.IsCompactColorDisplay(
					Display.Width,
					Display.Height,
					Display.IsColor);
				// Compared with the size recorded when the targets were last built; the recorded
				// size starts at 0 by 0.
				bool displayChanged = lastDisplayWidth != Display.Width ||
					lastDisplayHeight != Display.Height;
				vector.X += HeaderPadding;
				vector.Y += HeaderPadding;

				var iconSize = StationNameLayoutPolicy.SelectStationGlyphSize(
					Display.Width,
					Display.Height,
					Display.IsColor);
				var stationIconBitmap = stationIcon.GetBitmap(iconSize, IconColor.Orange);
				float startIconX = vector.X;
				float startIconY = vector.Y;
				float nameX = startIconX + stationIconBitmap.Size.Width + StationIconNameGap;
				// Example: with a 24-pixel station glyph on a 320-wide display, nameX = 4 + 24 + 5
				// = 33 and the maximum width is 320 - 33 - 8 = 279. The value is clamped to 1 when
				// the glyph leaves no room.
				float maximumNameWidth = System.Math.Max(1f, Display.Width - nameX - NameRightPadding);
				bool nameTextChanged = EnsureNameText(isCompact, maximumNameWidth);

				// Targets are reused only if they exist and neither the display size nor the name
				// text changed since they were built, because either change moves the service
				// positions.
				bool fitCacheValid = cachedIconTargets != null &&
					!displayChanged &&
					!nameTextChanged;
				List<TooltipTarget> iconTargetDraft = fitCacheValid
					? null
					: new List<TooltipTarget>();
				if (!fitCacheValid)
				{
					// Drops this scene's current tooltip before its hit areas are rebuilt.
					Display.TooltipPresenter.Clear(this);
				}

				float nameHeight = nameText.Metrics.Height;
				float headerHeight = System.Math.Max(stationIconBitmap.Size.Height, nameHeight);
				float serviceLeft;
				float serviceTop;

				// Compact mode puts the services in rows under the header, aligned with the name.
				// Wide mode puts them on the same line, to the right of the name.
				if (isCompact)
				{
					serviceLeft = nameX;
					serviceTop = startIconY + headerHeight + ServiceRowGap;
				}
				else
				{
					serviceLeft = nameX + nameText.Metrics.Width + ServiceNameGap;
					serviceTop = startIconY;
				}

				var loadedIcons = new List<(Icon Icon, string Tooltip, bool IsMain, IconBitmap Bitmap)>();
				foreach (var entry in serviceIcons)
				{
					var srcIcon = entry.Icon;
					var tooltip = entry.Tooltip;
					var isMain = entry.IsMain;
					// Displays shorter than 300 pixels use one size smaller; main services are
					// always one size larger than secondary ones.
					var glyphSize = this.Display.Height < 300
						? (isMain ? IconSize.Small : IconSize.Tiny)
						: (isMain ? IconSize.Normal : IconSize.Small);
					var glyphBitmap = srcIcon.GetBitmap(glyphSize, IconColor.Orange);
					loadedIcons.Add((srcIcon, tooltip, isMain, glyphBitmap));
				}

				var measurements = loadedIcons
					.Select(item => new StationServiceIconMeasure(
						item.Bitmap.Size.Width,
						item.Bitmap.Size.Height,
						item.IsMain))
					.ToArray();
				// This is an available width, not a right edge: the display width less the grid's
				// left edge and a right margin of 8 (compact) or 12 (wide). It is clamped at 0, so
				// a name that runs past the screen edge leaves no room and every glyph of nonzero
				// width overflows.
				float gridRight = System.Math.Max(
					0f,
					Display.Width - serviceLeft - (isCompact
						? NameRightPadding
						: HeaderBottomGap));
				float availableHeight = System.Math.Max(0f, Display.Height - serviceTop);
				var layout = StationNameLayoutPolicy.MeasureServiceRows(
					measurements,
					serviceLeft,
					serviceTop,
					gridRight,
					availableHeight,
					MainServiceIconGap,
					SecondaryServiceIconGap,
					ServiceRowGap);
				// With no rows nothing was placed, so the services add no height.
				float contentBottom = layout.Rows.Count > 0
					? layout.NextContentY
					: serviceTop;
				float headerBottom = System.Math.Max(
					startIconY + headerHeight,
					contentBottom);
				float headerSectionHeight = System.Math.Max(
					0f,
					headerBottom - startIconY);

				// In wide mode the name is centered over the whole header section, which includes
				// any wrapped service rows. In compact mode it is centered within the
				// glyph-and-name header only.
				float nameY = isCompact
					? (startIconY + (headerHeight - nameHeight) / 2f)
					: (startIconY + (headerSectionHeight - nameHeight) / 2f);
				// In compact mode the station glyph shares the name's top edge. In wide mode it is
				// centered within the header height.
				float iconY = isCompact
					? nameY
					: (startIconY + (headerHeight - stationIconBitmap.Size.Height) / 2f);

				Display.DrawBitmap(
					stationIconBitmap.Bitmap,
					new RectangleF(startIconX, iconY, stationIconBitmap.Size.Width, stationIconBitmap.Size.Height),
					1f,
					BitmapInterpolationMode.Linear);

				nameText.Draw(new Vector2(nameX, nameY), Display.GetBrush(EliteBrush.Orange), DrawTextOptions.None);
				for (int index = 0; index < layout.Icons.Count; index++)
				{
					var placement = layout.Icons[index];
					var loadedIcon = loadedIcons[placement.SourceIndex];
					var iconBounds = ToRectangle(placement.Bounds);
					// Targets are collected only while rebuilding, and services with a blank
					// tooltip get no hover area.
					if (!fitCacheValid && !string.IsNullOrWhiteSpace(loadedIcon.Tooltip))
					{
						iconTargetDraft.Add(new TooltipTarget(
							this,
							loadedIcon.Tooltip,
							iconBounds,
							TooltipPlacement.Below));
					}
					Display.DrawBitmap(
						loadedIcon.Bitmap.Bitmap,
						iconBounds,
						1f,
						BitmapInterpolationMode.Linear);
				}

				// The caller continues drawing below the header and any service rows.
				vector.Y = headerBottom + HeaderBottomGap;

				// The new targets and the display size are committed together, so the next frame
				// can reuse them.
				if (!fitCacheValid)
				{
					cachedIconTargets = iconTargetDraft.ToArray();
					iconTargets = cachedIconTargets;
					lastDisplayWidth = Display.Width;
					lastDisplayHeight = Display.Height;
				}

				return vector;
			}

			private bool EnsureNameText(bool isCompact, float maximumWidth)
			{
				// Non-finite widths become 1 and finite ones are raised to at least 1, so the
				// cache comparison below works with clean values.
				float normalizedMaximumWidth = FiniteValueHelper.IsFinite(maximumWidth)
					? System.Math.Max(1f, maximumWidth)
					: 1f;
				// The text is reused when neither the mode nor the width changed. A false return
				// keeps the tooltip cache valid.
				if (nameText != null &&
					lastNameWasCompact == isCompact &&
					lastNameMaximumWidth == normalizedMaximumWidth)
				{
					return false;
				}

				// The previous text is released before it is replaced.
				nameText?.Dispose();
				if (isCompact)
				{
					// Compact mode fits the name to the width first and then lays it out without
					// wrapping, so it stays on one line.
					string fittedName = DisplayTextFitting.FitToWidth(
						Display,
						EliteFont.Sintony,
						FontSize.MediumLarge,
						stationName,
						normalizedMaximumWidth);
					nameText = Display.CreateTextNoWrap(
						EliteFont.Sintony,
						FontSize.MediumLarge,
						fittedName,
						normalizedMaximumWidth,
						float.MaxValue,
						TextAlignment.Leading);
				}
				else
				{
					nameText = Display.CreateText(
						EliteFont.Sintony,
						FontSize.MediumLarge,
						stationName,
						normalizedMaximumWidth,
						float.MaxValue,
						TextAlignment.Leading);
				}
				lastNameWasCompact = isCompact;
				lastNameMaximumWidth = normalizedMaximumWidth;
				return true;
			}

			private static RectangleF ToRectangle(StationNameLayoutBounds bounds)
			{
				return new RectangleF(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
			}

			/// <summary>
			/// The first target whose bounds contain the pointer wins. Missing all of them clears
			/// this scene's tooltip and reports the move as unhandled. A local copy keeps one
			/// snapshot for the whole loop.
			/// </summary>
			public override bool HandleMouseMove(System.Drawing.Point location)
			{
				var targets = iconTargets;
				for (int index = 0; index < targets.Count; index++)
				{
					var target = targets[index];
					if (target.HitBounds.Contains(location.X, location.Y))
					{
						Display.TooltipPresenter.SetTarget(target);
						return true;
					}
				}

				Display.TooltipPresenter.Clear(this);
				return false;
			}

			/// <summary>
			/// Also removes any tooltip owned by this scene, so none remains after the scene is
			/// gone.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					nameText?.Dispose();
					Display.TooltipPresenter.Clear(this);
				}

				base.Dispose(disposing);
			}
		}
	}

	/// <summary>
	/// Axis-aligned box; Right and Bottom are derived from the position and the size.
	/// </summary>
	internal readonly struct StationNameLayoutBounds
	{
		internal StationNameLayoutBounds(float left, float top, float width, float height)
		{
			Left = left;
			Top = top;
			Width = width;
			Height = height;
		}

		internal float Left { get; }
		internal float Top { get; }
		internal float Width { get; }
		internal float Height { get; }
		internal float Right => Left + Width;
		internal float Bottom => Top + Height;
	}

	internal readonly struct StationServiceIconMeasure
	{
		internal StationServiceIconMeasure(float width, float height, bool isMain)
		{
			Width = width;
			Height = height;
			IsMain = isMain;
		}

		internal float Width { get; }
		internal float Height { get; }
		internal bool IsMain { get; }
	}

	/// <summary>
	/// SourceIndex is the icon's position in the measures given to MeasureServiceRows, including
	/// icons that overflowed. RowIndex is the row the icon was placed in.
	/// </summary>
	internal readonly struct StationServiceIconPlacement
	{
		internal StationServiceIconPlacement(
			int sourceIndex,
			int rowIndex,
			StationNameLayoutBounds bounds)
		{
			SourceIndex = sourceIndex;
			RowIndex = rowIndex;
			Bounds = bounds;
		}

		internal int SourceIndex { get; }
		internal int RowIndex { get; }
		internal StationNameLayoutBounds Bounds { get; }
	}

	internal readonly struct StationServiceRow
	{
		internal StationServiceRow(int rowIndex, StationNameLayoutBounds bounds)
		{
			RowIndex = rowIndex;
			Bounds = bounds;
		}

		internal int RowIndex { get; }
		internal StationNameLayoutBounds Bounds { get; }
	}

	/// <summary>
	/// Immutable result of MeasureServiceRows; NextContentY is the bottom of the last row plus the
	/// row gap.
	/// </summary>
	internal sealed class StationServiceLayout
	{
		internal StationServiceLayout(
			IReadOnlyList<StationServiceRow> rows,
			IReadOnlyList<StationServiceIconPlacement> icons,
			float contentHeight,
			float nextContentY,
			int overflowCount)
		{
			Rows = Copy(rows);
			Icons = Copy(icons);
			ContentHeight = contentHeight;
			NextContentY = nextContentY;
			OverflowCount = overflowCount;
		}

		internal IReadOnlyList<StationServiceRow> Rows { get; }
		internal IReadOnlyList<StationServiceIconPlacement> Icons { get; }
		internal float ContentHeight { get; }
		internal float NextContentY { get; }
		internal int OverflowCount { get; }
		internal bool HasOverflow => OverflowCount > 0;

		/// <summary>
		/// A null or empty input becomes a shared empty array. Any other input is copied through
		/// ToList, so later changes to the caller's list do not show here.
		/// </summary>
		private static IReadOnlyList<T> Copy<T>(IReadOnlyList<T> values)
		{
			if (values == null || values.Count == 0)
			{
				return System.Array.Empty<T>();
			}

			return new System.Collections.ObjectModel.ReadOnlyCollection<T>(values.ToList());
		}
	}

	internal static class StationNameLayoutPolicy
	{
		internal const int CalbeliaColorWidth = 320;
		internal const int CalbeliaColorHeight = 240;

		/// <summary>
		/// Only a color display of exactly 320 by 240 counts as compact.
		/// </summary>
		internal static bool IsCompactColorDisplay(int width, int height, bool isColor)
		{
			return isColor &&
				width == CalbeliaColorWidth &&
				height == CalbeliaColorHeight;
		}

		internal static IconSize SelectStationGlyphSize(int width, int height, bool isColor)
		{
			return IsCompactColorDisplay(width, height, isColor)
				? IconSize.Small
				: IconSize.Normal;
		}

		/// <summary>
		/// Places icons left to right and wraps when the next icon would pass the right edge.
		/// Example with width 40, 16-by-16 main icons and gaps of 4 and 2: the first icon goes at x
		/// 0 and the second at x 20 (ending at 36). The third would end at 56, so a new row starts
		/// at y 0 + 16 + 2 = 18.
		/// </summary>
		internal static StationServiceLayout MeasureServiceRows(
			IReadOnlyList<StationServiceIconMeasure> icons,
			float contentLeft,
			float contentTop,
			float contentWidth,
			float availableHeight,
			float mainIconGap,
			float secondaryIconGap,
			float rowGap)
		{
			// Non-finite coordinates become 0, and extents are also clamped to be non-negative.
			float left = NormalizeCoordinate(contentLeft);
			float top = NormalizeCoordinate(contentTop);
			float width = NormalizeExtent(contentWidth);
			float height = NormalizeExtent(availableHeight);
			float mainGap = NormalizeExtent(mainIconGap);
			float secondaryGap = NormalizeExtent(secondaryIconGap);
			float leading = NormalizeExtent(rowGap);
			float contentRight = left + width;
			float contentBottom = top + height;

			var rows = new List<StationServiceRow>();
			var placements = new List<StationServiceIconPlacement>();
			if (icons == null || icons.Count == 0)
			{
				// With no icons, NextContentY is simply the top.
				return new StationServiceLayout(rows, placements, 0f, top, 0);
			}

			float cursorTop = top;
			float cursorLeft = left;
			// This is the tallest icon height in the current row, not a coordinate.
			float rowBottom = 0f;
			float contentRightUsed = left;
			int completedRows = 0;
			int overflow = 0;
			bool rowHasIcon = false;

			for (int index = 0; index < icons.Count; index++)
			{
				var icon = icons[index];
				float iconWidth = NormalizeExtent(icon.Width);
				float iconHeight = NormalizeExtent(icon.Height);

				// A single icon cannot straddle columns or rows. Keep measuring
				// subsequent icons and count it as overflow.
				if (iconWidth > width)
				{
					overflow++;
					continue;
				}

				// A row only wraps once it holds an icon, so an icon that fits the width always
				// lands at the start of a fresh row.
				if (rowHasIcon && cursorLeft + iconWidth > contentRight)
				{
					rows.Add(CreateRow(
						completedRows,
						left,
						cursorTop,
						contentRightUsed,
						rowBottom));
					completedRows++;
					cursorTop += rowBottom + leading;
					cursorLeft = left;
					rowBottom = 0f;
					contentRightUsed = left;
					rowHasIcon = false;
				}

				// An icon that would pass the bottom is counted as overflow, but a later, shorter
				// icon can still be placed at this row position.
				if (cursorTop + iconHeight > contentBottom)
				{
					overflow++;
					continue;
				}

				var bounds = new StationNameLayoutBounds(
					cursorLeft,
					cursorTop,
					iconWidth,
					iconHeight);
				placements.Add(new StationServiceIconPlacement(
					index,
					completedRows,
					bounds));
				rowHasIcon = true;
				rowBottom = System.Math.Max(rowBottom, iconHeight);
				contentRightUsed = System.Math.Max(contentRightUsed, bounds.Right);
				// The gap after an icon depends on that icon's own main flag.
				cursorLeft = bounds.Right + (icon.IsMain
					? mainGap
					: secondaryGap);
			}

			// Closes the last open row, since rows are otherwise only recorded when wrapping.
			if (rowHasIcon)
			{
				rows.Add(CreateRow(
					completedRows,
					left,
					cursorTop,
					contentRightUsed,
					rowBottom));
			}

			// Every icon overflowed, so the layout reports no height and only the overflow count.
			if (rows.Count == 0)
			{
				return new StationServiceLayout(rows, placements, 0f, top, overflow);
			}

			// The content height runs from the top to the bottom of the last row.
			var lastRow = rows[rows.Count - 1].Bounds;
			float contentUsed = System.Math.Max(0f, lastRow.Bottom - top);
			return new StationServiceLayout(
				rows,
				placements,
				contentUsed,
				lastRow.Bottom + leading,
				overflow);
		}

		/// <summary>
		/// A right edge left of the left edge, or a negative height, collapses to zero size.
		/// </summary>
		private static StationServiceRow CreateRow(
			int rowIndex,
			float left,
			float top,
			float right,
			float height)
		{
			return new StationServiceRow(
				rowIndex,
				new StationNameLayoutBounds(
					left,
					top,
					System.Math.Max(0f, right - left),
					System.Math.Max(0f, height)));
		}

		private static float NormalizeCoordinate(float value)
		{
			return FiniteValueHelper.IsFinite(value) ? value : 0f;
		}

		/// <summary>
		/// Non-finite values become 0 and negative ones are clamped to 0.
		/// </summary>
		private static float NormalizeExtent(float value)
		{
			return FiniteValueHelper.IsFinite(value)
				? System.Math.Max(0f, value)
				: 0f;
		}
	}
}
