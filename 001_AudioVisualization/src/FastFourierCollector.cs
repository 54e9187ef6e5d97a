/*
 * Captures loopback audio from a Windows render endpoint through a shared-mode WASAPI recorder.
 * Each channel's float samples go into that channel's own SampleAggregator, and a combined
 * spectrum is published on OnFftValueUpdated once a full round of channel FFTs has arrived. Owners
 * register with Require and Release: the first registration starts recording, and incoming buffers
 * are discarded while no owner is registered. The endpoint is CurrentDevice when set, otherwise
 * the default render endpoint tried by role; device-change events, stopped recordings and COM
 * failures re-resolve and rebind it. Initialize must run before capture, and Stop or Dispose set a
 * stopping flag that blocks rebinding until Initialize clears it.
 */
using AudioStreamer;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace AudioVisualization;
/// <summary>
/// Holds at most one capture stream at a time. referenceLock guards the stream, its data handler,
/// the bound device id, the recording flag and the owner set, while fftAggregationLock serializes
/// FFT completion handling across channels.
/// </summary>
public class FastFourierCollector : IDisposable
{
    /// <summary>
    /// Owners are recognised by their runtime type's short name, compared ordinally, so any type
    /// with exactly this name counts as the bass remapper regardless of its namespace.
    /// </summary>
    private const string BassRemappingOwnerTypeName = "BassRemappingEffect";
    /// <summary>
    /// Selection label reported whenever CurrentDevice holds a non-blank id.
    /// </summary>
    internal const string SharedAudioDeviceSelectionSource = "explicit-shared-audio-device";
    internal const string BassShakerDeviceSelectionSource = "explicit-bass-shaker-device";
    private const int CoarseBandStartFrequencyHz = 20;
    private const int CoarseBandEndFrequencyHz = 200;
    private const int CoarseBandStepFrequencyHz = 20;
    /// <summary>
    /// Number of coarse bands: (200 - 20) / 20 + 1 = 10, one each at 20, 40, ..., 200 Hz.
    /// </summary>
    private const int CoarseBandCount = (CoarseBandEndFrequencyHz - CoarseBandStartFrequencyHz) / CoarseBandStepFrequencyHz + 1;

    /// <summary>
    /// Raised with a combined snapshot after a full round of channel FFTs; handlers run outside
    /// fftAggregationLock, on whichever thread reported the last FFT of the round.
    /// </summary>
    public event EventHandler<FftValueUpdatedEventArgs> OnFftValueUpdated;
    /// <summary>
    /// Receives each raw capture buffer from the active stream before it is split into channels,
    /// and only while at least one owner is registered.
    /// </summary>
    public event AudioDataAvailableHandler OnDataAvailable;

    /// <summary>
    /// Public construction always binds a device and starts the background cleanup task
    /// immediately.
    /// </summary>
    public FastFourierCollector() : this(autoInitialize: true)
    {
    }

    // Internal constructor with option to defer Initialize() for testability
    internal FastFourierCollector(bool autoInitialize)
    {
        // Passing false builds the object without touching any audio device; Initialize must then
        // be called separately before capture can run.
        if (autoInitialize)
        {
            Initialize();
        }
    }

    /// <summary>
    /// Blank or whitespace ids become null, which means following the default endpoint; any other
    /// value is returned unchanged, without trimming.
    /// </summary>
    private static string? NormalizePreferredDeviceId(string? deviceId)
    {
        return string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
    }

    /// <summary>
    /// A null owner yields a null name, which never equals the constant, so the result is false.
    /// </summary>
    private static bool IsBassRemappingOwner(object? owner)
    {
        return string.Equals(owner?.GetType().Name, BassRemappingOwnerTypeName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Takes referenceLock. C# locks are re-entrant, so callers that already hold it, such as
    /// GetCaptureBindingDiagnostics and SwitchDeviceOnRecordingStopped, can call this without
    /// deadlocking.
    /// </summary>
    private bool HasBassRemappingReference()
    {
        lock (referenceLock)
        {
            return references.Any(IsBassRemappingOwner);
        }
    }

    /// <summary>
    /// Keeps an explicit label, but rebuilds an empty or default-role label from the role actually
    /// used. For example, "default-render-role=Multimedia" with role Communications becomes
    /// "default-render-role=Communications" after GetCaptureDevice has fallen back to another role.
    /// </summary>
    private static string DescribeSelectionSource(string? selectionSource, Role role)
    {
        return !string.IsNullOrEmpty(selectionSource) && !selectionSource.StartsWith("default-render-role=", StringComparison.Ordinal)
            ? selectionSource
            : $"default-render-role={role}";
    }

    /// <summary>
    /// Formats one endpoint for trace output; a null device still reports how it would have been
    /// selected.
    /// </summary>
    private static string DescribeEndpoint(MMDevice? device, string selectionSource, string defaultRoles)
    {
        if (device is null)
        {
            return $"(none; selection={selectionSource}; defaultRoles={defaultRoles})";
        }

        return $"'{device.FriendlyName ?? "(unnamed)"}' [id={device.ID}; state={device.State}; selection={selectionSource}; defaultRoles={defaultRoles}]";
    }

    /// <summary>
    /// Lists which default render roles currently point at this id, joined with '/', for example
    /// "Console/Multimedia". Ids compare case-insensitively, and a role whose lookup throws is
    /// simply left out.
    /// </summary>
    private static string GetDefaultRoleLabels(MMDeviceEnumerator devices, string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return "none";
        }

        var labels = new List<string>();
        foreach (var flowRole in new[] { Role.Console, Role.Multimedia, Role.Communications })
        {
            try
            {
                if (devices.HasDefaultAudioEndpoint(DataFlow.Render, flowRole))
                {
                    var candidate = devices.GetDefaultAudioEndpoint(DataFlow.Render, flowRole);
                    if (candidate is not null && string.Equals(candidate.ID, deviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        labels.Add(flowRole.ToString());
                    }
                }
            }
            catch
            {
                // A disappearing endpoint shouldn't make this diagnostic helper throw.
            }
        }

        return labels.Count > 0 ? string.Join("/", labels) : "none";
    }

    /// <summary>
    /// Builds a one-line trace of the binding under referenceLock, so the stream, device id and
    /// owner count are read consistently. The first form needs a live stream with a known id that
    /// the enumerator can still resolve; otherwise it reports the preference that would be used on
    /// the next binding.
    /// </summary>
    public string GetCaptureBindingDiagnostics()
    {
        lock (referenceLock)
        {
            var bassRemappingActive = HasBassRemappingReference();
            var preferredDevice = GetPreferredDeviceIdForContext(bassRemappingActive);
            var selectionSource = GetSelectionSourceForContext(bassRemappingActive);
            using var devices = new MMDeviceEnumerator();
            try
            {
                if (stream is not null && !string.IsNullOrEmpty(streamDeviceId))
                {
                    var actualDevice = devices.GetDevice(streamDeviceId);
                    return $"active={DescribeEndpoint(actualDevice, selectionSource, GetDefaultRoleLabels(devices, streamDeviceId))}; " +
                           $"sharedPreferredDeviceId={CurrentDevice ?? "(default render endpoint)"}; " +
                           $"remapperPreferredDeviceId={remapperPreferredDeviceId ?? "(none)"}; " +
                           $"followDefaultDevice={ShouldFollowDefaultDeviceForContext(bassRemappingActive)}; " +
                           $"recording={isStreamRecording}; refs={references.Count}";
                }
            }
            catch
            {
                // Fall back to note the preferred device below if the stored ID is stale.
            }

            // preferredRole here is whichever role the last GetCaptureDevice call ended on.
            return $"active=(none); preferredDeviceId={preferredDevice ?? "(default render endpoint)"}; selection={selectionSource}; " +
                   $"sharedPreferredDeviceId={CurrentDevice ?? "(default render endpoint)"}; " +
                   $"remapperPreferredDeviceId={remapperPreferredDeviceId ?? "(none)"}; " +
                   $"preferredRole={preferredRole}; followDefaultDevice={ShouldFollowDefaultDeviceForContext(bassRemappingActive)}; " +
                   $"recording={isStreamRecording}; refs={references.Count}";
        }
    }

    /// <summary>
    /// Subscribes to device change events from AudioDeviceManager.
    /// Call this after construction to enable instant response to device changes.
    /// </summary>
    public void SubscribeToDeviceManager(AudioDeviceManager audioDeviceManager)
    {
        // A null manager is ignored. Without a subscription, rebinding happens only through
        // Initialize, CurrentDevice, Require and the stopped-recording handlers.
        if (audioDeviceManager is null)
        {
            return;
        }

        try
        {
            // Each call adds another handler, and nothing here removes it. The handler returns at
            // once and hands the work to the thread pool, so device enumeration does not run on
            // the manager's event thread.
            audioDeviceManager.OnAudioDeviceChanged += (s, e) =>
            {
                Task.Run(() =>
                {
                    try
                    {
                        // A non-blank CurrentDevice pins capture to that endpoint, so
                        // default-device changes are only logged.
                        if (!ShouldFollowDefaultDeviceForCurrentState())
                        {
                            System.Diagnostics.Trace.TraceInformation(
                                "FastFourierCollector: Ignoring default-device change trigger=" + (e.Trigger ?? "unknown") + " " +
                                "because capture binding is pinned to an explicit endpoint [" + (GetPreferredDeviceIdForCurrentState() ?? "<none>") + "]");
                            return;
                        }

                        // Debounce rapid device change events (Windows can fire multiple events)
                        lock (deviceChangeLock)
                        {
                            // Cancel any pending debounced device switch
                            if (deviceChangeCts != null)
                            {
                                // Cancelling the previous token makes its pending delay finish as
                                // canceled, so only the last event of a burst rebinds. For
                                // example, three events 50 ms apart produce one rebind, 200 ms
                                // after the third.
                                deviceChangeCts.Cancel();
                                deviceChangeCts.Dispose();
                            }
                            deviceChangeCts = new CancellationTokenSource();
                            var token = deviceChangeCts.Token;

                            // Start a debounced device rebinding operation
                            _ = Task.Delay(deviceChangeDebounce, token).ContinueWith(t =>
                            {
                                if (t.IsCanceled) return; // New change came in, skip this one
                                // Checked again after the delay, because CurrentDevice may have
                                // been set during the wait.
                                if (!ShouldFollowDefaultDeviceForCurrentState())
                                {
                                    return;
                                }

                                try
                                {
                                    // The change arguments are used only for logging; the target
                                    // endpoint is re-resolved from the current preference, not
                                    // taken from the event.
                                    ReevaluateCaptureDeviceBinding(
                                        "default-device-change:" + (e.Trigger ?? "unknown"),
                                        e,
                                        logForRemapper: HasBassRemappingReference());
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Trace.TraceError("FastFourierCollector: Error handling debounced device change: " + ex.Message);
                                }
                            }, TaskScheduler.Default);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError("FastFourierCollector: Error handling device change: " + ex.Message);
                    }
                });
            };
            System.Diagnostics.Trace.TraceInformation("FastFourierCollector: Successfully subscribed to AudioDeviceManager");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning("FastFourierCollector: Could not subscribe to AudioDeviceManager: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing while a stream exists. Otherwise it stops any earlier cleanup task, clears the
    /// stopping flag and binds a device. It then starts a long-running task that blocks until Stop
    /// or Dispose signals it.
    /// </summary>
    public void Initialize()
    {
        if (stream != null)
        {
            return;
        }

        // An earlier cleanup task that is still waiting belongs to a session that was never
        // stopped; signalling it first lets it run its cleanup before a new binding is made.
        if (collectTask != null && !collectTask.IsCompleted)
        {
            Stop();
            try
            {
                collectTask?.Wait(500);
            }
            catch
            {
            }
            collectTask = null;
        }

        // Must be cleared before binding, because ReevaluateCaptureDeviceBinding, SwitchDevice and
        // OpenStream all return early while it is set.
        isStopping = false;
        // Opens a stream when a device resolves. Recording starts here only if owners are already
        // registered; otherwise the first Require starts it.
        ReevaluateCaptureDeviceBinding("startup-selection");

        // Clears any leftover signal, so the new task does not wake up and clean up immediately.
        stopThreadEvent.Reset();
        cancellationTokenSource = new CancellationTokenSource();
        var token = cancellationTokenSource.Token;
        // The token only prevents the task from starting; once the task is running it reacts
        // solely to stopThreadEvent.
        collectTask = Task.Factory.StartNew(() =>
        {
            stopThreadEvent.WaitOne();
            CleanupCaptureState();
        }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Role used for the default-endpoint lookup. GetCaptureDevice resets it to Multimedia on each
    /// call and leaves it on the role that produced a device, or back on Multimedia when no role
    /// did.
    /// </summary>
    private Role preferredRole = Role.Multimedia;
    /// <summary>
    /// Parallel to channelAggregatorHandlers: one aggregator per captured channel, with its handler
    /// kept so ResetFftAggregators can unsubscribe it.
    /// </summary>
    private SampleAggregator?[] channelAggregators = Array.Empty<SampleAggregator>();
    private EventHandler<FftEventArgs>?[] channelAggregatorHandlers = Array.Empty<EventHandler<FftEventArgs>>();
    private WasapiRecorder? stream;
    private CaptureDataAvailableHandler? streamDataAvailableHandler;
    private bool isStreamRecording;
    /// <summary>
    /// Counts FFT completions since the last publish. It is compared with the channel count and is
    /// not tracked per channel.
    /// </summary>
    private int pendingChannelFftCount;
    private readonly object fftAggregationLock = new();
    /// <summary>
    /// A set, so an owner that calls Require twice is stored once, and a single Release removes it.
    /// </summary>
    private readonly HashSet<object> references = new HashSet<object>();
    private readonly object referenceLock = new(); // Gatekeeping access to above 4 objects
    private CancellationTokenSource? cancellationTokenSource;
    private Task? collectTask;
    /// <summary>
    /// Signalled by Stop and Dispose to let the background task proceed into CleanupCaptureState.
    /// </summary>
    private readonly AutoResetEvent stopThreadEvent = new(false);
    private string? streamDeviceId; // nominal device id for the device we're currently capturing audio from (may not be CurrentDevice if using default device)
    private string? remapperPreferredDeviceId; // preferred non-null output endpoint for remapper following
    /// <summary>
    /// One magnitude array per channel, each FftLength / 2 long, overwritten whenever that
    /// channel's FFT completes.
    /// </summary>
    private float[][] perChannelFftValues = Array.Empty<float[]>();
    /// <summary>
    /// Latest averaged spectrum, null until the first bind. Its length sets how many bins each
    /// channel copies and the upper clamp in GetFrequencyIndex.
    /// </summary>
    private float[]? fftValues;
    /// <summary>
    /// Set when OpenStream creates a stream. It is cleared after the next published snapshot
    /// carries it, or by SwitchDevice once the aggregators have been rebuilt.
    /// </summary>
    private bool isStreamChanged;
    private CancellationTokenSource? deviceChangeCts; // For debouncing device change events
    private readonly object deviceChangeLock = new(); // Synchronizes device change handling
    private readonly TimeSpan deviceChangeDebounce = TimeSpan.FromMilliseconds(200);
    private readonly TimeSpan reopenDelayOnComException = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Base FFT size; SwitchDevice doubles it for sample rates above 48 kHz.
    /// </summary>
    private const int DEFAULT_FFTLENGTH = 1024;
    private bool isStopping = false; // Flag to prevent operations during shutdown
    /// <summary>
    /// Backing field for CurrentDevice. It is stored already normalized, so it is either null or
    /// non-blank.
    /// </summary>
    private string? currentDevice;
    #region Properties
    /// <summary>
    /// Null until a stream is open.
    /// </summary>
    public WaveFormat? WaveFormat => stream?.WaveFormat;
    /// <summary>
    /// Zero until SwitchDevice first opens a stream, and kept unchanged across reopens that bypass
    /// SwitchDevice.
    /// </summary>
    public int FftLength { get; private set; }
    public double FftLengthDividedBySampleRate
    {
        // Reading this can start capture: with no stream and no running background task it calls
        // Initialize. Without a stream it falls back to 1024 / 48000, about 0.0213 bins per Hz.
        get
        {
            if (stream == null && (collectTask == null || collectTask.IsCompleted))
            {
                Initialize();
            }
            return stream != null ? FftLength / (double)stream.WaveFormat.SampleRate : 1024 / (double)48000;
        }
    }

    /// <summary>
    /// Preferred shared render endpoint for audio-reactive capture/lighting. Null means
    /// follow the current Windows default render endpoint instead of pinning capture to an endpoint id.
    /// This is the central configuration/hardware path description for lighting reactivity.
    /// </summary>
    public string? CurrentDevice // may not be the device currently being captured, and may be null
    {
        get
        {
            return currentDevice;
        }
        set
        {
            // Normalizing first means that setting "" or whitespace clears the preference, and
            // setting a blank value while the field is already null changes nothing.
            value = NormalizePreferredDeviceId(value);
            var oldValue = currentDevice;
            currentDevice = value;
            // Rebinds only when a stream is open; otherwise the new value is picked up by the next
            // Initialize or Require.
            if (value != oldValue && stream != null)
            {
                var reason = string.IsNullOrEmpty(value)
                    ? "preferred capture endpoint cleared"
                    : "preferred capture endpoint changed";
                ReevaluateCaptureDeviceBinding(reason);
            }
        }
    }

    /// <summary>
    /// Optional preferred render endpoint for the Bass Shaker remapper only. It never changes
    /// the shared lighting/room capture source. Capture resolves it as: explicit remapper id,
    /// explicit global/shared device, then the exact Windows default render endpoint.
    /// </summary>
    internal string? RemapperPreferredDeviceId => remapperPreferredDeviceId;

    #endregion

    /// <summary>
    /// Detaches each handler from its aggregator before dropping the arrays, so old aggregators
    /// stop feeding OnChannelFftCalculated. Zeroing the completion count keeps a partial round from
    /// carrying over into the next configuration.
    /// </summary>
    private void ResetFftAggregators()
    {
        pendingChannelFftCount = 0;

        if (channelAggregators.Length > 0)
        {
            for (int i = 0; i < channelAggregators.Length; i++)
            {
                if (channelAggregators[i] != null &&
                    i < channelAggregatorHandlers.Length &&
                    channelAggregatorHandlers[i] != null)
                {
                    channelAggregators[i]!.FftCalculated -= channelAggregatorHandlers[i]!;
                }
            }
        }

        channelAggregators = Array.Empty<SampleAggregator>();
        channelAggregatorHandlers = Array.Empty<EventHandler<FftEventArgs>>();
        perChannelFftValues = Array.Empty<float[]>();
    }

    /// <summary>
    /// Runs on the background task after stopThreadEvent fires. Stop and dispose failures are
    /// logged, not thrown, so the fields below are reset in every case. Because references is
    /// cleared, owners must call Require again after the next Initialize.
    /// </summary>
    internal void CleanupCaptureState()
    {
        lock (referenceLock)
        {
            ResetFftAggregators();

            if (stream != null)
            {
                if (streamDataAvailableHandler != null)
                {
                    stream.DataAvailable -= streamDataAvailableHandler;
                }
                stream.RecordingStopped -= Stream_RecordingStopped;
                stream.RecordingStopped -= SwitchDeviceOnRecordingStopped;

                try
                {
                    stream.StopRecording();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning("FastFourierCollector: Failed to stop audio capture during cleanup: " + ex.Message);
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                }

                try
                {
                    stream.Dispose();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning("FastFourierCollector: Failed to dispose audio capture during cleanup: " + ex.Message);
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                }
            }

            references.Clear();
            stream = null;
            streamDataAvailableHandler = null;
            streamDeviceId = null;
            isStreamRecording = false;
            fftValues = null;
        }
    }

    /// <summary>
    /// Internal helper for tests: choose preferred device ID for a given owner context.
    /// </summary>
    internal string? GetPreferredDeviceIdForContext(bool bassRemapperActive)
    {
        // The bass remapper listens to the shared app audio graph instead of a separate
        // remapper-only route. When no explicit shared device is configured, both remapper and
        // non-remapper clients follow the Windows default render endpoint from this single center.
        return NormalizePreferredDeviceId(CurrentDevice);
    }

    /// <summary>
    /// Returns the shared-device label when CurrentDevice is set; otherwise the default-role label
    /// for the current preferredRole, for example "default-render-role=Multimedia".
    /// </summary>
    internal string GetSelectionSourceForContext(bool bassRemapperActive)
    {
        // Keep bassRemapperActive in the signature for tests and future naming clarity.
        // It intentionally does not alter the single shared capture/lighting/remapper path.
        if (!string.IsNullOrWhiteSpace(CurrentDevice))
        {
            return SharedAudioDeviceSelectionSource;
        }

        return $"default-render-role={preferredRole}";
    }

    /// <summary>
    /// True exactly when no explicit endpoint is configured, since the preferred id is just
    /// CurrentDevice normalized.
    /// </summary>
    internal bool ShouldFollowDefaultDeviceForContext(bool bassRemapperActive)
    {
        return string.IsNullOrWhiteSpace(GetPreferredDeviceIdForContext(bassRemapperActive));
    }

    /// <summary>
    /// Evaluates against the live owner set and takes referenceLock through
    /// HasBassRemappingReference.
    /// </summary>
    internal string? GetPreferredDeviceIdForCurrentState()
    {
        return GetPreferredDeviceIdForContext(HasBassRemappingReference());
    }

    internal bool ShouldFollowDefaultDeviceForCurrentState()
    {
        return ShouldFollowDefaultDeviceForContext(HasBassRemappingReference());
    }

    /// <summary>
    /// Every non-blank id is logged and discarded, and blank input also normalizes to null, so this
    /// method only ever stores null.
    /// </summary>
    public void SetBassRemapperPreferredDevice(string? deviceId)
    {
        deviceId = NormalizePreferredDeviceId(deviceId);
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            System.Diagnostics.Trace.TraceWarning(
                "FastFourierCollector: Rejecting bass remapper endpoint preference [" + deviceId + "]" +
                " because bass shaker output devices must not be used as loopback capture inputs. " +
                "The remapper will follow the shared render device when configured, otherwise the current Windows default render device.");
            deviceId = null;
        }

        var oldValue = remapperPreferredDeviceId;
        remapperPreferredDeviceId = deviceId;
        // Returns without logging or rebinding when the stored value does not change.
        if (oldValue == deviceId)
        {
            return;
        }

        System.Diagnostics.Trace.TraceInformation(
            "FastFourierCollector: Updated remapper endpoint preference " +
            "previous=[" + (oldValue ?? "<none>") + "], " +
            "current=[" + (deviceId ?? "<none>") + "], " +
            "activeSelection=" + GetSelectionSourceForContext(HasBassRemappingReference()));

        if (stream != null && HasBassRemappingReference())
        {
            ReevaluateCaptureDeviceBinding("bass remapper endpoint preference changed", logForRemapper: true);
        }
    }
    /// <summary>
    /// Lists active render endpoints. ToArray runs the query before the enumerator is disposed at
    /// the end of the method, so the returned sequence no longer depends on the enumerator.
    /// </summary>
    public IEnumerable<(string id, string friendlyname)> GetAudioEndpoints()
    {
        using var de = new MMDeviceEnumerator();

        return de.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(d => (d.ID, d.FriendlyName)).ToArray();
    }

    /// <summary>
    /// Maps a frequency to a bin with round(frequency * FftLength / sampleRate), clamped to the
    /// spectrum. For FftLength 1024 at 48000 Hz, 100 Hz gives 2.13, so bin 2; 30000 Hz gives 640,
    /// clamped to 511. Returns 0 before any stream has been opened, since FftLength is then zero.
    /// </summary>
    public int GetFrequencyIndex(double frequency)
    {
        if (FftLength <= 0)
            return 0;

        // Reading FftLengthDividedBySampleRate here can itself call Initialize.
        double index = frequency * FftLengthDividedBySampleRate;
        int idx = (int)Math.Round(index);

        // Uses the real spectrum length when it is known, otherwise assumes FftLength / 2 bins.
        int maxIndex = fftValues != null && fftValues.Length > 0
            ? fftValues.Length - 1
            : Math.Max(0, (FftLength / 2) - 1);

        if (idx < 0)
            idx = 0;
        else if (idx > maxIndex)
            idx = maxIndex;

        return idx;
    }

    /// <summary>
    /// Registers an owner and makes sure capture is bound to the endpoint resolved for that owner's
    /// context, starting at retry attempt 0.
    /// </summary>
    public void Require(object owner)
    {
        Require(owner, 0);
    }

    /// <summary>
    /// Allows up to four attempts in total (0 to 3) when starting recording throws.
    /// </summary>
    private void Require(object owner, int attempt)
    {
        // Start or re-bind capture when the first client requests FFT/amplitude
        // data. This must also run for clients registered before capture started,
        // otherwise integrations such as Bass Shaker can pull no-op FFT data at
        // boot despite the lighting reactivity path otherwise existing.
        lock (referenceLock)
        {
            try
            {
                // The bass-remapper check changes only log output and the reason text; the
                // preferred id is the same for every owner.
                var ownerIsBassRemapper = IsBassRemappingOwner(owner);
                var requirementReason = ownerIsBassRemapper
                    ? $"bass remapper require attempt {attempt + 1}"
                    : $"{owner?.GetType().Name ?? "unknown owner"} require attempt {attempt + 1}";
                // Resolves the endpoint that should be in use now and compares its id ordinally
                // with the bound one. A mismatch, a missing stream or an unresolved device
                // triggers a full reevaluation, which resolves the device again on its own.
                var expectedDevice = GetCaptureDevice(
                    GetPreferredDeviceIdForContext(ownerIsBassRemapper),
                    requirementReason,
                    logForRemapper: ownerIsBassRemapper);
                if (expectedDevice is null || streamDeviceId is null || !streamDeviceId.Equals(expectedDevice.ID))
                {
                    ReevaluateCaptureDeviceBinding(requirementReason, logForRemapper: ownerIsBassRemapper);
                }
                else if (ownerIsBassRemapper)
                {
                    System.Diagnostics.Trace.TraceInformation(
                        "BassRemappingEffect: Remapper reusing existing capture binding for " + requirementReason + ": " + GetCaptureBindingDiagnostics());
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Error stopping old in stream in FastFourierCollector.Require: " + ex.Message);
                System.Diagnostics.Trace.TraceInformation(ex.StackTrace);
                // ignore
            }

            // Added after the rebinding, so OpenStream inside that rebinding does not count this
            // owner. If it is the first owner, recording is started just below; later owners share
            // the running stream.
            references.Add(owner);
            if (references.Count == 1 && stream != null && !isStreamRecording)
            {
                try
                {
                    stream.StartRecording();
                    isStreamRecording = true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Error requiring FastFourierCollector ({attempt}: {ex.Message}");
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                    // After a failed start, the stream reference is dropped and the owner removed,
                    // so the count is 0 again. The recursive call then rebinds from scratch and
                    // reaches the first-owner start once more.
                    stream = null;
                    streamDeviceId = null;
                    isStreamRecording = false;
                    if (attempt < 3) // retry a few times
                    {
                        references.Remove(owner); // avoid infinite recursion for persistent errors
                        Require(owner, attempt + 1);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Removes the owner without stopping recording; once the set is empty, Stream_DataAvailable
    /// discards incoming buffers. Releasing an unknown owner does nothing.
    /// </summary>
    public void Release(object owner)
    {
        lock (referenceLock)
        {
            if (IsBassRemappingOwner(owner))
            {
                System.Diagnostics.Trace.TraceInformation(
                    "BassRemappingEffect: Releasing remapper capture binding: " + GetCaptureBindingDiagnostics());
            }
            references.Remove(owner);
        }
    }
    /// <summary>
    /// Sets the stopping flag, drops any pending debounced rebind and wakes the background task so
    /// it runs CleanupCaptureState, waiting up to 500 ms for it. The flag stays set until
    /// Initialize clears it.
    /// </summary>
    public void Stop()
    {
        isStopping = true; // Set flag early to prevent new operations
        CancelPendingDeviceChange();
        stopThreadEvent.Set();

        // Cancel the background task first and give it a chance to exit cleanly
        cancellationTokenSource?.Cancel();
        // If cleanup takes longer than 500 ms, the method continues and forgets the task anyway.
        if (collectTask != null && !collectTask.IsCompleted)
        {
            try
            {
                collectTask.Wait(500);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
            {
                // Background task was canceled during shutdown; this is expected.
            }
            catch (OperationCanceledException)
            {
                // Background task was canceled during shutdown; this is expected.
            }
        }
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
        collectTask = null;
    }
    /// <summary>
    /// Builds a shared-mode loopback recorder for the device, wires its data and stop handlers,
    /// swaps it in as the current stream and starts it if owners exist. Does nothing while
    /// stopping, or for a null device, which SwitchDeviceOnRecordingStopped can pass.
    /// </summary>
    private void OpenStream(MMDevice device, string? reason = null, bool logForRemapper = false)
    {
        WasapiRecorder? captureStream;
        lock (referenceLock)
        {
            if (isStopping)
            {
                return;
            }

            if (device != null)
            {
                WasapiRecorder? localStream = null;
                CaptureDataAvailableHandler? localHandler = null;
                try
                {
                    localStream = new WasapiRecorderBuilder()
                        .WithDevice(device)
                        .WithSharedMode()
                        .WithLoopbackCapture()
                        .Build();
                    captureStream = localStream;

                    // The handler carries the stream it was created for, so Stream_DataAvailable
                    // can discard buffers from a stream that has since been replaced.
                    localHandler = (ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition) =>
                    {
                        Stream_DataAvailable(captureStream, buffer);
                    };
                    localStream.DataAvailable += localHandler;
                    // Only Stream_RecordingStopped is attached here. SwitchDevice adds
                    // SwitchDeviceOnRecordingStopped, so streams reopened by the stop handlers do
                    // not get it.
                    localStream.RecordingStopped += Stream_RecordingStopped;
                    isStreamChanged = true;

                    var previousStream = stream;
                    // A previous stream that is still bound is unhooked first, then stopped and
                    // disposed on the thread pool so that teardown does not run under the lock.
                    // Errors there are swallowed or only logged.
                    if (previousStream != null && !ReferenceEquals(previousStream, localStream))
                    {
                        if (streamDataAvailableHandler != null)
                        {
                            previousStream.DataAvailable -= streamDataAvailableHandler;
                        }
                        previousStream.RecordingStopped -= Stream_RecordingStopped;
                        previousStream.RecordingStopped -= SwitchDeviceOnRecordingStopped;
                        Task.Run(() =>
                        {
                            try
                            {
                                previousStream.StopRecording();
                            }
                            catch
                            {
                            }
                            try
                            {
                                previousStream.Dispose();
                            }
                            catch (Exception disposeEx)
                            {
                                System.Diagnostics.Trace.TraceWarning("FastFourierCollector.OpenStream: Exception during stream disposal: " + disposeEx.Message);
                            }
                        });
                    }

                    stream = localStream;
                    streamDataAvailableHandler = localHandler;
                    streamDeviceId = device.ID;
                    // Owners registered earlier get data straight away; with none registered,
                    // Require starts recording later.
                    if (references.Count > 0)
                    {
                        localStream.StartRecording();
                        isStreamRecording = true;
                    }
                    if (logForRemapper)
                    {
                        using var devices = new MMDeviceEnumerator();
                        var selectionSource = GetSelectionSourceForContext(bassRemapperActive: true);
                        System.Diagnostics.Trace.TraceInformation(
                            $"BassRemappingEffect: Created remapper capture binding because {reason}: " +
                            $"{DescribeEndpoint(device, selectionSource, GetDefaultRoleLabels(devices, device.ID))}; " +
                            $"recording={isStreamRecording}; refs={references.Count}");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure leaves the collector with no stream and no device id, so the
                    // next Require or device change sees a missing binding and opens a fresh one.
                    // The current stream, or the new one if none was set, is unhooked and
                    // disposed, and the new one as well when they differ.
                    System.Diagnostics.Trace.TraceError("FastFourierCollector: Error initializing stream");
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                    var cleanupStream = stream ?? localStream;
                    if (localStream != null && localHandler != null)
                    {
                        localStream.DataAvailable -= localHandler;
                    }
                    if (cleanupStream != null)
                    {
                        cleanupStream.RecordingStopped -= Stream_RecordingStopped;
                        cleanupStream.RecordingStopped -= SwitchDeviceOnRecordingStopped;
                    }
                    streamDeviceId = null;
                    stream = null;
                    streamDataAvailableHandler = null;
                    try
                    {
                        cleanupStream?.Dispose();
                    }
                    catch
                    {
                    }
                    if (localStream != null && !ReferenceEquals(localStream, cleanupStream))
                    {
                        try
                        {
                            localStream.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    isStreamRecording = false;
                    isStreamChanged = false;
                }
            }
        }
    }

    /// <summary>
    /// Resolves the endpoint for the current preference and switches only when one resolved and its
    /// id differs, ignoring case, from the bound id. When resolution fails, the existing stream, if
    /// any, is kept and a warning is traced. Every call ends with one trace line comparing the
    /// previous, target and actual ids.
    /// </summary>
    private void ReevaluateCaptureDeviceBinding(
        string trigger,
        AudioDeviceChangedEventArgs? change = null,
        bool logForRemapper = false)
    {
        if (isStopping)
        {
            return;
        }

        var previousDeviceId = streamDeviceId;
        var previousDeviceName = GetDeviceName(previousDeviceId);
        // Either an explicit remapper request or a registered remapper owner turns on the
        // remapper-specific logging.
        var bassRemapperActive = logForRemapper || HasBassRemappingReference();
        var resolvedDevice = GetCaptureDevice(
            GetPreferredDeviceIdForContext(bassRemapperActive),
            trigger,
            logForRemapper: bassRemapperActive);
        var targetDeviceId = resolvedDevice?.ID;
        var targetDeviceName = resolvedDevice?.FriendlyName;
        var boundDifferentlyThanBefore = resolvedDevice != null &&
            !string.Equals(targetDeviceId, previousDeviceId, StringComparison.OrdinalIgnoreCase);

        if (boundDifferentlyThanBefore)
        {
            if (logForRemapper)
            {
                System.Diagnostics.Trace.TraceInformation(
                    "BassRemappingEffect: Refreshing remapper capture binding because " + trigger +
                    ". Current binding: " + GetCaptureBindingDiagnostics());
            }
            SwitchDevice(resolvedDevice!, trigger, logForRemapper);
        }
        else if (logForRemapper && resolvedDevice != null)
        {
            System.Diagnostics.Trace.TraceInformation(
                "BassRemappingEffect: Remapper capture binding already matches requested endpoint for " + trigger +
                ": " + GetCaptureBindingDiagnostics());
        }

        var actualDeviceId = streamDeviceId;
        var actualDeviceName = GetDeviceName(actualDeviceId);
        var rebindSucceeded = resolvedDevice != null &&
            string.Equals(actualDeviceId, targetDeviceId, StringComparison.OrdinalIgnoreCase);

        System.Diagnostics.Trace.TraceInformation(
            "FastFourierCollector: Capture device evaluation " +
            "trigger=" + trigger + ", " +
            "followDefaultDevice=" + ShouldFollowDefaultDeviceForContext(bassRemapperActive) + ", " +
            "selection=" + GetSelectionSourceForContext(bassRemapperActive) + ", " +
            "previous='" + (previousDeviceName ?? "<unknown>") + "' [" + (previousDeviceId ?? "<none>") + "], " +
            "target='" + (targetDeviceName ?? "<unknown>") + "' [" + (targetDeviceId ?? "<none>") + "], " +
            "actual='" + (actualDeviceName ?? "<unknown>") + "' [" + (actualDeviceId ?? "<none>") + "], " +
            "sourceOld='" + (change?.OldDeviceName ?? "<n/a>") + "' [" + (change?.OldDeviceId ?? "<none>") + "], " +
            "sourceNew='" + (change?.NewDeviceName ?? "<n/a>") + "' [" + (change?.NewDeviceId ?? "<none>") + "], " +
            "switchRequested=" + boundDifferentlyThanBefore + ", " +
            "rebindSucceeded=" + rebindSucceeded);

        if (resolvedDevice == null)
        {
            System.Diagnostics.Trace.TraceWarning(
                "FastFourierCollector: Could not resolve a capture device while handling trigger=" + trigger);
        }
    }

    /// <summary>
    /// Looks up a friendly name for logging only; a blank id or any lookup failure yields null
    /// instead of an exception.
    /// </summary>
    private static string? GetDeviceName(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return null;
        }

        try
        {
            using var devices = new MMDeviceEnumerator();
            return devices.GetDevice(deviceId)?.FriendlyName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tears down the current stream, opens one on the given device and rebuilds the per-channel
    /// FFT pipeline to match its format. Returns early while stopping, for a null device, or when
    /// the device id already equals the bound one (compared ordinally).
    /// </summary>
    private void SwitchDevice(MMDevice device, string? reason = null, bool logForRemapper = false)
    {
        if (isStopping)
        {
            return;
        }

        if (device is null)
        {
            if (logForRemapper)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "BassRemappingEffect: Rejecting remapper capture binding refresh because " + reason + "; no render endpoint could be resolved.");
            }
            return;
        }

        if (device.ID == streamDeviceId)
        {
            if (logForRemapper)
            {
                System.Diagnostics.Trace.TraceInformation(
                    "BassRemappingEffect: Remapper capture binding already matches requested endpoint for " + reason +
                    ": " + GetCaptureBindingDiagnostics());
            }
            return;
        }

        if (logForRemapper)
        {
            using var devices = new MMDeviceEnumerator();
            var selectionSource = GetSelectionSourceForContext(bassRemapperActive: true);
            System.Diagnostics.Trace.TraceInformation(
                $"BassRemappingEffect: Refreshing remapper capture binding because {reason}: " +
                $"previousDeviceId={streamDeviceId ?? "(none)"} -> {DescribeEndpoint(device, selectionSource, GetDefaultRoleLabels(devices, device.ID))}");
        }

        // locking around switching devices
        lock (referenceLock)
        {
            // first stop the capturing
            if (stream != null)
            {
                // Both RecordingStopped handlers are detached before StopRecording, so this
                // deliberate stop does not trigger a reopen through them.
                try
                {
                    if (streamDataAvailableHandler != null)
                    {
                        stream.DataAvailable -= streamDataAvailableHandler; // otherwise multiple callbacks will be fired after this, and all the references will end up pointing to the same trimStream object
                    }
                    stream.RecordingStopped -= SwitchDeviceOnRecordingStopped;
                    stream.RecordingStopped -= Stream_RecordingStopped;
                    stream.StopRecording();
                    var tempStream = stream;
                    stream = null;
                    streamDataAvailableHandler = null;
                    streamDeviceId = null;
                    // Dispose the old stream on background thread to avoid disposal exceptions
                    Task.Run(() =>
                    {
                        try
                        {
                            tempStream?.Dispose();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceWarning("FastFourierCollector.SwitchDevice: Exception during stream disposal: " + ex.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError("FastFourierCollector.SwitchDevice: Error stopping old stream: " + ex.Message);
                }

                // Old aggregators are dropped even when stopping failed, so no spectrum in the old
                // format is mixed into the new one.
                ResetFftAggregators();
                isStreamRecording = false;
            }

            // OpenStream enters referenceLock again, which is allowed because this thread already
            // holds it.
            OpenStream(device, reason, logForRemapper); // create new capture stream

            if (stream != null) // successfully initialized new device
            {
                stream.RecordingStopped += SwitchDeviceOnRecordingStopped;

                // initialize some FFT related values
                FftLength = DEFAULT_FFTLENGTH;
                // For example, 44100 or 48000 Hz keep 1024 points (512 bins), while 96000 Hz uses
                // 2048 points (1024 bins); at both 48000 and 96000 Hz a bin is 46.875 Hz wide.
                if (stream.WaveFormat.SampleRate > 48_000)
                {
                    FftLength *= 2;
                }
                fftValues = new float[FftLength / 2];

                // At least one channel is allocated even if the format reports zero channels.
                var channelCount = Math.Max(1, stream.WaveFormat.Channels);
                perChannelFftValues = new float[channelCount][];
                channelAggregators = new SampleAggregator[channelCount];
                channelAggregatorHandlers = new EventHandler<FftEventArgs>[channelCount];
                // Cleared here, so the first snapshot after a SwitchDevice rebind reports no
                // stream change; only reopens done directly through OpenStream leave it set.
                isStreamChanged = false;

                // Until this loop runs, buffers from the new stream reach whatever
                // channelAggregators holds; after a reset that is the empty array, which
                // ProcessCapturedSamples ignores.
                for (int channelIndex = 0; channelIndex < channelCount; channelIndex++)
                {
                    // Copied on each iteration so each handler reports its own channel index
                    // rather than the loop variable's final value.
                    var capturedChannel = channelIndex;
                    var aggregator = new SampleAggregator(FftLength) { PerformFFT = true };
                    EventHandler<FftEventArgs> handler = (s, e) => OnChannelFftCalculated(capturedChannel, e);
                    aggregator.FftCalculated += handler;
                    channelAggregators[channelIndex] = aggregator;
                    channelAggregatorHandlers[channelIndex] = handler;
                    perChannelFftValues[channelIndex] = new float[FftLength / 2];
                }
            }
            else
            {
                System.Diagnostics.Trace.TraceError("FastFourierCollector.SwitchDevice: Failed to create new stream for device " + device.ID);
                // Don't retry here - let the debouncing mechanism handle retries on next device change event
            }
        }
    }

    /// <summary>
    /// Reopens capture when the active stream created by SwitchDevice stops on its own. Stale
    /// senders and shutdown are ignored. The handler unhooks itself, re-resolves the endpoint from
    /// the current preference and passes the result to OpenStream, which does nothing if no
    /// endpoint resolved. Aggregators and FftLength are left as they were.
    /// </summary>
    private void SwitchDeviceOnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        lock (referenceLock)
        {
            if (isStopping || sender != stream)
            {
                return;
            }

            if (stream != null)
            {
                stream.RecordingStopped -= SwitchDeviceOnRecordingStopped;
            }

            var reopenBassRemapper = HasBassRemappingReference();
            var reopenDevice = GetCaptureDevice(
                GetPreferredDeviceIdForContext(reopenBassRemapper),
                "recording stopped reopen",
                logForRemapper: reopenBassRemapper);
            OpenStream(reopenDevice, "recording stopped reopen", logForRemapper: reopenBassRemapper);
        }
    }

    /// <summary>
    /// Marks the current stream as no longer recording. A COM exception schedules a reopen after
    /// 300 ms outside the lock; other stop reasons get no reopen from this handler.
    /// </summary>
    private void Stream_RecordingStopped(object? sender, StoppedEventArgs? e)
    {
        // check if this is the current Stream. If not (another thread beat us here) then do not re-initialize; it will already ahve been done.
        lock (referenceLock)
        {
            if (isStopping || sender != stream)
            {
                return; // already re-initialized
            }

            isStreamRecording = false;

            if (e != null && e.Exception != null)
            {
                System.Diagnostics.Trace.TraceError("Exception in FastFourierCollector: " + e.Exception.Message);
                // Add delay before re-opening to allow Windows Audio service to recover
                // This prevents E_FAIL cascades when stream re-initialization is too immediate
                if (e.Exception is COMException)
                {
                    // If CurrentDevice is cleared during the delay, the retry falls back to this
                    // earlier id. For example, id X is captured, CurrentDevice is then set to
                    // null, so X is tried first and then the default endpoint.
                    var deviceId = CurrentDevice; // capture in case device changes during delay
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(reopenDelayOnComException);
                            // Stop or Dispose during the delay cancels the reopen.
                            if (isStopping)
                            {
                                return;
                            }

                            var bassRemapper = HasBassRemappingReference();
                            var retryDevice = GetCaptureDevice(
                                GetPreferredDeviceIdForContext(bassRemapper) ?? deviceId,
                                "delayed reopen after COM exception",
                                logForRemapper: bassRemapper);
                            if (retryDevice != null)
                            {
                                OpenStream(retryDevice, "delayed reopen after COM exception", logForRemapper: bassRemapper);
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceWarning("FastFourierCollector: Delayed reopen failed: " + ex.Message);
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Tries the preferred id once, then the default render endpoint for preferredRole, stepping
    /// through Multimedia, Communications and Console until one resolves or the cycle returns to
    /// Multimedia. Returns null only after all three roles have failed; enumeration exceptions
    /// count as failure for the current role.
    /// </summary>
    private MMDevice? GetCaptureDevice(string? preferredId, string reason, bool logForRemapper)
    {
        preferredId = NormalizePreferredDeviceId(preferredId);
        MMDevice? device = null;
        using (var devices = new MMDeviceEnumerator())
        {
            // requestedId keeps the original request for the final warning, because preferredId is
            // cleared after its first try. preferredRole is then reset, so every call starts from
            // Multimedia.
            var requestedId = preferredId;

            // Start with the role-style/default preference so HasDefaultAudioEndpoint below
            // uses the caller's intended default-device behavior.
            preferredRole = Role.Multimedia;

            // Try different configurations to obtain an audio capture device
            while (device == null)
            {
                try
                {
                    if (preferredId != null)
                    {
                        // Try preferred device
                        string idToTry = preferredId;
                        // Cleared before the attempt, so a failing id is not retried on later role
                        // passes.
                        preferredId = null;
                        try
                        {
                            device = devices.GetDevice(idToTry);
                            if (logForRemapper)
                            {
                                System.Diagnostics.Trace.TraceInformation(
                                    "BassRemappingEffect: Resolved explicit remapper capture endpoint for " + reason + ": " +
                                    DescribeEndpoint(device, DescribeSelectionSource(GetSelectionSourceForContext(bassRemapperActive: true), preferredRole), GetDefaultRoleLabels(devices, device.ID)));
                            }
                        }
                        catch (Exception exPreferredDevice)
                        {
                            if (logForRemapper)
                            {
                                System.Diagnostics.Trace.TraceWarning(
                                    $"BassRemappingEffect: Rejected explicit remapper capture endpoint '{idToTry}' for {reason}: {exPreferredDevice.Message}. Falling back to default render endpoint selection.");
                            }
                        }
                    }

                    // Runs in the same pass when the explicit id failed, so a stale id falls back
                    // to the default endpoint without using up a role.
                    if (device == null && devices.HasDefaultAudioEndpoint(DataFlow.Render, preferredRole))
                    {
                        // Try default device with current preferred role
                        device = devices.GetDefaultAudioEndpoint(DataFlow.Render, preferredRole);
                        if (logForRemapper)
                        {
                            System.Diagnostics.Trace.TraceInformation(
                                "BassRemappingEffect: Selected default render endpoint for remapper because " + reason + ": " +
                                DescribeEndpoint(device, DescribeSelectionSource(selectionSource: null, preferredRole), GetDefaultRoleLabels(devices, device.ID)));
                        }
                    }
                }
                catch
                {
                    // Enumeration errors, for example from HasDefaultAudioEndpoint, are treated
                    // like a missing endpoint for this role.
                    device = null;
                }

                if (device == null)
                {
                    if (logForRemapper)
                    {
                        System.Diagnostics.Trace.TraceInformation(
                            $"BassRemappingEffect: No render endpoint available for remapper using role {preferredRole} while handling {reason}; trying next default role.");
                    }
                    // No suitable audio endpoint available, or device enumeration failed (e.g., audio service disabled)
                    SelectNextPreferredRole();
                }

                // Also reached after a success on the first role, and this ends the loop. After a
                // success on a later role, device is non-null and the while condition ends the
                // loop instead, leaving preferredRole on that role.
                if (preferredRole == Role.Multimedia)
                {
                    break; // Prevent infinite loop if Multimedia role fails
                }
            }

            if (device != null)
            {
                return device;
            }
            else
            {
                if (logForRemapper)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "BassRemappingEffect: Rejecting remapper capture binding because " + reason + "; no suitable render endpoint was found. " +
                        "requestedDeviceId=" + (requestedId ?? "(default render endpoint)"));
                }
                else
                {
                    System.Diagnostics.Trace.TraceWarning("FastFourierCollector - CreateCaptureStream: Could not locate suitable audio endpoint to capture. Sorry!");
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Steps the role through the enum values 1, 2, 0 and back to 1: Multimedia goes to
    /// Communications, Communications wraps to Console, and Console returns to Multimedia.
    /// </summary>
    private void SelectNextPreferredRole()
    {
        preferredRole = (Role)(((int)preferredRole) + 1);
        if ((int)preferredRole > 2)
        {
            preferredRole = Role.Console;
        }
    }

    /// <summary>
    /// Cancels and forgets the pending debounced rebind under deviceChangeLock; a delay already
    /// running then completes as canceled and its continuation returns.
    /// </summary>
    private void CancelPendingDeviceChange()
    {
        lock (deviceChangeLock)
        {
            if (deviceChangeCts is null)
            {
                return;
            }

            deviceChangeCts.Cancel();
            deviceChangeCts.Dispose();
            deviceChangeCts = null;
        }
    }


    /// <summary>
    /// Splits an interleaved buffer of 32-bit float samples across per-channel aggregators;
    /// blockAlign is the byte size of one frame, and a trailing partial frame is ignored. For
    /// example, stereo float has blockAlign 8: a 4096-byte buffer holds 512 frames, and frame 3
    /// reads channel 0 at byte 24 and channel 1 at byte 28.
    /// </summary>
    internal static void ProcessCapturedSamples(ReadOnlySpan<byte> buffer, int blockAlign, int channelCount, SampleAggregator?[] aggregators)
    {
        // Invalid format values or a missing or empty aggregator array drop the whole buffer.
        if (blockAlign <= 0 || channelCount <= 0 || aggregators is null || aggregators.Length == 0)
        {
            return;
        }

        int frameCount = buffer.Length / blockAlign;
        // Channels beyond the number of aggregators are skipped.
        int aggregatedChannels = Math.Min(channelCount, aggregators.Length);

        for (int frame = 0; frame < frameCount; frame++)
        {
            int frameOffset = frame * blockAlign;

            for (int channel = 0; channel < aggregatedChannels; channel++)
            {
                int sampleOffset = frameOffset + channel * sizeof(float);

                // Stops reading the frame once a four-byte sample would run past its end.
                if (sampleOffset + sizeof(float) > frameOffset + blockAlign)
                {
                    break;
                }

                // Null aggregator slots are skipped.
                aggregators[channel]?.Add(BitConverter.ToSingle(buffer.Slice(sampleOffset, sizeof(float))));
            }
        }
    }

    /// <summary>
    /// Runs for each buffer the recorder delivers, without taking referenceLock. Exceptions,
    /// including those thrown by OnDataAvailable subscribers, are traced and not rethrown.
    /// </summary>
    private void Stream_DataAvailable(WasapiRecorder captureStream, ReadOnlySpan<byte> buffer)
    {
        if (!ReferenceEquals(stream, captureStream) || references.Count == 0)
        {
            // Not the active capture stream (e.g. an old instance still draining
            // after a device switch) or no consumer requested FFT data. Avoid
            // doing the per-sample work for nothing — this path can fire every
            // ~10 ms and the discarded results would just be garbage-collected.
            return;
        }

        try
        {
            OnDataAvailable?.Invoke(buffer);
            ProcessCapturedSamples(buffer, captureStream.WaveFormat.BlockAlign, captureStream.WaveFormat.Channels, channelAggregators);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("Error in FastFourierCollector - Stream_DataAvailable: " + ex.Message);
            System.Diagnostics.Trace.TraceInformation(ex.StackTrace);
        }
    }

    /// <summary>
    /// Converts one channel's complex FFT into magnitudes sqrt(X² + Y²). Once as many completions
    /// as there are channels have arrived, it builds and publishes a combined snapshot. For stereo,
    /// the left result raises the count to 1 and returns; the right raises it to 2, publishes and
    /// resets it to 0. With no subscribers nothing is computed.
    /// </summary>
    private void OnChannelFftCalculated(int channelIndex, FftEventArgs e)
    {
        if (OnFftValueUpdated == null)
            return;

        FftValueUpdatedEventArgs? completedSnapshot = null;

        lock (fftAggregationLock)
        {
            // A late FFT whose channel index lies beyond the current arrays is dropped.
            if (channelIndex < 0 || channelIndex >= perChannelFftValues.Length)
            {
                return;
            }

            var channelBins = perChannelFftValues[channelIndex];
            // fftValues is assumed non-null here, which holds once SwitchDevice has set it. A
            // channel array of the wrong size is replaced before the copy.
            if (channelBins is null || channelBins.Length != fftValues!.Length)
            {
                channelBins = new float[fftValues!.Length];
                perChannelFftValues[channelIndex] = channelBins;
            }

            for (int i = 0; i < channelBins.Length; i++)
            {
                var Complex = e.Result[i];
                channelBins[i] = (float)Math.Sqrt(Complex.X * Complex.X + Complex.Y * Complex.Y);
            }

            pendingChannelFftCount++;
            if (pendingChannelFftCount < perChannelFftValues.Length)
            {
                return;
            }

            pendingChannelFftCount = 0;
            completedSnapshot = CreateFftValueUpdatedEventArgs(perChannelFftValues, isStreamChanged);
            // The averaged spectrum becomes fftValues, so GetFrequencyIndex clamps against the
            // same length that consumers receive.
            fftValues = completedSnapshot.FftValues;
            isStreamChanged = false;
        }

        // Invoked after leaving the lock, so subscribers do not hold up FFT handling for other
        // channels.
        OnFftValueUpdated.Invoke(this, completedSnapshot!);
    }

    /// <summary>
    /// Copies each channel's magnitudes, averages them bin by bin, and derives coarse bass bands
    /// and a 300–3000 Hz average for each channel and for the average. Every channel must have the
    /// first channel's length or an ArgumentException is thrown, and a null channel counts as
    /// length 0. With no channels, empty arrays are returned.
    /// </summary>
    internal FftValueUpdatedEventArgs CreateFftValueUpdatedEventArgs(float[][]? channelFftSnapshots, bool isStreamChanged)
    {
        int channelCount = channelFftSnapshots?.Length ?? 0;
        if (channelCount == 0)
        {
            return new FftValueUpdatedEventArgs(Array.Empty<float>(), isStreamChanged)
            {
                ChannelFftValues = Array.Empty<float[]>(),
                ChannelCoarseBandAmplitudes = Array.Empty<float[]>(),
                ChannelMidHighAverages = Array.Empty<float>(),
                CoarseBandAmplitudes = Array.Empty<float>()
            };
        }

        int spectrumLength = channelFftSnapshots![0]?.Length ?? 0;
        var channelFftValues = new float[channelCount][];
        var averagedFftValues = new float[spectrumLength];
        var channelCoarseBandAmplitudes = new float[channelCount][];
        var channelMidHighAverages = new float[channelCount];
        // The full FFT size is recovered from the bin count, for example 512 bins give 1024
        // points; an empty spectrum still gets 2.
        int fullFftLength = Math.Max(2, spectrumLength * 2);
        // Falls back to 48000 Hz when no stream is open.
        var sampleRate = WaveFormat?.SampleRate ?? 48_000;

        for (int channelIndex = 0; channelIndex < channelCount; channelIndex++)
        {
            var snapshot = channelFftSnapshots[channelIndex] ?? Array.Empty<float>();
            if (snapshot.Length != spectrumLength)
            {
                throw new ArgumentException("All FFT channel snapshots must use the same spectrum length.", nameof(channelFftSnapshots));
            }

            var copy = new float[spectrumLength];
            // Copied so the published arrays do not change when the next FFT overwrites
            // perChannelFftValues.
            Array.Copy(snapshot, copy, spectrumLength);
            channelFftValues[channelIndex] = copy;

            for (int i = 0; i < spectrumLength; i++)
            {
                averagedFftValues[i] += copy[i];
            }

            channelCoarseBandAmplitudes[channelIndex] = CalculateCoarseBandAmplitudes(copy, sampleRate, fullFftLength);
            channelMidHighAverages[channelIndex] = CalculateMidHighAverage(copy, sampleRate, fullFftLength);
        }

        for (int i = 0; i < averagedFftValues.Length; i++)
        {
            // For example, bin values of 0.2 and 0.6 in two channels average to 0.4.
            averagedFftValues[i] /= channelCount;
        }

        return new FftValueUpdatedEventArgs(averagedFftValues, isStreamChanged)
        {
            ChannelFftValues = channelFftValues,
            ChannelCoarseBandAmplitudes = channelCoarseBandAmplitudes,
            ChannelMidHighAverages = channelMidHighAverages,
            CoarseBandAmplitudes = CalculateCoarseBandAmplitudes(averagedFftValues, sampleRate, fullFftLength),
            MidHighAverage = CalculateMidHighAverage(averagedFftValues, sampleRate, fullFftLength)
        };
    }

    internal void PublishFftValueUpdatedForTesting(FftValueUpdatedEventArgs args)
    {
        // Raises the event directly with arguments built by the caller, bypassing capture and
        // aggregation.
        OnFftValueUpdated?.Invoke(this, args);
    }

    /// <summary>
    /// Averages absolute magnitudes at 55 sampled frequencies, 300 to 3000 Hz in 50 Hz steps.
    /// Indices are clamped, so every step counts and nearby frequencies can land on the same bin.
    /// At 1024 points and 48000 Hz, 300 Hz maps to bin 6 and 3000 Hz to bin 64.
    /// </summary>
    private static float CalculateMidHighAverage(float[] spectrum, int sampleRate, int fullFftLength)
    {
        if (spectrum is null || spectrum.Length == 0)
        {
            return 0f;
        }

        int bandCount = 0;
        float total = 0f;
        for (float frequency = 300f; frequency <= 3000f; frequency += 50f)
        {
            int index = GetFrequencyIndexForSpectrum(frequency, sampleRate, fullFftLength, spectrum.Length);
            if (index >= 0 && index < spectrum.Length)
            {
                total += Math.Abs(spectrum[index]);
                bandCount++;
            }
        }

        return bandCount <= 0 ? 0f : total / bandCount;
    }

    /// <summary>
    /// Reads one bin per 20 Hz step from 20 to 200 Hz, giving 10 values. At 1024 points and 48000
    /// Hz the steps map to bins 0, 1, 1, 2, 2, 3, 3, 3, 4 and 4, so neighbouring bands often repeat
    /// the same bin.
    /// </summary>
    private static float[] CalculateCoarseBandAmplitudes(float[] spectrum, int sampleRate, int fullFftLength)
    {
        if (spectrum is null || spectrum.Length == 0)
        {
            return Array.Empty<float>();
        }

        var amplitudes = new List<float>(CoarseBandCount);
        for (int frequency = CoarseBandStartFrequencyHz; frequency <= CoarseBandEndFrequencyHz; frequency += CoarseBandStepFrequencyHz)
        {
            int index = GetFrequencyIndexForSpectrum(frequency, sampleRate, fullFftLength, spectrum.Length);
            float amplitude = index >= 0 && index < spectrum.Length
                ? Math.Abs(spectrum[index])
                : 0f;
            amplitudes.Add(amplitude);
        }

        return amplitudes.ToArray();
    }

    /// <summary>
    /// Rounds frequency * fullFftLength / sampleRate to the nearest bin and clamps it into the
    /// spectrum. Math.Round uses banker's rounding by default, so an exact .5 goes to the even bin.
    /// </summary>
    private static int GetFrequencyIndexForSpectrum(double frequency, int sampleRate, int fullFftLength, int spectrumLength)
    {
        if (fullFftLength <= 0 || spectrumLength <= 0)
        {
            return 0;
        }

        double index = frequency * fullFftLength / sampleRate;
        int idx = (int)Math.Round(index);
        return Math.Clamp(idx, 0, Math.Max(0, spectrumLength - 1));
    }

    #region IDisposable Support
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Beyond the Stop sequence, it also disposes stopThreadEvent and disposes any stream still
    /// set, swallowing errors from that disposal.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Same shutdown sequence as Stop() — keeps the background capture task from
        // touching a stream that's already been disposed when the owning object goes
        // away (e.g. the AudioAnalysisEffect when its render effect is destroyed).
        isStopping = true;
        CancelPendingDeviceChange();
        stopThreadEvent.Set();
        cancellationTokenSource?.Cancel();
        if (collectTask != null && !collectTask.IsCompleted)
        {
            try
            {
                collectTask.Wait(500);
            }
            catch
            {
                // Errors from the background task are irrelevant during shutdown.
            }
        }
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
        collectTask = null;
        stopThreadEvent.Dispose();

        try
        {
            stream?.Dispose();
        }
        catch
        {
            // ignore
        }
        stream = null;
    }

    #endregion
}
