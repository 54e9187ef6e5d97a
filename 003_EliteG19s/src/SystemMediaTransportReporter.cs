/*
 * Publishes now-playing information to Windows' system media transport controls through a
 * MediaPlayer and relays the controls' play, pause, next and previous buttons as events. Callers
 * enable it with SetEnabled, then push track data through UpdateMetadata and UpdatePlaybackState.
 * If the MediaPlayer cannot be created, _player stays null and every public method does nothing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation.Metadata;
using Windows.Media;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using Windows.System;

namespace EliteG19s;

public class SystemMediaTransportReporter : IDisposable
{
	/// <summary>
	/// Holds the controls and command manager; null after a failed construction, which each method
	/// checks first.
	/// </summary>
	private MediaPlayer _player;
	private bool _isEnabled;

	public event EventHandler? PlayRequested;
	public event EventHandler? PauseRequested;
	public event EventHandler? NextRequested;
	public event EventHandler? PreviousRequested;

	public SystemMediaTransportReporter()
	{
		try
		{
			_player = new MediaPlayer();
			
			// The command manager starts disabled; SetEnabled switches it together with the
			// controls.
			_player.CommandManager.IsEnabled = false;

			_player.CommandManager.PlayReceived += (s, e) => PlayRequested?.Invoke(this, EventArgs.Empty);
			_player.CommandManager.PauseReceived += (s, e) => PauseRequested?.Invoke(this, EventArgs.Empty);
			_player.CommandManager.NextReceived += (s, e) => NextRequested?.Invoke(this, EventArgs.Empty);
			_player.CommandManager.PreviousReceived += (s, e) => PreviousRequested?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			Trace.TraceError($"SystemMediaTransportReporter: Failed to init MediaPlayer: {ex}");
		}
	}

	/// <summary>
	/// Repeated calls with the current value return early. Disabling marks playback Closed and
	/// clears the displayed metadata.
	/// </summary>
	public void SetEnabled(bool enabled)
	{
		if (_player == null) return;
		if (_isEnabled == enabled) return;

		_isEnabled = enabled;

		_player.CommandManager.IsEnabled = enabled;

		SystemMediaTransportControls smtc = _player.SystemMediaTransportControls;
		smtc.IsEnabled = enabled;
		
		if (enabled)
		{
			smtc.IsPlayEnabled = true;
			smtc.IsPauseEnabled = true;
			smtc.IsNextEnabled = true;
			smtc.IsPreviousEnabled = true;
			// Explicitly set type to Music to ensure grouping
			smtc.DisplayUpdater.Type = MediaPlaybackType.Music;
		}
		else
		{
			smtc.PlaybackStatus = MediaPlaybackStatus.Closed;
			smtc.DisplayUpdater.ClearAll();
			smtc.DisplayUpdater.Update();
		}
	}

	/// <summary>
	/// Encodes the bitmap as PNG into an in-memory WinRT stream, blocking until the write is
	/// stored. It rewinds to 0 so the thumbnail reader starts at the first byte.
	/// </summary>
	private static IRandomAccessStream CreateRandomAccessStreamFromBitmap(Bitmap bmp)
	{
		InMemoryRandomAccessStream ras = new();
		DataWriter writer = new(ras.GetOutputStreamAt(0));
		
		using (MemoryStream ms = new())
		{
			bmp.Save(ms, ImageFormat.Png);
			byte[] bytes = ms.ToArray();

			writer.WriteBytes(bytes);
			writer.StoreAsync().AsTask().GetAwaiter().GetResult();
		}

		// Seek to 0
		ras.Seek(0);
		return ras;
	}


	public void UpdateMetadata(string title, string artist, string album, Bitmap? coverArt)
	{
		// Metadata is ignored while disabled, so SetEnabled(true) must come first.
		if (_player == null || !_isEnabled) return;

		try
		{
			SystemMediaTransportControlsDisplayUpdater updater = _player.SystemMediaTransportControls.DisplayUpdater;

			updater.MusicProperties.Title = title ?? "";
			updater.MusicProperties.Artist = artist ?? "";
			updater.MusicProperties.AlbumTitle = album ?? "";

			// When Update is not available, the music properties are set but the thumbnail and
			// display refresh are skipped.
			if (!ApiInformation.IsMethodPresent("Windows.Media.SystemMediaTransportControlsDisplayUpdater", "Update"))
			{
				return;
			}

			if (coverArt != null)
			{
				try
				{
					IRandomAccessStream stream = CreateRandomAccessStreamFromBitmap(coverArt);
					
					updater.Thumbnail = RandomAccessStreamReference.CreateFromStream(stream);
				}
				catch (Exception ioEx)
				{
					Trace.TraceError("Failed creating thumbnail stream: " + ioEx);
					// A failed thumbnail encode clears the thumbnail instead of keeping the
					// previous cover.
					updater.Thumbnail = null;
				}
			}
			else
			{
				updater.Thumbnail = null;
			}

			// Ensure UI thread
			try 
			{
				
				// GetForCurrentThread returns null on threads without a dispatcher queue, in which
				// case Update runs directly.
				DispatcherQueue queue = DispatcherQueue.GetForCurrentThread();
				if (queue != null) 
				{
					queue.TryEnqueue(() => updater.Update());
				}
				else
				{
					updater.Update();
				}
			}
			catch (Exception ex) 
			{ 
				Trace.TraceError("SMTC Update failed: " + ex + " HResult: " + ex.HResult);
			}
		}
		catch (Exception ex)
		{
			Trace.TraceError($"SystemMediaTransportReporter: Error updating meta: {ex}");
		}
	}

	public void UpdatePlaybackState(bool isPlaying)
	{
		if (_player == null || !_isEnabled) return;
		
		// Any value other than true shows Paused.
		_player.SystemMediaTransportControls.PlaybackStatus = isPlaying ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			_player?.Dispose();
		}
	}

	/// <summary>
	/// Encodes a bitmap as PNG into itself and rewinds to the start.
	/// </summary>
	private class ImageStream : MemoryStream
	{
		public ImageStream(Bitmap bmp)
		{
			bmp.Save(this, ImageFormat.Png);
			Position = 0;
		}
	}
}
