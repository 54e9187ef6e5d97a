/*
 * Provides the abstract base for a display. It holds a name-keyed dictionary of screens and finds
 * the current screen by looking up the screen manager's current name in that dictionary. It also
 * owns an image resource cache that Dispose releases. DisplayException can also carry the display
 * it came from.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SharpDX.DirectWrite;
using AudioVisualization;
using EliteG19s.Options;
using EliteG19s.Screens;
using EliteG19s.Tooltips;

namespace EliteG19s
{
	public abstract class Display : IDisposable
	{
		public abstract IDisplayOptions DisplayOptions { get; }
		internal abstract ScreenManager ScreenManager { get; }
		public abstract bool IsEnabled { get; set; }
		public abstract bool IsAvailable { get; set; }
		/// <summary>
		/// This is null when the manager's current name has no entry in Screens, so callers use
		/// null-conditional access on it.
		/// </summary>
		public IScreen CurrentScreen => Screens.TryGetValue(ScreenManager.CurrentScreenName, out var screen) ? screen : null;
		public D2DImageResourceCache Resources { get; } = new D2DImageResourceCache();

		internal abstract TooltipPresenter TooltipPresenter { get; }
		public ToolTip Tip => TooltipPresenter?.Tip;
		
		
		public Dictionary<string, IScreen> Screens { get; } = new Dictionary<string, IScreen>();

		#region Dispose
		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			Resources?.Dispose();
		}
		#endregion

	}

	public class DisplayException : Exception
	{
		internal Display Display { get; private set; }
		public DisplayException()
		{
		}
		public DisplayException(string message) : base(message)
		{
		}

		public DisplayException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Only this internal constructor sets Display, so exceptions built through the public
		/// constructors leave it null.
		/// </summary>
		internal DisplayException(Display display, string message, Exception innerException) : base(message, innerException)
		{
			Display = display;
		}
	}
}
