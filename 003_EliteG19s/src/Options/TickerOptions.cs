/*
 * Ticker settings; the constructor sets every default. Galnet ticker and speech are on, with one
 * screen ticker and an ARX feed address, both taken from TickerScreen constants.
 */
using EliteG19s.Screens;

namespace EliteG19s.Options
{
	public class TickerOptions
	{
		public string? Note { get; set; }
		public bool IsShowGalnetTicker { get; set; }
		public bool IsUseTextToSpeech { get; set; }
		public List<TickerDescription>? ScreenTickers { get; set; }
		public string? ArxTicker { get; set; }

		public TickerOptions()
		{
			Note = "This section sets the Newsticker options. Maximum of three tickers, or two if you also show the Galnet Ticker.";
			IsShowGalnetTicker = true;
			IsUseTextToSpeech = true;
			ScreenTickers = new List<TickerDescription>
			{
				new TickerDescription
				{
					Name = "Reddit",
					Url = TickerScreen.REDDIT_URL
				}
			};
			// AbsoluteUri turns the constant's Uri into the string this property holds.
			ArxTicker = TickerScreen.GALNET_RSS_URL.AbsoluteUri;
		}
	}

	public class TickerDescription
	{
		public string? Name { get; set; }
		public Uri? Url { get; set; }
	}
}
