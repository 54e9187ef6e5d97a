/*
 * Monochrome status screen that shows a banner, the current system, or a docked-station animation,
 * driven by StatusManager events. The constructor subscribes to position, station-price and market
 * events, then HandleResize syncs with the current status. Each handler runs its work through
 * Display.ExecuteSynchronized, skips it when the display is unavailable, and holds updateLock
 * while it changes CurrentSystem, CurrentStation, IsDocked and the animation list. When docked at
 * a known station a single MonoStationAnimation replaces everything else; otherwise a system-name
 * animation and a system-info animation are shown. StopScreen and Dispose both unsubscribe from
 * the events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Calbelia;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using EDDBInfo.Models.Spansh;
using EliteG19s.Animations;
using EliteG19s.Memories;
using EliteG19s.Utilities;

namespace EliteG19s.MonoScreens
{
	public class StatusScreen : MonoScreen
	{
		/// <summary>
		/// Guards CurrentSystem, CurrentStation, IsDocked and stationAnimation against the event
		/// handlers and HandleResize.
		/// </summary>
		private readonly object updateLock = new();
		private DisplayText bannerText;
		private Vector2 bannerPosition;
		/// <summary>
		/// Null whenever no station is shown; RemoveStationAnimation clears it together with
		/// CurrentStation.
		/// </summary>
		private MonoStationAnimation stationAnimation;

		public StarSystem CurrentSystem { get; set; }
		public Station CurrentStation { get; private set; }

		public bool IsDocked { get; set; }

		public StatusScreen(Display display) : base("Status", display)
		{
			ScreenManager.StatusManager.OnPositionUpdated += StatusManager_OnPositionUpdated;
			ScreenManager.StatusManager.OnStationPricesUpdated += StatusManager_OnStationPricesUpdated;
			ScreenManager.StatusManager.OnMarketUpdate += StatusManager_OnMarketUpdate;
			HandleResize();
		}

		/// <summary>
		/// Rebuilds the centred banner for the new size and rebuilds the content from
		/// StatusManager's current state.
		/// </summary>
		public override void HandleResize()
		{
			// Exceptions from disposing the old banner are swallowed so a resize still recreates
			// it.
			try
			{
				if (bannerText != null)
					bannerText.Dispose();
			}
			catch { }
			bannerText = Display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.MediumLarge, "Elite G19s", float.MaxValue, float.MaxValue);
			// Centres the banner; e.g. a 160 px wide display and a 100 px wide text give x = 30.
			bannerPosition = new Vector2((Display.Width - bannerText.Metrics.Width) / 2, (Display.Height - bannerText.Metrics.Height) / 2);

			StatusManager status = ScreenManager.StatusManager;
			lock(updateLock) {
				IsDocked = status.IsDocked;
				// Docked at a known station: show the station animation instead of the system
				// animations.
				if(IsDocked && status.ClosestStation != null) {
					CurrentSystem = status.CurrentSystem;
					CreateStationAnimation(CurrentSystem, status.ClosestStation, ScreenManager.ExitAppCancellationToken);
					return;
				}
				// forceUpdate rebuilds the system animations even when the system has not changed,
				// so they are recreated after a resize.
				UpdateSystem(status.CurrentSystem, ScreenManager.ExitAppCancellationToken, forceUpdate: true);
			}
		}

		/// <summary>
		/// Price updates only matter while docked at the station already shown.
		/// </summary>
		private void StatusManager_OnStationPricesUpdated(object sender, StationPricesUpdatedEventArgs e)
		{
			if(e?.Station == null)
				return;

			Display.ExecuteSynchronized(() =>
			{
				if(!Display.IsAvailable)
					return;

				lock(updateLock)
				{
					if(!IsDocked || CurrentStation == null || !CurrentStation.Equals(e.Station))
						return;

					// Uses the station animation's own token when there is one, so the refresh is
					// cancelled together with that animation.
					ApplyStationDataUpdate(e.Station, stationAnimation?.CancellationToken ?? ScreenManager.ExitAppCancellationToken);
				}
			});
		}

		private void StatusManager_OnMarketUpdate(object sender, MarketUpdateEventArgs e)
		{
			if(e == null)
				return;

			Display.ExecuteSynchronized(() =>
			{
				if(!Display.IsAvailable)
					return;

				lock(updateLock)
				{
					if(!IsDocked || stationAnimation == null || CurrentStation == null)
						return;

					// A cargo change, cleared market data, or market data for the current system
					// all lead to a refresh; market events for other systems are ignored.
					bool cargoOnlyUpdate = e.IsCargoUpdate || e.IsMarketDataCleared || (e.StarSystem != null && e.StarSystem.Equals(CurrentSystem));
					if(!cargoOnlyUpdate)
						return;

					RefreshStationAnimation(CurrentStation, stationAnimation.CancellationToken);
				}
			});
		}

		/// <summary>
		/// Cases are checked in order: cancelled event, fresh docking, undocked, then still docked
		/// with or without a station.
		/// </summary>
		private void StatusManager_OnPositionUpdated(object sender, PositionUpdatedEventArgs e)
		{
			if(e == null)
				return;

			Display.ExecuteSynchronized(() =>
			{
				if(!Display.IsAvailable)
					return;

				lock(updateLock)
				{
					// A cancelled position update drops the station animation but still records
					// the docked state.
					if(e.CancellationToken.IsCancellationRequested)
					{
						RemoveStationAnimation();
						IsDocked = e.IsDocked;
						return;
					}

					if(e.IsJustDocked && e.IsDocked && e.Station != null)
					{
						IsDocked = true;
						CreateStationAnimation(e.StarSystem, e.Station, e.CancellationToken);
						return;
					}

					if(!e.IsDocked)
					{
						RemoveStationAnimation();
						IsDocked = false;
						// Undocked: the system animations are rebuilt only on undocking, on a
						// system change, or when no system is known yet; forceUpdate is set only
						// for the first two.
						if(e.IsJustUndocked || e.IsSystemChange || CurrentSystem == null)
							UpdateSystem(e.StarSystem, e.CancellationToken, forceUpdate: e.IsJustUndocked || e.IsSystemChange);
						return;
					}

					IsDocked = true;
					// Docked but with no station known: nothing station-related is shown.
					if(e.Station == null)
					{
						RemoveStationAnimation();
						return;
					}

					ApplyStationDataUpdate(e.Station, e.CancellationToken);
				}
			});
		}

		/// <summary>
		/// Maps the ownership policy's answer for a station data change onto refresh, create or
		/// remove; any other transition leaves the screen unchanged.
		/// </summary>
		private void ApplyStationDataUpdate(Station station, CancellationToken token)
		{
			bool hasStationAnimation = stationAnimation != null;
			bool stationMatches = hasStationAnimation && CurrentStation != null && station != null && CurrentStation.Equals(station);

			switch(MonoStationAnimationOwnershipPolicy.ResolveStationDataTransition(hasStationAnimation, station != null, stationMatches))
			{
				case MonoStationAnimationTransition.RefreshExisting:
					RefreshStationAnimation(station, token);
					break;
				case MonoStationAnimationTransition.CreateNew:
				case MonoStationAnimationTransition.RemoveAndCreate:
					// CreateNew and RemoveAndCreate share one path because CreateStationAnimation
					// resolves its own transition and removes any existing animation itself.
					CreateStationAnimation(CurrentSystem, station, token);
					break;
				case MonoStationAnimationTransition.RemoveExisting:
					RemoveStationAnimation();
					break;
			}
		}

		private void CreateStationAnimation(StarSystem system, Station station, CancellationToken token)
		{
			bool hasStationAnimation = stationAnimation != null;
			bool stationMatches = hasStationAnimation && CurrentStation != null && station != null && CurrentStation.Equals(station);
			// The dock policy decides whether to keep, remove, replace or create the station
			// animation.
			MonoStationAnimationTransition transition = MonoStationAnimationOwnershipPolicy.ResolveDockTransition(hasStationAnimation, station != null, stationMatches);

			if(transition == MonoStationAnimationTransition.None || transition == MonoStationAnimationTransition.RemoveExisting)
			{
				if(transition == MonoStationAnimationTransition.RemoveExisting)
					RemoveStationAnimation();
				return;
			}

			// A cancelled token only tears down; no new animation is started.
			if(token.IsCancellationRequested)
			{
				RemoveStationAnimation();
				return;
			}

			if(transition == MonoStationAnimationTransition.RemoveAndCreate)
				RemoveStationAnimation();

			// Clears the system name and info animations so the station animation is the only one
			// on screen.
			ClearAnimations();
			// The station's own system wins, then the caller's system, then StatusManager's
			// current system.
			CurrentSystem = station.System ?? system ?? ScreenManager.StatusManager.CurrentSystem;
			CurrentStation = station;
			IsDocked = true;
			stationAnimation = new MonoStationAnimation(Display);
			// The animation receives system, station, cargo and average prices before it is added
			// and started.
			stationAnimation.Update(CurrentSystem, station, token, CaptureCargo(), CaptureAveragePrices());
			AddAnimation(stationAnimation);
			stationAnimation.Start();
		}

		/// <summary>
		/// Refreshes only when the same station (by Equals) is already shown; a different station
		/// needs CreateStationAnimation.
		/// </summary>
		private void RefreshStationAnimation(Station station, CancellationToken token)
		{
			if(stationAnimation == null || station == null || CurrentStation == null || !CurrentStation.Equals(station))
				return;

			if(token.IsCancellationRequested)
			{
				RemoveStationAnimation();
				return;
			}

			// Stores the newer station object, which is equal to the old one but may carry updated
			// data.
			CurrentStation = station;
			stationAnimation.Update(CurrentSystem, station, token, CaptureCargo(), CaptureAveragePrices());
		}

		private IReadOnlyDictionary<string, CargoItem> CaptureCargo()
		{
			// Returns null when there is no memory manager or no memory loaded.
			return ScreenManager.MemoryManager?.Memory?.Cargo;
		}

		private IReadOnlyDictionary<string, CommodityAveragePrice> CaptureAveragePrices()
		{
			return ScreenManager.MemoryManager?.CommodityAveragePrices;
		}

		/// <summary>
		/// Clears the fields before removing the animation, so CurrentStation is always null once
		/// no station animation exists; calling it with none is harmless.
		/// </summary>
		private void RemoveStationAnimation()
		{
			var animation = stationAnimation;
			stationAnimation = null;
			CurrentStation = null;
			if(animation != null)
				RemoveAnimation(animation);
		}

		protected override object CreateDefaultOptions()
		{
			return null;
		}

		protected override void OnRenderTargetRecreated()
		{
			// The station animation drops its render resources before the base class handles the
			// new render target.
			stationAnimation?.ResetRenderResources();
			base.OnRenderTargetRecreated();
		}

		private void UnsubscribeStatusEvents()
		{
			ScreenManager.StatusManager.OnPositionUpdated -= StatusManager_OnPositionUpdated;
			ScreenManager.StatusManager.OnStationPricesUpdated -= StatusManager_OnStationPricesUpdated;
			ScreenManager.StatusManager.OnMarketUpdate -= StatusManager_OnMarketUpdate;
		}

		public override void StopScreen()
		{
			UnsubscribeStatusEvents();
		}

		protected override void DrawScreen(Vector2 startPosition, long ticks)
		{
			// The banner shows only while no system is known.
			if(CurrentSystem == null)
				bannerText.Draw(bannerPosition, Display.GetBrush(EliteBrush.Black));
		}

		private void UpdateSystem(StarSystem system, CancellationToken token, bool forceUpdate = false)
		{
			// A missing system or cancelled token empties the screen, so DrawScreen falls back to
			// the banner.
			if(system == null || token.IsCancellationRequested)
			{
				RemoveStationAnimation();
				ClearAnimations();
				CurrentSystem = null;
				return;
			}

			// Same system without forceUpdate keeps the running animations.
			if(system.Equals(CurrentSystem) && !forceUpdate)
				return;

			RemoveStationAnimation();
			ClearAnimations();
			CurrentSystem = system;
			CurrentStation = null;
			IsDocked = false;

			// The name animation is started here, and the info animation is only added.
			var systemNameAnimation = new SystemNameAnimation(Display, CurrentSystem);
			systemNameAnimation.Start();
			AddAnimation(systemNameAnimation);

			var systemInfoAnimation = new SystemInfoAnimation(Display, CurrentSystem);
			AddAnimation(systemInfoAnimation);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Unsubscribes first so no handler can queue work against the disposed banner or
				// animations.
				UnsubscribeStatusEvents();
				RemoveStationAnimation();
				if (bannerText != null)
					bannerText.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Full-screen animation with one scene that scrolls an entered-system message across the
		/// display.
		/// </summary>
		internal class StatusAnimation : MonoAnimation
		{
			public StatusAnimation(Display display, StarSystem system) : base(display)
			{
				IsFullScreen = true;
				Scenes.Add(new ScrollerScene(display, system));
			}

			private class ScrollerScene : AnimationScene
			{
				private readonly DisplayText layout;
				private readonly float scrollLength;

				public ScrollerScene(Display display, StarSystem system) : base(display)
				{
					string text = Properties.Resources.YouHaveEntered + " " + system.Name;
					layout = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Medium, text, float.MaxValue, float.MaxValue);
					SetDurationInSeconds(10);
					// The text travels from the right edge until fully off the left; e.g. a 160 px
					// screen and a 90 px text give 250 px.
					scrollLength = ScreenWidth + layout.Metrics.Width;
				}

				protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
				{
					// Eases x from ScreenWidth to ScreenWidth - scrollLength (e.g. 160 to -90)
					// over Duration, rounded to whole pixels.
					float x = Convert.ToInt32(EasingFunctions.EaseOutQuad(ticksInScene, ScreenWidth, -scrollLength, Duration));
					float y = Convert.ToInt32((ScreenHeight - layout.Metrics.Height) / 2);
					layout.Draw(new Vector2(x, y), Display.GetBrush(EliteBrush.Black));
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

		/// <summary>
		/// Looping animation with one scene that keeps the system name on screen.
		/// </summary>
		private class SystemNameAnimation : LoopingAnimation
		{
			public SystemNameAnimation(Display display, StarSystem system) : base(display)
			{
				Scenes.Add(new ShowSystemName(display, system));
			}

			private class ShowSystemName : AnimationScene
			{
				private readonly DisplayText systemLayout;

				public ShowSystemName(Display display, StarSystem system) : base(display)
				{
					// The scene never ends by itself; it lasts until the animation is removed.
					Duration = long.MaxValue;
					EliteFont font = MonoFontPolicy.GetFont(MonoFontRole.Compact);
					float maxWidth = display.Width - 2;
					// The name is shortened to fit 2 px less than the display width before the
					// layout is built.
					string text = DisplayTextFitting.FitToWidth(display, font, FontSize.Mono, system.Name, maxWidth);
					systemLayout = display.CreateTextNoWrap(font, FontSize.Mono, text, maxWidth, float.MaxValue);
				}

				protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
				{
					float height = systemLayout.Metrics.Height;
					systemLayout.Draw(new Vector2(MonoStatusAnimationPolicy.GetSettledX(vector.X), vector.Y), Display.GetBrush(EliteBrush.Black));
					// Moves the drawing position below the name, rounded, so the info animation
					// draws beneath it.
					vector.Y = Convert.ToInt32(vector.Y + height);
					return vector;
				}

				protected override void Dispose(bool disposing)
				{
					base.Dispose(disposing);
					if (disposing)
						systemLayout.Dispose();
				}
			}
		}

		/// <summary>
		/// Adds one scene per present field (allegiance, population, economy, government), so a
		/// system with none of these gets no scenes.
		/// </summary>
		private class SystemInfoAnimation : LoopingAnimation
		{
			public SystemInfoAnimation(Display display, StarSystem system) : base(display)
			{
				if (!string.IsNullOrEmpty(system.Allegiance))
					AddInfo($"Allegiance: {system.Allegiance}");
				if (system.Population.HasValue)
					AddInfo($"Pop: {system.Population.Value:#,0}");
				if (system.PrimaryEconomy != null)
					AddInfo($"Economy: {system.PrimaryEconomy}");
				if (system.Government != null)
					AddInfo($"Gov't: {system.Government}");
			}

			private void AddInfo(string text)
			{
				Scenes.Add(new SystemInfoScene(Display, text));
			}

			/// <summary>
			/// Each info line is shown as a 0.5 s fly-in, a 5 s hold and a 0.5 s fade-out, and the
			/// three sub-scenes share the layout and brush owned here.
			/// </summary>
			private class SystemInfoScene : MultiAnimationScene
			{
				private readonly DisplayText infoLayout;
				private readonly Brush infoBrush;

				public SystemInfoScene(Display display, string text) : base(display, false)
				{
					EliteFont font = MonoFontPolicy.GetFont(MonoFontRole.Compact);
					float maxWidth = display.Width - 2;
					string fittedText = DisplayTextFitting.FitToWidth(display, font, FontSize.Mono, text, maxWidth);
					infoLayout = display.CreateTextNoWrap(font, FontSize.Mono, fittedText, maxWidth, float.MaxValue);
					// Numeric runs are styled on the fitted text, so they match the string
					// actually drawn.
					MonoFontPolicy.ApplyNumericRuns(infoLayout, fittedText);
					// The brush is created, not taken from Display.GetBrush, so this scene owns it
					// and disposes it.
					infoBrush = display.CreateBrush(EliteColors.Black);

					AddScene(new FlyIn(display, 0.5, this));
					AddScene(new DisplayInfo(display, 5, this));
					AddScene(new FadeOut(display, 0.5, this));
				}

				protected override void Dispose(bool disposing)
				{
					if (disposing)
					{
						infoLayout?.Dispose();
						infoBrush?.Dispose();
					}
					base.Dispose(disposing);
				}

				private class DisplayInfo : AnimationScene
				{
					protected readonly SystemInfoScene mainScene;

					internal DisplayInfo(Display display, double durationInSeconds, SystemInfoScene mainScene) : base(display)
					{
						SetDurationInSeconds(durationInSeconds);
						this.mainScene = mainScene;
					}

					/// <summary>
					/// Draws the shared layout at the x from CalcX and moves down by its height
					/// plus a 10 px gap.
					/// </summary>
					protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
					{
						float x = Convert.ToInt32(CalcX(vector, ticksInScene));
						mainScene.infoLayout.Draw(new Vector2(x, vector.Y), mainScene.infoBrush);

						vector.Y = Convert.ToInt32(vector.Y + mainScene.infoLayout.Metrics.Height + 10);
						return vector;
					}

					/// <summary>
					/// The hold phase draws at the settled x; the fly-in and fade-out override only
					/// this.
					/// </summary>
					protected virtual float CalcX(Vector2 vector, long ticksInScene)
					{
						return MonoStatusAnimationPolicy.GetSettledX(vector.X);
					}
				}

				private class FlyIn : DisplayInfo
				{
					internal FlyIn(Display display, double duration, SystemInfoScene mainScene) : base(display, duration, mainScene) { }

					protected override float CalcX(Vector2 vector, long ticksInScene)
					{
						return MonoStatusAnimationPolicy.GetFlyInX(ScreenWidth, vector.X, ticksInScene, Duration);
					}
				}

				private class FadeOut : DisplayInfo
				{
					internal FadeOut(Display display, double duration, SystemInfoScene mainScene) : base(display, duration, mainScene) { }

					protected override float CalcX(Vector2 vector, long ticksInScene)
					{
						return MonoStatusAnimationPolicy.GetFadeOutX(vector.X, mainScene.infoLayout.Metrics.Width, ticksInScene, Duration);
					}
				}
			}
		}
	}
}
