/*
 * Records startup timing, memory and idle CPU use when the program is started with
 * --measure-startup, and writes the results once as an indented JSON report. InitializeFromArgs
 * parses the arguments, creates a session only when measurement is enabled, stores it as the
 * shared Current instance and records the first checkpoint. Callers then add checkpoints, call
 * NotifyInitialScreensSwitched, and later call NotifyFirstUsableFrame, which is ignored until that
 * switch has happened. The first usable frame starts a background task that waits for a settle
 * delay, samples process CPU over a fixed window, writes the report and raises Completed with the
 * report's path. One lock guards all mutable state, because the sampling task runs on a
 * thread-pool thread while the other calls come from elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace EliteG19s;

public static class StartupMeasurement
{
    /// <summary>
    /// Null unless InitializeFromArgs found --measure-startup, so callers must check for null
    /// before using the session.
    /// </summary>
    public static IStartupMeasurementSession Current => StartupMeasurementSession.Current;

    public static IStartupMeasurementSession InitializeFromArgs(string[] args, Version currentVersion)
        => StartupMeasurementSession.InitializeFromArgs(args, currentVersion);
}

internal sealed class StartupMeasurementSession : IStartupMeasurementSession
{
    private const string MeasureStartupArgument = "--measure-startup";
    private const string MeasureLabelArgument = "--measure-label";
    private const string MeasureOutputArgument = "--measure-output";
    /// <summary>
    /// With these defaults the report is written no sooner than about 25 seconds after the first
    /// usable frame: a 15-second settle delay followed by a 10-second sample.
    /// </summary>
    internal static readonly TimeSpan DefaultIdleSettleDelay = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan DefaultIdleSampleDuration = TimeSpan.FromSeconds(10);
    private readonly string _appVersion;
    private readonly string _label;
    private readonly object _sync = new();
    /// <summary>
    /// Starts when the session is constructed, just before the program_main_entered checkpoint, so
    /// every checkpoint time is measured from that point.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly List<StartupMeasurementCheckpoint> _checkpoints = [];
    private readonly string _explicitOutputPath;
    private readonly int _processorCount;
    private string _dataFolder;
    /// <summary>
    /// One-shot flags that keep each milestone to a single record; the first usable frame is only
    /// accepted after the initial screens have switched.
    /// </summary>
    private bool _initialScreensSwitched;
    private bool _firstUsableFrameCaptured;
    private bool _reportWritten;
    private double? _idleCpuPercent;
    private TimeSpan? _launchToFirstUsableFrame;
    private StartupMeasurementProcessSnapshot _firstFrameSnapshot;
    private StartupMeasurementProcessSnapshot _idleSnapshot;
    private string _firstFrameDisplayName;
    private string _firstFrameScreenName;

    internal static StartupMeasurementSession Current { get; private set; }

    internal StartupMeasurementSession(string label, string outputPath, string appVersion)
    {
        _label = string.IsNullOrWhiteSpace(label) ? "baseline" : label.Trim();
        _explicitOutputPath = string.IsNullOrWhiteSpace(outputPath) ? null : outputPath.Trim();
        _appVersion = string.IsNullOrWhiteSpace(appVersion) ? "unknown" : appVersion;
        // Clamped to at least 1 so the CPU percentage never divides by a zero processor count.
        _processorCount = Math.Max(1, Environment.ProcessorCount);
    }

    internal event EventHandler<StartupMeasurementCompletedEventArgs> Completed;

    /// <summary>
    /// Both properties are constantly true, because a session exists only when measurement was
    /// requested; with measurement off, Current is null instead.
    /// </summary>
    internal bool IsActive => true;
    internal bool ShouldSkipInteractiveStartupUi => true;

    internal static StartupMeasurementSession InitializeFromArgs(string[] args, Version currentVersion)
    {
        // Replaces any previous session; when measurement is disabled, Current becomes null.
        Current = TryCreate(args, currentVersion);
        Current?.MarkCheckpoint("program_main_entered");
        return Current;
    }

    internal static StartupMeasurementSession TryCreate(string[] args, Version currentVersion)
    {
        var options = ParseArguments(args);
        // Returning null here, rather than an inactive object, is how callers learn that
        // measurement is off.
        if (options is null || !options.IsEnabled)
            return null;

        return new StartupMeasurementSession(options.Label, options.OutputPath, currentVersion?.ToString());
    }

    internal static StartupMeasurementOptions ParseArguments(string[] args)
    {
        var isEnabled = false;
        string label = null;
        string outputPath = null;

        if (args is null || args.Length == 0)
            return new StartupMeasurementOptions(isEnabled, label, outputPath);

        // Flags are matched without regard to case, later repeats overwrite earlier values, and
        // unknown arguments are skipped. For example, ["--measure-label", "--measure-startup"]
        // enables measurement with a null label, because TryReadValue refuses a value that starts
        // with "--".
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            if (string.IsNullOrWhiteSpace(arg))
                continue;

            if (arg.Equals(MeasureStartupArgument, StringComparison.OrdinalIgnoreCase))
            {
                isEnabled = true;
                continue;
            }

            if (arg.Equals(MeasureLabelArgument, StringComparison.OrdinalIgnoreCase))
            {
                label = TryReadValue(args, ref index);
                continue;
            }

            if (arg.Equals(MeasureOutputArgument, StringComparison.OrdinalIgnoreCase))
            {
                outputPath = TryReadValue(args, ref index);
            }
        }

        return new StartupMeasurementOptions(isEnabled, label, outputPath);
    }

    /// <summary>
    /// Average CPU share across all cores. For example, 400 ms of CPU time gained over 10,000 ms on
    /// 4 processors gives 400 / 40,000 × 100 = 1.0 percent. The result is 0 when elapsed time or
    /// processor count is not positive, or when the CPU total went backwards.
    /// </summary>
    internal static double CalculateCpuUsagePercent(
        TimeSpan startCpu,
        TimeSpan endCpu,
        TimeSpan elapsed,
        int processorCount)
    {
        if (elapsed <= TimeSpan.Zero || processorCount <= 0 || endCpu < startCpu)
            return 0.0;

        var cpuMilliseconds = (endCpu - startCpu).TotalMilliseconds;
        var availableMilliseconds = elapsed.TotalMilliseconds * processorCount;
        if (availableMilliseconds <= 0)
            return 0.0;

        return cpuMilliseconds / availableMilliseconds * 100.0;
    }

    /// <summary>
    /// Each invalid file-name character and each whitespace character becomes '-', and dashes at
    /// either end are then trimmed. For example, " my run/1 " becomes "my-run-1", while a label
    /// made only of such characters falls back to "baseline".
    /// </summary>
    internal static string SanitizeLabelForFileName(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return "baseline";

        var invalidChars = Path.GetInvalidFileNameChars();
        var chars = label.Trim().ToCharArray();
        for (var index = 0; index < chars.Length; index++)
        {
            if (Array.IndexOf(invalidChars, chars[index]) >= 0 || char.IsWhiteSpace(chars[index]))
                chars[index] = '-';
        }

        var cleaned = new string(chars).Trim('-');
        return string.IsNullOrWhiteSpace(cleaned) ? "baseline" : cleaned;
    }

    /// <summary>
    /// Produces names of the form startup-&lt;label&gt;-&lt;yyyyMMdd-HHmmssfff&gt;.json, with the
    /// timestamp taken to the millisecond from the UTC time passed in.
    /// </summary>
    internal static string CreateGeneratedFileName(string label, DateTime utcNow)
        => $"startup-{SanitizeLabelForFileName(label)}-{utcNow:yyyyMMdd-HHmmssfff}.json";

    /// <summary>
    /// An explicit path is treated as a folder when it ends with a separator or has no extension.
    /// For example, "out" becomes &lt;full path&gt;/out/startup-….json, while "out/run.json" is
    /// used as given. Without an explicit path, the file goes in a "performance" subfolder of the
    /// data folder, or of ApplicationData\EliteG19s when no data folder is set.
    /// </summary>
    internal static string ResolveOutputPath(string explicitOutputPath, string dataFolder, string label, DateTime utcNow)
    {
        if (!string.IsNullOrWhiteSpace(explicitOutputPath))
        {
            var resolved = Path.GetFullPath(explicitOutputPath.Trim());
            var directorySeparator = Path.DirectorySeparatorChar.ToString();
            var altDirectorySeparator = Path.AltDirectorySeparatorChar.ToString();
            var endsWithSeparator = resolved.EndsWith(directorySeparator, StringComparison.Ordinal)
                || resolved.EndsWith(altDirectorySeparator, StringComparison.Ordinal);
            var hasNoExtension = string.IsNullOrWhiteSpace(Path.GetExtension(resolved));

            return endsWithSeparator || hasNoExtension
                ? Path.Combine(resolved, CreateGeneratedFileName(label, utcNow))
                : resolved;
        }

        var baseFolder = string.IsNullOrWhiteSpace(dataFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EliteG19s")
            : dataFolder;
        var performanceFolder = Path.Combine(baseFolder, "performance");
        return Path.Combine(performanceFolder, CreateGeneratedFileName(label, utcNow));
    }

    /// <summary>
    /// Blank values are ignored so a known folder is not erased; this only affects the report
    /// location if it is called before the report is written.
    /// </summary>
    internal void SetDataFolder(string dataFolder)
    {
        if (string.IsNullOrWhiteSpace(dataFolder))
            return;

        lock (_sync)
            _dataFolder = dataFolder;
    }

    /// <summary>
    /// Blank names are dropped silently; the time is read inside the lock, so checkpoints stay in
    /// list order by when they were recorded.
    /// </summary>
    internal void MarkCheckpoint(string name, string details = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;

        lock (_sync)
        {
            _checkpoints.Add(new StartupMeasurementCheckpoint
            {
                Name = name,
                ElapsedMilliseconds = _stopwatch.Elapsed.TotalMilliseconds,
                Details = details
            });
        }
    }

    /// <summary>
    /// Only the first call records a checkpoint; it is also the gate that lets
    /// NotifyFirstUsableFrame take effect.
    /// </summary>
    internal void NotifyInitialScreensSwitched()
    {
        lock (_sync)
        {
            if (_initialScreensSwitched)
                return;

            _initialScreensSwitched = true;
            _checkpoints.Add(new StartupMeasurementCheckpoint
            {
                Name = "initial_screens_switched",
                ElapsedMilliseconds = _stopwatch.Elapsed.TotalMilliseconds
            });
        }
    }

    /// <summary>
    /// Names are worked out before taking the lock; a missing screen name falls back to the type
    /// name of the display's Message, and then to "UnknownScreen".
    /// </summary>
    internal void NotifyFirstUsableFrame(Display display)
    {
        var displayName = display?.GetType().Name ?? "UnknownDisplay";
        var screenName = display?.CurrentScreen?.Name;
        if (string.IsNullOrWhiteSpace(screenName))
            screenName = display?.Message?.GetType().Name ?? "UnknownScreen";

        var shouldSample = false;
        lock (_sync)
        {
            // Calls before the screen switch, and every call after the first accepted one, return
            // here, so at most one sampling task is ever started.
            if (!_initialScreensSwitched || _firstUsableFrameCaptured)
                return;

            _firstUsableFrameCaptured = true;
            _launchToFirstUsableFrame = _stopwatch.Elapsed;
            _firstFrameDisplayName = displayName;
            _firstFrameScreenName = screenName;
            _firstFrameSnapshot = CaptureProcessSnapshot();
            _checkpoints.Add(new StartupMeasurementCheckpoint
            {
                Name = "first_usable_frame_presented",
                ElapsedMilliseconds = _launchToFirstUsableFrame.Value.TotalMilliseconds,
                Details = $"{displayName}:{screenName}"
            });
            shouldSample = true;
        }

        if (!shouldSample)
            return;

        // Fire-and-forget task, so the caller's thread is never held up by the 25-second wait;
        // failures are traced rather than left unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                await SampleIdleMetricsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Startup measurement failed: " + ex.Message);
                Trace.TraceInformation(ex.ToString());
            }
        });
    }

    private async Task SampleIdleMetricsAsync()
    {
        await Task.Delay(DefaultIdleSettleDelay).ConfigureAwait(false);

        var startSnapshot = CaptureProcessSnapshot();
        // A separate stopwatch measures the real window length, which can exceed the requested
        // delay, so the percentage is based on the time that actually passed.
        var sampleStopwatch = Stopwatch.StartNew();
        MarkCheckpoint("idle_cpu_sample_started");
        await Task.Delay(DefaultIdleSampleDuration).ConfigureAwait(false);

        var endSnapshot = CaptureProcessSnapshot();
        var idleCpuPercent = CalculateCpuUsagePercent(
            startSnapshot.TotalProcessorTime,
            endSnapshot.TotalProcessorTime,
            sampleStopwatch.Elapsed,
            _processorCount);

        string outputPath;
        lock (_sync)
        {
            _idleSnapshot = endSnapshot;
            _idleCpuPercent = idleCpuPercent;
            _checkpoints.Add(new StartupMeasurementCheckpoint
            {
                Name = "idle_cpu_sample_completed",
                ElapsedMilliseconds = _stopwatch.Elapsed.TotalMilliseconds,
                Details = $"windowMs={sampleStopwatch.Elapsed.TotalMilliseconds:F0}"
            });
        }

        // Called outside the lock above because WriteReport takes the same lock itself; Completed
        // is raised on the thread-pool thread.
        outputPath = WriteReport();
        Completed?.Invoke(this, new StartupMeasurementCompletedEventArgs(outputPath));
    }

    /// <summary>
    /// Writes the file at most once; any later call only resolves a path again and returns it
    /// without writing.
    /// </summary>
    private string WriteReport()
    {
        lock (_sync)
        {
            if (_reportWritten)
                return ResolveOutputPath();

            var outputPath = ResolveOutputPath();
            // Creates the target folder, including any missing parent folders, before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));

            // Values that were never captured are written as zero or null; a missing process
            // snapshot is a default struct, so its memory figures are reported as 0.
            var report = new StartupMeasurementReport
            {
                SchemaVersion = 1,
                MeasurementKind = "startup-baseline",
                AppVersion = _appVersion,
                Label = _label,
                CreatedUtc = DateTime.UtcNow,
                ProcessorCount = _processorCount,
                OutputPath = outputPath,
                Definitions = new StartupMeasurementDefinitions
                {
                    LaunchToFirstUsableFrame = "Elapsed from program_main_entered to first_usable_frame_presented.",
                    WorkingSetAndPrivateBytes = "Captured at first_usable_frame_presented and again when idle_cpu_sample_completed finishes.",
                    IdleCpu = $"Average process CPU percent over a {DefaultIdleSampleDuration.TotalSeconds:0}-second window that starts {DefaultIdleSettleDelay.TotalSeconds:0} seconds after first_usable_frame_presented."
                },
                Durations = new StartupMeasurementDurations
                {
                    LaunchToFirstUsableFrameMilliseconds = _launchToFirstUsableFrame?.TotalMilliseconds ?? 0,
                    IdleSettleDelayMilliseconds = DefaultIdleSettleDelay.TotalMilliseconds,
                    IdleSampleDurationMilliseconds = DefaultIdleSampleDuration.TotalMilliseconds
                },
                FirstUsableFrame = new StartupMeasurementFirstUsableFrame
                {
                    Display = _firstFrameDisplayName,
                    Screen = _firstFrameScreenName
                },
                Memory = new StartupMeasurementMemory
                {
                    FirstUsableFrame = StartupMeasurementMemorySnapshot.FromSnapshot(_firstFrameSnapshot),
                    IdleSampleCompleted = StartupMeasurementMemorySnapshot.FromSnapshot(_idleSnapshot)
                },
                IdleCpu = new StartupMeasurementIdleCpu
                {
                    AveragePercent = _idleCpuPercent ?? 0
                },
                Checkpoints = _checkpoints.ToArray()
            };

            // Indented JSON using the property names as declared; an existing file at the same
            // path is overwritten.
            var json = JsonSerializer.Serialize(report, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(outputPath, json);
            _reportWritten = true;
            return outputPath;
        }
    }

    private string ResolveOutputPath()
        => ResolveOutputPath(_explicitOutputPath, _dataFolder, _label, DateTime.UtcNow);

    /// <summary>
    /// Reads the argument after a flag only when it exists, is not blank and does not start with
    /// "--". On success it moves index forward so the main loop skips the value; otherwise index is
    /// left unchanged and null is returned.
    /// </summary>
    private static string TryReadValue(string[] args, ref int index)
    {
        if (args is null || index + 1 >= args.Length)
            return null;

        var next = args[index + 1];
        if (string.IsNullOrWhiteSpace(next) || next.StartsWith("--", StringComparison.Ordinal))
            return null;

        index++;
        return next;
    }

    /// <summary>
    /// Refresh ensures the figures are current rather than cached, and the Process object is
    /// disposed after its three values are read.
    /// </summary>
    private static StartupMeasurementProcessSnapshot CaptureProcessSnapshot()
    {
        using var process = Process.GetCurrentProcess();
        process.Refresh();
        return new StartupMeasurementProcessSnapshot(
            process.WorkingSet64,
            process.PrivateMemorySize64,
            process.TotalProcessorTime);
    }

    /// <summary>
    /// Explicit interface members forward to the internal members above, so the public interface
    /// exposes the session without making the class public.
    /// </summary>
    bool IStartupMeasurementSession.IsActive => IsActive;
    bool IStartupMeasurementSession.ShouldSkipInteractiveStartupUi => ShouldSkipInteractiveStartupUi;
    event EventHandler<StartupMeasurementCompletedEventArgs> IStartupMeasurementSession.Completed
    {
        add => Completed += value;
        remove => Completed -= value;
    }
    void IStartupMeasurementSession.SetDataFolder(string dataFolder) => SetDataFolder(dataFolder);
    void IStartupMeasurementSession.MarkCheckpoint(string name, string details) => MarkCheckpoint(name, details);
    void IStartupMeasurementSession.NotifyInitialScreensSwitched() => NotifyInitialScreensSwitched();
    void IStartupMeasurementSession.NotifyFirstUsableFrame(Display display) => NotifyFirstUsableFrame(display);
}

/// <summary>
/// Carries the path of the report that was written, or the path that was resolved again when the
/// report already existed.
/// </summary>
public sealed class StartupMeasurementCompletedEventArgs : EventArgs
{
    public StartupMeasurementCompletedEventArgs(string outputPath)
    {
        OutputPath = outputPath;
    }

    public string OutputPath { get; }
}

/// <summary>
/// Result of argument parsing; Label and OutputPath stay null when their flags are absent or have
/// no valid value.
/// </summary>
internal sealed class StartupMeasurementOptions
{
    public StartupMeasurementOptions(bool isEnabled, string label, string outputPath)
    {
        IsEnabled = isEnabled;
        Label = label;
        OutputPath = outputPath;
    }

    public bool IsEnabled { get; }
    public string Label { get; }
    public string OutputPath { get; }
}

/// <summary>
/// The object graph that is serialized to the report file; its property names become the JSON keys.
/// </summary>
internal sealed class StartupMeasurementReport
{
    public int SchemaVersion { get; set; }
    public string MeasurementKind { get; set; }
    public string AppVersion { get; set; }
    public string Label { get; set; }
    public DateTime CreatedUtc { get; set; }
    public int ProcessorCount { get; set; }
    public string OutputPath { get; set; }
    public StartupMeasurementDefinitions Definitions { get; set; }
    public StartupMeasurementDurations Durations { get; set; }
    public StartupMeasurementFirstUsableFrame FirstUsableFrame { get; set; }
    public StartupMeasurementMemory Memory { get; set; }
    public StartupMeasurementIdleCpu IdleCpu { get; set; }
    public StartupMeasurementCheckpoint[] Checkpoints { get; set; }
}

internal sealed class StartupMeasurementDefinitions
{
    public string LaunchToFirstUsableFrame { get; set; }
    public string WorkingSetAndPrivateBytes { get; set; }
    public string IdleCpu { get; set; }
}

internal sealed class StartupMeasurementDurations
{
    public double LaunchToFirstUsableFrameMilliseconds { get; set; }
    public double IdleSettleDelayMilliseconds { get; set; }
    public double IdleSampleDurationMilliseconds { get; set; }
}

internal sealed class StartupMeasurementFirstUsableFrame
{
    public string Display { get; set; }
    public string Screen { get; set; }
}

internal sealed class StartupMeasurementMemory
{
    public StartupMeasurementMemorySnapshot FirstUsableFrame { get; set; }
    public StartupMeasurementMemorySnapshot IdleSampleCompleted { get; set; }
}

internal sealed class StartupMeasurementMemorySnapshot
{
    public long WorkingSetBytes { get; set; }
    public long PrivateBytes { get; set; }

    /// <summary>
    /// Copies only the two memory figures; the processor time stays with the internal snapshot and
    /// is not written to the report.
    /// </summary>
    public static StartupMeasurementMemorySnapshot FromSnapshot(StartupMeasurementProcessSnapshot snapshot)
        => new()
        {
            WorkingSetBytes = snapshot.WorkingSetBytes,
            PrivateBytes = snapshot.PrivateBytes
        };
}

internal sealed class StartupMeasurementIdleCpu
{
    public double AveragePercent { get; set; }
}

internal sealed class StartupMeasurementCheckpoint
{
    public string Name { get; set; }
    public double ElapsedMilliseconds { get; set; }
    public string Details { get; set; }
}

/// <summary>
/// A value-type snapshot of one process reading; the idle CPU percentage is calculated from the
/// difference between two readings' TotalProcessorTime values.
/// </summary>
internal readonly struct StartupMeasurementProcessSnapshot
{
    public StartupMeasurementProcessSnapshot(long workingSetBytes, long privateBytes, TimeSpan totalProcessorTime)
    {
        WorkingSetBytes = workingSetBytes;
        PrivateBytes = privateBytes;
        TotalProcessorTime = totalProcessorTime;
    }

    public long WorkingSetBytes { get; }
    public long PrivateBytes { get; }
    public TimeSpan TotalProcessorTime { get; }
}
