using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AudioStreamer;
using EdgeTTS;
using EDDBInfo.Models.Spansh;
using EliteG19s.Orreries;
using EliteG19s.Utilities;
using EliteJournalReader;

namespace SpaceTrafficControl;

// The public face: settings, volumes, listening, events and the speech queues for ship AI, NPC
// and CMDR chatter.
public partial class TrafficManager
{
    private const float VolumeStep = 0.05f;

    private readonly ISuperCruiseChecker _statusManager;
    private readonly IOrreryProvider _orreryProvider;
    internal readonly TTSManager _ttsManager;
    private readonly AudioDeviceManager _audioDeviceManager;
    private EventHandler<AudioDeviceNumberChangedEventArgs> _audioDeviceNumberChangedHandler;

    private readonly ConcurrentQueue<SpeechRequest> _speechQueue = new();
    private readonly ConcurrentQueue<SpeechRequest> _starSystemSpeechQueue = new();
    private readonly ConcurrentQueue<SpeechRequest> _pausedRequests = new();
    private SemaphoreSlim _speechQueueSignal = new(0);
    private SemaphoreSlim _starSystemSpeechQueueSignal = new(0);
    private Task _speechQueueProcessor;
    private Task _starSystemSpeechProcessor;
    // One transmission at a time on the radio, whichever queue or flight it comes from.
    private readonly SemaphoreSlim _radio = new(1, 1);
    private readonly ConditionalWeakTable<SpeechRequest, TaskCompletionSource<SpeechDeliveryResult>> _requestCompletions = new();

    private readonly ConcurrentDictionary<string, Actor> _npcActors = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Actor> _npcPersistentActors = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Actor> _cmdrActors = new(StringComparer.OrdinalIgnoreCase);

    private CancellationTokenSource _cancellationTokenSource = new();
    private Task _mainTask;
    private volatile bool _isRunning;
    private readonly object languageLock = new();
    private CultureInfo language = CultureInfo.GetCultureInfo("en");
    private DateTime lastJokeTime = DateTime.UtcNow;
    private readonly Random jokeRandom = new();
    private bool isListening;
    private long speechEnqueuedCount;
    private long speechCanceledCount;
    private long speechDroppedCount;

    public TrafficManager(
        ISuperCruiseChecker statusManager,
        IOrreryProvider orreryProvider,
        SpaceTrafficControlOptions options,
        TTSManager ttsManager,
        AudioDeviceManager audioDeviceManager)
    {
        _statusManager = statusManager;
        _orreryProvider = orreryProvider;
        Options = options ?? new SpaceTrafficControlOptions();
        _ttsManager = ttsManager;
        _audioDeviceManager = audioDeviceManager;
        isListening = Options.EnableOnStart;
        NewSystemStartDelay = (int)Options.StartDelay;
        if (_audioDeviceManager != null)
        {
            _audioDeviceNumberChangedHandler = AudioDeviceManager_OnDeviceNumberChanged;
            _audioDeviceManager.OnDeviceNumberChanged += _audioDeviceNumberChangedHandler;
        }

        _mikeBroker = new FlightMikeBroker();
        _routeAuthorityLane = new RouteAuthorityLane(new TrafficManagerRouteAuthorityCommandExecutor(this));
        _routeHeartbeat = new RouteHeartbeat(new StopwatchRouteHeartbeatClock(), OnRouteHeartbeatAsync);
        Actors[ScriptActors.ShipComputer] = CreateShipActor();
    }

    public event EventHandler<SpeechEventArgs> OnSpeechStart;
    public event EventHandler<SpeechEventArgs> OnSpeechEnd;
    public event EventHandler<VolumeEventArgs> OnVolumeChanged;
    public event EventHandler<VolumeEventArgs> OnNPCVolumeChanged;
    public event EventHandler<VolumeEventArgs> OnCMDRVolumeChanged;
    public event EventHandler<VolumeEventArgs> OnShipComputerVolumeChanged;
    public event EventHandler<SystemUpdatedEventArgs> OnSystemUpdated;
    public event EventHandler<SettingsUpdatedEventArgs> OnSettingsUpdated;
    public event EventHandler<FlightVisualizationChangedEventArgs> OnFlightVisualizationChanged;

    public SpaceTrafficControlOptions Options { get; }

    /// <summary>Speaking actors by script role; the ship computer is always present.</summary>
    public Dictionary<ScriptActors, Actor> Actors { get; } = new();

    public string CommanderName { get; set; }
    public string ShipIdentifier { get; private set; }
    public string ShipName { get; private set; }
    public string ShipManufacturer { get; private set; }

    /// <summary>Delay in milliseconds before traffic starts in a newly entered system.</summary>
    public int NewSystemStartDelay { get; set; }

    public CultureInfo Language
    {
        get { lock (languageLock) return language; }
        set
        {
            lock (languageLock)
            {
                if (value == null || Equals(value, language))
                    return;
                language = value;
            }

            // Scripts and placeholders are per language; the traffic of the old language ends.
            localizedScripts.Clear();
            placeholderCatalogs.Clear();
            flavorCatalogs.Clear();
            ClearOrdinaryTrafficState();
            RaiseSettingsUpdated();
        }
    }

    public bool IsListening => isListening;

    public bool IsSpeaking => CurrentTalker != null;

    public Actor CurrentTalker { get; private set; }

    public float Volume
    {
        get => Options.Volume;
        set { Options.Volume = Clamp(value); OnVolumeChanged?.Invoke(this, new VolumeEventArgs(Options.Volume)); }
    }

    public float NPCVolume
    {
        get => Options.NPCVolume;
        set { Options.NPCVolume = Clamp(value); OnNPCVolumeChanged?.Invoke(this, new VolumeEventArgs(Options.NPCVolume)); }
    }

    public float CMDRVolume
    {
        get => Options.CMDRVolume;
        set { Options.CMDRVolume = Clamp(value); OnCMDRVolumeChanged?.Invoke(this, new VolumeEventArgs(Options.CMDRVolume)); }
    }

    public float ShipComputerVolume => Options.ShipAI.SpeechVolume;

    public void VolumeUp() => ChangeVolume(VolumeStep);
    public void VolumeDown() => ChangeVolume(-VolumeStep);
    public void NPCVolumeUp() => ChangeNPCVolume(VolumeStep);
    public void NPCVolumeDown() => ChangeNPCVolume(-VolumeStep);
    public void CMDRVolumeUp() => ChangeCMDRVolume(VolumeStep);
    public void CMDRVolumeDown() => ChangeCMDRVolume(-VolumeStep);
    public void ShipAIVolumeUp() => ChangeShipAIVolume(VolumeStep);
    public void ShipAIVolumeDown() => ChangeShipAIVolume(-VolumeStep);
    public void ChangeVolume(float delta) => Volume += delta;
    public void ChangeNPCVolume(float delta) => NPCVolume += delta;
    public void ChangeCMDRVolume(float delta) => CMDRVolume += delta;
    public void ChangeShipAIVolume(float delta) => SetShipComputerVolume(ShipComputerVolume + delta);

    /// <summary>Sets the ship AI volume and keeps it in the options.</summary>
    public void SetShipComputerVolume(float volume)
    {
        Options.ShipAI.SpeechVolume = Clamp(volume);
        OnShipComputerVolumeChanged?.Invoke(this, new VolumeEventArgs(Options.ShipAI.SpeechVolume));
    }

    public void SetShipAIEnabled(bool isEnabled)
    {
        Options.ShipAI.Enabled = isEnabled;
        RaiseSettingsUpdated();
    }

    public void SetListening(bool listening)
    {
        if (isListening == listening)
            return;
        isListening = listening;
        if (!listening)
        {
            ClearTrafficStateIfPresent().FireAndForget();
            StopTalking(SpeechType.Traffic).FireAndForget();
        }
        else
        {
            RefreshCurrentSystemTraffic();
        }

        RaiseSettingsUpdated();
    }

    public void ToggleListening() => SetListening(!isListening);

    public void ToggleOnlyListenInSuperCruise(bool onlyInSuperCruise)
    {
        Options.OnlyInSuperCruise = onlyInSuperCruise;
        RaiseSettingsUpdated();
    }

    /// <summary>
    /// Tells the traffic manager the commander's ship (journal symbol, name, ident); the maker of
    /// the ship comes from the symbol.
    /// </summary>
    public void UpdateShipId(string ship, string shipName, string shipIdent)
    {
        ShipName = shipName;
        ShipIdentifier = shipIdent;
        ShipManufacturer = ship != null && shipManufacturers.TryGetValue(ship.ToLowerInvariant(), out var maker) ? maker : null;
    }

    /// <summary>The voices offered for the traffic language.</summary>
    public IReadOnlyList<AzureVoice> GetSelectableVoices(IEnumerable<AzureVoice> voices)
    {
        return VoiceCatalog.GetSelectableVoices(voices, Language, Options.PreferredVoiceLocales);
    }

    /// <summary>Speaks a sample in the given voice through the traffic radio.</summary>
    public Task TestVoice(string sample, AzureVoice voice)
    {
        var actor = new Actor(this, SpeechType.Traffic, voice?.FriendlyName ?? "Test", voice?.ShortName ?? Options.DefaultVoiceName, voice?.Locale ?? Language);
        return Enqueue(_starSystemSpeechQueue, _starSystemSpeechQueueSignal, new SpeechRequest
        {
            Actor = actor,
            Text = sample,
            Volume = Volume,
            IsUseSoundEffects = Options.UseSoundEffects,
        });
    }

    /// <summary>The ship AI says a message (resolved from the placeholder texts).</summary>
    public Task AddShipChatter(SpeechMessage message, CancellationToken cancellationToken)
    {
        if (message == null || !Options.ShipAI.Enabled)
            return Task.CompletedTask;
        if (!Actors.TryGetValue(ScriptActors.ShipComputer, out Actor shipActor))
            Actors[ScriptActors.ShipComputer] = shipActor = CreateShipActor();
        shipActor.VoiceName = Options.ShipAI.VoiceName;
        shipActor.BaseRate = Options.ShipAI.SpeechRate;
        shipActor.BasePitch = Options.ShipAI.SpeechPitch;
        return Enqueue(_starSystemSpeechQueue, _starSystemSpeechQueueSignal, new SpeechRequest
        {
            Actor = shipActor,
            Message = message,
            Volume = Options.ShipAI.SpeechVolume,
            IsUseSoundEffects = false,
            IsUseCache = true,
            CancellationToken = cancellationToken,
        });
    }

    /// <summary>
    /// A station or NPC message from the game's comms; station messages get the station's own
    /// voice (manual, pinned or seeded per station).
    /// </summary>
    public async Task AddNPCChatter(
        string fromLocalised,
        string messageLocalised,
        string from,
        string message,
        string allegiance,
        CultureInfo language,
        bool isAdditionalInterference,
        DateTime timestamp,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        StationVoiceContext stationContext = null)
    {
        if (!Options.NPCVoicesEnabled || string.IsNullOrWhiteSpace(messageLocalised ?? message))
            return;

        string key = stationContext?.StationKey ?? from ?? fromLocalised;
        Actor actor = key != null && _npcPersistentActors.TryGetValue(key, out var known) ? known : null;
        if (actor == null)
        {
            var random = new Random(GenerateDeterministicSeed(key ?? string.Empty));
            actor = await RandomActor.Create(this, SpeechType.NPC, fromLocalised ?? from, random, language ?? Language, allegiance, Options.VoiceOptions).ConfigureAwait(false);
            if (stationContext != null)
            {
                StationVoiceResolution resolution = await StationVoiceResolver.ResolveAsync(this, stationContext, VoiceGender.None).ConfigureAwait(false);
                if (resolution.PreferredVoiceShortName != null)
                    actor.VoiceName = resolution.PreferredVoiceShortName;
                IReadOnlyList<AzureVoice> voices = await Actor.GetSortedVoicesAsync(_ttsManager, this, VoiceGender.None).ConfigureAwait(false);
                resolution.PersistResolvedVoice(Options, voices.FirstOrDefault(v => v.ShortName == actor.VoiceName));
            }

            if (key != null)
                actor = (stationContext != null ? _npcPersistentActors : _npcActors).GetOrAdd(key, actor);
        }

        await Enqueue(_speechQueue, _speechQueueSignal, new SpeechRequest
        {
            Actor = actor,
            Text = messageLocalised ?? message,
            Volume = NPCVolume,
            IsAdditionalInterference = isAdditionalInterference,
            IsUseSoundEffects = Options.UseSoundEffects,
            Timestamp = timestamp == default ? DateTime.UtcNow : timestamp.ToUniversalTime(),
            TimeOut = timeout <= TimeSpan.Zero ? TimeSpan.MaxValue : timeout,
            CancellationToken = cancellationToken,
        }).ConfigureAwait(false);
    }

    /// <summary>A commander's chat message, read in that commander's own (persistent) voice.</summary>
    public async Task AddCMDRChatter(string commanderName, string message, TextChannel channel, CultureInfo language, bool isAdditionalInterference)
    {
        if (!Options.CMDRVoicesEnabled || string.IsNullOrWhiteSpace(message))
            return;
        string name = string.IsNullOrWhiteSpace(commanderName) ? channel.ToString() : commanderName.Trim();
        if (!_cmdrActors.TryGetValue(name, out Actor actor))
        {
            actor = await RandomActor.Create(this, SpeechType.CMDR, name, new Random(GenerateDeterministicSeed(name)), language ?? Language, null, Options.VoiceOptions).ConfigureAwait(false);
            if (Options.CMDRVoiceOverrides != null && Options.CMDRVoiceOverrides.TryGetValue(name, out var voiceName) && !string.IsNullOrWhiteSpace(voiceName))
                actor.VoiceName = voiceName;
            actor = _cmdrActors.GetOrAdd(name, actor);
        }

        await Enqueue(_speechQueue, _speechQueueSignal, new SpeechRequest
        {
            Actor = actor,
            Text = message,
            Volume = CMDRVolume,
            IsAdditionalInterference = isAdditionalInterference,
            IsUseSoundEffects = Options.UseSoundEffects,
        }).ConfigureAwait(false);
    }

    /// <summary>Ends what is being said and drops what waits in the queues.</summary>
    public Task StopTalking() => StopTalking(null);

    private Task StopTalking(SpeechType? type)
    {
        foreach (var queue in new[] { _speechQueue, _starSystemSpeechQueue, _pausedRequests })
        {
            int count = queue.Count;
            for (int i = 0; i < count && queue.TryDequeue(out var request); i++)
            {
                if (type == null || request.Actor?.Type == type)
                    Complete(request, SpeechDeliveryOutcome.Cancelled, "stopped");
                else
                    queue.Enqueue(request);
            }
        }

        Actor talker = CurrentTalker;
        if (talker != null && (type == null || talker.Type == type))
            talker.StopTalking();
        return Task.CompletedTask;
    }

    /// <summary>Lets speech held back during a jump go on (all of it, or one kind).</summary>
    public void ResumeSpeech() => ResumeSpeech(null);

    public void ResumeSpeech(SpeechType? type)
    {
        int count = _pausedRequests.Count;
        for (int i = 0; i < count && _pausedRequests.TryDequeue(out var request); i++)
        {
            if (type == null || type == SpeechType.Arrival || request.Actor?.Type == type)
            {
                bool ship = request.Actor?.Type == SpeechType.Ship;
                (ship ? _starSystemSpeechQueue : _speechQueue).Enqueue(request);
                (ship ? _starSystemSpeechQueueSignal : _speechQueueSignal).Release();
            }
            else
            {
                _pausedRequests.Enqueue(request);
            }
        }
    }

    public SpeechQueueDiagnostics GetSpeechQueueDiagnostics() => new(
        _speechQueue.Count + _starSystemSpeechQueue.Count,
        _pausedRequests.Count,
        Interlocked.Read(ref speechEnqueuedCount),
        Interlocked.Read(ref speechCanceledCount),
        Interlocked.Read(ref speechDroppedCount));

    public void Start()
    {
        if (_isRunning || disposedValue)
            return;
        if (_cancellationTokenSource.IsCancellationRequested)
            _cancellationTokenSource = new CancellationTokenSource();
        CancellationToken token = _cancellationTokenSource.Token;
        _isRunning = true;
        Interlocked.Exchange(ref recurringCreationAdmissionSuspended, 0);
        _speechQueueProcessor = Task.Run(() => ProcessSpeechQueueAsync(_speechQueue, _speechQueueSignal, token));
        _starSystemSpeechProcessor = Task.Run(() => ProcessSpeechQueueAsync(_starSystemSpeechQueue, _starSystemSpeechQueueSignal, token));
        _mikeDispatcherTask = Task.Run(() => DispatchMikeAsync(token));
        _routeHeartbeat.Start();
        _mainTask = Task.Run(() => RunMainLoopAsync(token));
    }

    public void Stop()
    {
        StopCore();
    }

    private void StopCore()
    {
        if (!_isRunning)
            return;
        _isRunning = false;
        Interlocked.Exchange(ref recurringCreationAdmissionSuspended, 1);
        _routeHeartbeat.Stop();
        StopTalking().FireAndForget();
        try
        {
            _cancellationTokenSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private Actor CreateShipActor()
    {
        return new Actor(this, SpeechType.Ship, "Ship", Options.ShipAI.VoiceName, Language)
        {
            BaseRate = Options.ShipAI.SpeechRate,
            BasePitch = Options.ShipAI.SpeechPitch,
        };
    }

    private void RaiseSettingsUpdated() => OnSettingsUpdated?.Invoke(this, new SettingsUpdatedEventArgs(Options));

    private static float Clamp(float volume) => float.IsNaN(volume) ? 0f : Math.Max(0f, Math.Min(1f, volume));

    private Task Enqueue(ConcurrentQueue<SpeechRequest> queue, SemaphoreSlim signal, SpeechRequest request)
    {
        var completion = new TaskCompletionSource<SpeechDeliveryResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requestCompletions.Add(request, completion);
        request.DiagnosticEnqueuedAtTicks = Stopwatch.GetTimestamp();
        Interlocked.Increment(ref speechEnqueuedCount);
        queue.Enqueue(request);
        try
        {
            signal.Release();
        }
        catch (ObjectDisposedException)
        {
            Complete(request, SpeechDeliveryOutcome.RejectedBeforeStart, "disposed");
        }

        return completion.Task;
    }

    private void Complete(SpeechRequest request, SpeechDeliveryOutcome outcome, string detail)
    {
        if (outcome == SpeechDeliveryOutcome.Cancelled)
            Interlocked.Increment(ref speechCanceledCount);
        else if (outcome == SpeechDeliveryOutcome.RejectedBeforeStart)
            Interlocked.Increment(ref speechDroppedCount);
        request.DiagnosticDeliveryOutcome = outcome;
        request.DiagnosticOutcome = detail;
        if (_requestCompletions.TryGetValue(request, out var completion))
            completion.TrySetResult(SpeechDeliveryResult.FromRequest(request, outcome, detail));
    }

    /// <summary>
    /// Speaks the queued requests one by one. Traffic, NPC and CMDR speech waits while the ship
    /// is in witchspace (ResumeSpeech brings it back); requests past their time-out are dropped.
    /// </summary>
    private async Task ProcessSpeechQueueAsync(ConcurrentQueue<SpeechRequest> queue, SemaphoreSlim signal, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await signal.WaitAsync(token).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested || signal.CurrentCount < 0)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (!queue.TryDequeue(out SpeechRequest request))
                continue;
            try
            {
                await SpeakRequestAsync(request, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Complete(request, SpeechDeliveryOutcome.Cancelled, "cancelled");
            }
            catch (Exception error)
            {
                Trace.TraceWarning("TrafficManager: speech failed: " + error.Message);
                Trace.TraceInformation(error.ToString());
                Complete(request, SpeechDeliveryOutcome.FailedBeforeCompletion, error.Message);
            }
        }
    }

    private async Task SpeakRequestAsync(SpeechRequest request, CancellationToken token)
    {
        if (request.CancellationToken.IsCancellationRequested || request.Actor == null || request.Actor.IsDisposed)
        {
            Complete(request, SpeechDeliveryOutcome.Cancelled, "cancelled-before-start");
            return;
        }

        if (request.TimeOut != TimeSpan.MaxValue && DateTime.UtcNow - request.Timestamp > request.TimeOut)
        {
            Complete(request, SpeechDeliveryOutcome.RejectedBeforeStart, "timed-out");
            return;
        }

        if (request.Actor.Type != SpeechType.Ship && _statusManager?.IsInWitchspace == true)
        {
            _pausedRequests.Enqueue(request);
            return;
        }

        CultureInfo speechLanguage = request.Actor.Language ?? Language;
        foreach (SpeechRequest part in request.ToList())
        {
            string text = part.Resolve(speechLanguage);
            if (string.IsNullOrWhiteSpace(text))
                continue;
            await TransmitAsync(part, text, part.Subtitles ?? text, token).ConfigureAwait(false);
        }

        Complete(request, SpeechDeliveryOutcome.PlayedToCompletion, "played");
    }

    /// <summary>Synthesizes and plays one line with start and end events around it.</summary>
    private async Task<SpeechDeliveryResult> TransmitAsync(SpeechRequest request, string text, string subtitles, CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, request.CancellationToken);
        Actor actor = request.Actor;
        request.DiagnosticStartedAtTicks = Stopwatch.GetTimestamp();
        SpeechAudio audio = await actor.SynthesizeAsync(_ttsManager, text, request.Flight?.SelectedScript?.Labels.Contains("#emergency") == true).ConfigureAwait(false);
        await _radio.WaitAsync(linked.Token).ConfigureAwait(false);
        var args = new SpeechEventArgs { Actor = actor, Flight = request.Flight, Text = subtitles, Duration = audio.Duration };
        try
        {
            CurrentTalker = actor;
            if (request.Flight != null)
                Interlocked.Exchange(ref _currentSpeakingFlightIdentity, request.Flight.FlightInstanceId);
            request.DiagnosticPlaybackStartedAtTicks = Stopwatch.GetTimestamp();
            request.DiagnosticExpectedDuration = audio.Duration;
            OnSpeechStart?.Invoke(this, args);
            await actor.PlayAsync(audio, request.Volume, _audioDeviceManager?.GetSafeDeviceNumber() ?? -1, request.IsUseSoundEffects, request.IsAdditionalInterference, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            CurrentTalker = null;
            if (request.Flight != null)
                Interlocked.Exchange(ref _currentSpeakingFlightIdentity, null);
            request.DiagnosticEndedAtTicks = Stopwatch.GetTimestamp();
            _radio.Release();
            OnSpeechEnd?.Invoke(this, args);
        }

        linked.Token.ThrowIfCancellationRequested();
        return SpeechDeliveryResult.FromRequest(request, SpeechDeliveryOutcome.PlayedToCompletion, "played");
    }

    private static void DisposeActorCollection(IEnumerable<Actor> actors, bool stopTalking)
    {
        foreach (Actor actor in actors?.Where(a => a != null).Distinct().ToArray() ?? Array.Empty<Actor>())
        {
            try
            {
                if (stopTalking)
                    actor.StopTalking();
                actor.Dispose();
            }
            catch (Exception error)
            {
                Trace.TraceWarning("TrafficManager: actor disposal failed: " + error.Message);
            }
        }
    }

    /// <summary>A stable (process-independent) seed for a key, e.g. a station key.</summary>
    internal static int GenerateDeterministicSeed(string key)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in key ?? string.Empty)
                hash = (hash ^ c) * 16777619;
            return (int)(hash & int.MaxValue);
        }
    }
}
