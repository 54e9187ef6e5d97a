/*
 * Captures whatever the default playback device is playing, using WASAPI shared-mode loopback, and
 * raises DataAvailable with each buffer. Start runs a long-running task that, under _lock, creates
 * the device enumerator and default-device subscription once, starts a recorder, and then idles
 * until Stop or cancellation. When the wait ends, that task tears down the recorder, provided its
 * token source is still the current one. Default-device notifications are passed to a thread-pool
 * task, which rebuilds the recorder under the same lock. Dispose calls Stop first and then
 * releases the recorder, the notification client and the enumerator.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AudioVisualization
{
    public class AudioCapturer : IDisposable
    {
        /// <summary>
        /// The active recorder, or null when none is running; it is only read or replaced while
        /// _lock is held.
        /// </summary>
        private WasapiRecorder? stream;
        private MMDeviceEnumerator? deviceEnumerator;
        private MMDeviceNotificationClient? notificationClient;
        /// <summary>
        /// The ID of the device that stream records from, compared on a default-device change to
        /// decide whether to rebuild.
        /// </summary>
        private string? streamDeviceId;
        private readonly AutoResetEvent stopThreadEvent = new AutoResetEvent(false);
        /// <summary>
        /// Guards the recorder, enumerator and notification fields, and every write of IsRunning,
        /// across the capture thread, notification tasks, Stop and Dispose.
        /// </summary>
        private readonly object _lock = new object();
        public bool IsRunning { get; private set; } = true;
        private CancellationTokenSource? cancellationTokenSource;
        private Task? captureTask;
        private bool disposedValue;

        public event AudioDataAvailableHandler? DataAvailable;

        public WaveFormat? WaveFormat { get; set; }

        public void Start()
        {
            // A second Start while a capture task is still unfinished does nothing.
            if (captureTask is not null && !captureTask.IsCompleted) return;

            // Clears a Set left over from an earlier Stop that nobody consumed, which would
            // otherwise end the new wait loop at once.
            stopThreadEvent.Reset();

            cancellationTokenSource = new CancellationTokenSource();
            // Kept locally so the finally block can tell whether this run still owns the shared
            // fields after a later Stop or Start replaces them.
            CancellationTokenSource cts = cancellationTokenSource;
            CancellationToken token = cancellationTokenSource.Token;

            // LongRunning gives the loop its own thread because it blocks for its whole lifetime;
            // if the token is cancelled before the task starts, the body never runs.
            captureTask = Task.Factory.StartNew(() =>
            {
                lock (_lock)
                {
                    IsRunning = true;

                    try
                    {
                        // The enumerator and notification client are created once and reused by
                        // later Start calls.
                        if (deviceEnumerator is null)
                        {
                            deviceEnumerator = new MMDeviceEnumerator();

                            try
                            {
                                // A failed subscription is not fatal: capture still runs but stays
                                // on the device it started with.
                                notificationClient = deviceEnumerator.CreateNotificationClient(false);
                                notificationClient.DefaultDeviceChanged += NotificationClient_DefaultDeviceChanged;
                            }
                            catch (Exception ex)
                            {
                                notificationClient?.Dispose();
                                notificationClient = null;
                                Trace.TraceWarning($"AudioCapturer: Could not subscribe to default-device changes: {ex.Message}");
                                Trace.TraceInformation(ex.ToString());
                            }
                        }

                        MMDevice device = deviceEnumerator
                            .GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

                        // No-op when no recorder exists; otherwise it releases one left from an
                        // earlier run before the new one is built.
                        StopRecorder();
                        StartRecorder(device);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"Exception in AudioCapturer: {ex.Message}");
                        Trace.TraceInformation(ex.ToString());
                        // Makes the wait loop below exit at once, so the finally block runs right
                        // away.
                        IsRunning = false;
                    }
                }

                try
                {
                    while (IsRunning && !token.IsCancellationRequested)
                    {
                        // Wakes on Stop's Set, or every second to recheck IsRunning and the token.
                        stopThreadEvent.WaitOne(1000);
                    }
                }
                finally
                {
                    // The recorder is torn down on this thread when the loop ends, whether by Stop,
                    // cancellation or a failed start, unless a newer Start already owns it.
                    lock (_lock)
                    {
                        // Stop sets the field to null, so null also counts as owned, and this run
                        // still cleans up after a Stop whose 500 ms wait timed out.
                        if (cancellationTokenSource is null || ReferenceEquals(cancellationTokenSource, cts))
                        {
                            StopRecorder();
                            captureTask = null;
                        }
                    }
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Stop()
        {
            lock (_lock)
            {
                // Set under the lock so a device-change task that has not yet taken the lock will
                // see false and not start a new recorder.
                IsRunning = false;
            }
            cancellationTokenSource?.Cancel();
            stopThreadEvent.Set();

            if (captureTask is not null && !captureTask.IsCompleted)
            {
                // Bounded wait; if it times out, the recorder is released later by the capture
                // thread or by Dispose.
                try { captureTask.Wait(500); } catch { /* ignore */ }
            }

            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
            captureTask = null;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Stop runs first, outside the lock, because the capture task's finally needs
                    // _lock to finish.
                    Stop();
                    lock (_lock)
                    {
                        // Repeated here in case Stop's wait timed out before the capture thread
                        // released the recorder.
                        StopRecorder();

                        if (notificationClient is not null)
                        {
                            // Unsubscribed before disposal so that a late notification cannot
                            // reach this instance.
                            notificationClient.DefaultDeviceChanged -= NotificationClient_DefaultDeviceChanged;
                            try
                            {
                                notificationClient.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Trace.TraceWarning($"AudioCapturer: Could not dispose device notifications: {ex.Message}");
                                Trace.TraceInformation(ex.ToString());
                            }

                            notificationClient = null;
                        }

                        try
                        {
                            deviceEnumerator?.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceWarning($"AudioCapturer: Could not dispose the device enumerator: {ex.Message}");
                            Trace.TraceInformation(ex.ToString());
                        }
                        deviceEnumerator = null;
                        if (stopThreadEvent is not null)
                        {
                            stopThreadEvent.Dispose();
                        }
                        // Set only on the disposing path, so any later Dispose call does nothing.
                        disposedValue = true;
                    }
                }
            }
        }
        private void NotificationClient_DefaultDeviceChanged(object? sender, DefaultDeviceChangedEventArgs e)
        {
            if (e.Flow != DataFlow.Render) return;

            // NAudio notifications run on worker threads. Do not call Stop/Start inside
            // the callback or wait for it to finish.
            DataFlow flow = e.Flow;
            // Fire-and-forget; HandleDefaultDeviceChanged catches and logs its own errors.
            _ = Task.Run(() => HandleDefaultDeviceChanged(flow));
        }

        private void HandleDefaultDeviceChanged(DataFlow flow)
        {
            if (flow != DataFlow.Render) return;

            lock (_lock)
            {
                // Rechecked under the lock so a notification arriving during or after Stop or
                // Dispose cannot bring capture back.
                if (disposedValue || !IsRunning || deviceEnumerator is null) return;

                try
                {
                    MMDevice? device = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    if (device is null) return;

                    // Rebuilds only when the device really differs; for example, a change to
                    // another role that leaves the Multimedia default on the same device ID keeps
                    // the current recorder.
                    if (stream is null || (device is not null && streamDeviceId != device.ID))
                    {
                        StopRecorder();
                        StartRecorder(device!);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"AudioCapturer: Error switching default device: {ex.Message}");
                    Trace.TraceInformation(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Callers hold _lock and have already called StopRecorder, so at most one recorder is
        /// live.
        /// </summary>
        private void StartRecorder(MMDevice device)
        {
            var recorder = new WasapiRecorderBuilder()
                             .WithDevice(device)
                             .WithSharedMode()
                             .WithLoopbackCapture()
                             .Build();
            recorder.DataAvailable += Stream_DataAvailable;

            stream = recorder;
            streamDeviceId = device.ID;
            // Consumers read WaveFormat to interpret the bytes, so it follows each device switch.
            WaveFormat = recorder.WaveFormat;

            try
            {
                recorder.StartRecording();
            }
            catch
            {
                // Undoes the field assignments before rethrowing, so the caller's catch logs the
                // error and no half-started recorder stays referenced.
                recorder.DataAvailable -= Stream_DataAvailable;
                stream = null;
                streamDeviceId = null;
                recorder.Dispose();
                throw;
            }
        }

        private void StopRecorder()
        {
            WasapiRecorder? oldStream = stream;
            // Fields are cleared before stopping, so even if StopRecording throws, no stale
            // reference remains.
            stream = null;
            streamDeviceId = null;

            if (oldStream is null) return;

            // Unsubscribed first so that the outgoing recorder forwards no more buffers during
            // shutdown.
            oldStream.DataAvailable -= Stream_DataAvailable;
            try
            {
                oldStream.StopRecording();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"AudioCapturer: Failed to stop loopback capture: {ex.Message}");
                Trace.TraceInformation(ex.ToString());
            }

            try
            {
                oldStream.Dispose();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"AudioCapturer: Failed to dispose loopback capture: {ex.Message}");
                Trace.TraceInformation(ex.ToString());
            }
        }

        private void Stream_DataAvailable(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
        {
            // Only the bytes are forwarded; flags and positions are dropped. A span cannot be
            // stored in a field, so handlers that need the data later must copy it.
            DataAvailable?.Invoke(buffer);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
