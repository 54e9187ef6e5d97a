using System.Collections.Concurrent;
using System.Diagnostics;
using EliteG19s.BassShakerEffects;
using EliteG19s.Input;
using EliteG19s.Memories;
using EliteG19s.Options;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EliteG19s.BassShaker;

/// <summary>
/// Owns the bass shaker output (generator mixer, stereo balance and limiter on the chosen output
/// device) and is the context the effects play through. It holds the game effects, keeps the
/// telemetry-driven layers running while started, and runs the bass remapper and the weapon fire
/// buzz when their options are on.
/// </summary>
public sealed class BassShakerManager : IBassShakerContext, IDisposable
{
    private const int OutputLatencyMs = 50;
    private static readonly string[] FireBindingNames = { "PrimaryFire", "SecondaryFire", "BuggyPrimaryFireButton", "BuggySecondaryFireButton" };

    private readonly object sync = new();
    private readonly object routesLock = new();
    private readonly ScreenManager screenManager;
    private readonly ElitePreferenceReader preferenceReader;
    private readonly StatusManager statusManager;
    private readonly InputController inputController;
    private readonly MemoryManager memoryManager;
    private readonly BassShakerOptions fallbackOptions = new();
    private readonly Dictionary<string, WeaponFireBuzzContextRoutes> localRoutes = new();
    private readonly ConcurrentDictionary<ISampleProvider, string> generators = new();
    private readonly Dictionary<object, WeaponBuzzVoice> buzzVoices = new();

    private readonly DangerEffect danger;
    private readonly DockingEffect docking;
    private readonly LandingEffect landing;
    private readonly InterdictionEffect interdiction;
    private readonly OverheatingEffect overheating;
    private readonly FuelScoopingEffect fuelScooping;
    private readonly ShieldDownEffect shieldDown;
    private readonly ShieldDownEffect underAttack;
    private readonly MechanicalDeploymentEffect mechanicalDeployment;
    private readonly SignalDetectedEffect signalDetected;
    private readonly SOSMorseEffect sosMorse;
    private readonly DiscoveryScanEffect discoveryScan;
    private readonly BiologicalDiscoveryEffect biologicalDiscovery;
    private readonly SupercruiseEntryEffect supercruiseEntry;
    private readonly SupercruiseExitEffect supercruiseExit;
    private readonly FsdJumpEffect fsdJump;
    private readonly CountdownKickEffect countdownKick;
    private readonly GlideEffect glide;
    private readonly FsdChargingEffect fsdCharging;
    private readonly ShipAccelerationEffect shipAcceleration;
    private readonly SRVAccelerationEffect srvAcceleration;
    private readonly SupercruiseThrottleEffect supercruiseThrottle;
    private readonly BassRemappingEffect bassRemapping;

    private MixingSampleProvider mixer;
    private StereoBalanceSampleProvider balance;
    private IWavePlayer output;
    private string deviceId;
    private volatile bool isRunning;
    private WeaponFireInputMonitor weaponFireMonitor;
    private IDisposable deviceManagerLease;
    private CancellationTokenSource oneShotCancellation = new();
    private CancellationTokenSource previewCancellation;

    internal BassShakerManager(
        ScreenManager screenManager,
        Func<BassShakerTelemetrySnapshot> telemetrySnapshotProvider,
        ElitePreferenceReader preferenceReader,
        StatusManager statusManager,
        InputController inputController,
        MemoryManager memoryManager)
    {
        this.screenManager = screenManager;
        this.preferenceReader = preferenceReader;
        this.statusManager = statusManager;
        this.inputController = inputController;
        this.memoryManager = memoryManager;
        deviceId = Options.DeviceID;

        danger = new DangerEffect(this);
        docking = new DockingEffect(this);
        landing = new LandingEffect(this);
        interdiction = new InterdictionEffect(this);
        overheating = new OverheatingEffect(this);
        fuelScooping = new FuelScoopingEffect(this);
        shieldDown = new ShieldDownEffect(this);
        underAttack = new ShieldDownEffect(this);
        mechanicalDeployment = new MechanicalDeploymentEffect(this);
        signalDetected = new SignalDetectedEffect(this);
        sosMorse = new SOSMorseEffect(this);
        discoveryScan = new DiscoveryScanEffect(this);
        biologicalDiscovery = new BiologicalDiscoveryEffect(this);
        supercruiseEntry = new SupercruiseEntryEffect(this);
        supercruiseExit = new SupercruiseExitEffect(this);
        fsdJump = new FsdJumpEffect(this);
        countdownKick = new CountdownKickEffect(this);
        glide = new GlideEffect(this);
        fsdCharging = new FsdChargingEffect(this);
        shipAcceleration = new ShipAccelerationEffect(this, telemetrySnapshotProvider);
        srvAcceleration = new SRVAccelerationEffect(this, telemetrySnapshotProvider);
        supercruiseThrottle = new SupercruiseThrottleEffect(this, telemetrySnapshotProvider);
        bassRemapping = new BassRemappingEffect(this, () => screenManager?.FastFourierCollector, () => Options);
    }

    private BassShakerOptions Options => screenManager?.Options?.BassShaker ?? fallbackOptions;

    #region IBassShakerContext

    public WaveFormat ShakerFormat { get; private set; }

    public bool IsEnabled => isRunning;

    public float MaxGain => Options.MaxGain;

    public void AddMixerInput(ISampleProvider input) => mixer?.AddMixerInput(input);

    public void RemoveMixerInput(ISampleProvider input) => mixer?.RemoveMixerInput(input);

    public void RegisterGenerator(ISampleProvider provider, string name) => generators[provider] = name;

    public void UnregisterGenerator(ISampleProvider provider) => generators.TryRemove(provider, out _);

    /// <summary>The mixer pulls each generator's current settings, so there is nothing to refresh.</summary>
    public void MarkGeneratorUpdated(ISampleProvider provider) { }

    /// <summary>Limits a gain to the device maximum.</summary>
    public float CompensateGain(float gain) => Math.Max(0f, Math.Min(gain, MaxGain));

    public float GetFrequencyInRange(float position)
        => Options.LeftMinFrequency + (Options.LeftMaxFrequency - Options.LeftMinFrequency) * position;

    /// <summary>
    /// Mono output uses one band for both channels; stereo output maps the position into each
    /// channel's own band.
    /// </summary>
    public BassShakerFrequencyPair GetFrequenciesInRange(float position)
    {
        float left = GetFrequencyInRange(position);
        if ((ShakerFormat?.Channels ?? Options.Channels) < 2)
            return new BassShakerFrequencyPair(left, left);
        var o = Options;
        return new BassShakerFrequencyPair(left, o.RightMinFrequency + (o.RightMaxFrequency - o.RightMinFrequency) * position);
    }

    #endregion

    #region Output

    /// <summary>Takes effect at the next Start.</summary>
    public void SetDeviceById(string id) => deviceId = id;

    public void Start()
    {
        lock (sync)
        {
            if (isRunning)
                return;
            var o = Options;
            var format = WaveFormat.CreateIeeeFloatWaveFormat(o.SampleRate > 0 ? o.SampleRate : 20000, o.Channels == 2 ? 2 : 1);
            try
            {
                mixer = new MixingSampleProvider(format) { ReadFully = true };
                balance = new StereoBalanceSampleProvider(mixer, o.StereoBalance);
                output = CreateOutput(deviceId);
                output.Init(new SampleToWaveProvider(new BassShakerOutputLimiter(balance)));
                ShakerFormat = format;
                isRunning = true;
                output.Play();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Bass shaker output could not start: " + ex.Message);
                isRunning = false;
                ReleaseOutput();
                return;
            }
        }

        shipAcceleration.Start();
        srvAcceleration.Start();
        supercruiseThrottle.Start();
        if (Options.IsBassRemappingEnabled)
            bassRemapping.Start();
        if (Options.IsWeaponFireBuzzEnabled)
            StartWeaponFireMonitor();
    }

    public void Stop()
    {
        StopWeaponFireMonitor();
        StopAllEffects();
        shipAcceleration.Stop();
        srvAcceleration.Stop();
        supercruiseThrottle.Stop();
        bassRemapping.Stop();
        lock (sync)
        {
            isRunning = false;
            ReleaseOutput();
        }
    }

    public void Dispose() => Stop();

    public void SetStereoBalance(float value)
    {
        Options.StereoBalance = Math.Clamp(value, -1f, 1f);
        if (balance != null)
            balance.Balance = Options.StereoBalance;
    }

    private static IWavePlayer CreateOutput(string id)
    {
        using var enumerator = new MMDeviceEnumerator();
        MMDevice device = null;
        if (!string.IsNullOrEmpty(id))
        {
            try { device = enumerator.GetDevice(id); }
            catch (Exception ex) { Trace.TraceWarning($"Bass shaker device '{id}' not found, using the default output: {ex.Message}"); }
        }
        device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        return new WasapiOut(device, AudioClientShareMode.Shared, true, OutputLatencyMs);
    }

    private void ReleaseOutput()
    {
        try
        {
            output?.Stop();
            output?.Dispose();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Bass shaker output did not stop cleanly: " + ex.Message);
        }
        output = null;
        mixer?.RemoveAllMixerInputs();
        mixer = null;
        balance = null;
        ShakerFormat = null;
        generators.Clear();
    }

    #endregion

    #region Effects

    /// <summary>
    /// Stops the event effects, weapon buzzes and test tones. The telemetry layers and the bass
    /// remapper keep running; they fall silent on their own without input.
    /// </summary>
    public void StopAllEffects()
    {
        foreach (var effect in new BassShakerEffectBase[] { danger, docking, landing, interdiction, overheating, fuelScooping, shieldDown, underAttack,
            mechanicalDeployment, signalDetected, sosMorse, discoveryScan, biologicalDiscovery, supercruiseEntry, supercruiseExit, fsdJump,
            countdownKick, glide, fsdCharging })
        {
            effect.Stop();
        }
        StopWeaponFireEffectPreview();
        Interlocked.Exchange(ref oneShotCancellation, new CancellationTokenSource()).Cancel();
    }

    public void PlayDangerEffect() => danger.Play(MaxGain);
    public void StopDangerEffect() => danger.Stop();
    public bool IsDangerActive => danger.IsActive;

    public void PlayInterdictionEffect() => interdiction.Play(MaxGain);
    public void StopInterdictionEffect() => interdiction.Stop();
    public bool IsInterdictionActive => interdiction.IsActive;

    public void PlayOverheatingEffect() => overheating.Play();
    public void StopOverheatingEffect() => overheating.Stop();
    public bool IsOverheatingActive => overheating.IsActive;

    public void PlayFuelScoopingEffect() => fuelScooping.Play(MaxGain);
    public void StopFuelScoopingEffect() => fuelScooping.Stop();
    public bool IsFuelScoopingActive => fuelScooping.IsActive;

    public void StartGlideEffect() => glide.Play(MaxGain);
    public void StopGlideEffect() => glide.Stop();
    public bool IsGlideActive => glide.IsGlideActive;

    public void StartFSDChargingEffect() => fsdCharging.Play(MaxGain);
    public void StopFSDChargingEffect() => fsdCharging.Stop();
    public bool IsFsdChargingActive => fsdCharging.IsActive;

    public void PlayDockingEffect() => docking.Play(MaxGain);
    public void PlayLandingEffect(double gravity) => landing.Play(MaxGain, gravity);
    public void PlayShieldDownEffect() => shieldDown.Play(MaxGain);
    /// <summary>A hit: the shield impact at a lower level, on its own generator.</summary>
    public void PlayUnderAttackEffect() => underAttack.Play(MaxGain * 0.7f);
    public void PlayMechanicalDeploymentEffect() => mechanicalDeployment.Play(MaxGain);
    public void PlaySignalDetectedEffect() => signalDetected.Play(MaxGain);
    public void PlaySOSMorseEffect(int repeatCount = 3, int unitMs = 250) => sosMorse.Play(MaxGain, repeatCount, unitMs);
    public void PlayDiscoveryScanEffect() => discoveryScan.Play(MaxGain);
    public void PlayBiologicalDiscoveryEffect(int genusCount = 1) => biologicalDiscovery.Play(MaxGain, genusCount);
    public void PlaySupercruiseEntryEffect() => supercruiseEntry.Play(MaxGain);
    public void PlaySupercruiseExitEffect() => supercruiseExit.Play(MaxGain);
    public void PlayFSDJumpKick() => fsdJump.Play(MaxGain);
    public void PlayCountdownKick() => countdownKick.Play(MaxGain);

    /// <summary>A steady tone (clamped to 20..200 Hz) on both channels for the given time.</summary>
    public void PlayTestTone(double frequency, float gain, int durationMs)
    {
        var format = ShakerFormat;
        if (!isRunning || format == null)
            return;
        var o = Options;
        float level = CompensateGain(gain);
        var tone = new BassShakerTestPreview(format, BassShakerTestPreviewPattern.FrequencyTone, BassShakerTestPreviewTarget.Both,
            () => new BassShakerTestPreviewSettings(level, o.BassRemapRumbleMultiplier, 1f, 1f,
                new BassShakerFrequencyPair(o.LeftMinFrequency, o.RightMinFrequency), new BassShakerFrequencyPair(o.LeftMaxFrequency, o.RightMaxFrequency)));
        tone.SetFrequencies((float)frequency, (float)frequency);
        PlayFor(tone, "testTone", durationMs, oneShotCancellation.Token);
    }

    private void PlayFor(ISampleProvider generator, string name, int durationMs, CancellationToken token)
    {
        AddMixerInput(generator);
        RegisterGenerator(generator, name);
        Task.Run(async () =>
        {
            try { await Task.Delay(Math.Max(0, durationMs), token); }
            catch (OperationCanceledException) { }
            finally
            {
                RemoveMixerInput(generator);
                UnregisterGenerator(generator);
            }
        });
    }

    #endregion

    #region Bass remapping

    public bool IsBassRemappingEnabled => bassRemapping.IsActive;

    public void SetBassRemappingEnabled(bool enabled)
    {
        Options.IsBassRemappingEnabled = enabled;
        if (enabled && isRunning)
            bassRemapping.Start();
        else
            bassRemapping.Stop();
    }

    #endregion

    #region Weapon fire buzz

    public void SetWeaponFireBuzzEnabled(bool enabled)
    {
        Options.IsWeaponFireBuzzEnabled = enabled;
        if (enabled && isRunning)
            StartWeaponFireMonitor();
        else
            StopWeaponFireMonitor();
    }

    public WeaponFireBuzzContextInfo GetCurrentWeaponFireBuzzContextInfo() => BassShakerWeaponBuzzContextResolver.Resolve(statusManager);

    public Dictionary<int, WeaponFireBuzzFiregroupRoute> GetWeaponFireBuzzRoutesSnapshot(string key)
    {
        lock (routesLock)
            return GetRoutes(key, false)?.CreateSnapshot() ?? new Dictionary<int, WeaponFireBuzzFiregroupRoute>();
    }

    public WeaponFireBuzzCategory GetWeaponFireBuzzCategory(string key, int firegroup, WeaponFireTrigger trigger)
    {
        lock (routesLock)
            return GetRoutes(key, false)?.ResolveCategory(firegroup, trigger) ?? WeaponFireBuzzCategory.Generic;
    }

    public void SetWeaponFireBuzzCategory(string key, int firegroup, WeaponFireTrigger trigger, WeaponFireBuzzCategory category)
        => EditRoute(key, firegroup, route => route.SetCategory(trigger, category));

    public WeaponFireBuzzSize GetWeaponFireBuzzSize(string key, int firegroup, WeaponFireTrigger trigger)
    {
        lock (routesLock)
            return GetRoutes(key, false)?.ResolveSize(firegroup, trigger) ?? WeaponFireBuzzSize.Large;
    }

    public void SetWeaponFireBuzzSize(string key, int firegroup, WeaponFireTrigger trigger, WeaponFireBuzzSize size)
        => EditRoute(key, firegroup, route => route.SetSize(trigger, size));

    public void ResetWeaponFireBuzzContext(string key)
    {
        lock (routesLock)
            RoutesStore.Remove(key ?? string.Empty);
        memoryManager?.Save();
    }

    public void ResetWeaponFireBuzzFiregroup(string key, int firegroup)
    {
        lock (routesLock)
            GetRoutes(key, false)?.Firegroups?.Remove(firegroup);
        memoryManager?.Save();
    }

    /// <summary>Gives firegroups 0 to highestFiregroup the route of the given firegroup.</summary>
    public void CopyWeaponFireBuzzFiregroupToAll(string key, int firegroup, int highestFiregroup)
    {
        lock (routesLock)
        {
            var routes = GetRoutes(key, true);
            var source = routes.GetFiregroupRoute(firegroup)?.Clone() ?? new WeaponFireBuzzFiregroupRoute();
            for (int target = 0; target <= highestFiregroup; target++)
            {
                routes.Firegroups[target] = source.Clone();
                routes.RemoveFiregroupRouteIfDefault(target);
            }
        }
        memoryManager?.Save();
    }

    /// <summary>Simulates holding the trigger for 1.5 s with the given preset.</summary>
    public void PreviewWeaponFireEffect(WeaponFireBuzzPreset preset)
    {
        StopWeaponFireEffectPreview();
        if (!isRunning || preset == null)
            return;
        var cts = previewCancellation = new CancellationTokenSource();
        Task.Run(async () =>
        {
            try
            {
                for (var until = DateTime.UtcNow.AddSeconds(1.5); DateTime.UtcNow < until && !cts.IsCancellationRequested;)
                {
                    PlayWeaponBuzz("preview", preset, cts.Token);
                    await Task.Delay(125, cts.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    public void StopWeaponFireEffectPreview() => Interlocked.Exchange(ref previewCancellation, null)?.Cancel();

    private Dictionary<string, WeaponFireBuzzContextRoutes> RoutesStore => memoryManager?.Memory?.WeaponFireBuzzRoutes ?? localRoutes;

    private WeaponFireBuzzContextRoutes GetRoutes(string key, bool create)
    {
        var store = RoutesStore;
        key ??= string.Empty;
        if (!store.TryGetValue(key, out var routes) && create)
            store[key] = routes = new WeaponFireBuzzContextRoutes();
        return routes;
    }

    private void EditRoute(string key, int firegroup, Action<WeaponFireBuzzFiregroupRoute> edit)
    {
        if (firegroup < 0)
            return;
        lock (routesLock)
        {
            var routes = GetRoutes(key, true);
            edit(routes.GetOrCreateFiregroupRoute(firegroup));
            routes.RemoveFiregroupRouteIfDefault(firegroup);
        }
        memoryManager?.Save();
    }

    private IEnumerable<Binding> FireBindings()
        => preferenceReader?.Bindings?.Values.Where(b => FireBindingNames.Contains(b.Name)).ToList() ?? Enumerable.Empty<Binding>();

    private void StartWeaponFireMonitor()
    {
        lock (sync)
        {
            if (weaponFireMonitor != null || inputController == null)
                return;
            var bindings = FireBindings().ToList();
            deviceManagerLease = inputController.AcquireDeviceManagerLease(
                bindings.Any(b => b.BoundDeviceType == DeviceType.DirectInput),
                bindings.Any(b => b.BoundDeviceType == DeviceType.XInput));
            weaponFireMonitor = new WeaponFireInputMonitor(
                inputController.GetDeviceManagers(),
                FireBindings,
                () => statusManager != null && (statusManager.IsHardpointsDeployed || statusManager.IsInSrv),
                OnWeaponFire);
            weaponFireMonitor.Start();
        }
    }

    private void StopWeaponFireMonitor()
    {
        lock (sync)
        {
            weaponFireMonitor?.Dispose();
            weaponFireMonitor = null;
            deviceManagerLease?.Dispose();
            deviceManagerLease = null;
        }
    }

    private void OnWeaponFire(WeaponFireTrigger trigger)
    {
        var context = GetCurrentWeaponFireBuzzContextInfo();
        int firegroup = statusManager?.CurrentFiregroup ?? -1;
        WeaponFireBuzzCategory category;
        WeaponFireBuzzSize size;
        lock (routesLock)
        {
            var routes = context == null ? null : GetRoutes(context.Key, false);
            category = routes?.ResolveCategory(firegroup, trigger) ?? WeaponFireBuzzCategory.Generic;
            size = routes?.ResolveSize(firegroup, trigger) ?? WeaponFireBuzzSize.Large;
        }
        if (category == WeaponFireBuzzCategory.Off)
            return;
        var preset = Options.WeaponFireBuzzPresets?.GetPreset(category)?.CreateScaledClone(WeaponFireBuzzSizeInfo.GetGainMultiplier(size));
        PlayWeaponBuzz(trigger, preset, oneShotCancellation.Token);
    }

    /// <summary>
    /// One buzz per slot (trigger or preview). A pulse is not restarted within its minimum
    /// retrigger interval; a sustained buzz that is still sounding only has its hold extended.
    /// </summary>
    private void PlayWeaponBuzz(object slot, WeaponFireBuzzPreset preset, CancellationToken token)
    {
        if (!isRunning || preset == null)
            return;
        var now = DateTime.UtcNow;
        lock (buzzVoices)
        {
            if (buzzVoices.TryGetValue(slot, out var voice))
            {
                if (preset.PlaybackMode == WeaponFireBuzzPlaybackMode.Sustain && voice.Task is { IsCompleted: false })
                {
                    voice.HoldUntilUtc = now.AddMilliseconds(preset.SustainHoldMs);
                    return;
                }
                if ((now - voice.StartedUtc).TotalMilliseconds < preset.MinimumRetriggerIntervalMs)
                    return;
            }
            voice = new WeaponBuzzVoice { StartedUtc = now, HoldUntilUtc = now.AddMilliseconds(preset.SustainHoldMs) };
            voice.Task = Task.Run(() => RunWeaponBuzzAsync(voice, preset, token));
            buzzVoices[slot] = voice;
        }
    }

    private async Task RunWeaponBuzzAsync(WeaponBuzzVoice voice, WeaponFireBuzzPreset preset, CancellationToken token)
    {
        var format = ShakerFormat;
        if (format == null)
            return;
        var generator = new BassShakerOscillator(format.SampleRate, format.Channels) { Type = preset.WaveType };
        var frequencies = GetFrequenciesInRange(preset.FrequencyPosition);
        generator.SetFrequencies(frequencies.Left, frequencies.Right);
        float gain = CompensateGain(MaxGain * preset.GainScale);
        AddMixerInput(generator);
        RegisterGenerator(generator, "weaponFireBuzz");
        try
        {
            if (preset.PlaybackMode == WeaponFireBuzzPlaybackMode.Sustain)
            {
                generator.SetGain(gain);
                while (DateTime.UtcNow < voice.HoldUntilUtc)
                    await Task.Delay(20, token);
                generator.RampGain(0f, preset.ReleaseDurationMs / 1000.0);
                await Task.Delay(preset.ReleaseDurationMs + 20, token);
            }
            else
            {
                // Decays with the envelope time constant and closes to silence at the end.
                double duration = Math.Max(1, preset.DurationMs) / 1000.0;
                double envelope = Math.Max(0.01, preset.EnvelopeSeconds);
                generator.PlayGainEnvelope(duration, p => gain * Math.Exp(-p * duration / envelope) * (1 - p));
                await Task.Delay(preset.DurationMs + 20, token);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            generator.SetGain(0f);
            RemoveMixerInput(generator);
            UnregisterGenerator(generator);
        }
    }

    private sealed class WeaponBuzzVoice
    {
        public DateTime StartedUtc;
        public DateTime HoldUntilUtc;
        public Task Task;
    }

    #endregion

    /// <summary>The telemetry state the ship, SRV and supercruise layers read every update.</summary>
    public static BassShakerTelemetrySnapshot CreateTelemetrySnapshot(StatusManager status, EliteG19sOptions options)
    {
        var vehicle = status == null ? BassShakerTelemetryVehicleClass.Unknown
            : status.IsInSrv ? BassShakerTelemetryVehicleClass.Srv
            : status.IsInFighter ? BassShakerTelemetryVehicleClass.ShipLaunchedFighter
            : status.IsInMainShip ? BassShakerTelemetryVehicleClass.MainShip
            : BassShakerTelemetryVehicleClass.Unknown;
        var bassShaker = options?.BassShaker;
        return new BassShakerTelemetrySnapshot
        {
            IsTelemetryEnabled = status?.IsMotionTelemetryEnabled == true,
            IsTelemetryRunning = status?.IsMotionTelemetryRunning == true,
            IsInSuperCruise = status?.IsInSuperCruise == true,
            IsInWitchspace = status?.IsInWitchspace == true,
            SuppressShipTelemetryEffects = status != null && (status.IsInSuperCruise || status.IsInWitchspace),
            VehicleClass = vehicle,
            TelemetryGainMultiplier = bassShaker?.GetTelemetryProfile(vehicle).GainMultiplier ?? 1f,
            SrvSurgeSensitivityMultiplier = bassShaker?.SrvSurgeSensitivity ?? 1f,
            IsSrv = status?.IsInSrv == true,
            MotionData = status?.CurrentMotionData,
        };
    }
}
