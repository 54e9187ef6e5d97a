/*
 * Shows a paged menu of MenuCommand items, either as a grid of buttons with a title and a bottom
 * navigation bar, or as plain rows with a page counter, depending on display type and size. Every
 * layout change (title, font, resize, new options) recomputes the page size, then the page count
 * and current page, then rebuilds the page-number and title texts, all under pageLock so drawing
 * and input see a consistent state. Hardware buttons, keys and mouse clicks all funnel into
 * ChangeSelection, which moves the selection flag between items and moves the page to follow it.
 * Options are filled on first activation: a loading placeholder goes up first, then CreateOptions
 * replaces it.
 */
using EliteG19s.Menus;
using EliteG19s.Utilities;
using Calbelia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RectangleF = SharpDX.RectangleF;
using Vector2 = SharpDX.Vector2;
using RoundedRectangle = SharpDX.Direct2D1.RoundedRectangle;

namespace EliteG19s.Screens
{
	/// <summary>
	/// Selection and hover are tracked separately: SelectedItemIndex drives button and keyboard
	/// navigation, while HoveredItemIndex follows the mouse and routes pointer events to one item.
	/// </summary>
	public abstract class MultiPageSelector<TOptions> : RegularScreen<TOptions>, ISelectorScreen
		where TOptions : class
	{
		/// <summary>
		/// A rounded on-screen button that stores the rectangle it was last drawn at, so hit tests
		/// match what is on screen.
		/// </summary>
		private class NavButton : IDisposable
		{
			private readonly MultiPageSelector<TOptions> screen;
			private readonly DisplayText text;
			private readonly Action? activation;
			private bool disposedValue;
			private RectangleF boundingBox = RectangleF.Empty;

			public NavButton(MultiPageSelector<TOptions> screen, string text, EliteFont font = EliteFont.EuroCaps, Action? activation = null)
			{
				this.screen = screen;
				// Unbounded layout size lets the label be measured at its natural width, which
				// Draw uses to center it horizontally.
				this.text = screen.Display.CreateText(font, FontSize.Medium, text, float.MaxValue, float.MaxValue);
				this.activation = activation;
				// FontAwesome labels are glyph icons, so they get the narrower icon width.
				IsIcon = font == EliteFont.FontAwesome;
			}

			public static float IconButtonWidth => 40;
			public static float TextButtonWidth => 100;

			/// <summary>
			/// The button is twice the text height, and Draw puts the text a quarter of the way
			/// down, which centers it: for text 20 px tall the button is 40 px and the text starts
			/// at y + 10.
			/// </summary>
			public float ButtonHeight => text.Metrics.Height * 2;
			public float TextHeight => text.Metrics.Height;
			public bool IsIcon { get; }
			public float ButtonWidth => IsIcon ? IconButtonWidth : TextButtonWidth;

			#region Coordinates & Drawing
			public bool IsHit(float x, float y) => boundingBox.Contains(x, y);
			public void Draw(float x, float y)
			{
				// The hit box is refreshed on every draw, so IsHit follows the latest position; a
				// button that stops being drawn keeps its last box.
				boundingBox = new RectangleF(x, y, ButtonWidth, ButtonHeight);
				var buttonBgr = new RoundedRectangle
				{
					Rect = boundingBox,
					RadiusX = 5,
					RadiusY = 5,
				};
				var hovering = boundingBox.Contains(screen.CurrentMouseLocation);
				var bgrBrush = screen.Display.GetBrush(hovering ? EliteBrush.BackgroundHighlight : EliteBrush.Background);
				var outlineBrush = screen.Display.GetBrush(hovering ? EliteBrush.Orange : EliteBrush.DarkOrange);
				screen.Display.RenderTarget.FillRoundedRectangle(buttonBgr, bgrBrush);
				screen.Display.RenderTarget.DrawRoundedRectangle(buttonBgr, outlineBrush);

				// Calculate the position for the text 
				var buttonTextX = boundingBox.X + (boundingBox.Width - text.Metrics.Width) / 2;
				var buttonTextY = boundingBox.Y + 0.25f * boundingBox.Height;
				text.Draw(new(buttonTextX, buttonTextY), outlineBrush);
			}

			public void OnActivated()
			{
				// Exceptions from the callback are logged and swallowed so a failing action does
				// not escape into the click handling.
				try { activation?.Invoke(); }
				catch (Exception ex) { Trace.TraceError($"Error in NavButton activation: {ex.GetErrorMessage()}"); }
			}
			#endregion


			#region IDispose
			protected virtual void Dispose(bool disposing)
			{
				if (!disposedValue)
				{
					if (disposing)
						text?.Dispose();
					disposedValue = true;
				}
			}

			public void Dispose()
			{
				// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
				Dispose(disposing: true);
			}
			#endregion
		}

		private EliteFont titleFont = EliteFont.EuroCaps;
		FontSize titleFontSize = FontSize.Large;
		private string? titleValue;
		private DisplayText? titleText;
		/// <summary>
		/// Scroll state for titles wider than the display, passed by ref to
		/// ScrollHelper.PingPongHorizontal and reset whenever the title text is rebuilt.
		/// </summary>
		private bool titleAnimDirection = true;
		private long titleScrollAnimStartTicks;

		/// <summary>
		/// Shown through ShowFatalError when building or applying the options throws.
		/// </summary>
		const string fatalErrorMessage = "Something went wrong while creating the menu. Probably the options file has a typo in it. Please review it, or delete the file C:\\Users\\Username\\AppData\\Roaming\\EliteG19s\\options.json manually.";

		/// <summary>
		/// After UpdateOptions this holds at least one item, because an empty or null list is
		/// replaced by a loading placeholder; DrawScreen skips drawing while it is still null.
		/// </summary>
		private MenuCommand[] options;
		/// <summary>
		/// Zero-based index of the visible page; pageSize is buttonsPerRow times rowsPerScreen.
		/// </summary>
		private int page;
		private int totalPages;
		private int pageSize;
		private readonly float verticalDistance;
		private int buttonsPerRow = 1;
		private int rowsPerScreen = 1;
		private DisplayText pageNumberText;
		private readonly NavButton backButton;
		private readonly NavButton prevButton;
		private readonly NavButton nextButton;
		/// <summary>
		/// Null when no extra buttons are set.
		/// </summary>
		private List<NavButton> extraNavButtons;
		private bool disposedValue;
		/// <summary>
		/// Guards options, paging state and the text objects; C# locks are reentrant, so locked
		/// methods can call CreateTitle and CreatePageNumber, which lock again.
		/// </summary>
		private readonly object pageLock = new();
		public int HoveredItemIndex { get; private set; } = -1;

		protected MultiPageSelector(string name, Display display) : base(name, display)
		{
			verticalDistance = 5;

			// Button layout is used only on non-Calbelia displays larger than 320x240; otherwise
			// items are drawn as plain rows. The nav buttons are created only in button mode, so
			// any use of them must stay behind UseButtons.
			UseButtons = !(display is CalbeliaDisplay) && (display.Width > 320 || display.Height > 240);
			if (UseButtons)
			{
				backButton = new NavButton(this, "Back");
				prevButton = new NavButton(this, "\uF060", EliteFont.FontAwesome);
				nextButton = new NavButton(this, "\uF061", EliteFont.FontAwesome);
			}

			// Must run after UseButtons and the nav buttons are set, because button mode reads
			// backButton.TextHeight.
			CalculatePageSize();
			// This handler removes itself, so options are built once; the second handler runs on
			// every activation and re-lays out the screen in case the display changed.
			OnActivated += OnFirstActivation;
			OnActivated += (s, e) =>
			{
				HoveredItemIndex = -1;
				HandleResize();
			};
		}

		public string? Title
		{
			get => titleValue;
			set
			{
				var shouldRedraw = false;
				lock (pageLock)
				{
					// Text and layout are rebuilt even when the value is unchanged, but a redraw
					// is requested only on a real change and outside the lock.
					shouldRedraw = !string.Equals(titleValue, value, StringComparison.Ordinal);
					titleValue = value;
					// Title text comes first because CalculatePageSize measures it;
					// RecalculatePages is skipped while there are no options since it reads
					// options.Length.
					CreateTitle();
					CalculatePageSize();
					if (options is not null && options.Any())
						RecalculatePages();
				}
				if (shouldRedraw)
					Display.RequestRedraw();
			}
		}

		public EliteFont TitleFont
		{
			get => titleFont;
			set
			{
				var shouldRedraw = false;
				lock (pageLock)
				{
					shouldRedraw = !(titleFont == value);
					titleFont = value;
					// Same rebuild order as Title: title text, then page size, then pages.
					CreateTitle();
					CalculatePageSize();
					if (options is not null && options.Any())
						RecalculatePages();
				}
				if (shouldRedraw)
					Display.RequestRedraw();
			}
		}

		public FontSize TitleFontSize
		{
			get => titleFontSize;
			set
			{
				var shouldRedraw = false;
				lock (pageLock)
				{
					shouldRedraw = !(titleFontSize == value);
					titleFontSize = value;
					// Same rebuild order as Title: title text, then page size, then pages.
					CreateTitle();
					CalculatePageSize();
					if (options is not null && options.Any())
						RecalculatePages();
				}
				if (shouldRedraw)
					Display.RequestRedraw();
			}
		}

		private void OnFirstActivation(object? sender, EventArgs e)
		{
			OnActivated -= OnFirstActivation;
			// The placeholder is shown and a redraw requested before CreateOptions runs, so the
			// screen has content even if building the list is slow or throws.
			UpdateOptions(null);
			CreateAndUpdateOptions();
		}

		protected void CreateAndUpdateOptions()
		{
			try
			{
				// Any exception from a subclass's CreateOptions or from UpdateOptions is logged
				// and turned into the fatal-error screen instead of propagating.
				var comm = CreateOptions();
				UpdateOptions(comm);
			}
			catch (Exception oops)
			{
				Trace.TraceError($"Error in MultiPageSelector: {oops.GetErrorMessage()}");
				Display.ScreenManager.ShowFatalError(fatalErrorMessage);
			}
		}

		/// <summary>
		/// Set this to update the options after the screen has been created
		/// </summary>
		public IEnumerable<MenuCommand> MenuCommands
		{
			// Returns the internal array itself.
			get => options;
			set => UpdateOptions(value);
		}

		public MenuCommand SelectedItem
		{
			get
			{
				lock (pageLock)
				{
					// Out-of-range selection yields null, which OnButton handles through its
					// null-conditional call.
					return SelectedItemIndex >= 0 && SelectedItemIndex < options.Length
					? options[SelectedItemIndex]
					: null;
				}
			}
		}

		public int SelectedItemIndex { get; private set; }
		public bool UseButtons { get; private set; }
		public int PageSize => pageSize;


		/// <summary>
		/// False unless a subclass sets it; gates both drawing and clicking the back button.
		/// </summary>
		protected bool UseBackButton
		{
			get;
			set;
		}

		private void CalculatePageSize()
		{
			if (UseButtons)
			{
				// Example: on a 640x480 display, buttons are min(60, 48) = 48 px and 640 / 320 = 2
				// per row; with 20 px text, a 40 px header and no title, 480 - 25 - 40 - 40 - 5 =
				// 370 px gives 370 / 58 = 6 rows, so 12 items per page.
				var buttonSize = Math.Min(60f, Display.Height / 10f);
				buttonsPerRow = Math.Max(1, Display.Width / 320);
				// Reserves the bottom strip where DrawScreen places the navigation bar, using the
				// same formula.
				var availableHeight = Display.Height - 25 - 2 * backButton.TextHeight;

				var titleHeight = 0f;
				if (!string.IsNullOrEmpty(titleValue))
				{
					// In the constructor the title text does not exist yet, so a temporary text is
					// measured and disposed at once.
					if (titleText is not null)
						titleHeight = titleText.Metrics.Height;
					else
						using (var temp = Display.CreateText(titleFont, titleFontSize, titleValue))
							titleHeight = temp.Metrics.Height;
				}

				var textHeight = availableHeight - HeaderHeight - verticalDistance - titleHeight;

				rowsPerScreen = Math.Max(1, (int)(textHeight / (buttonSize + 2 * verticalDistance)));
				pageSize = buttonsPerRow * rowsPerScreen;
			}
			else
			{
				buttonsPerRow = 1;
				// Row mode reserves 90 px and uses 30 px rows on color displays, so 240 px high
				// gives (240 - 90) / 30 = 5 rows.
				rowsPerScreen = Display.IsMono
					? MonoMenuLayoutPolicy.RowsPerScreen(Display.Height)
					: Math.Max(1, (Display.Height - 90) / 30);
				pageSize = rowsPerScreen;
			}
		}

		public override void HandleResize()
		{
			lock (pageLock)
			{
				CalculatePageSize();
				CreateTitle();
				if (options is not null && options.Length > 0)
				{
					// Items drop their cached layout so they re-measure on the next draw; pages
					// are recomputed because pageSize may have changed.
					foreach (var option in options)
						option?.InvalidateLayout();
					RecalculatePages();
				}
			}
		}

		protected virtual IEnumerable<MenuCommand> CreateOptions() => Array.Empty<MenuCommand>();


		public void UpdateOptions(IEnumerable<MenuCommand> newOptions)
		{
			lock (pageLock)
			{
				if (newOptions is null || !newOptions.Any())
				{
					// The placeholder keeps options non-empty so indexing by SelectedItemIndex
					// stays valid.
					var loadingCommand = new BasicMenuCommand(Display, "Loading Items...", null);
					loadingCommand.Initialize();
					newOptions = [loadingCommand];
				}

				// Copied into an array, so later changes to the source sequence do not affect
				// paging.
				options = newOptions.ToArray();
				if (options is not null)
				{
					foreach (var option in options)
						option?.InvalidateLayout();
				}

				// The old selection is kept where possible and clamped into the new range: index 7
				// with 3 new items becomes 2. Only the new selected item gets its flag set here.
				SelectedItemIndex = Math.Min(options.Length - 1, SelectedItemIndex);
				if (options.Length > 0)
				{
					if (SelectedItemIndex < 0)
						SelectedItemIndex = 0;
					options[SelectedItemIndex].IsSelected = true;
				}

				RecalculatePages();
			}


			Display.RequestRedraw();
		}

		private void RecalculatePages()
		{
			// The page is derived from the selection so the selected item stays visible: 25 items
			// with pageSize 10 give 3 pages, and selection 23 shows page 2.
			if (options.Length <= pageSize)
			{
				totalPages = 1;
				page = 0;
			}
			else
			{
				totalPages = (int)Math.Ceiling(options.Length / (float)pageSize);
				page = Math.Min(totalPages, SelectedItemIndex / pageSize);
			}
			// Also rebuilds the title text, which restarts its scroll animation.
			CreatePageNumber();
		}


		public override bool OnButton(CalbeliaButtonEventArgs e)
		{
			// The selected item gets the button first; navigation runs only when the item does not
			// consume it.
			if (SelectedItem?.OnButton(e.Button) == true)
				return true;

			if (UseButtons)
			{
				switch (e.Button)
				{
					// Down moves one grid row, clamped to the last item: with 2 per row and 7
					// items, index 5 moves by 1 to 6, and index 6 stays put.
					case CalbeliaButtons.Down:
						{
							var n = buttonsPerRow;
							if (SelectedItemIndex + n >= options.Length)
								n = options.Length - 1 - SelectedItemIndex;
							ChangeSelection(n);
							return true;
						}
					case CalbeliaButtons.Up:
						{
							// Up moves one grid row, clamped at 0: index 1 with 2 per row moves by
							// 1 to 0.
							var n = buttonsPerRow;
							if (SelectedItemIndex - n < 0)
								n = SelectedItemIndex;
							ChangeSelection(-n);
							return true;
						}
					case CalbeliaButtons.Left:
						// Left and Right step by one and wrap at either end through
						// ChangeSelection.
						ChangeSelection(-1);
						return true;
					case CalbeliaButtons.Right:
						ChangeSelection(+1);
						return true;
					case CalbeliaButtons.OK:
						ActivateSelectedItem();
						return true;
					case CalbeliaButtons.Cancel:
						return HandleCancelButton();
				}
			}
			else
			{
				switch (e.Button)
				{
					case CalbeliaButtons.Down:
						ChangeSelection(+1);
						return true;
					case CalbeliaButtons.Up:
						ChangeSelection(-1);
						return true;
					case CalbeliaButtons.OK:
						ActivateSelectedItem();
						return true;
					case CalbeliaButtons.Cancel:
						return HandleCancelButton();
				}
			}
			// Unhandled buttons return false so other handlers can use them.
			return false;
		}

		protected virtual bool HandleCancelButton() => false;

		public void ActivateSelectedItem()
		{
			MenuCommand selectedOption = null;
			// The item is read under the lock but activated outside it, so an action that changes
			// options or screens does not run while holding pageLock.
			lock (pageLock)
			{
				if (options.Length > 0)
					selectedOption = options[SelectedItemIndex];
			}

			if (selectedOption is not null)
				selectedOption.Activate();
		}

		public virtual void ChangeSelection(int delta)
		{
			var shouldRedraw = false;
			lock (pageLock)
			{
				if (options.Length == 0)
					return;

				var oldSelectedItemIndex = SelectedItemIndex;
				var oldPage = page;

				// The old item's flag is cleared before moving so only one item is flagged.
				if (SelectedItemIndex < options.Length)
					options[SelectedItemIndex].IsSelected = false;
				SelectedItemIndex += delta;

				// Below 0 wraps to the last item; past the end clamps to the last item unless
				// already on the last page, where it wraps to 0. With 25 items and pageSize 10, 18
				// + 10 lands on 24, and 24 + 10 wraps to 0.
				if (SelectedItemIndex < 0)
					SelectedItemIndex = options.Length - 1;
				else if (SelectedItemIndex >= options.Length)
					SelectedItemIndex = oldPage < totalPages - 1 ? options.Length - 1 : 0;

				options[SelectedItemIndex].IsSelected = true;

				// The page follows the selection, and the page number text is rebuilt only when
				// the page changes.
				if (totalPages > 1)
				{
					var newPage = Math.Min(totalPages, SelectedItemIndex / pageSize);
					if (newPage != page)
					{
						page = newPage;
						CreatePageNumber();
					}
				}
				else
					page = 0;
				// Redraw only if the selection or page actually changed.
				shouldRedraw = oldSelectedItemIndex != SelectedItemIndex || oldPage != page;
			}


			if (shouldRedraw)
				Display.RequestRedraw();
		}

		protected bool HandleMouseClick(int index, float x, float y) => options[index].HandleMouseClick(x, y);

		public void Select(int index)
		{
			// Converted to a delta so the target gets ChangeSelection's clamping, wrapping and
			// page update.
			var delta = index - SelectedItemIndex;
			ChangeSelection(delta);
		}
		public void SelectLast()
		{
			var delta = options.Length - 1 - SelectedItemIndex;
			ChangeSelection(delta);
		}

		private void CreatePageNumber()
		{
			lock (pageLock)
			{
				if (pageNumberText is not null)
					pageNumberText.Dispose();

				// Shown one-based, so page index 2 of 5 reads "3 / 5".
				var str = $"{(page + 1)} / {totalPages}";
				pageNumberText = Display.CreateText(
					MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Numeric, EliteFont.Telegrama),
					FontSize.Medium,
					str);
				CreateTitle();
			}
		}

		private void CreateTitle()
		{
			lock (pageLock)
			{
				try
				{
					if (titleText is not null)
					{
						titleText.Dispose();
						titleText = null;
					}
					// Titles are drawn only in button mode, so no text is created otherwise; a
					// failure leaves titleText null and DrawScreen then only offsets by half the
					// header height.
					if (UseButtons && !string.IsNullOrEmpty(titleValue))
					{
						titleText = Display.CreateText(titleFont, titleFontSize, titleValue);
						titleScrollAnimStartTicks = 0;
						titleAnimDirection = true;
					}
				}
				catch (Exception ex)
				{
					Trace.TraceError($"Error creating title text: {ex.GetErrorMessage()}");
					titleText?.Dispose();
					titleText = null;
				}
			}
		}

		protected override void DrawScreen(Vector2 vector, long ticks)
		{
			// Nothing is drawn before options exist or after disposal.
			if (options is null || disposedValue)
				return;

			// Buttons are 300 px wide in 320 px columns, starting 10 px from the left.
			var itemWidth = UseButtons ? 300 : Display.Width;

			var initialXValue = UseButtons ? 10 : vector.X;

			lock (pageLock)
			{
				// Indices shown on the current page: page 1 with pageSize 10 and 25 items covers
				// 10 to 19, page 2 covers 20 to 24.
				var skipItems = page * pageSize;
				var showItems = totalPages == 1 ? options.Length : Math.Min(options.Length, (page + 1) * pageSize);

				if (UseButtons)
				{
					if (skipItems < showItems)
					{
						vector.X = initialXValue;

						if (titleText is not null)
						{
							var titleX = 0f;

							// Titles wider than the display scroll back and forth; narrower ones
							// are centered.
							if (titleText.Metrics.Width > Display.Width)
							{
								titleX = ScrollHelper.PingPongHorizontal(
									titleText.Metrics.Width,
									Display.Width,
									ticks,
									ref titleScrollAnimStartTicks,
									ref titleAnimDirection,
									monochrome: false);
							}
							else
							{
								titleX = Math.Max(0, (Display.Width - titleText.Metrics.Width) / 2f);
							}

							titleText.Draw(new Vector2(titleX, vector.Y), Display.GetBrush(EliteBrush.Orange));
							vector.Y += titleText.Metrics.Height + verticalDistance;
						}
						else
						{
							vector.Y += HeaderHeight * 0.5f;
						}
					}
				}

				var j = 0;
				for (int i = skipItems; i < showItems; i++)
				{
					var comm = options[i];
					comm.Draw(vector, ticks, itemWidth, UseButtons, HoveredItemIndex == i);
					j++;
					// j counts drawn items; after every buttonsPerRow items the row wraps, so in
					// row mode each item starts a new row.
					var k = (j % buttonsPerRow);
					if (k == 0)
					{
						vector.X = initialXValue;
						// Button rows advance by button height plus twice the gap; plain rows by
						// the item's drawn height plus one gap.
						vector.Y += UseButtons ? comm.ButtonHeight + 2 * verticalDistance : comm.BoundingBox.Height + verticalDistance;
					}
					else
						vector.X += 320;
				}

				if (UseButtons)
				{
					// The navigation bar is built right to left from the bottom-right corner:
					// back, extras, next, page number, prev. x is moved past the back slot even
					// when the back button is hidden.
					var x = Display.Width - 15 - backButton.ButtonWidth;
					var y = Display.Height - 25 - 2 * backButton.TextHeight;


					if (UseBackButton)
						backButton.Draw(x, y);

					if (extraNavButtons != null && extraNavButtons.Count > 0)
					{
						x -= 5; // gap between Back and first extra
						// Extras are walked in reverse so they appear left to right in list order.
						for (int b = extraNavButtons.Count - 1; b >= 0; b--)
						{
							x -= 5 + extraNavButtons[b].ButtonWidth;
							// Icon buttons are centered vertically against the back button, whose
							// font gives a different height.
							var extraY = extraNavButtons[b].IsIcon
								? y + (backButton.ButtonHeight - extraNavButtons[b].ButtonHeight) / 2
								: y;
							extraNavButtons[b].Draw(x, extraY);
						}
					}

					if (totalPages > 1)
					{
						x -= 10 + nextButton.ButtonWidth;
						var navY = nextButton.IsIcon
								? y + (backButton.ButtonHeight - nextButton.ButtonHeight) / 2
								: y;
						nextButton.Draw(x, navY);

						x -= 15 + pageNumberText.Metrics.Width;

						pageNumberText.Draw(new Vector2(x + 5, y + (backButton.ButtonHeight - pageNumberText.Metrics.Height) / 2), Display.GetBrush(EliteBrush.Orange));

						x -= 5 + prevButton.ButtonWidth;

						prevButton.Draw(x, navY);
					}

				}
				else if (totalPages > 1)
				{
					// In row mode the page number sits at the bottom right, in the same band that
					// HandleMouseClick treats as the next-page area.
					pageNumberText.Draw(new Vector2(Display.Width - pageNumberText.Metrics.Width - 5, Display.Height - pageNumberText.Metrics.Height - 25), Display.GetBrush(EliteBrush.Orange));
				}
			}


		}

		public void SetExtraNavButtons(List<ExtraNavButtonDef> buttonDefs)
		{
			lock (pageLock)
			{
				if (extraNavButtons != null)
				{
					foreach (var b in extraNavButtons)
					{
						// Each old button is disposed, swallowing errors so one failure does not
						// stop the rest; a null or empty list clears the extras.
						try { b.Dispose(); } catch { }
					}
				}
				if (buttonDefs != null && buttonDefs.Count > 0)
				{
					extraNavButtons = new List<NavButton>();
					foreach (var def in buttonDefs)
						extraNavButtons.Add(new NavButton(this, def.Label, def.Font, def.Action));
				}
				else
				{
					extraNavButtons = null;
				}
			}
		}

		public override bool HandleMouseClick(int x, int y)
		{

			MenuCommand selectedCommand = null;
			var selectedCommandIndex = -1;
			var screenSwitched = false;

			lock (pageLock)
			{
				// Hit testing order: items on the current page, then extra buttons, prev and next,
				// and finally back.
				var i = GetOptionAtPoint(x, y);
				if (i >= 0)
				{
					selectedCommandIndex = i;
					selectedCommand = options[i];
				}
				else if (UseButtons)
				{
					if (extraNavButtons != null && extraNavButtons.Count > 0)
					{
						foreach (var btn in extraNavButtons)
						{
							if (btn.IsHit(x, y))
							{
								btn.OnActivated();
								screenSwitched = true;
								break;
							}
						}
						if (screenSwitched) return true;
					}

					if (totalPages > 1)
					{
						if (prevButton.IsHit(x, y))
						{
							// Prev and next move the selection by a full page, which moves the
							// page and clamps or wraps at the ends.
							ChangeSelection(-pageSize);
							screenSwitched = true;
						}
						else if (nextButton.IsHit(x, y))
						{
							ChangeSelection(pageSize);
							screenSwitched = true;
						}

						if (screenSwitched) return true;
					}

					if (UseBackButton && backButton.IsHit(x, y))
					{
						OnBack();
						screenSwitched = true;
					}
				}
				else if (totalPages > 1)
				{
					// In row mode a click anywhere across the width, within the page number's
					// height band, advances one page.
					var y1 = Display.Height - pageNumberText.Metrics.Height - 25;
					var y2 = y1 + pageNumberText.Metrics.Height;
					if (y > y1 && y < y2)
					{
						ChangeSelection(pageSize);
						screenSwitched = true;
					}
				}
			}

			if (screenSwitched)
				return true;

			if (selectedCommand is not null)
			{
				// The item handles the click first; if it does not, it is selected and then
				// activated outside the lock.
				if (!selectedCommand.HandleMouseClick(x, y))
				{
					lock (pageLock)
						Select(selectedCommandIndex);
					selectedCommand.Activate();
				}
				return true;
			}

			// Clicks that hit nothing fall through to the base screen.
			return base.HandleMouseClick(x, y);
		}

		protected virtual void OnBack() { }
		protected virtual void OnSelect() { }

		/// <summary>
		/// Searches only items on the current page, using bounding boxes from the last draw;
		/// returns -1 when none contains the point.
		/// </summary>
		private int GetOptionAtPoint(int x, int y)
		{
			var skipItems = page * pageSize;
			var showItems = totalPages == 1 ? options.Length : Math.Min(options.Length, (page + 1) * pageSize);
			for (int i = skipItems; i < showItems; i++)
			{
				var comm = options[i];
				if (comm.BoundingBox.Contains(x, y))
				{
					return i;
				}
			}
			return -1;
		}

		public override bool HandleMouseMove(Point location, MouseButtons buttons)
		{
			var prevHovered = HoveredItemIndex;
			HoveredItemIndex = GetOptionAtPoint(location.X, location.Y);
			// Haptic feedback fires only when the pointer moves onto a different item, not when it
			// leaves all items.
			if (prevHovered != HoveredItemIndex && HoveredItemIndex >= 0 && HoveredItemIndex < options.Length)
				Display.GiveHapticFeedback();

			// The hovered item gets the event, and the base screen still gets it afterward.
			if (HoveredItemIndex >= 0 && HoveredItemIndex < options.Length)
				options[HoveredItemIndex].HandleMouseMove(location.X, location.Y, buttons);

			return base.HandleMouseMove(location, buttons);
		}
		public override bool HandleMouseDown(MouseButtons button, Point location)
		{
			if (HoveredItemIndex >= 0 && HoveredItemIndex < options.Length)
				options[HoveredItemIndex].HandleMouseDown(location.X, location.Y);
			return base.HandleMouseDown(button, location);
		}
		public override bool HandleMouseWheel(int delta, Point location, Keys modifiers)
		{
			// Unlike the other pointer events, the wheel result of a hovered item is returned
			// directly and the base is not called.
			if (HoveredItemIndex >= 0 && HoveredItemIndex < options.Length)
				return options[HoveredItemIndex].HandleMouseWheel(delta, location.X, location.Y, modifiers);
			return base.HandleMouseWheel(delta, location, modifiers);
		}
		public override bool HandleMouseUp(MouseButtons button, Point location)
		{
			if (HoveredItemIndex >= 0 && HoveredItemIndex < options.Length)
				options[HoveredItemIndex].HandleMouseUp(location.X, location.Y);
			return base.HandleMouseUp(button, location);
		}

		public override bool HandleKeyDown(KeyEventArgs e)
		{
			// Page Up and Page Down jump by pageSize on RegularDisplay only, with
			// ChangeSelection's clamping and wrapping.
			if (Display is RegularDisplay)
			{
				if (e.KeyCode == Keys.PageDown)
				{
					ChangeSelection(pageSize);
					return true;
				}
				else if (e.KeyCode == Keys.PageUp)
				{
					ChangeSelection(-pageSize);
					return true;
				}
			}

			return base.HandleKeyDown(e);
		}


		protected override void Dispose(bool disposing)
		{
			// disposedValue also makes DrawScreen return early once the screen is disposed.
			base.Dispose(disposing);
			if (!disposedValue)
			{
				if (disposing)
				{
					pageNumberText?.Dispose();
					lock (pageLock)
					{
						// Disposed under the lock because CreateTitle replaces this text under the
						// same lock.
						titleText?.Dispose();
						titleText = null;
					}
					backButton?.Dispose();
					prevButton?.Dispose();
					nextButton?.Dispose();
					if (extraNavButtons != null)
					{
						foreach (var b in extraNavButtons)
							b.Dispose();
					}
				}

				disposedValue = true;
			}
		}
	}
}
