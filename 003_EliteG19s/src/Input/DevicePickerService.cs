using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.Input
{
    /// <summary>
    /// Coordinates all input device managers and exposes a unified device collection.
    /// </summary>
    public class DevicePickerService : IDevicePickerService, IDisposable
    {
        private readonly IEnumerable<IDeviceManager> deviceManagers;
        private readonly SynchronizationContext syncContext;
        private CancellationTokenSource cts;

        private readonly object snapshotLock = new object();        
        private List<DeviceInfo> snapshot = new List<DeviceInfo>();

        private readonly TimeSpan pollInterval = TimeSpan.FromSeconds(2);

        private bool disposedValue;

        /// <summary>
        /// The first refresh runs before polling starts, so the snapshot is filled on return; the
        /// context captured here is null when constructed off the UI thread.
        /// </summary>
        public DevicePickerService(IEnumerable<IDeviceManager> deviceManagers)
        {
            this.deviceManagers = deviceManagers ?? Enumerable.Empty<IDeviceManager>();
            this.syncContext = SynchronizationContext.Current;
            RefreshInternal();

            cts = new CancellationTokenSource();
            // The poll task is not awaited; it stops only through the token cancelled in Dispose.
            _ = Task.Run(() => PollLoopAsync(cts.Token));
        }

        /// <summary>
        /// Fired whenever the device collection changes.
        /// </summary>
        public event EventHandler DevicesChanged;

        /// <summary>
        /// Gets all currently available input devices.
        /// </summary>
        public IEnumerable<DeviceInfo> GetAvailableDevices()
        {
            lock (snapshotLock)
            {
                // Returns a copy so callers can enumerate while the poll loop swaps the list.
                return snapshot.ToArray();
            }
        }

        /// <summary>
        /// Forces a refresh of all device managers.
        /// </summary>
        public Task RefreshAsync()
        {
            RefreshInternal();
            return Task.CompletedTask;
        }

        public IEnumerable<IDeviceManager> GetDeviceManagers()
        {
            return deviceManagers.ToArray();
        }

        /// <summary>
        /// Gathers devices from all managers, drops unnamed ones, merges by instance path, and
        /// swaps the snapshot only when the path sequence differs.
        /// </summary>
        private void RefreshInternal()
        {
            List<DeviceInfo> devices = new List<DeviceInfo>();

            foreach (var manager in deviceManagers)
            {
                try
                {
                    // A manager that throws is logged and skipped, so one faulty source does not
                    // empty the whole list.
                    var mgrDevices = manager.AvailableDevices;
                    if (mgrDevices != null)
                        devices.AddRange(mgrDevices);
                }
                catch (Exception ex)
                {

                    Trace.TraceInformation(ex.ToString());
                }
            }

            // Filter out empty names
            devices = devices.Where(d => !string.IsNullOrWhiteSpace(d.FriendlyName)).ToList();

            // Merge duplicates (by instance path), prefer nicer names
            var merged = devices
                .GroupBy(d => d.DeviceInstancePath, StringComparer.Ordinal)
                .Select(g =>
                {
                    // 1. Prefer device that has a non-generic friendly name
                    var named = g.FirstOrDefault(x =>
                        !string.IsNullOrWhiteSpace(x.FriendlyName) &&
                        !x.FriendlyName.StartsWith("XInput Controller", StringComparison.OrdinalIgnoreCase));

                    // A group holding only generic "XInput Controller" names falls back to its
                    // first entry.
                    if (named != null)
                        return named;

                    // 2. Otherwise return the first available device
                    return g.First();
                })
                .ToList();
       
            // A rename with unchanged paths leaves the old snapshot and raises no event.
            var changed = false;
            lock (snapshotLock)
            {
                // this is used to compare against and does not contain the friendly names
                // only comparing by path names is actually quicker if there are many devices connected
                // the cost is negligible as this runs every X seconds.
                if (snapshot.Count != merged.Count ||
                    !snapshot.Select(s => s.DeviceInstancePath).SequenceEqual(
                        merged.Select(u => u.DeviceInstancePath)))
                {
                    // Reordering alone counts as a change, because the comparison is by sequence.
                    snapshot = merged;
                    changed = true;
                }
            }

            if (changed)
            {
                // Posting keeps handlers on the constructing thread; without a context they run on
                // the polling thread.
                if (syncContext != null)
                    syncContext.Post(_ => DevicesChanged?.Invoke(this, EventArgs.Empty), null);
                else
                    DevicesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    RefreshInternal();
                }
                catch (Exception ex)
                {
                    // log only, never crash the loop
                    Trace.TraceInformation(ex.ToString());
                }

                try
                {
                    // Cancellation during the delay ends the loop without another refresh.
                    await Task.Delay(pollInterval, token);
                }
                catch (OperationCanceledException)
                {
                    // Normal shutdown
                    break;
                }
            }
        }

        #region Dispose Pattern

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        if (cts != null)
                        {
                            // Cancel before Dispose so the pending delay observes cancellation.
                            cts.Cancel();
                            cts.Dispose();
                            cts = null;
                        }
                    }
                    catch { }

                    // Clearing handlers prevents events from a refresh still in flight from
                    // reaching disposed subscribers.
                    DevicesChanged = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
