/*
 * Shows one news item as laid-out Markdown text that scrolls upward over time, and also queues the
 * title and text to be read aloud unless audio is muted. Activation builds the layout and starts
 * the reading. DrawScreen measures the scroll target on its first frame, which a zero scrollStart
 * marks, and then interpolates toward it. Deactivation and disposal cancel the reading and release
 * the layout. The screen returns to the screen named in its options, or to "News", on the triangle
 * button, on any click, or once scrolling has ended, five more seconds have passed and no reading
 * is still running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

using SharpDX;
using SharpDX.Direct2D1;
using EliteG19s.Screens.Shared.Markdown;
using EliteG19s.Utilities;
using Calbelia;

namespace EliteG19s.Screens
{
	public class RssItemScreenOptions
	{
		public RssReader.RssItem Item { get; set; }

		public string ScreenName { get; set; }

		internal static string ResolveReturnScreenName(string screenName)
		{
			// A null, empty or whitespace-only name falls back to "News".
			return string.IsNullOrWhiteSpace(screenName) ? "News" : screenName;
		}
	}

	public class RssItemScreen : RegularScreen<RssItemScreenOptions>
	{
		public const string NAME = "RssItem";

		/// <summary>
		/// Five seconds in ticks (50,000,000), added after the scroll ends before the screen may
		/// switch back automatically.
		/// </summary>
		private readonly static long FiveSeconds = TimeSpan.TicksPerSecond * 5;

		/// <summary>
		/// Gap in pixels between the scroll position and the drawn text, used both horizontally and
		/// vertically.
		/// </summary>
		private const float ContentMargin = 10f;

		private MarkdownScrollLayout layout;

		private Vector2 endPosition = Vector2.Zero;
		private float contentHeight;
		/// <summary>
		/// Scroll length in ticks, set together with scrollStart on the first frame.
		/// </summary>
		private float duration;
		/// <summary>
		/// Zero means the scroll has not been measured yet; DrawScreen then sets it to the current
		/// tick count.
		/// </summary>
		private long scrollStart;
		private bool isSingleScreen;
		/// <summary>
		/// Text being spoken, or null when nothing is being read; the speech continuation clears it
		/// only if it still holds the same string reference.
		/// </summary>
		private string currentlyReading;
		/// <summary>
		/// Replaced after every cancel, because a cancelled source cannot be reset for the next
		/// reading.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
		private bool disposedValue;

		public RssItemScreen(Display display)
			: base(NAME, display)
		{
			OnActivated += new ScreenEventHandler(Screen_OnActivated);
			OnDeactivated += new ScreenEventHandler(Screen_OnDeactivated);
		}

		protected override RssItemScreenOptions CreateDefaultOptions()
		{
			return new RssItemScreenOptions();
		}

		public override bool OnButton(CalbeliaButtonEventArgs e)
		{
			if (e.Button == CalbeliaButtons.Triangle)
			{
				ReturnToOriginScreen();
				return true;
			}

			return false;
		}

		public override bool HandleMouseClick(int x, int y)
		{
			// Any click on the screen returns, wherever it lands.
			ReturnToOriginScreen();
			return true;
		}

		private void ReturnToOriginScreen()
		{
			ScreenManager.SwitchScreen(Display, RssItemScreenOptions.ResolveReturnScreenName(Options?.ScreenName));
		}

		void Screen_OnActivated(object sender, EventArgs e)
		{
			// While the menu is showing, the screen leaves at once without building a layout or
			// starting speech.
			if (Display.IsShowMenu)
			{
				ReturnToOriginScreen();
				return;
			}

			var optionsItem = Options;
			RssReader.RssItem item;
			// A missing item or blank text is swapped for a placeholder, so that layout and speech
			// always have text to work with.
			if (optionsItem?.Item is null || string.IsNullOrWhiteSpace(optionsItem.Item.Text))
			{
				item = new RssReader.RssItem
				{
					Title = "Oops",
					Text = "Error...",
					Language = CultureInfo.GetCultureInfo("en"),
				};
			}
			else
			{
				item = optionsItem.Item;
			}
			item.Title = item.Title ?? string.Empty;

			// The previous article's layout is released before a new one replaces it.
			layout?.Dispose();
			layout = null;

			string markdown = BuildMarkdown(item.Title, item.Text);
			// The width is the display width minus 20, never below 20; for example, a 320-pixel
			// display gives 300.
			float contentWidth = Math.Max(20, Display.Width - 20);
			layout = MarkdownLayoutBuilder.Build(Display, markdown, contentWidth, EliteBrush.Orange);

			contentHeight = Math.Max(layout.TotalHeight, 0f);

			// These resets make the next DrawScreen call measure the scroll again from the top.
			scrollStart = 0;
			endPosition = Vector2.Zero;
			isSingleScreen = false;

			// A reading still running from an earlier activation is stopped before a new one
			// starts.
			if (currentlyReading is not null)
			{
				cancellationTokenSource.Cancel();
				cancellationTokenSource = new CancellationTokenSource();
				currentlyReading = null;
			}

			if (!ScreenManager.AudioProvider.IsMuted)
			{
				var reading = currentlyReading = item.Title + "\n\n" + item.Text.Replace("\n", "\n\n"); // To get a proper pause both before and after newlines
				// Splitting on blank lines gives one trimmed speech part per title and per source
				// line, and drops empty parts; for example, title "A" with text "x\ny" becomes
				// "A\n\nx\n\ny", which is spoken as "A", "x" and "y".
				IEnumerable<LiteralSpeechMessage> messages = currentlyReading.Split(["\n\n"], StringSplitOptions.RemoveEmptyEntries)
					.Select(p => new LiteralSpeechMessage(p.Trim()) { Language = item.Language });
				var combinedMessage = new CombinedSpeechMessage(messages) { Language = item.Language };
				// The reading ends when its speech task does (every part spoken, failed or dropped); a
				// newer article's reading is left alone.
				ScreenManager.SpaceTrafficManager.AddShipChatter(combinedMessage, cancellationTokenSource.Token)
					.ContinueWith(_ => Interlocked.CompareExchange(ref currentlyReading, null, reading)).FireAndForget();
			}
			else
			{
				currentlyReading = null;
			}
		}

		protected override IEnumerable<string> SerializeOptions()
		{
			if (Options?.Item is null)
			{
				return null;
			}

			// The four values must stay in the order that DeserializeOptions reads them; when
			// there is no item, null is returned instead.
			return [Options.Item.Title, Options.Item.Text, Options.Item.Language.TwoLetterISOLanguageName ?? "en", Options.ScreenName];
		}

		protected override RssItemScreenOptions DeserializeOptions(IEnumerable<string> serializedOptions)
		{
			string[] values = serializedOptions?.ToArray();
			// Anything other than exactly four values yields null.
			if (values is null || values.Length != 4)
			{
				return null;
			}

			return new RssItemScreenOptions
			{
				Item = new RssReader.RssItem
				{
					Title = values[0],
					Text = values[1],
					Language = CultureInfo.GetCultureInfo(values[2]),
				},
				ScreenName = values[3],
			};
		}

		void Screen_OnDeactivated(object sender, EventArgs e)
		{
			// Resets the scroll so that the next activation starts from the top again.
			endPosition = Vector2.Zero;
			scrollStart = 0;

			if (currentlyReading is not null)
			{
				cancellationTokenSource.Cancel();
				cancellationTokenSource = new CancellationTokenSource();
				currentlyReading = null;
			}

			layout?.Dispose();
			layout = null;
		}

		protected override void DrawScreen(Vector2 startPosition, long ticks)
		{
			if (layout is null)
			{
				return;
			}

			// On the first frame, works out how far the text must scroll and how long that takes.
			if (scrollStart == 0)
			{
				// Worked example: with content 300 px high, a display 240 px high and start Y of
				// 10, the required height is 320, so removableY = 10 + 80 = 90 and the end Y is
				// -80. The text's bottom plus margin then lands on the display's bottom edge.
				float requiredTextHeight = contentHeight + 20;
				float removableY = startPosition.Y;
				if (startPosition.Y + requiredTextHeight > Display.Height)
				{
					removableY += requiredTextHeight - Display.Height;
					isSingleScreen = false;
				}
				else
				{
					isSingleScreen = true;
				}
				endPosition = Vector2.Add(startPosition, new Vector2(0, -removableY));

				scrollStart = ticks;
				// The scroll takes 25 seconds per display height and never less than 25 s; with a
				// required height of 320 on a 240-pixel display, that is about 33.3 s.
				duration = 25f * Math.Max(1, (requiredTextHeight / Display.Height)) * TimeSpan.TicksPerSecond;
			}

			// Clamped to 1, so the text rests at endPosition once the duration has passed.
			float progress = Math.Min(1f, (ticks - scrollStart) / duration);

			// Switches back automatically only when speech has finished and five seconds have
			// passed since the scroll ended, including when the text fits on one screen.
			if (currentlyReading is null && ticks >= scrollStart + (long)duration + FiveSeconds)
			{
				ScreenManager.SwitchScreen(Display, RssItemScreenOptions.ResolveReturnScreenName(Options?.ScreenName));
			}

			// Text that fits on one screen does not move.
			Vector2 position = isSingleScreen ? startPosition : Vector2.Lerp(startPosition, endPosition, progress);
			float textY = position.Y + ContentMargin;
			foreach (MarkdownScrollSegment segment in layout.Segments)
			{
				float y = textY + segment.Top;
				Brush brush = Display.GetBrush(segment.Brush);
				float baseX = position.X + ContentMargin + segment.Indent;

				// Bulleted segments draw the bullet at the indent and shift their text right by
				// the hanging indent.
				if (segment.Bullet is not null)
				{
					segment.Bullet.Draw(new Vector2(baseX, y), brush, DrawTextOptions.None);
					segment.Text.Draw(new Vector2(baseX + segment.HangingIndent, y), brush, DrawTextOptions.None);
				}
				else
				{
					segment.Text.Draw(new Vector2(baseX, y), brush, DrawTextOptions.None);
				}
			}
		}

		/// <summary>
		/// Left empty, so this screen draws no footer.
		/// </summary>
		protected override void DrawFooter(long ticks)
		{
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// The disposedValue flag makes repeated Dispose calls release the token source and
			// layout only once.
			if (!disposedValue)
			{
				if (disposing)
				{
					cancellationTokenSource.Cancel();
					cancellationTokenSource.Dispose();
					layout?.Dispose();
					layout = null;
				}

				disposedValue = true;
			}
		}

		/// <summary>
		/// Normalises line endings and then doubles every newline, so each source line becomes its
		/// own Markdown paragraph; a non-blank title is added as a level-one heading. For example,
		/// "T" with "a\r\nb" gives "# T\n\na\n\nb".
		/// </summary>
		private static string BuildMarkdown(string title, string text)
		{
			string safeTitle = string.IsNullOrWhiteSpace(title) ? string.Empty : title.Trim();
			string normalizedText = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
			normalizedText = normalizedText.Replace("\r\n", "\n").Replace("\r", "\n");
			normalizedText = normalizedText.Replace("\n", "\n\n");

			if (string.IsNullOrEmpty(safeTitle))
			{
				return normalizedText;
			}

			return "# " + safeTitle + "\n\n" + normalizedText;
		}
	}
}
