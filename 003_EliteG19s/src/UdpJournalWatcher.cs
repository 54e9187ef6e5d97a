using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EliteJournalReader;
using Newtonsoft.Json.Linq;

namespace EliteG19s;

/// <summary>
/// Journal watcher that prioritizes UDP input when Elite Dangerous is running,
/// automatically switching between UDP and file modes based on game state.
/// </summary>
public class UdpJournalWatcher : JournalWatcher
{
    private readonly UdpJournalReceiver? udpReceiver;
    private readonly EliteG19sOptions options;
    private bool isUdpMode = false;
    private bool isWaitingForGameStart = false;
    private bool fileWatchingActive = false;
    private CancellationTokenSource? udpFallbackCancellation;
    private Task? udpMonitoringTask;
    private bool hasProcessedHistoricalData = false;

    /// <summary>
    /// Event fired when switching between UDP and file modes
    /// </summary>
    public event EventHandler<bool>? SwitchedUdpMode; // true = UDP, false = File

    /// <summary>
    /// Initializes a new instance of UdpJournalWatcher
    /// </summary>
    /// <param name="path">Path to the journal directory</param>
    /// <param name="options">Configuration options including UDP settings</param>
    public UdpJournalWatcher(string path, EliteG19sOptions options) : base(path)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));

        // The constructor and StartWatching both write the game's UDP broadcast config, so a
        // watcher built with UDP enabled writes it at least twice.
        if (options.UdpJournal.IsEnabled)
        {
            // Configure Elite Dangerous app config for UDP broadcast
            EliteAppConfigHelper.ConfigureUdpJournalBroadcast(options);
            
            this.udpReceiver = new UdpJournalReceiver(
                options.UdpJournal.ListenAddress, 
                options.UdpJournal.ListenPort);
            
            // These handlers stay subscribed for the watcher's lifetime and are only removed in
            // Dispose, so receiver events can still arrive while the watcher is stopped.
            this.udpReceiver.JournalDataReceived += OnUdpJournalDataReceived;
            this.udpReceiver.Error += OnUdpError;
        }
    }

    /// <summary>
    /// Starts watching for journal events with UDP prioritization and file fallback
    /// </summary>
    public override async Task StartWatching()
    {
        // Process historical data BEFORE starting mode switching logic
        if (!IsLive)
        {
            // Historical journals are processed only while IsLive is false. This class never sets
            // IsLive back to false, so it does not reset it when stopping.
            await ProcessHistoricalDataAsync();
        }

        // IsLive is set even when historical processing failed, because that method catches its
        // own exceptions.
        IsLive = true;

        if (options.UdpJournal.IsEnabled && udpReceiver != null)
        {
            try
            {
                // Once a receiver exists, a UDP failure or timeout never disables UDP for good. It
                // only moves startup to file mode, with or without polling for UDP.
                Trace.TraceInformation("UDP Journal Watcher: Starting with UDP enabled");
                
                // Ensure Elite Dangerous is configured for UDP broadcast
                EliteAppConfigHelper.ConfigureUdpJournalBroadcast(options);
                
                // Try to start UDP mode first
                var udpSuccess = await TryStartUdpMode();
                
                if (udpSuccess)
                {
                    Trace.TraceInformation("UDP Journal Watcher: Successfully started in UDP mode");
                    // File watching is marked inactive so a later fallback through
                    // StartFileWatchingOnly will start the base watcher.
                    this.fileWatchingActive = false;
                    SwitchedUdpMode?.Invoke(this, true);
                }
                else
                {
                    // UDP didn't work immediately, start file watching and monitor for UDP
                    Trace.TraceInformation("UDP Journal Watcher: UDP mode failed, starting file monitoring with UDP fallback");
                    // Polling for UDP starts only if TryStartUdpMode left isWaitingForGameStart
                    // set, meaning it did not throw.
                    await StartFileWatchingWithUdpFallback();
                }
            }
            catch (Exception ex)
            {
                // This path watches files only and never polls for a later UDP connection.
                Trace.TraceError($"UDP Journal Watcher: Error during startup: {ex.Message}");
                // Fall back to file-only mode
                await StartFileWatchingOnly();
            }
        }
        else
        {
            // UDP disabled, use file watching only
            Trace.TraceInformation("UDP Journal Watcher: UDP disabled, using file mode");
            await StartFileWatchingOnly();
        }
    }

    /// <summary>
    /// Processes historical journal data asynchronously
    /// </summary>
    private async Task ProcessHistoricalDataAsync()
    {
        await Task.Run(() =>
        {
            try
            {
                Trace.TraceInformation("UDP Journal Watcher: Processing historical journal data");
                // A negative result means nothing was processed. Exceptions are logged and
                // swallowed so startup always continues.
                var truncate = ProcessPreviousJournals();
                
                if (truncate >= 0)
                {
                    Trace.TraceInformation("UDP Journal Watcher: Historical data processing complete");
                    hasProcessedHistoricalData = true;
                }
                else
                {
                    Trace.TraceWarning("UDP Journal Watcher: No historical data processed");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"UDP Journal Watcher: Error processing historical data: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Attempts to start UDP mode and verify Elite Dangerous connection
    /// </summary>
    private async Task<bool> TryStartUdpMode()
    {
        try
        {
            // The caller only reaches this after checking udpReceiver for null, which is why the
            // suppression holds.
            await udpReceiver!.StartListening();
            
            // Give UDP some time to detect Elite Dangerous
            await Task.Delay(2000);
            
            // Connection is checked once after a fixed 2000 ms wait, so a UDP-enabled start always
            // takes at least about two seconds.
            if (udpReceiver.IsConnected)
            {
                this.isUdpMode = true;
                this.isWaitingForGameStart = false;
                this.fileWatchingActive = false;
                
                // Fire IsLive event to establish dependencies - journal data will flow through UDP watcher
                FireEvent("MagicMau.IsLiveEvent", new JObject(new JProperty("timestamp", DateTime.UtcNow)));
                // The IsLive event is raised here because base file watching, which is not started
                // on this path, is not the one raising it.
                return true;
            }
            else
            {
                Trace.TraceInformation("UDP Journal Watcher: No immediate UDP connection, will monitor for game start");
                // This flag is what lets StartFileWatchingWithUdpFallback start the polling loop.
                this.isWaitingForGameStart = true;
                this.isUdpMode = false;
                return false;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"UDP Journal Watcher: Failed to start UDP listener: {ex.Message}");
            try
            {
                await udpReceiver!.StopListening();
            }
            catch { }
            
            // isWaitingForGameStart is left unchanged here, so a listener failure at startup gets
            // no UDP polling.
            this.isUdpMode = false;
            return false;
        }
    }

    /// <summary>
    /// Starts file watching with UDP fallback monitoring
    /// </summary>
    private async Task StartFileWatchingWithUdpFallback()
    {
        // First start file watching
        await StartFileWatchingOnly();
        
        // Then start monitoring for UDP connection
        if (this.isWaitingForGameStart)
        {
            StartUdpMonitoring();
        }
    }

    /// <summary>
    /// Starts file watching only (no UDP monitoring)
    /// </summary>
    private async Task StartFileWatchingOnly()
    {
        // Repeated calls have no effect, and the false mode event fires only when file watching
        // actually starts.
        if (!this.fileWatchingActive)
        {
            await base.StartWatching();
            this.fileWatchingActive = true;
            // Signal that we're now in file mode
            SwitchedUdpMode?.Invoke(this, false);
        }
    }



    /// <summary>
    /// Starts monitoring for Elite Dangerous game start via UDP
    /// </summary>
    private void StartUdpMonitoring()
    {
        // Any earlier polling loop is cancelled first so only one loop runs.
        this.udpFallbackCancellation?.Cancel();
        this.udpFallbackCancellation = new CancellationTokenSource();
        
        this.udpMonitoringTask = Task.Run(async () =>
        {
            var cancellationToken = udpFallbackCancellation.Token;
            
            try
            {
                Trace.TraceInformation("UDP Journal Watcher: Monitoring for Elite Dangerous game start");
                
                // The loop also ends when another path, such as the UDP data handler, sets
                // isUdpMode.
                while (!cancellationToken.IsCancellationRequested && !this.isUdpMode)
                {
                    if (udpReceiver!.IsConnected)
                    {
                        Trace.TraceInformation("UDP Journal Watcher: Elite Dangerous connected via UDP, switching modes");
                        await SwitchToUdpMode();
                        break;
                    }
                    
                    // Cancellation during the 5 s wait throws OperationCanceledException, which is
                    // caught below as a normal exit.
                    await Task.Delay(5000, cancellationToken); // Check every 5 seconds
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation is requested
            }
            catch (Exception ex)
            {
                Trace.TraceError($"UDP Journal Watcher: Error in UDP monitoring: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Switches from file mode to UDP mode
    /// </summary>
    private async Task SwitchToUdpMode()
    {
        try
        {
            Trace.TraceInformation("UDP Journal Watcher: Switching from file mode to UDP mode");
            
             // Stop file watching (but don't dispose)
             if (this.fileWatchingActive)
             {
                 // File watching stops before isUdpMode is set. UDP events that arrive in between
                 // are not processed, and file events no longer flow.
                 await base.StopWatchingAsync().ConfigureAwait(continueOnCapturedContext: false);
                 this.fileWatchingActive = false;
             }
            
            this.isUdpMode = true;
            this.isWaitingForGameStart = false;
            
            Trace.TraceInformation("UDP Journal Watcher: Successfully switched to UDP mode");
            SwitchedUdpMode?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"UDP Journal Watcher: Error switching to UDP mode: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops watching for journal events
    /// </summary>
    public override async Task StopWatchingAsync(CancellationToken cancellationToken = default)
    {
        // Cancel UDP monitoring
        this.udpFallbackCancellation?.Cancel();

        // Stop UDP receiver if active
        if ((this.isUdpMode || this.isWaitingForGameStart) && udpReceiver != null)
        {
            try
            {
                // Wait blocks for up to 5 s. A timeout returns without throwing, and shutdown goes
                // on.
                udpReceiver.StopListening().Wait(TimeSpan.FromSeconds(5));
                Trace.TraceInformation("UDP Journal Watcher: Stopped UDP mode");
            }
             catch (Exception ex)
             {
                 Trace.TraceError($"UDP Journal Watcher: Error stopping UDP mode: {ex.Message}");
             }
        }

        // Stop file watching if active
        if (this.fileWatchingActive)
        {
            await base.StopWatchingAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            this.fileWatchingActive = false;
            
            // Signal that we're no longer in file mode
            SwitchedUdpMode?.Invoke(this, false);
        }

        this.isUdpMode = false;
        this.isWaitingForGameStart = false;
        // The next start may process history again, but only if IsLive is false then.
        this.hasProcessedHistoricalData = false; // Reset for next session
    }

    /// <summary>
    /// Stops watching for journal events (synchronous version)
    /// </summary>
    public override void StopWatching()
    {
        // Cancel UDP monitoring
        this.udpFallbackCancellation?.Cancel();

        // Stop UDP receiver if active
        if ((this.isUdpMode || this.isWaitingForGameStart) && udpReceiver != null)
        {
            try
            {
                udpReceiver.StopListening().Wait(TimeSpan.FromSeconds(5));
                Trace.TraceInformation("UDP Journal Watcher: Stopped UDP mode");
            }
             catch (Exception ex)
             {
                 Trace.TraceError($"UDP Journal Watcher: Error stopping UDP mode: {ex.Message}");
             }
        }

        // Stop file watching if active
        if (this.fileWatchingActive)
        {
            base.StopWatching();
            this.fileWatchingActive = false;
            
            // Signal that we're no longer in file mode
            SwitchedUdpMode?.Invoke(this, false);
        }

        this.isUdpMode = false;
        this.isWaitingForGameStart = false;
        this.hasProcessedHistoricalData = false; // Reset for next session
    }

    /// <summary>
    /// Handles UDP journal data received events
    /// </summary>
    private void OnUdpJournalDataReceived(object? sender, JournalDataReceivedEventArgs e)
    {
        try
        {
            // If we were waiting for game start and got UDP data, switch to UDP mode
            if (this.isWaitingForGameStart && !this.isUdpMode)
            {
                // The switch is queued rather than awaited, so this event and any others that
                // arrive before isUdpMode flips are dropped by the check below. Repeated switches
                // skip the file stop but raise SwitchedUdpMode(true) again.
                _ = Task.Run(async () => await SwitchToUdpMode());
            }
            
            // Process the journal event and event data through the base class
            if (this.isUdpMode)
            {
                Process(e.JournalEvent, e.Json);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"UDP Journal Watcher: Error processing UDP journal data: {ex.Message}");
            // Processing errors are forwarded through the base error event as well as traced.
            OnError(new ErrorEventArgs(ex));
        }
    }

    /// <summary>
    /// Handles UDP receiver errors - method called by UDP error event
    /// </summary>
    private void OnUdpError(object? sender, ErrorEventArgs e)
    {
        Trace.TraceError($"UDP Journal Watcher: UDP receiver error: {e.GetException().Message}");
        
        // If in UDP mode and UDP fails, fall back to file mode
        if (this.isUdpMode)
        {
            Trace.TraceWarning("UDP Journal Watcher: UDP error in active mode, falling back to file monitoring");
            this.isUdpMode = false;
            // Setting this flag makes StartFileWatchingWithUdpFallback restart polling, so UDP can
            // be picked up again.
            this.isWaitingForGameStart = true;
            
            // Re-enable file watching and monitoring
            _ = Task.Run(async () =>
            {
                try
                {
                    await StartFileWatchingWithUdpFallback();
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"UDP Journal Watcher: Error starting file fallback: {ex.Message}");
                }
            });
        }

        // Forward error
        OnError(e);
    }

    /// <summary>
    /// Gets whether currently in UDP mode
    /// </summary>
    public bool IsUdpMode => this.isUdpMode;

    /// <summary>
    /// Gets whether waiting for Elite Dangerous to start in UDP mode
    /// </summary>
    public bool IsWaitingForGameStart => this.isWaitingForGameStart;

    /// <summary>
    /// Gets whether UDP is currently connected to Elite Dangerous
    /// </summary>
    public bool IsUdpConnected => this.udpReceiver?.IsConnected ?? false;

    /// <summary>
    /// Gets the current operating mode description
    /// </summary>
    public string CurrentMode
    {
        get
        {
            // UDP takes precedence over the other states. For example, waiting with file watching
            // active reads "File (monitoring for UDP)".
            if (this.isUdpMode) return "UDP";
            if (this.isWaitingForGameStart) return this.fileWatchingActive ? "File (monitoring for UDP)" : "Waiting for UDP";
            return this.fileWatchingActive ? "File" : "Idle";
        }
    }

    /// <summary>
    /// Disposes resources used by the JournalWatcher instance
    /// </summary>
    /// <param name="disposing">True if called from Dispose()</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The polling loop is cancelled before its token source is disposed so it stops on a
            // live token.
            this.udpFallbackCancellation?.Cancel();
            this.udpFallbackCancellation?.Dispose();
            // base.Dispose stops watching again, which cancels this source; a disposed one would throw.
            this.udpFallbackCancellation = null;
            
            if (udpReceiver != null)
            {
                udpReceiver.JournalDataReceived -= OnUdpJournalDataReceived;
                udpReceiver.Error -= OnUdpError;
                // Handlers are detached before disposal so no event reaches a disposed watcher.
                udpReceiver.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
