/*
 * Modal screen that shows the embedded WhatsNew.md release notes as a slowly scrolling markdown
 * page. The text is read once in the constructor, and each activation replaces the animations with
 * a new WhatsNewAnimation. That animation ends when its time is up or on any button or mouse
 * click, then switches to the screen named in the options or to a fallback.
 */
using Calbelia;
using System;
using System.IO;
using System.Diagnostics;
using EliteG19s.Animations;
using EliteG19s.Screens.Shared.Markdown;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.MonoScreens
{
	public class WhatsNewScreen : MonoScreen<string>
	{
		private readonly string text = string.Empty;

		public WhatsNewScreen(Display display) : base("WhatsNew", display)
		{
			IsModal = true;
			try
			{
				// If the resource is missing the stream is null, StreamReader throws, the error is
				// traced and the text stays empty.
				Stream stream = typeof(WhatsNewScreen).Assembly.GetManifestResourceStream("EliteG19s.WhatsNew.md");
				using var reader = new StreamReader(stream);
				text = reader.ReadToEnd();
			}
			catch(Exception e)
			{
				Trace.TraceInformation(e.ToString());
			}
			OnActivated += WhatsNewScreen_OnActivated;
		}

		protected override string CreateDefaultOptions()
		{
			return null;
		}

		private void WhatsNewScreen_OnActivated(object sender, EventArgs e)
		{
			ClearAnimations();
			AddAnimation(new WhatsNewAnimation(this, text));
		}

		private class WhatsNewAnimation : DisplayAnimation
		{
			public WhatsNewAnimation(WhatsNewScreen screen, string text) : base(screen.Display)
			{
				IsFullScreen = true;
				IsModal = true;
				Scenes.Add(new WhatsNewScene(screen.Display, text, screen));
				Finished += (s, e) =>
				{
					// The switch target comes from the options and falls back in turn to the
					// initial screen, the display's active screen, and "Status".
					string newScreen = screen.Options;
					// which may be null if not set at config
					if(string.IsNullOrWhiteSpace(newScreen) || newScreen == "WhatsNew")
					{
						// So revert to what we got before or "Status"
						newScreen = screen.ScreenManager.Options.DisplayOptions.InitialScreen;
						if(screen.Display is RegularDisplay display)
							if(display.Options?.ActiveScreen != null)
								newScreen = display.Options.ActiveScreen;
						// RssItem and WhatsNew are not valid return targets, so they go through
						// "__Defaults__" back to the initial screen.
						if("RssItem" == newScreen || "WhatsNew" == newScreen)
							newScreen = "__Defaults__";
						if(newScreen == "__Defaults__")
							newScreen = screen.ScreenManager.Options.DisplayOptions.InitialScreen;
					}
					screen.ScreenManager.SwitchScreen(screen.Display, newScreen ?? "Status");
				};
				Start();
			}

			/// <summary>
			/// Any button ends the animation early, which raises Finished and switches screens.
			/// </summary>
			public override bool OnButton(CalbeliaButtons button)
			{
				StopRunning();
				return true;
			}

			public override bool HandleMouseClick(int x, int y)
			{
				StopRunning();
				return true;
			}
		}

		private class WhatsNewScene : AnimationScene
		{
			private readonly RectangleF contentBounds;
			private readonly MarkdownScrollLayout layout;
			private readonly float contentHeight;
			private readonly float scrollRange;

			public WhatsNewScene(Display display, string text, WhatsNewScreen screen) : base(display)
			{
				contentBounds = MonoContentLayoutPolicy.GetContentBounds(display.Width, display.Height);
				layout = MarkdownLayoutBuilder.Build(display, text ?? string.Empty, contentBounds.Width, EliteBrush.Black);
				contentHeight = Math.Max(layout.TotalHeight, 0);
				scrollRange = MonoContentLayoutPolicy.GetVerticalScrollRange(contentHeight, contentBounds.Height);
				// Duration is five seconds per display height of content, at least five; e.g. 480
				// px of content on a 240 px display scrolls for 10 s.
				float seconds = Math.Max(1f, contentHeight / display.Height);
				SetDurationInSeconds(seconds * 5);
			}

			protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
			{
				float progress = MonoContentLayoutPolicy.GetScrollProgress(ticksInScene, Duration);
				float scrollOffset = MonoContentLayoutPolicy.GetVerticalScrollOffset(scrollRange, progress);
				foreach(var segment in layout.Segments)
				{
					// Each segment keeps its layout position shifted by the current scroll offset.
					float y = scrollOffset + segment.Top;
					Brush brush = Display.GetBrush(segment.Brush);
					float x = vector.X + contentBounds.Left + segment.Indent;
					if(segment.Bullet != null)
					{
						segment.Bullet.Draw(new Vector2(x, y), brush);
						// Bulleted lines draw the bullet at the indent and the text after the
						// hanging indent.
						segment.Text.Draw(new Vector2(x + segment.HangingIndent, y), brush);
					}
					else
					{
						segment.Text.Draw(new Vector2(x, y), brush);
					}
				}
				return vector;
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
					layout?.Dispose();
				base.Dispose(disposing);
			}
		}
	}
}
