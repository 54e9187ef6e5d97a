/*
 * Shows a fixed block of text. It is laid out once in the constructor with a wrap width 20 pixels
 * narrower than the display, and drawn in orange 10 pixels in from the given position, leaving
 * 10-pixel side margins.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Screens
{
	public class DonateScreen : RegularScreen
	{
		public const string NAME = "Donate";

		private readonly DisplayText text;

		public DonateScreen(Display display)
			: base(NAME, display)
		{
			text = display.CreateText(
																EliteFont.Sintony,
																FontSize.Medium,
																_msg,
																display.Width - 20,
																float.MaxValue,
																TextAlignment.Leading);
		}

		/// <summary>
		/// This screen has no options, so null is returned.
		/// </summary>
		protected override object CreateDefaultOptions()
		{
			return null;
		}

		protected override void DrawScreen(Vector2 vector, long ticks)
		{
			vector.X += 10;

			text.Draw(vector, Display.GetBrush(EliteBrush.Orange), DrawTextOptions.None);
		}

		#region IDisposable Support
		private bool disposedValue = false;

		/// <summary>
		/// Base disposal runs first. The flag ensures the text layout is disposed only once, and
		/// only on an explicit dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (!disposedValue)
			{
				if (disposing)
				{
					text.Dispose();
				}

				disposedValue = true;
			}
		}
		#endregion

		/// <summary>
		/// The parts are joined with CRLF line breaks; longer lines are wrapped by the text layout.
		/// </summary>
		private const string _msg = "This app is free and always will be free. Your donation is much appreciated, but please don't feel obligated to donate! If you have a feature request, just let me know on the forum or Discord.\r\n" +
													"But, if you want to buy me a beer (or pay for my ticket to Mars), here's my PayPal link: donate.example/sampleuser\r\n" +
													"Or if you happen to buy a Tesla spaceship (or car) though, feel free to use this referral code to get some free Supercharging: https://referral.example/sample01";
	}
}
