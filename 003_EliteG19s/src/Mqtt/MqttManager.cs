/*
 * Connects the app to an MQTT broker, publishes the game's status, journal events, alarms and
 * audio-player state, and describes them to Home Assistant through retained discovery messages.
 * Start reads the MQTT options, builds client options through Configure and connects. A successful
 * connection runs entity setup (discovery, subscriptions, availability) and a forced status
 * publish; a failed one leaves a background reconnect loop and a one-shot republish timer running.
 * Outgoing data goes through PublishMessage, which drops everything while disconnected and drops
 * non-retained messages while the game is not live, and status values are cached so only changed
 * ones are resent. Incoming switch, command and media messages are handled off the client thread
 * and answered by publishing the resulting state, while one shared cancellation source, cancelled
 * by Stop and Dispose, ends pending publishes and any reconnect loop started under it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EliteG19s.Service;
using EliteG19s.Utilities;
using MQTTnet;
using MQTTnet.Formatter;
using Newtonsoft.Json;
using EliteG19s.RemoteCommands;

namespace EliteG19s.Mqtt
{
    /// <summary>
    /// Holds one MQTTnet client at a time and every piece of per-connection state: the enabled
    /// flag, the per-commander status cache, the alarm timer bookkeeping and the reconnect guard.
    /// Most public entry points (OnStatusChanged, OnGoLive, PublishJournalEventAsync,
    /// PublishAlarms) return at once unless the manager is enabled and the client reports itself
    /// connected, so callers may invoke them at any time without checking the connection
    /// themselves.
    /// </summary>
    public class MqttManager : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether MQTT is enabled
        /// </summary>
        public bool IsEnabled => _isEnabled;

        /// <summary>
        /// Both dependencies are required and are checked before anything else, so a null argument
        /// throws ArgumentNullException before the command table is built. No network work happens
        /// here; nothing connects until Start is called.
        /// </summary>
        public MqttManager(ScreenManager screenManager, RemoteControl remoteControl)
        {
            ScreenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));
            _remoteControl = remoteControl ?? throw new ArgumentNullException(nameof(remoteControl));
            
            // The handler table is built once per manager and only read afterwards.
            // ExecuteRemoteCommand looks handlers up by the command name taken from the incoming
            // topic, so a name missing from this table becomes an "Unknown command" error result.
            InitializeCommandHandlers();
        }

        #region Fields
        /// <summary>
        /// Replaced with a new client on every ConnectAsync call and null before the first one.
        /// Every publish path rechecks it for null and IsConnected, because a reconnect can swap it
        /// while other work is running.
        /// </summary>
        private IMqttClient _client;
        /// <summary>
        /// Stays null until Configure runs; ConnectAsync returns false straight away while it is
        /// null, so Start must call Configure before connecting.
        /// </summary>
        private MqttClientOptions _options;
        /// <summary>
        /// Set true only by a successful ConnectAsync (or by Enable) and cleared by Start, by
        /// failed connects, by the disconnect handler and by DisconnectAsync. Its value just before
        /// a disconnect decides whether a reconnect loop is started.
        /// </summary>
        private bool _isEnabled = false;
        /// <summary>
        /// Root of every state and command topic. Configure replaces it only when given a non-empty
        /// value, so an override from an earlier Configure call stays in place if a later call
        /// passes null.
        /// </summary>
        private string _topicBase = "eliteg19s/journal";
        private string _homeAssistantDiscoveryPrefix = "homeassistant";
        /// <summary>
        /// Guards _lastStatusData during the change detection in PublishStatusUpdate, which can run
        /// at once from status events, the republish timer and the connect handler.
        /// </summary>
        private readonly object _statusLock = new object();
        /// <summary>
        /// Last value published for each status key, plus a "mute_audio" entry for the switch
        /// state. Values are compared with Equals, so a value is resent only when it differs from
        /// the cached one. SetupHomeAssistantEntities clears it when the commander changes, so the
        /// new device's topics all get a fresh value.
        /// </summary>
        private Dictionary<string, object> _lastStatusData = new Dictionary<string, object>();
        /// <summary>
        /// Shared by every publish, subscribe and connect call and by the reconnect loop.
        /// Cancelling it ends all of them together; EnsureCancellationToken swaps in a new source
        /// once it has been cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly object _cancellationTokenLock = new object();
        /// <summary>
        /// True once discovery and subscriptions have finished for _lastCommanderName on the
        /// current connection. A successful connect and a commander change both reset it, so setup
        /// runs again for the new clean session or the new device.
        /// </summary>
        private bool _entitiesSetupForCommander = false;
        /// <summary>
        /// Commander name seen by the last entity setup. Empty until the first setup, and Stop
        /// publishes the offline availability message only when it is non-empty.
        /// </summary>
        private string _lastCommanderName = "";
        /// <summary>
        /// Set and cleared only under _reconnectLock, so at most one reconnect loop exists at a
        /// time.
        /// </summary>
        private bool _isReconnecting = false;
        private readonly object _reconnectLock = new object();
        /// <summary>
        /// One-shot timer: it is armed with a due time and an infinite period, so it fires once and
        /// fires again only after ResetRepublishTimer re-arms it.
        /// </summary>
        private System.Threading.Timer _republishTimer;
        private int _republishIntervalMs = 300000; // default 5 minutes
        /// <summary>
        /// Set by Stop and cleared by Start. It is read from the client's disconnect callback and
        /// from the reconnect code on other threads, and volatile makes each of those reads see the
        /// latest write.
        /// </summary>
        private volatile bool _isStopping = false; // Flag to prevent reconnection attempts during disposal
        private readonly object _alarmTimerLock = new object();
        /// <summary>
        /// Last discovery-relevant fields of each alarm timer that was published, keyed by timer
        /// id. A changed snapshot for the same id sends the discovery config again.
        /// </summary>
        private readonly Dictionary<string, AlarmSnapshot> _alarmTimerSnapshots = new Dictionary<string, AlarmSnapshot>();
        /// <summary>
        /// Timer ids that currently have retained discovery and state on the broker. Ids missing
        /// from the latest alarm list are taken out of this set and their topics are cleared with
        /// empty retained payloads.
        /// </summary>
        private readonly HashSet<string> _publishedAlarmTimerIds = new HashSet<string>();

        /// <summary>
        /// Source of all published state (status manager, options, audio provider, alarm manager)
        /// and the target of incoming media and switch commands.
        /// </summary>
        public ScreenManager ScreenManager { get; private set; }
        
        /// <summary>
        /// Passed unchanged to every remote command handler as the object the command acts on.
        /// </summary>
        private RemoteControl _remoteControl;
        private Dictionary<string, RemoteCommandHandler> _commandHandlers;
        #endregion

        #region Cancellation Token Management
        /// <summary>
        /// Read under the lock so a caller never sees a source half-way through replacement. After
        /// Dispose the source is null, so this returns CancellationToken.None and later calls can
        /// no longer be cancelled through it.
        /// </summary>
        private CancellationToken CancellationToken
        {
            get
            {
                lock (_cancellationTokenLock)
                {
                    return _cancellationTokenSource?.Token ?? CancellationToken.None;
                }
            }
        }

        /// <summary>
        /// A cancelled source is never reused: Start calls this after a Stop so new work gets a
        /// live token. Tokens handed out before the swap stay cancelled, which is how a reconnect
        /// loop from the old session knows to end.
        /// </summary>
        private void EnsureCancellationToken()
        {
            lock (_cancellationTokenLock)
            {
                if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                }
            }
        }

        /// <summary>
        /// Cancels the current source without replacing it, so every call made afterwards also sees
        /// a cancelled token until EnsureCancellationToken runs again.
        /// </summary>
        private void CancelCancellationToken()
        {
            lock (_cancellationTokenLock)
            {
                _cancellationTokenSource?.Cancel();
            }
        }
        #endregion

        #region Remote Command Handling
        private void InitializeCommandHandlers()
        {
            _commandHandlers = RemoteCommandCatalog.CreateHandlers();
        }

        /// <summary>
        /// Returns the default for a null array, an index past the end or a null element; any other
        /// element is turned into text with ToString. A negative index is not checked and would
        /// throw.
        /// </summary>
        private static string ConvertToString(object[] args, int index, string defaultValue = "")
        {
            if (args == null || index >= args.Length || args[index] == null)
                return defaultValue;
                
            return args[index].ToString();
        }
        
        /// <summary>
        /// Accepts a boxed long, a boxed int, or anything whose ToString parses as an int; anything
        /// else returns the default. A long is cast directly, so a value outside the int range is
        /// not clamped. Example: 42L returns 42, the text "17" returns 17 and "abc" returns the
        /// default.
        /// </summary>
        private static int ConvertToInt(object[] args, int index, int defaultValue = 0)
        {
            if (args == null || index >= args.Length || args[index] == null)
                return defaultValue;
                
            if (args[index] is long l) return (int)l;
            if (args[index] is int i) return i;
            if (int.TryParse(args[index].ToString(), out int result))
                return result;
                
            return defaultValue;
        }
        
        /// <summary>
        /// Accepts a boxed bool or text that bool.TryParse understands ("true"/"false" in any
        /// case). Anything else, including "1" or "yes", returns the default.
        /// </summary>
        private static bool ConvertToBool(object[] args, int index, bool defaultValue = false)
        {
            if (args == null || index >= args.Length || args[index] == null)
                return defaultValue;
                
            if (args[index] is bool b) return b;
            if (bool.TryParse(args[index].ToString(), out bool result))
                return result;
                
            return defaultValue;
        }
        
        /// <summary>
        /// Copies the tail of the array starting at startIndex. Example: 5 arguments with
        /// startIndex 2 give a new 3-element array holding the elements at indexes 2, 3 and 4; a
        /// null array or a start at or past the end gives an empty array.
        /// </summary>
        private static object[] GetRemainingArgs(object[] args, int startIndex)
        {
            if (args == null || startIndex >= args.Length)
                return Array.Empty<object>();
                
            var result = new object[args.Length - startIndex];
            Array.Copy(args, startIndex, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Turns a status value into the MQTT payload text. Numbers use the invariant culture, so
        /// 12.5 is sent as "12.5" even on machines whose culture uses a decimal comma, and booleans
        /// become lowercase "true"/"false". Null becomes an empty string, and any other type falls
        /// back to its own ToString.
        /// </summary>
        private static string ToPublishString(object? value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            return value switch
            {
                double d => d.ToString("G", CultureInfo.InvariantCulture),
                float f => f.ToString("G", CultureInfo.InvariantCulture),
                decimal m => m.ToString(CultureInfo.InvariantCulture),
                int i => i.ToString(CultureInfo.InvariantCulture),
                long l => l.ToString(CultureInfo.InvariantCulture),
                bool b => b ? "true" : "false",
                _ => value.ToString()
            };
        }
        #endregion

        #region Device Configuration
        /// <summary>
        /// Builds the device name shown in Home Assistant: a fixed base name alone when no
        /// commander is known, otherwise the base name, a dash and the commander name as it is. It
        /// is called while building each discovery config, so it follows the current commander.
        /// </summary>
        private string GetDeviceName()
        {
            string? commanderName = ScreenManager.StatusManager.Commander?.Name;
            if (string.IsNullOrEmpty(commanderName))
            {
                return "Elite Dangerous";
            }
            return $"Elite Dangerous - {commanderName}";
        }

        /// <summary>
        /// Device identifier used in unique_id values and in discovery topic paths. The commander
        /// name is lowercased and every character outside a-z, 0-9 and underscore becomes an
        /// underscore, so a name like "A.B 7" yields the suffix "a_b_7". Two names that normalize
        /// alike share one device id.
        /// </summary>
        private string GetDeviceId()
        {
            string? commanderName = ScreenManager.StatusManager.Commander?.Name;
            if (string.IsNullOrEmpty(commanderName))
            {
                return "elite_dangerous";
            }
            // Normalize commander name for use as device ID
            string normalizedName = Regex.Replace(commanderName.ToLowerInvariant(), @"[^a-z0-9_]", "_");
            return $"elite_dangerous_{normalizedName}";
        }

        /// <summary>
        /// Topic root for the current commander, normalized the same way as the device id: base
        /// "eliteg19s/journal" with commander "A.B 7" gives "eliteg19s/journal/a_b_7". With no
        /// commander the bare base is used, so state topics then sit one level higher.
        /// </summary>
        private string GetCommanderTopicPrefix()
        {
            string? commanderName = ScreenManager.StatusManager.Commander?.Name;
            if (string.IsNullOrEmpty(commanderName))
            {
                return _topicBase;
            }
            string normalized = Regex.Replace(commanderName.ToLowerInvariant(), @"[^a-z0-9_]", "_");
            return $"{_topicBase}/{normalized}";
        }
        #endregion

        /// <summary>
        /// Configure MQTT connection parameters
        /// </summary>
        public void Configure(string broker, int port = 1883, string username = null, string password = null, string topicBase = null)
        {
            // The client id joins the machine name with a fresh GUID in "N" format (32 hex digits,
            // no hyphens), so each Configure call creates a different id and two instances on the
            // same machine do not take over each other's session. A clean session means the broker
            // keeps no subscriptions between connects, which is why setup runs again after every
            // connect.
            var builder = new MqttClientOptionsBuilder()
                .WithTcpServer(broker, port)
                .WithClientId($"eliteg19s_{Environment.MachineName}_{Guid.NewGuid():N}")
                .WithProtocolVersion(MqttProtocolVersion.V311)
                .WithCleanSession(true);

            // Credentials are attached only when a username is set; a password without a username
            // is ignored.
            if (!string.IsNullOrEmpty(username))
            {
                builder = builder.WithCredentials(username, password);
            }

            _options = builder.Build();

            // A null or empty topicBase keeps whatever base is already set instead of going back
            // to the default.
            if (!string.IsNullOrEmpty(topicBase))
            {
                _topicBase = topicBase;
            }
        }

        /// <summary>
        /// Start the MQTT manager and connect to broker
        /// </summary>
        public async Task Start()
        {
            // Reset disposal state to allow reconnection
            _isStopping = false;
            // Cleared before connecting so publish guards and the disconnect handler treat the
            // manager as off until ConnectAsync succeeds.
            _isEnabled = false;
            
            // Ensure cancellation token is valid for reconnection
            EnsureCancellationToken();
            
            // The options object comes from the screen manager's settings, and the method does
            // nothing more when MQTT is switched off or has no broker.
            var mqttOptions = ScreenManager.Options.Mqtt;
            if (mqttOptions == null || !mqttOptions.IsEnabled || string.IsNullOrEmpty(mqttOptions.Broker))
            {
                Trace.TraceInformation("MQTT is disabled or not configured");
                return;
            }

            // A username with a blank password makes Start ask the user for the password.
            // Cancelling the prompt or entering only whitespace turns MQTT off in the settings and
            // shows a message, so later Starts stay off until the options are changed.
            if (!string.IsNullOrWhiteSpace(mqttOptions.Username) && string.IsNullOrWhiteSpace(mqttOptions.Password))
            {
                if (!ScreenManager.GetPassword($"Enter the MQTT password for '{mqttOptions.Username}'.", out string mqttPassword)
                    || string.IsNullOrWhiteSpace(mqttPassword))
                {
                    // Changing IsEnabled on the shared options object is what keeps later Start
                    // calls from asking again; the early-return check above reads the same flag.
                    mqttOptions.IsEnabled = false;
                    Trace.TraceWarning("MQTT is enabled with a username but no password is configured. MQTT has been disabled until credentials are provided.");
                    ScreenManager.ShowMessage("MQTT password is required. MQTT has been disabled.");
                    return;
                }

                // The entered password is written back to the options object, so a Restart reuses
                // it without asking again.
                mqttOptions.Password = mqttPassword;
            }

            try
            {
                // Configure MQTT with settings from options
                Configure(mqttOptions.Broker, mqttOptions.Port, 
                         mqttOptions.Username, mqttOptions.Password, 
                         mqttOptions.TopicBase);

                // ConnectAsync swallows its own errors and reports failure through the return
                // value, so the else branch below is the normal path for an unreachable broker.
                var connected = await ConnectAsync();
                if (connected)
                {
                    // Start also runs discovery and a forced publish here beside the connected
                    // handler, which does the same. The per-commander flag skips a discovery the
                    // other has finished, but the status is force-published twice.
                    await SetupHomeAssistantEntities();
                    StartRepublishTimer();
                    Trace.TraceInformation("MQTT Manager started and connected successfully");
                    // Perform an initial full publish
                    await PublishStatusUpdate(forcePublish: true);
                }
                else
                {
                    // On failure the republish timer is still started; its callback returns early
                    // while disconnected, so it only does work once the reconnect loop has
                    // connected.
                    Trace.TraceWarning("MQTT Manager initial connection failed, will retry in background");
                    // Started here because ConnectAsync only starts a loop itself when the manager
                    // was enabled before the failure, and Start has just cleared that flag.
                    StartRepublishTimer();
                    StartReconnectLoop();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Failed to start MQTT Manager: {ex.Message}");
            }
        }

        /// <summary>
        /// Restart the MQTT manager with current configuration
        /// </summary>
        public async Task Restart()
        {
            try
            {
                // Stop cancels the shared token and Start makes a new one, so any reconnect loop
                // or pending publish from the old session ends before the new connection is made.
                await Stop();
                await Start();
                Trace.TraceInformation("MQTT Manager restarted successfully");
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Failed to restart MQTT Manager: {ex.Message}");
            }
        }

        /// <summary>
        /// Stop the MQTT manager and disconnect from broker
        /// </summary>
        public async Task Stop()
        {
            // Set first so the disconnect that Stop is about to cause does not start a reconnect
            // loop in OnDisconnectedAsync.
            _isStopping = true;
            
            try
            {
                // Publish offline availability if we have client connection
                if (_client != null && _client.IsConnected && !string.IsNullOrEmpty(_lastCommanderName))
                {
                    // The offline message is retained, so Home Assistant marks every entity that
                    // uses this availability topic unavailable even after the client has gone. It
                    // is sent before the token is cancelled; after cancellation the publish would
                    // be aborted.
                    var topicPrefix = GetCommanderTopicPrefix();
                    await PublishMessage($"{topicPrefix}/status/availability", "offline", retain: true);
                }

                // Cancel any ongoing operations
                CancelCancellationToken();
                // A running reconnect loop ends on the cancelled token, so Start may begin a new one.
                lock (_reconnectLock) _isReconnecting = false;

                // Disposes the timer and nulls the field, so a later Start creates a fresh one.
                StopRepublishTimer();

                if (_client != null && _client.IsConnected)
                {
                    // The client is disconnected but not disposed here; Dispose is what disposes
                    // it.
                    await _client.DisconnectAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancelling
            }
            catch (AggregateException ae)
            {
                // Expected when cancelling MQTT operations
                if (!ae.InnerExceptions.All(e => e is OperationCanceledException or TaskCanceledException))
                    throw;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error stopping MQTT Manager: {ex.Message}");
            }
        }

        #region MQTT Client Methods

        /// <summary>
        /// Creates a new client, attaches the connect, disconnect and message handlers, and tries
        /// to connect within 10 seconds. It returns the resulting enabled state: true only when the
        /// broker answered Success. Failures never throw to the caller; they are logged and
        /// reported through the return value.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            if (_options == null)
                return false;

            // A new factory and client on every call means no state of a previous connection
            // carries over. The old client's connect and message handlers stay attached to it.
            var factory = new MqttClientFactory();
            // A new client is created on every connect and the handlers are attached to it. The
            // previous client is not disposed, but its late disconnect (such as the one Stop
            // caused) is detached so it cannot disable the new connection or start a loop.
            if (_client != null) _client.DisconnectedAsync -= OnDisconnectedAsync;
            _client = factory.CreateMqttClient();

            // OnConnectedAsync runs entity setup and a forced publish as soon as the connection
            // comes up, in addition to whatever the caller does after this method returns.
            _client.ConnectedAsync += OnConnectedAsync;
            _client.DisconnectedAsync += OnDisconnectedAsync;
            _client.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;

            try
            {
                // The 10-second timeout is linked with the manager's token, so either Stop or the
                // timeout ends a connect that hangs.
                using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, connectTimeout.Token);
                
                // Passing the linked token means the OperationCanceledException branches below are
                // the only ways a timeout or stop shows up.
                var connectResult = await _client.ConnectAsync(_options, linkedCts.Token);
                
                if (connectResult.ResultCode == MqttClientConnectResultCode.Success)
                {
                    // A clean session starts without subscriptions, so the entities are set up again.
                    _entitiesSetupForCommander = false;
                    // The caller's own flow (Start or the reconnect loop) relies on this flag,
                    // because the checks in SetupHomeAssistantEntities and PublishMessage return
                    // early while it is false.
                    _isEnabled = true;
                    Trace.TraceInformation("Successfully connected to MQTT broker");
                }
                else
                {
                    Trace.TraceError($"Failed to connect to MQTT broker: {connectResult.ResultCode} - {connectResult.ReasonString}");
                    _isEnabled = false;
                }
            }
            catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested)
            {
                // Cancellation by the manager's token means Stop or Dispose is in progress, so it
                // is not logged.
                _isEnabled = false;
            }
            catch (OperationCanceledException)
            {
                // The exception filter above has already taken stop-driven cancellation, so any
                // cancellation reaching here came from the 10-second timeout.
                Trace.TraceWarning("MQTT ConnectAsync: Connection attempt timed out after 10 seconds");
                _isEnabled = false;
            }
            catch (MQTTnet.Exceptions.MqttClientNotConnectedException mcex)
            {
                Trace.TraceError($"MQTT ConnectAsync: Client not connected: {mcex.Message}");
                // A loop is started only if the manager was enabled just before this failure.
                // During Start and inside the reconnect loop the flag is already false, so this
                // does not start a second loop there.
                var wasEnabled = _isEnabled;
                _isEnabled = false;
                if (wasEnabled)
                {
                    StartReconnectLoop();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"MQTT ConnectAsync: {ex.Message}");
                var wasEnabled = _isEnabled;
                _isEnabled = false;
                if (wasEnabled)
                {
                    StartReconnectLoop();
                }
            }

            // Reflects only the last attempt: true after a Success result, false after a refused
            // connect or any exception.
            return _isEnabled;
        }

        /// <summary>
        /// A graceful disconnect with the normal reason code. The enabled flag is cleared only
        /// after the await, so the client's disconnect handler runs while it is still true.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (_client != null && _client.IsConnected)
            {
                var disconnectOptions = new MqttClientDisconnectOptionsBuilder()
                    .WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection)
                    .Build();

                // Uses the shared token, so a disconnect started after Stop has cancelled it is
                // aborted.
                await _client.DisconnectAsync(disconnectOptions, CancellationToken);
            }

            _isEnabled = false;
        }

        /// <summary>
        /// Raised by the client after every successful connect, including ones made by the
        /// reconnect loop. Setup returns early when it has already run for this commander and
        /// connection, but the forced status publish always runs.
        /// </summary>
        private async Task OnConnectedAsync(MqttClientConnectedEventArgs eventArgs)
        {
            Trace.TraceInformation($"MQTT client connected: {eventArgs.ConnectResult.ResultCode}");

            // Set up Home Assistant discovery
            await SetupHomeAssistantEntities();

            // Publish initial status (force)
            await PublishStatusUpdate(forcePublish: true);
        }

        /// <summary>
        /// Clears the enabled flag first so publishes started after this point are skipped. A
        /// reconnect loop starts only when the disconnect was not caused by Stop and the manager
        /// had been enabled, which keeps a failed first connect from starting a loop here as well.
        /// </summary>
        private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs eventArgs)
        {
            // The old value is read before clearing, so two disconnect callbacks in a row start at
            // most one loop; the second sees false.
            var wasEnabled = _isEnabled;
            _isEnabled = false;
            
            // Only log unexpected disconnections (not from Stop() or cancellation)
            if (!_isStopping && wasEnabled)
            {
                Trace.TraceWarning($"MQTT client disconnected: {eventArgs.Reason}");
                StartReconnectLoop();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a completed task at once and handles the message on the thread pool, so a slow
        /// command does not hold up the client's receive loop. Exceptions in the background task
        /// are not observed here; each handler catches its own.
        /// </summary>
        private Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs eventArgs)
        {
            // Process message in background to avoid blocking MQTT client
            _ = Task.Run(async () =>
            {
                // A null topic becomes empty, which matches none of the checks below, so such a
                // message is ignored.
                var topic = eventArgs.ApplicationMessage.Topic ?? string.Empty;

                // The checks run in order and the first match wins: a topic containing "/switch/"
                // is a switch command even if it also contains "/command/". Anything that matches
                // none of the three is dropped without logging.
                if (topic.Contains("/switch/"))
                {
                    await OnSwitchCommandReceived(eventArgs);
                }
                else if (topic.Contains("/command/"))
                {
                    await OnRemoteCommandReceived(eventArgs);
                }
                else if (topic.Contains("/media_player/") || topic.EndsWith("/play", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/pause", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/playpause", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/next", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/previous", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/volumeset", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/playmedia", StringComparison.OrdinalIgnoreCase))
                {
                    // Reached for any topic under a "/media_player/" segment or ending in one of
                    // the listed command suffixes, in any letter case.
                    await OnMediaCommandReceived(eventArgs);
                }
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Enable/disable MQTT publishing
        /// </summary>
        public void Enable(bool enable)
        {
            // Only flips the flag; it does not connect or disconnect. Publishing still needs a
            // connected client, so setting true while disconnected changes nothing until a
            // connection exists.
            _isEnabled = enable;
        }

        /// <summary>
        /// Publish commander change notification
        /// </summary>
        public async Task OnCommanderChanged()
        {
            // Same guard as the other public entry points; a commander change while disconnected
            // is picked up by the setup that runs on the next connect.
            if (!_isEnabled || _client == null || !_client.IsConnected)
                return;

            // The name is read only for the log line; SetupHomeAssistantEntities reads it again
            // and is what notices the change.
            var commanderName = ScreenManager.StatusManager.Commander?.Name ?? "";
            Trace.TraceInformation("MQTT: Commander change notification received for: " + commanderName);
            
            // Force HA entity setup to apply new device structure
            await SetupHomeAssistantEntities();
        }

        /// <summary>
        /// Publish game live notification
        /// </summary>
        public async Task OnGoLive()
        {
            if (!_isEnabled || _client == null || !_client.IsConnected)
                return;

            Trace.TraceInformation("MQTT: Game went live, publishing status update");
            
            // Publish status update once when game goes live
            await PublishStatusUpdate(forcePublish: false);
        }

        /// <summary>
        /// Publish journal event data to MQTT
        /// </summary>
        public async Task PublishJournalEventAsync(string eventName, EliteJournalReader.JournalEventArgs eventData)
        {
            // Journal events are sent straight to the client rather than through PublishMessage,
            // so this method repeats the connection check and the live-game check itself.
            if (!_isEnabled || _client == null || !_client.IsConnected)
                return;

            // Suppress publishing if game is not live
            if (!this.ScreenManager.StatusManager.IsLive) return;

            // One topic per event name under the commander root, for example ".../a_b_7/FSDJump"
            // for an event named FSDJump.
            var topicPrefix = GetCommanderTopicPrefix();
            var topic = $"{topicPrefix}/{eventName}";
            // The event's original object is serialized as JSON with Newtonsoft's default
            // settings.
            var payload = JsonConvert.SerializeObject(eventData.OriginalEvent);

            // Journal events use QoS 1 and are not retained, so a client that subscribes later
            // sees only events published after it subscribed.
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                .WithRetainFlag(false)
                .Build();

            try
            {
                // A publish refused by the broker is only logged; the event is not retried.
                var result = await _client.PublishAsync(message, CancellationToken);
                if (result.ReasonCode != MqttClientPublishReasonCode.Success)
                {
                    Trace.TraceWarning($"Failed to publish journal event {eventName}: {result.ReasonCode}");
                }
            }
            catch (MQTTnet.Exceptions.MqttClientNotConnectedException mcex)
            {
                Trace.TraceError($"MQTT not connected when publishing journal event {eventName}: {mcex.Message}");
                // A not-connected error starts the reconnect loop, which returns at once if a loop
                // is already running or the manager is stopping.
                StartReconnectLoop();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error publishing journal event {eventName}: {ex.Message}");
            }
        }
        
        #endregion

        #region Home Assistant Integration

        /// <summary>
        /// Publishes all discovery configs, subscribes to switch, command and media topics, and
        /// publishes availability. Runs at most once per commander and connection; repeated calls
        /// from Start, the connect handler and the reconnect loop return at the flag check.
        /// </summary>
        private async Task SetupHomeAssistantEntities()
        {
            if (!_isEnabled || _client == null || !_client.IsConnected)
                return;

            // A missing commander counts as the empty name, so going from no commander to a named
            // one also counts as a change.
            var currentCommanderName = ScreenManager.StatusManager.Commander?.Name ?? "";
            
            // Check if commander has changed
            if (_lastCommanderName != currentCommanderName)
            {
                // Updating the name, clearing the setup flag and emptying the status cache
                // together make the next forced publish send every value to the new device's
                // topics.
                _lastCommanderName = currentCommanderName;
                _entitiesSetupForCommander = false; // Force re-setup for new commander
                _lastStatusData.Clear(); // Clear cached values for new device
                Trace.TraceInformation("Commander changed to: " + currentCommanderName);
            }

            // Only set up entities once per commander
            if (_entitiesSetupForCommander)
                return;

            // The 500 ms pause runs before the first discovery message. The order matters:
            // SetupSwitches publishes "online" availability after the sensor configs that
            // reference it, and the media player is configured last.
            try
            {
                // Wait a moment for connection to stabilize
                await Task.Delay(500);
                
                // Set up sensors
                await SetupSensors();
                
                // Set up binary sensors
                await SetupBinarySensors();
                
                // Set up switches
                await SetupSwitches();
                
                // Set up MQTT Media Player entity
                await SetupMqttMediaPlayer();

                // Set only when no step threw. PublishMessage catches its own errors, so a failed
                // discovery publish still counts as done; only exceptions from building the
                // configs leave the flag false and let the next call try again.
                _entitiesSetupForCommander = true;
                Trace.TraceInformation("Home Assistant entities configured successfully for commander: " + currentCommanderName);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error setting up Home Assistant entities: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Publishes one retained sensor discovery config per entry, then the alarm sensor, then
        /// the GPS device tracker. Each config points at ".../status/{id}", the key under which
        /// PublishStatusUpdate stores that value.
        /// </summary>
        private async Task SetupSensors()
        {
            var deviceName = GetDeviceName();
            var deviceId = GetDeviceId();
            var topicPrefix = GetCommanderTopicPrefix();
                
            // Each id here must match a key written into currentData in PublishStatusUpdate, or
            // the entity exists in Home Assistant but never receives a value. The unit is sent as
            // unit_of_measurement, with an empty unit marking a text sensor.
            var sensors = new (string id, string name, string icon, string unit)[] 
            {
                ("commander_name", "Commander Name", "mdi:account-star", ""),
                ("current_system", "Current System", "mdi:star-circle", ""),
                ("closest_station", "Closest Station", "mdi:space-station", ""),
                ("closest_body", "Closest Body", "mdi:earth", ""),
                ("ship_type", "Ship Type", "mdi:rocket", ""),
                ("ship_name", "Ship Name", "mdi:rocket", ""),
                ("credits", "Credits", "mdi:currency-usd", "CR"),
                ("fuel_level", "Fuel Level", "mdi:fuel", "%"),
                ("game_mode", "Game Mode", "mdi:gamepad-variant", ""),
                ("gui_focus", "GUI Focus", "mdi:monitor", ""),
                ("firegroup", "Fire Group", "mdi:target", ""),
                ("pips_system", "System Pips", "mdi:battery", ""),
                ("pips_engine", "Engine Pips", "mdi:engine", ""),
                ("pips_weapons", "Weapons Pips", "mdi:sword-cross", ""),
                ("heading", "Heading", "mdi:compass", "°"),
                ("combat_rank", "Combat Rank", "mdi:sword", ""),
                ("trade_rank", "Trade Rank", "mdi:cash", ""),
                ("exploration_rank", "Exploration Rank", "mdi:telescope", "")
            };

            foreach (var sensor in sensors)
            {
                // Every entity shares one device block with the same identifiers, which groups
                // them under one device in Home Assistant. A commander change gives a new device
                // id and so a new device.
                var config = new
                {
                    name = sensor.name,
                    unique_id = $"{deviceId}_{sensor.id}",
                    state_topic = $"{topicPrefix}/status/{sensor.id}",
                    icon = sensor.icon,
                    unit_of_measurement = string.IsNullOrEmpty(sensor.unit) ? null : sensor.unit,
                    availability_topic = $"{topicPrefix}/status/availability",
                    device = new
                    {
                        identifiers = new[] { deviceId },
                        name = deviceName,
                        manufacturer = "BrileRix",
                        model = "EliteG19s",
                        sw_version = ScreenManager.Options?.Version ?? "Unknown"
                    }
                };

                // Example: device id "elite_dangerous_a_b_7" and sensor "credits" give
                // "homeassistant/sensor/elite_dangerous_a_b_7_credits/config".
                var discoveryTopic = $"{_homeAssistantDiscoveryPrefix}/sensor/{deviceId}_{sensor.id}/config";
                var payload = JsonConvert.SerializeObject(config);
                
                // Retained so Home Assistant finds the config whenever it (re)subscribes to the
                // discovery prefix, even after this client has disconnected.
                await PublishMessage(discoveryTopic, payload, retain: true);
                
                // Small delay between entity configurations to prevent overwhelming Home Assistant
                await Task.Delay(50);
            }

            // Also publishes the current alarm state, so the alarm entity has a value as soon as
            // it is discovered.
            await SetupAlarmSensor();

            // Publish a device_tracker discovery pointing at our GPS topics (MQTT device tracker)
            try
            {
                // The tracker is named after the commander followed by " GPS"; with no commander
                // the trim leaves just "GPS". Its state and attributes topics are filled by the
                // GPS section of PublishStatusUpdate.
                var trackerConfig = new
                {
                    name = ((ScreenManager.StatusManager.Commander?.Name ?? "") + " GPS").Trim(),
                    unique_id = $"{deviceId}_gps_tracker",
                    state_topic = $"{topicPrefix}/status/device_tracker/state",
                    json_attributes_topic = $"{topicPrefix}/status/device_tracker/attributes",
                    icon = "mdi:map-marker",
                    source_type = "gps",
                    availability_topic = $"{topicPrefix}/status/availability",
                    device = new
                    {
                        identifiers = new[] { deviceId },
                        name = deviceName,
                        manufacturer = "BrileRix",
                        model = "EliteG19s",
                        sw_version = ScreenManager.Options?.Version ?? "Unknown"
                    }
                };

                // Discovery errors for the tracker are caught here, so a failure does not stop the
                // binary sensor and switch setup that follows.
                var trackerDiscoveryTopic = _homeAssistantDiscoveryPrefix + "/device_tracker/" + deviceId + "_gps_tracker/config";
                var trackerPayload = JsonConvert.SerializeObject(trackerConfig);

                await PublishMessage(trackerDiscoveryTopic, trackerPayload, retain: true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error publishing device_tracker discovery: " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes the discovery config for the aggregate alarm sensor, whose state is the alarm
        /// count and whose attributes hold the alarm list. It then calls PublishAlarms so the
        /// sensor has a value right away.
        /// </summary>
        private async Task SetupAlarmSensor()
        {
            var deviceName = GetDeviceName();
            var deviceId = GetDeviceId();
            var topicPrefix = GetCommanderTopicPrefix();

            var config = new
            {
                name = "Active Alarms",
                unique_id = $"{deviceId}_alarms",
                state_topic = $"{topicPrefix}/alarms/state",
                json_attributes_topic = $"{topicPrefix}/alarms/attributes",
                icon = "mdi:alarm-multiple",
                availability_topic = $"{topicPrefix}/status/availability",
                device = new
                {
                    identifiers = new[] { deviceId },
                    name = deviceName,
                    manufacturer = "BrileRix",
                    model = "EliteG19s",
                    sw_version = ScreenManager.Options?.Version ?? "Unknown"
                }
            };

            // Example: device id "elite_dangerous" gives
            // "homeassistant/sensor/elite_dangerous_alarms/config".
            var discoveryTopic = _homeAssistantDiscoveryPrefix + "/sensor/" + deviceId + "_alarms/config";
            var payload = JsonConvert.SerializeObject(config);
            await PublishMessage(discoveryTopic, payload, retain: true);

            await Task.Delay(50);
            // PublishAlarms also sets up the per-alarm timers and the next-alarm timer, so this
            // one call brings all alarm entities up to date.
            await PublishAlarms();
        }
        
        /// <summary>
        /// Publishes one binary_sensor discovery config per entry, each with payload_on "ON" and
        /// payload_off "OFF", the exact strings PublishStatusUpdate writes for these keys.
        /// </summary>
        private async Task SetupBinarySensors()
        {
            var deviceName = GetDeviceName();
            var deviceId = GetDeviceId();
            var topicPrefix = GetCommanderTopicPrefix();
                
            // The tuple's last field is passed to Home Assistant as device_class, which sets how
            // the on and off states are worded and shown.
            var binarySensors = new (string id, string name, string icon, string device_class)[] 
            {
                ("docked", "Docked", "mdi:space-station", "connectivity"),
                ("landed", "Landed", "mdi:airplane-landing", "connectivity"),
                ("in_supercruise", "In Supercruise", "mdi:rocket-launch", "moving"),
                ("hardpoints_deployed", "Hardpoints Deployed", "mdi:sword-cross", "safety"),
                ("shields_up", "Shields Up", "mdi:shield", "safety"),
                ("landing_gear_down", "Landing Gear Down", "mdi:airplane-landing", "opening"),
                ("lights_on", "Lights On", "mdi:lightbulb", "light"),
                ("cargo_scoop_deployed", "Cargo Scoop Deployed", "mdi:package-down", "opening"),
                ("silent_running", "Silent Running", "mdi:volume-off", "running"),
                ("flight_assist_off", "Flight Assist Off", "mdi:airplane-off", "safety"),
                ("in_wing", "In Wing", "mdi:account-group", "connectivity"),
                ("scooping_fuel", "Scooping Fuel", "mdi:fuel", "running"),
                ("fsd_charging", "FSD Charging", "mdi:lightning-bolt", "battery_charging"),
                ("fsd_mass_locked", "FSD Mass Locked", "mdi:lock", "lock"),
                ("overheating", "Overheating", "mdi:thermometer-alert", "heat"),
                ("low_fuel", "Low Fuel", "mdi:gas-station-outline", "battery"),
                ("in_witchspace", "In Witchspace", "mdi:transit-connection-variant", "connectivity"),
                ("cockpit_breached", "Cockpit Breached", "mdi:alert", "safety"),
                ("in_srv", "In SRV", "mdi:car", "moving"),
                ("srv_handbrake", "SRV Handbrake", "mdi:car-brake-hold", "safety"),
                ("srv_turret_mode", "SRV Turret Mode", "mdi:tower-beach", "running"),
                ("srv_under_ship", "SRV Under Ship", "mdi:arrow-down-bold", "connectivity"),
                ("srv_drive_assist", "SRV Drive Assist", "mdi:car-cruise-control", "running"),
                ("in_danger", "In Danger", "mdi:alert-circle", "safety"),
                ("in_main_ship", "In Main Ship", "mdi:rocket", "connectivity"),
                ("in_fighter", "In Fighter", "mdi:airplane", "connectivity"),
                ("in_taxi", "In Taxi", "mdi:taxi", "connectivity"),
                ("in_game", "In Game", "mdi:gamepad-variant", "connectivity"),
                ("in_sco", "In Supercruise Overcharge", "mdi:rocket-launch", "moving"),
                ("being_interdicted", "Being Interdicted", "mdi:alert", "safety")
            };

            foreach (var binarySensor in binarySensors)
            {
                // State topics share the ".../status/{id}" layout with the plain sensors, so ids
                // must not overlap between the two lists.
                var config = new
                {
                    name = binarySensor.name,
                    unique_id = $"{deviceId}_{binarySensor.id}",
                    state_topic = $"{topicPrefix}/status/{binarySensor.id}",
                    icon = binarySensor.icon,
                    device_class = binarySensor.device_class,
                    payload_on = "ON",
                    payload_off = "OFF",
                    availability_topic = $"{topicPrefix}/status/availability",
                    device = new
                    {
                        identifiers = new[] { deviceId },
                        name = deviceName,
                        manufacturer = "BrileRix",
                        model = "EliteG19s",
                        sw_version = ScreenManager.Options?.Version ?? "Unknown"
                    }
                };

                // Each config is logged as it is sent, so a missing entity can be traced to its
                // discovery topic.
                var discoveryTopic = $"{_homeAssistantDiscoveryPrefix}/binary_sensor/{deviceId}_{binarySensor.id}/config";
                var payload = JsonConvert.SerializeObject(config);
                Trace.TraceInformation("Publishing HA binary sensor config: " + discoveryTopic);

                await PublishMessage(discoveryTopic, payload, retain: true);
                
                // Small delay between entity configurations to prevent overwhelming Home Assistant
                await Task.Delay(50);
            }
        }
        
        /// <summary>
        /// Publishes the switch discovery configs, subscribes to the switch and remote command
        /// topics, and finally publishes "online" availability. The availability message comes last
        /// because every entity's config points at that topic.
        /// </summary>
        private async Task SetupSwitches()
        {
            var deviceName = GetDeviceName();
            var deviceId = GetDeviceId();
            var topicPrefix = GetCommanderTopicPrefix();
            
            // Switch entities that can be controlled via MQTT
            var switches = new (string id, string name, string icon)[] 
            {
                // Audio controls
                ("mute_audio", "Mute Audio", "mdi:volume-off")
            };

            foreach (var switchEntity in switches)
            {
                // The command topic is where Home Assistant sends "ON"/"OFF" when the switch is
                // toggled.
                var config = new
                {
                    name = switchEntity.name,
                    unique_id = $"{deviceId}_{switchEntity.id}",
                    state_topic = $"{topicPrefix}/switch/{switchEntity.id}/state",
                    command_topic = $"{topicPrefix}/switch/{switchEntity.id}/set",
                    icon = switchEntity.icon,
                    payload_on = "ON",
                    payload_off = "OFF",
                    availability_topic = $"{topicPrefix}/status/availability",
                    device = new
                    {
                        identifiers = new[] { deviceId },
                        name = deviceName,
                        manufacturer = "BrileRix",
                        model = "EliteG19s",
                        sw_version = ScreenManager.Options?.Version ?? "Unknown"
                    }
                };

                // The switch discovery topic has the same form as the sensor ones, under the
                // "switch" component.
                var discoveryTopic = $"{_homeAssistantDiscoveryPrefix}/switch/{deviceId}_{switchEntity.id}/config";
                var payload = JsonConvert.SerializeObject(config);
                Trace.TraceInformation("Publishing HA switch config: " + discoveryTopic);

                await PublishMessage(discoveryTopic, payload, retain: true);
                
                // Small delay between entity configurations to prevent overwhelming Home Assistant
                await Task.Delay(50);
            }

            // Subscribe to switch command topics
            if (_client != null && _client.IsConnected)
            {
                // Subscriptions run here because a clean session drops them on every connect.
                // MQTT's "+" wildcard matches exactly one topic level, so these filters match
                // topics with a commander segment, such as ".../a_b_7/switch/mute_audio/set" and
                // ".../a_b_7/command/dock".
                try
                {
                    // Subscribe to all switch command topics
                    var subscribeOptions = new MqttClientSubscribeOptionsBuilder()
                        .WithTopicFilter(f => f.WithTopic(_topicBase + "/+/switch/+/set").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .WithTopicFilter(f => f.WithTopic(_topicBase + "/+/command/+").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .Build();

                    var subscribeResult = await _client.SubscribeAsync(subscribeOptions, CancellationToken);
                    
                    // Log subscription results
                    foreach (var subscribeResult2 in subscribeResult.Items)
                    {
                        // The broker answers each filter separately; any code other than a granted
                        // QoS is logged as a refused subscription, and the rest are logged as
                        // successful.
                        if (subscribeResult2.ResultCode != MqttClientSubscribeResultCode.GrantedQoS0 && 
                            subscribeResult2.ResultCode != MqttClientSubscribeResultCode.GrantedQoS1 && 
                            subscribeResult2.ResultCode != MqttClientSubscribeResultCode.GrantedQoS2)
                        {
                            Trace.TraceWarning($"Failed to subscribe to topic {subscribeResult2.TopicFilter.Topic}: {subscribeResult2.ResultCode}");
                        }
                        else
                        {
                            Trace.TraceInformation("Successfully subscribed to topic: " + subscribeResult2.TopicFilter.Topic);
                        }
                    }
                }
                catch (MQTTnet.Exceptions.MqttClientNotConnectedException mcex)
                {
                    Trace.TraceError($"MQTT not connected when subscribing to switch topics: {mcex.Message}");
                    StartReconnectLoop();
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Error subscribing to switch topics: {ex.Message}");
                }
            }

            // Publish availability once after setup
            await PublishMessage($"{topicPrefix}/status/availability", "online", retain: true);
        }

        /// <summary>
        /// Publishes a Home Assistant MQTT media player config whose topics sit under
        /// ".../media_player" and subscribes to its command topics. It keeps its own availability
        /// topic, separate from the status one, which PublishMediaStateAndAttributes sets to
        /// "online".
        /// </summary>
        private async Task SetupMqttMediaPlayer()
        {
            if (!_isEnabled || _client == null || !_client.IsConnected)
                return;

            var deviceName = GetDeviceName();
            var deviceId = GetDeviceId();
            // All media topics hang off this prefix, for example ".../a_b_7/media_player/play".
            var topicPrefix = GetCommanderTopicPrefix() + "/media_player";
            
            // A dictionary is used so the JSON keys can be written exactly as given. State topics
            // are filled by PublishMediaStateAndAttributes; command topics are answered by
            // OnMediaCommandReceived.
            var discoveryPayload = new Dictionary<string, object>
            {
                ["availability"] = new Dictionary<string, object>
                {
                    ["topic"] = topicPrefix + "/status/availability",
                    ["payload_available"] = "online",
                    ["payload_not_available"] = "offline"
                },
                ["name"] = "EliteG19s",
                ["state_state_topic"] = topicPrefix + "/state",
                ["state_title_topic"] = topicPrefix + "/title",
                ["state_artist_topic"] = topicPrefix + "/artist",
                ["state_album_topic"] = topicPrefix + "/album",
                ["state_duration_topic"] = topicPrefix + "/duration",
                ["state_position_topic"] = topicPrefix + "/position",
                ["state_volume_topic"] = topicPrefix + "/volume",
                ["state_albumart_topic"] = topicPrefix + "/albumart",
                ["state_mediatype_topic"] = topicPrefix + "/mediatype",
                ["command_volume_topic"] = topicPrefix + "/volumeset",
                ["command_play_topic"] = topicPrefix + "/play",
                ["command_play_payload"] = "play",
                ["command_pause_topic"] = topicPrefix + "/pause",
                ["command_pause_payload"] = "pause",
                ["command_playpause_topic"] = topicPrefix + "/playpause",
                ["command_playpause_payload"] = "playpause",
                ["command_next_topic"] = topicPrefix + "/next",
                ["command_next_payload"] = "next",
                ["command_previous_topic"] = topicPrefix + "/previous",
                ["command_previous_payload"] = "previous",
                ["command_playmedia_topic"] = topicPrefix + "/playmedia",

                ["device"] = new Dictionary<string, object>
                {
                    ["identifiers"] = new[] { deviceId },
                    ["name"] = deviceName,
                    ["manufacturer"] = "BrileRix",
                    ["model"] = "EliteG19s",
                    ["sw_version"] = ScreenManager.Options?.Version ?? "Unknown"
                }
            };

            // One discovery config per device, so the media player's unique id is the device id
            // itself.
            var discoveryTopic = _homeAssistantDiscoveryPrefix + "/media_player/" + deviceId + "/config";
            var payloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(discoveryPayload);
            await PublishMessage(discoveryTopic, payloadJson, retain: true);

            // Subscribe to control topics that the integration may publish to
            if (_client != null && _client.IsConnected)
            {
                try
                {
                    // Also subscribes to "volume/set" and "mute/set", which are not in the
                    // discovery config; OnMediaCommandReceived handles them as commander-scoped
                    // commands.
                    var subscribeOptions = new MqttClientSubscribeOptionsBuilder()
                        .WithTopicFilter(f => f.WithTopic(topicPrefix + "/play").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .WithTopicFilter(f => f.WithTopic(topicPrefix + "/pause").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .WithTopicFilter(f => f.WithTopic(topicPrefix + "/playpause").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .WithTopicFilter(f => f.WithTopic(topicPrefix + "/next").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .WithTopicFilter(f => f.WithTopic(topicPrefix + "/previous").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .WithTopicFilter(f => f.WithTopic(topicPrefix + "/volumeset").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .WithTopicFilter(f => f.WithTopic(topicPrefix + "/volume/set").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .WithTopicFilter(f => f.WithTopic(topicPrefix + "/mute/set").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .WithTopicFilter(f => f.WithTopic(topicPrefix + "/playmedia").WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce))
                        .Build();

                    // Subscription errors are logged and swallowed, so a media subscription
                    // failure still lets the caller mark setup as done.
                    await _client.SubscribeAsync(subscribeOptions, CancellationToken);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error subscribing to mqtt_media_player command topics: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Handles switch commands for the current commander only. A topic outside the current
        /// prefix returns without any reply.
        /// </summary>
        private async Task OnSwitchCommandReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                var topic = e.ApplicationMessage.Topic;
                // The payload is compared exactly below, so "on" in lower case does not count as
                // "ON".
                var payload = e.ApplicationMessage.ConvertPayloadToString();
                
                // Determine expected switch topic prefix from current commander
                var commanderName = ScreenManager.StatusManager.Commander?.Name;
                // Normalized the same way as in GetCommanderTopicPrefix, so the prefix built here
                // matches the topics announced in discovery.
                var normalizedCommander = string.IsNullOrEmpty(commanderName)
                    ? ""
                    : Regex.Replace(commanderName.ToLowerInvariant(), @"[^a-z0-9_]", "_");
                var switchPrefix = string.IsNullOrEmpty(normalizedCommander)
                    ? _topicBase + "/switch/"
                    : _topicBase + "/" + normalizedCommander + "/switch/";
                
                // A command left by a previous commander's device (another normalized name) fails
                // this check and is ignored.
                if (!topic.StartsWith(switchPrefix))
                    return;

                // Handle different switch commands
                if (topic.Contains("/mute_audio/set"))
                {
                    // Only an exact "ON" calls Mute; any other payload, including "OFF", leaves
                    // the audio as it is.
                    if (payload == "ON")
                    {
                        ScreenManager.Mute();
                    }
                    
                    // Publish the new state
                    var topicPrefix = GetCommanderTopicPrefix();
                    // Publishes the audio's actual mute state rather than echoing the payload, so
                    // the switch in Home Assistant follows what really happened.
                    await PublishMessage($"{topicPrefix}/switch/mute_audio/state", ScreenManager.AudioProvider.IsMuted ? "ON" : "OFF");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error handling switch command: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles media control in two stages. Topics ending in a short command suffix (play,
        /// pause, playpause, next, previous, volumeset) are acted on directly from the suffix.
        /// Other topics under a "/media_player/" segment are treated as commander-scoped commands,
        /// whose action comes from the JSON or plain payload. Either path ends by republishing the
        /// media state.
        /// </summary>
        private async Task OnMediaCommandReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                var topic = e.ApplicationMessage.Topic;
                var payload = e.ApplicationMessage.ConvertPayloadToString();
                Trace.TraceInformation("MQTT media command received on topic: " + topic);
                Trace.TraceInformation("MQTT media payload: " + payload);

                var commanderName = ScreenManager.StatusManager.Commander?.Name;
                // Normalized like the device id so the prefix matches the topics announced in
                // discovery.
                var normalizedCommander = string.IsNullOrEmpty(commanderName)
                    ? ""
                    : Regex.Replace(commanderName.ToLowerInvariant(), @"[^a-z0-9_]", "_");
                // Expected general form: {_topicBase}/{commander}/media_player/{cmd}
                var mediaPrefix = string.IsNullOrEmpty(normalizedCommander)
                    ? _topicBase + "/media_player/"
                    : _topicBase + "/" + normalizedCommander + "/media_player/";

                // Determine if topic matches either commander-specific media prefix or a top-level media player prefix
                bool isTopicMedia = topic.StartsWith(mediaPrefix) || topic.StartsWith(_topicBase + "/+/media_player/");
                // The suffix check uses only the end of the topic, ignoring letter case, and does
                // not look at the commander prefix; any subscribed topic with one of these endings
                // goes to the suffix branch.
                bool isSuffixCommand = topic.EndsWith("/play", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/pause", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/playpause", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/next", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/previous", StringComparison.OrdinalIgnoreCase) || topic.EndsWith("/volumeset", StringComparison.OrdinalIgnoreCase);

                // Both checks failing means the topic was routed here only through a
                // "/media_player/" segment outside the expected prefixes or through the
                // "/playmedia" suffix, and it is ignored.
                if (!isTopicMedia && !isSuffixCommand)
                    return;

                string? command = null;

                if (isTopicMedia)
                {
                    if (topic.Contains("/media_player/"))
                    {
                        // Everything after the first "/media_player/" becomes the command, so
                        // ".../media_player/volume/set" gives "volume/set".
                        command = topic.Substring(topic.IndexOf("/media_player/") + "/media_player/".Length);
                    }
                }

                // If it's a shorthand topic ending with /play, /pause, /next, handle directly
                if (isSuffixCommand)
                {
                    // EndsWith("/play") does not match "/playpause" or "/playmedia", because both
                    // continue past "play" and EndsWith compares whole endings.
                    if (topic.EndsWith("/play", StringComparison.OrdinalIgnoreCase))
                    {
                        this.ScreenManager.MusicPlayer.Play();
                    }
                    else if (topic.EndsWith("/pause", StringComparison.OrdinalIgnoreCase))
                    {
                        this.ScreenManager.AudioProvider.TogglePause();
                    }
                    else if (topic.EndsWith("/playpause", StringComparison.OrdinalIgnoreCase))
                    {
                        // Toggle playback
                        if (this.ScreenManager.AudioProvider.IsPlaying)
                        {
                            this.ScreenManager.AudioProvider.TogglePause();
                        }
                        else
                        {
                            this.ScreenManager.MusicPlayer.Play();
                        }
                    }
                    else if (topic.EndsWith("/next", StringComparison.OrdinalIgnoreCase))
                    {
                        this.ScreenManager.AudioProvider.Next();
                    }
                    else if (topic.EndsWith("/previous", StringComparison.OrdinalIgnoreCase))
                    {
                        this.ScreenManager.AudioProvider.Previous();
                    }
                    else if (topic.EndsWith("/volumeset", StringComparison.OrdinalIgnoreCase))
                    {
                            // The first parse uses the invariant culture and reads the payload as
                            // a percentage: "75" becomes 0.75, "150" is clamped to 1.0 and "-5" to
                            // 0.
                            if (double.TryParse(payload, NumberStyles.Any, CultureInfo.InvariantCulture, out var vol0))
                            {
                                // normalize 0..1
                                var normalized0 = (float)Math.Max(0.0, Math.Min(1.0, vol0 / 100.0));
                                this.ScreenManager.AudioProvider.Volume = normalized0;
                            }
                            else if (double.TryParse(payload, out var parsedVolume))
                            {
                                // Reached only when the invariant parse fails; the text is then
                                // parsed with the current culture and taken as a 0..1 level,
                                // clamped to that range.
                                var vol = (float)Math.Max(0.0, Math.Min(1.0, parsedVolume));
                                this.ScreenManager.AudioProvider.Volume = vol;
                            }
                    }

                    // The return means a suffix command never reaches the commander-scoped switch
                    // below, even when the topic also matched the media prefix.
                    await PublishMediaStateAndAttributes();
                    return;
                }

                // Handle commander-scoped commands: {_topicBase}/{commander}/media_player/{command}
                if (isTopicMedia && command != null)
                {
                    // "volume/set" takes a plain number already on the 0..1 scale, clamped: "0.4"
                    // sets 0.4 and "2" sets 1.0. A payload that does not parse changes nothing and
                    // publishes nothing.
                    if (command.Equals("volume/set", StringComparison.OrdinalIgnoreCase))
                    {
                        if (double.TryParse(payload, out var rawVol))
                        {
                            var normalizedVol = (float)Math.Max(0.0, Math.Min(1.0, rawVol));
                            this.ScreenManager.AudioProvider.Volume = normalizedVol;
                            await PublishMediaStateAndAttributes();
                        }

                        return;
                    }

                    if (command.Equals("mute/set", StringComparison.OrdinalIgnoreCase))
                    {
                        // "ON", "TRUE" (any letter case) or exactly "1" mutes; any other payload
                        // unmutes.
                        var desiredMute = payload.Equals("ON", StringComparison.OrdinalIgnoreCase)
                                          || payload.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                                          || payload == "1";

                        // Mute takes the wanted state here rather than toggling, so repeating the
                        // same payload gives the same result.
                        this.ScreenManager.AudioProvider.Mute(desiredMute);
                        await PublishMediaStateAndAttributes();
                        return;
                    }
                    // Normalize command strings from either JSON payloads or plain topic suffixes
                    var cmd = payload;
                    // Track the parsed JSON (if any) so we can access additional properties
                    Newtonsoft.Json.Linq.JObject? jsonObj = null;
                    // A JSON object payload supplies its "command" property; when the property is
                    // absent the whole payload text stays the command. Payloads that are not JSON
                    // objects are logged and used as plain text.
                    if (!string.IsNullOrWhiteSpace(payload))
                    {
                        try
                        {
                            var obj = Newtonsoft.Json.Linq.JObject.Parse(payload);
                            jsonObj = obj;
                            // Example: payload {"command":"media_next_track"} gives cmd
                            // "media_next_track", which is lowercased and trimmed below before the
                            // switch.
                            cmd = obj.Value<string>("command") ?? payload;
                        }
                        catch (Newtonsoft.Json.JsonException jex)
                        {
                            Trace.TraceInformation(jex.ToString());
                        }
                    }

                    // Lowercase and trim (empty/null treated as topic suffix)
                    cmd = (cmd ?? string.Empty).Trim().ToLowerInvariant();

                    // Map HA style commands to handlers
                    switch (cmd)
                    {
                        // Both the short names and the Home Assistant "media_" style names are
                        // accepted for each action.
                        case "play":
                        case "media_play":
                            this.ScreenManager.MusicPlayer.Play();
                            break;
                        case "pause":
                        case "media_pause":
                            this.ScreenManager.AudioProvider.TogglePause();
                            break;
                            case "stop":
                            case "media_stop":
                                // Stop clears the screen manager's audio provider; after it,
                                // PublishMediaStateAndAttributes finds no provider and publishes
                                // nothing.
                                this.ScreenManager.SetAudioProvider(null);
                                break;
                        case "next":
                        case "media_next_track":
                            this.ScreenManager.AudioProvider.Next();
                            break;
                        case "previous":
                        case "media_previous_track":
                            this.ScreenManager.AudioProvider.Previous();
                            break;
                        case "skip_forward":
                        case "music_skip_forward":
                            // payload may be JSON {"seconds": 30} or plain seconds
                            if (jsonObj != null)
                            {
                                var secs = jsonObj.Value<int?>("seconds");
                                if (secs.HasValue)
                                {
                                    this.ScreenManager.AudioProvider.SkipForward(secs.Value);
                                }
                            }
                            else if (int.TryParse(payload, out var fwd))
                            {
                                this.ScreenManager.AudioProvider.SkipForward(fwd);
                            }
                            break;
                        case "skip_back":
                        case "music_skip_back":
                            if (jsonObj != null)
                            {
                                var secs = jsonObj.Value<int?>("seconds");
                                if (secs.HasValue)
                                {
                                    this.ScreenManager.AudioProvider.SkipBack(secs.Value);
                                }
                            }
                            else if (int.TryParse(payload, out var back))
                            {
                                this.ScreenManager.AudioProvider.SkipBack(back);
                            }
                            break;
                        case "shuffle":
                            this.ScreenManager.AudioProvider.Shuffle();
                            break;
                        case "seek":
                        case "media_seek":
                            // Seek requires JSON {"position": seconds}
                            if (jsonObj == null)
                                break;

                            // Seek needs a JSON object with a numeric "position"; without one the
                            // command does nothing but still republishes media state.
                            var seekPosition = jsonObj.Value<double?>("position");
                            if (!seekPosition.HasValue || this.ScreenManager.MusicPlayer == null)
                                break;

                            try
                            {
                                // CurrentTime is read-only, so the seek is a skip by the distance
                                // from the current position. Any failure is swallowed.
                                var provider = this.ScreenManager.AudioProvider;
                                // The skip distance is the target minus the current time, rounded:
                                // position 120 with the current time at 100 s skips forward 20
                                // seconds, and position 30 gives a skip of -70. An unknown current
                                // time counts as 0.
                                provider?.SkipForward((int)Math.Round(seekPosition.Value - (provider.CurrentTime?.TotalSeconds ?? 0)));
                            }
                            catch { }
                            break;
                        case "volume_set":
                            // payload may be JSON {"volume": 0.5} or numeric level 0..1
                            if (jsonObj != null)
                            {
                                // A JSON payload may carry the level as "volume" or "level";
                                // "volume" wins when both are present. The value is clamped to
                                // 0..1.
                                var volNullable = jsonObj.Value<double?>("volume") ?? jsonObj.Value<double?>("level");
                                if (volNullable.HasValue)
                                {
                                    var normalized = (float)Math.Max(0.0, Math.Min(1.0, volNullable.Value));
                                    this.ScreenManager.AudioProvider.Volume = normalized;
                                }
                            }
                            else if (double.TryParse(payload, out var parsedVolume))
                            {
                                var normalized = (float)Math.Max(0.0, Math.Min(1.0, parsedVolume));
                                this.ScreenManager.AudioProvider.Volume = normalized;
                            }
                            break;
                        case "mute":
                        case "volume_mute":
                            if (jsonObj != null)
                            {
                                // A JSON payload sets the mute state from "mute" or "is_muted"; a
                                // plain payload toggles the current state instead.
                                var muteNullable = jsonObj.Value<bool?>("mute") ?? jsonObj.Value<bool?>("is_muted");
                                if (muteNullable.HasValue)
                                {
                                    this.ScreenManager.AudioProvider.Mute(muteNullable.Value);
                                }
                            }
                            else
                            {
                                // Toggle
                                this.ScreenManager.AudioProvider.Mute(!this.ScreenManager.AudioProvider.IsMuted);
                            }
                            break;
                        default:
                            Trace.TraceInformation("Unhandled media command: " + cmd);
                            break;
                    }

                    // Runs after every case, including unhandled ones, so Home Assistant always
                    // gets the current player state back.
                    await PublishMediaStateAndAttributes();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error handling media command: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs a named remote command for the current commander and publishes its result as
        /// retained JSON on ".../command/{name}/result". A failure anywhere publishes {"error":
        /// message} to the same result topic, not retained.
        /// </summary>
        private async Task OnRemoteCommandReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                var topic = e.ApplicationMessage.Topic;
                var payload = e.ApplicationMessage.ConvertPayloadToString();
                
                Trace.TraceInformation("MQTT command received on topic: " + topic);
                Trace.TraceInformation("MQTT command payload: " + payload);
                
                // Extract command name from topic
                // Topic format: eliteg19s/journal/{commander_name}/command/{command_name}
                var commanderName = ScreenManager.StatusManager.Commander?.Name;
                // Normalized the same way as in GetCommanderTopicPrefix, so the expected prefix
                // lines up with the result topic built later.
                var normalizedCommander = string.IsNullOrEmpty(commanderName)
                    ? ""
                    : Regex.Replace(commanderName.ToLowerInvariant(), @"[^a-z0-9_]", "_");
                var commandPrefix = string.IsNullOrEmpty(normalizedCommander)
                    ? _topicBase + "/command/"
                    : _topicBase + "/" + normalizedCommander + "/command/";
                
                // Commands sent to another commander's prefix are logged and ignored without a
                // result.
                if (!topic.StartsWith(commandPrefix))
                {
                    Trace.TraceInformation("Command ignored - not for current commander. Expected prefix: " + commandPrefix);
                    return;
                }

                // Example: ".../a_b_7/command/dock" gives "dock"; ".../a_b_7/command/dock/result"
                // splits into "dock" and "result" and is ignored below.
                var commandName = topic.Substring(commandPrefix.Length);
                var parts = commandName.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                // Ignore result topics published by API clients; they're not commands
                if (parts.Length > 1 && string.Equals(parts[1], "result", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Only the first path segment after the prefix names the command; any further
                // segments are dropped.
                commandName = parts.Length > 0 ? parts[0] : commandName;
                
                // Parse payload as JSON or simple value
                var payloadObj = new Newtonsoft.Json.Linq.JObject();
                // The payload is always turned into a JSON object for the handler. '{"a":1}' is
                // used as it is, '[1,2]' becomes {"args":[1,2]}, '5' or '"x"' becomes
                // {"value":...}, text that is not JSON such as hello becomes {"value":"hello"},
                // and an empty payload stays {}.
                if (!string.IsNullOrWhiteSpace(payload))
                {
                    try
                    {
                        // JToken.Parse accepts any JSON value, which is why arrays and scalars can
                        // be wrapped instead of being rejected.
                        var tokenObj = Newtonsoft.Json.Linq.JToken.Parse(payload);
                        if (tokenObj.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                        {
                            payloadObj = (Newtonsoft.Json.Linq.JObject)tokenObj;
                        }
                        else if (tokenObj.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                        {
                            payloadObj = new Newtonsoft.Json.Linq.JObject
                            {
                                ["args"] = tokenObj
                            };
                        }
                        else
                        {
                            payloadObj = new Newtonsoft.Json.Linq.JObject
                            {
                                ["value"] = tokenObj
                            };
                        }
                    }
                    catch (Newtonsoft.Json.JsonException jex)
                    {
                        Trace.TraceInformation(jex.ToString());
                        payloadObj = new Newtonsoft.Json.Linq.JObject
                        {
                            ["value"] = payload
                        };
                    }
                }
                
                // Execute the remote command
                var result = await ExecuteRemoteCommand(commandName, payloadObj);
                
                // Publish result
                var resultTopic = GetCommanderTopicPrefix() + "/command/" + commandName + "/result";
                // A null result is published as {"status":"OK"}; any other result is serialized as
                // it is.
                object publishObj = result;
                
                try
                {
                    var resultPayload = publishObj == null 
                        ? JsonConvert.SerializeObject(new { status = "OK" }) 
                        : JsonConvert.SerializeObject(publishObj);
                    // Results are retained, so a client that subscribes after the command ran
                    // still receives the latest result.
                    await PublishMessage(resultTopic, resultPayload, retain: true);
                }
                catch (Exception pex)
                {
                    Trace.TraceError($"Error publishing command result for {commandName}: {pex.Message}");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error handling remote command: {ex.Message}");
                Trace.TraceError($"Stack trace: {ex.StackTrace}");
                
                // Try to publish error result
                try
                {
                    // Built from the current commander; the command name is recovered from the
                    // topic because the exception may have occurred before commandName was set.
                    var topicPrefix = GetCommanderTopicPrefix();
                    // Attempt to derive the command name from the incoming topic
                    string errCommand = "unknown";
                    try
                    {
                        // Takes the segment right after the first "command" segment:
                        // ".../command/dock" gives "dock". With no such segment the name stays
                        // "unknown", and a name of "result" is also turned into "unknown".
                        var parts = e.ApplicationMessage.Topic.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < parts.Length; i++)
                        {
                            if (string.Equals(parts[i], "command", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Length)
                            {
                                errCommand = parts[i + 1];
                                break;
                            }
                        }
                        if (string.IsNullOrEmpty(errCommand)) errCommand = parts.LastOrDefault() ?? "unknown";
                        if (string.Equals(errCommand, "result", StringComparison.OrdinalIgnoreCase)) errCommand = "unknown";
                    }
                    catch { }

                    var resultErrTopic = topicPrefix + "/command/" + errCommand + "/result";
                    var errorPayload = JsonConvert.SerializeObject(new { error = ex.Message });
                    // Not retained, so PublishMessage drops this error reply while the game is not
                    // live.
                    await PublishMessage(resultErrTopic, errorPayload, retain: false);
                }
                catch (Exception pex)
                {
                    Trace.TraceError($"Error publishing command error response: {pex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Looks the command up in the handler table and awaits its handler with the remote control
        /// object and the payload. Unknown names and handler failures both throw, and
        /// OnRemoteCommandReceived turns them into an error result.
        /// </summary>
        private async Task<object> ExecuteRemoteCommand(string commandName, Newtonsoft.Json.Linq.JObject payload)
        {
            // The lookup is exact and uses the dictionary's comparer, so how letter case is
            // treated depends on how the catalog built the table.
            if (!_commandHandlers.TryGetValue(commandName, out var handler))
            {
                Trace.TraceWarning("Command not found: " + commandName);
                throw new InvalidOperationException($"Unknown command: {commandName}");
            }

            try
            {
                Trace.TraceInformation($"Executing command: {commandName} with payload: {payload}");
                // The handler's return value is passed back unchanged and becomes the published
                // result.
                var result = await handler.HandleCommandAsync(_remoteControl, payload);
                Trace.TraceInformation("Command executed successfully: " + commandName);
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error executing command " + commandName + ": " + ex.Message);
                throw;
            }
        }

        #endregion

        #region State Publishing

        /// <summary>
        /// Collects a full set of status values, publishes those that changed since the last
        /// publish (or all of them when forced), then the mute switch state, the GPS tracker state
        /// and the media state. The cache in _lastStatusData is what makes the unforced path send
        /// only differences.
        /// </summary>
        private async Task PublishStatusUpdate(bool forcePublish = false)
        {
            if (!_isEnabled || _client == null || !_client.IsConnected)
                return;

            // Suppress publishing if game is not live
            if (!this.ScreenManager.StatusManager.IsLive) return;

            try
            {
                var statusManager = ScreenManager.StatusManager;
                var currentData = new Dictionary<string, object>();
                var topicPrefix = GetCommanderTopicPrefix();
                double? gpsLatitude;
                double? gpsLongitude;
                double? gpsAltitude;

                try
                {
                    // Missing objects fall back to placeholder text ("Unknown", "None"), so a
                    // missing value is published as that text rather than left out.
                    currentData["commander_name"] = statusManager.Commander?.Name ?? "Unknown";
                    currentData["current_system"] = statusManager.CurrentSystem?.Name ?? "Unknown";
                    currentData["closest_station"] = statusManager.ClosestStation?.DisplayName ?? "None";
                    currentData["closest_body"] = statusManager.ClosestBody?.Name ?? "None";
                    currentData["ship_type"] = statusManager.Ship ?? "Unknown";
                    currentData["ship_name"] = statusManager.ShipName ?? "Unknown";
                    currentData["credits"] = statusManager.Credits;
                    // Fuel is a percentage of capacity: a fuel level of 16 with a capacity of 32
                    // gives 50. No ship info, or a capacity of zero or less, gives 0 instead of
                    // dividing.
                    currentData["fuel_level"] = statusManager.ShipInfo?.MaxFuel is null or <= 0.0 ? 0 : (statusManager.ShipInfo.FuelLevel / statusManager.ShipInfo.MaxFuel) * 100;
                    currentData["game_mode"] = statusManager.GameMode.ToString();
                    currentData["gui_focus"] = statusManager.CurrentGuiFocus.ToString();
                    currentData["firegroup"] = statusManager.CurrentFiregroup;
                    currentData["pips_system"] = statusManager.Pips.Item1;
                    currentData["pips_engine"] = statusManager.Pips.Item2;
                    currentData["pips_weapons"] = statusManager.Pips.Item3;
                    // Publish GPS/device_tracker data separately from home/away state
                    gpsLatitude = statusManager.CurrentPosition.IsUnknown ? null : statusManager.CurrentPosition.Latitude;
                    // GPS values are left null while the position is unknown; that choice decides
                    // below between publishing coordinates and marking the tracker unavailable.
                    gpsLongitude = statusManager.CurrentPosition.IsUnknown ? null : statusManager.CurrentPosition.Longitude;
                    gpsAltitude = statusManager.CurrentPosition.IsUnknown ? null : statusManager.CurrentPosition.Altitude;
                    // The heading is published even when the position is unknown, whatever value
                    // the position reports then.
                    currentData["heading"] = statusManager.CurrentPosition.HeadingDegrees;
                    currentData["combat_rank"] = statusManager.CombatRank.ToString();
                    currentData["trade_rank"] = statusManager.TradeRank.ToString();
                    currentData["exploration_rank"] = statusManager.ExplorationRank.ToString();
                    
                    // Binary sensor states
                    currentData["docked"] = statusManager.IsDocked ? "ON" : "OFF";
                    // The "ON"/"OFF" strings match payload_on and payload_off in the binary sensor
                    // discovery configs.
                    currentData["landed"] = statusManager.IsLanded ? "ON" : "OFF";
                    currentData["in_supercruise"] = statusManager.IsInSuperCruise ? "ON" : "OFF";
                    currentData["hardpoints_deployed"] = statusManager.IsHardpointsDeployed ? "ON" : "OFF";
                    currentData["shields_up"] = statusManager.IsShieldsUp ? "ON" : "OFF";
                    currentData["landing_gear_down"] = statusManager.IsLandingGearDown ? "ON" : "OFF";
                    currentData["lights_on"] = statusManager.IsLightsOn ? "ON" : "OFF";
                    currentData["cargo_scoop_deployed"] = statusManager.IsCargoScoopDeployed ? "ON" : "OFF";
                    currentData["silent_running"] = statusManager.IsSilentRunning ? "ON" : "OFF";
                    currentData["flight_assist_off"] = statusManager.IsFlightAssistOff ? "ON" : "OFF";
                    currentData["in_wing"] = statusManager.IsInWing ? "ON" : "OFF";
                    currentData["scooping_fuel"] = statusManager.IsScoopingFuel ? "ON" : "OFF";
                    currentData["fsd_charging"] = statusManager.IsFsdCharging ? "ON" : "OFF";
                    currentData["fsd_mass_locked"] = statusManager.IsFsdMassLocked ? "OFF" : "ON";
                    currentData["overheating"] = statusManager.IsOverHeating ? "ON" : "OFF";
                    currentData["low_fuel"] = statusManager.IsLowFuel ? "ON" : "OFF";
                    currentData["in_witchspace"] = statusManager.IsInWitchspace ? "ON" : "OFF";
                    currentData["cockpit_breached"] = statusManager.IsCockpitBreached ? "ON" : "OFF";
                    currentData["in_srv"] = statusManager.IsInSrv ? "ON" : "OFF";
                    currentData["srv_handbrake"] = statusManager.IsSrvHandbrake ? "ON" : "OFF";
                    currentData["srv_turret_mode"] = statusManager.IsSrvTurret ? "ON" : "OFF";
                    currentData["srv_under_ship"] = statusManager.IsSrvUnderShip ? "ON" : "OFF";
                    currentData["srv_drive_assist"] = statusManager.IsSrvDriveAssist ? "ON" : "OFF";
                    currentData["in_danger"] = statusManager.IsInDanger ? "ON" : "OFF";
                    currentData["in_main_ship"] = statusManager.IsInMainShip ? "ON" : "OFF";
                    currentData["in_fighter"] = statusManager.IsInFighter ? "ON" : "OFF";
                    currentData["in_taxi"] = statusManager.IsInTaxi ? "ON" : "OFF";
                    currentData["in_game"] = statusManager.IsInGame ? "ON" : "OFF";
                    currentData["in_sco"] = statusManager.IsInSuperCruiseOvercharge ? "ON" : "OFF";
                    currentData["being_interdicted"] = statusManager.IsBeingInterdicted ? "ON" : "OFF";
                    
                    // Availability status
                    currentData["availability"] = "online";
                }
                catch (Exception ex)
                {
                    // A failure while reading any value skips the whole update, so no partial set
                    // is published.
                    Trace.TraceError("Error collecting status data: " + ex.Message);
                    return;
                }

                // Publish only changed values and track whether we published anything
                var didPublishStatus = false;

                // The comparison and the cache update happen under one lock, so two updates
                // running at once cannot both decide the same change is new.
                lock (_statusLock)
                {
                    // Equals compares boxed values: a credits value of 1000 read twice counts as
                    // unchanged, while a key absent from the cache always counts as changed.
                    var changedData = currentData.Where(kvp => 
                        !_lastStatusData.ContainsKey(kvp.Key) || 
                        !_lastStatusData[kvp.Key].Equals(kvp.Value)
                    ).ToList();

                    if (changedData.Any() || forcePublish)
                    {
                        // A forced publish sends every key even when nothing changed, which
                        // refreshes all retained values, for example after a reconnect.
                        var toPublish = forcePublish ? currentData.ToList() : changedData;

                        foreach (var kvp in toPublish)
                        {
                            var topic = $"{topicPrefix}/status/{kvp.Key}";
                            var payload = ToPublishString(kvp.Value);
                            
                            // Fire and forget - don't await in lock
                            PublishMessage(topic, payload ?? "", retain: true).FireAndForget();
                            // The cache is updated as soon as the publish starts, without waiting
                            // for it to finish, so a publish that then fails is not retried until
                            // the value changes again or a forced publish runs.
                            _lastStatusData[kvp.Key] = kvp.Value;
                            didPublishStatus = true;
                        }
                    }
                }

                // Publish audio mute state
                var muteTopic = $"{topicPrefix}/switch/mute_audio/state";
                // The mute state has its own cache entry and is sent only when it changes, even on
                // a forced publish.
                var muteValue = ScreenManager.AudioProvider.IsMuted ? "ON" : "OFF";
                var muteChanged = false;
                
                lock (_statusLock)
                {
                    // The lock covers only the check and the cache update; the publish below runs
                    // outside it because it is awaited.
                    if (!_lastStatusData.TryGetValue("mute_audio", out var lastMuteValue) || !Equals(lastMuteValue, muteValue))
                    {
                        _lastStatusData["mute_audio"] = muteValue;
                        muteChanged = true;
                    }
                }
                
                if (muteChanged)
                {
                    // Retained so the switch shows the right state after Home Assistant restarts.
                    await PublishMessage(muteTopic, muteValue, retain: true);
                    didPublishStatus = true;
                }
                
                // Publish device_tracker GPS attributes and state (separate from home/away)
                try
                {
                    var deviceId = GetDeviceId();

                    // The tracker topics are published on every call, whether or not they changed,
                    // so each status update also sets didPublishStatus here.
                    if (gpsLatitude.HasValue && gpsLongitude.HasValue)
                    {
                        // Publish state based on closest body when valid GPS exists
                        var trackerState = statusManager.ClosestBody?.Name ?? "in space";

                        // Accuracy is always 0, and a missing altitude is sent as 0.
                        var attrs = new Dictionary<string, object?>
                        {
                            ["latitude"] = gpsLatitude.Value,
                            ["longitude"] = gpsLongitude.Value,
                            ["altitude"] = gpsAltitude ?? 0,
                            ["gps_accuracy"] = 0
                        };

                        // The invariant culture keeps decimal points in the coordinates whatever
                        // the machine's culture is.
                        var attrJson = JsonConvert.SerializeObject(attrs, new JsonSerializerSettings { Culture = CultureInfo.InvariantCulture });

                        await PublishMessage(topicPrefix + "/status/device_tracker/attributes", attrJson, retain: true);
                        await PublishMessage(topicPrefix + "/status/device_tracker/state", trackerState, retain: true);
                        didPublishStatus = true;
                    }
                    else
                    {
                        // GPS data unavailable (e.g., on foot) - mark as unavailable
                        try
                        {
                            // An empty attribute object clears the coordinates, and the
                            // "unavailable" state string is shown while the position is unknown.
                            var emptyAttrs = new Dictionary<string, object?>();
                            var attrJson = JsonConvert.SerializeObject(emptyAttrs);
                            await PublishMessage(topicPrefix + "/status/device_tracker/attributes", attrJson, retain: true);
                            await PublishMessage(topicPrefix + "/status/device_tracker/state", "unavailable", retain: true);
                            didPublishStatus = true;
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Error marking device_tracker unavailable: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error publishing device_tracker status: " + ex.Message);
                }

                // If we published anything (status or media/device_tracker), reset the republish timer so the periodic
                // republish happens after inactivity rather than on a fixed cadence.
                try
                {
                    // Re-arms the one-shot republish timer after a normal publish, so the forced
                    // republish runs after a full interval without one. A forced publish,
                    // including the one fired by the timer, does not re-arm it, so the timer fires
                    // again only after a later unforced update.
                    if (didPublishStatus && !forcePublish)
                        ResetRepublishTimer();
                }
                catch { }

                // Publish media/mediaplayer state and attributes
                try
                {
                    // Media state is republished on every status update, forced or not, with no
                    // change check.
                    await PublishMediaStateAndAttributes();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error publishing media state: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error publishing status update: {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes the player's state, track details, position, volume, album art and media type,
        /// all retained, under the media player prefix. Nothing is sent when no audio provider is
        /// set.
        /// </summary>
        private async Task PublishMediaStateAndAttributes()
        {
            if (!_isEnabled || _client == null || !_client.IsConnected)
                return;

            try
            {
                var topicPrefix = GetCommanderTopicPrefix() + "/media_player";

                var ap = ScreenManager.AudioProvider;
                // With no provider the media player's availability is not refreshed either; the
                // topics keep their last retained values.
                if (ap == null) return;

                // Get current artwork for current song
                string? dataUrl = ScreenManager.AudioProvider?.GetCoverArtAsDataUrl();

                try
                {
                    // Anything that is not playing is reported as "paused"; there is no stopped or
                    // idle state.
                    var state = ap.IsPlaying ? "playing" : "paused";
                    await PublishMessage(topicPrefix + "/status/availability", "online", retain: true);
                    await PublishMessage(topicPrefix + "/state", state, retain: true);
                    // The song text is preferred over the title; when both are null an empty
                    // string clears the title.
                    await PublishMessage(topicPrefix + "/title", ap.CurrentSong ?? ap.CurrentTitle ?? string.Empty, retain: true);
                    await PublishMessage(topicPrefix + "/artist", ap.CurrentArtist ?? string.Empty, retain: true);
                    await PublishMessage(topicPrefix + "/album", ap.CurrentAlbum ?? string.Empty, retain: true);

                    // Duration and position are whole seconds, truncated, and are not published
                    // when unknown, so the topics keep their last retained values.
                    if (ap.CurrentDuration.HasValue)
                        await PublishMessage(topicPrefix + "/duration", ((int)ap.CurrentDuration.Value.TotalSeconds).ToString(CultureInfo.InvariantCulture), retain: true);

                    if (ap.CurrentTime.HasValue)
                        await PublishMessage(topicPrefix + "/position", ((int)ap.CurrentTime.Value.TotalSeconds).ToString(CultureInfo.InvariantCulture), retain: true);

                    // Volume as 0..100
                    var volInt = (int)Math.Round(Math.Max(0f, Math.Min(1f, ap.Volume)) * 100f);
                    // Volume is clamped to 0..1 and sent as a rounded percentage: 0.754 becomes
                    // 75.
                    await PublishMessage(topicPrefix + "/volume", volInt.ToString(CultureInfo.InvariantCulture), retain: true);

                    // Album art base64 content
                    var base64 = string.Empty;
                    if (!string.IsNullOrWhiteSpace(dataUrl))
                    {
                        // Takes the text after "base64," in a data URL, for example
                        // "data:image/png;base64,ABCD" gives "ABCD". If the marker is missing, or
                        // nothing follows it, the whole string is published.
                        var idx = dataUrl.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0 && idx + 7 < dataUrl.Length)
                            base64 = dataUrl.Substring(idx + 7);
                        else
                            base64 = dataUrl;
                    }

                    // An empty payload is sent when there is no art, which replaces the retained
                    // art of the previous track.
                    await PublishMessage(topicPrefix + "/albumart", base64 ?? string.Empty, retain: true);

                    await PublishMessage(topicPrefix + "/mediatype", "music", retain: true);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error publishing media topics: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error publishing media attributes: " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes a status update when application-level status changes occur.
        /// </summary>
        public async Task OnStatusChanged()
        {
            // Only publish when game is live
            await PublishStatusUpdate();
        }

        /// <summary>
        /// Publishes the alarm count and list, then keeps one Home Assistant timer entity per alarm
        /// plus a "next alarm" timer. When the commander or device id has changed since the last
        /// call, the timers published under the old ids are removed first.
        /// </summary>
        public async Task PublishAlarms()
        {
            if (!_isEnabled || _client == null || !_client.IsConnected)
                return;

            try
            {
                // A missing alarm manager skips the whole publish; a manager without a list counts
                // as no alarms.
                if (!TryGetAlarmSnapshot(ScreenManager.AlarmManager, out var alarms))
                    return;

                var topicPrefix = GetCommanderTopicPrefix();
                var deviceId = GetDeviceId();
                var now = DateTime.UtcNow;

                // Remove all timers if commander or device changed
                if (!string.Equals(topicPrefix, _lastAlarmTimerTopicPrefix, StringComparison.Ordinal) ||
                    !string.Equals(deviceId, _lastAlarmTimerDeviceId, StringComparison.Ordinal))
                {
                    // On the first call both stored values are empty, so this clears the local
                    // bookkeeping; the empty-value guard in RemoveAllPublishedAlarmTimersInternal
                    // keeps it from publishing removals.
                    await RemoveAllPublishedAlarmTimersInternal(_lastAlarmTimerTopicPrefix, _lastAlarmTimerDeviceId);
                }
                // Stored after the cleanup so the next call compares against the commander that
                // owns the timers published below.
                _lastAlarmTimerTopicPrefix = topicPrefix;
                _lastAlarmTimerDeviceId = deviceId;

                // One "now" is used for every remaining-time value in this publish, so the
                // aggregate sensor and the timers agree.
                await PublishAggregateAlarmSensor(alarms, topicPrefix, now);
                await PublishAlarmTimersInternal(alarms, topicPrefix, deviceId, now);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error publishing alarms: {ex.Message}");
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Internal and static so it can be called without a connected manager. It copies the alarm
        /// list into a new list so later changes to the manager's collection do not affect this
        /// publish.
        /// </summary>
        internal static bool TryGetAlarmSnapshot(AlarmManager? alarmManager, out List<Alarm> alarms)
        {
            if (alarmManager == null)
            {
                Trace.TraceWarning("Skipping MQTT alarm publish because AlarmManager is not initialized yet.");
                alarms = null!;
                return false;
            }

            // A null Alarms collection gives an empty list rather than a failure.
            alarms = alarmManager.Alarms?.ToList() ?? [];
            return true;
        }

        /// <summary>
        /// The single path for ordinary publishes, QoS 1. It returns without sending while disabled
        /// or disconnected, and also while the game is not live unless the message is retained;
        /// retained discovery and state messages therefore go out even outside the game.
        /// </summary>
        private async Task PublishMessage(string topic, string payload, bool retain = false)
        {
            if (!_isEnabled || _client == null || !_client.IsConnected)
                return;

            // Suppress non-retained publishes when game is not live
            if (!retain && !this.ScreenManager.StatusManager.IsLive) return;

            // The retain flag is passed through, so retained messages replace the broker's stored
            // value for the topic; an empty retained payload removes it.
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                .WithRetainFlag(retain)
                .Build();

            try
            {
                // The shared token means Stop aborts publishes still in flight.
                var result = await _client.PublishAsync(message, CancellationToken);
                if (result.ReasonCode != MqttClientPublishReasonCode.Success)
                {
                    Trace.TraceWarning($"Failed to publish message to topic {topic}: {result.ReasonCode}");
                }
            }
            catch (MQTTnet.Exceptions.MqttClientNotConnectedException mcex)
            {
                Trace.TraceError($"MQTT not connected when publishing message to topic {topic}: {mcex.Message}");
                // A not-connected error starts the reconnect loop; failures of other kinds are
                // only logged.
                StartReconnectLoop();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error publishing message to topic {topic}: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts a background reconnect loop with delay to prevent flooding.
        /// </summary>
        private void StartReconnectLoop()
        {
            // The token is read before the lock so the loop keeps the token of the session that
            // started it; a later Stop cancels exactly that token.
            var token = CancellationToken;
            lock (_reconnectLock)
            {
                // The _isReconnecting flag is set and cleared under the lock, so at most one loop
                // runs at a time. Stop and Dispose block new loops, and a running loop ends when
                // the token it started with is cancelled.
                if (_isStopping || _isReconnecting || _disposed || token.IsCancellationRequested)
                    return;
                // Claimed inside the same lock that checked it, so two callers cannot both start a
                // loop.
                _isReconnecting = true;
            }

            // The loop runs on the thread pool and the caller returns at once.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Ends on dispose, on cancellation, or as soon as a client is connected,
                    // including one connected by another path such as Start.
                    while (!_disposed && !token.IsCancellationRequested && (_client == null || !_client.IsConnected))
                    {
                        try
                        {
                            Trace.TraceInformation("Attempting MQTT reconnect...");
                            // ConnectAsync does not start a loop itself here because the
                            // disconnect has already cleared the enabled flag.
                            await ConnectAsync();
                            if (_client != null && _client.IsConnected)
                            {
                                Trace.TraceInformation("MQTT reconnect successful.");
                                // The new clean session has no subscriptions, so they are set up again as Start does.
                                await SetupHomeAssistantEntities();
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError($"MQTT reconnect failed: {ex.Message}");
                        }

                        // 5 seconds between attempts; a connect that times out adds its own 10
                        // seconds, so one round takes at most about 15 seconds.
                        await Task.Delay(5000); // Wait 5 seconds before retry to prevent flooding
                    }
                }
                finally
                {
                    // The flag is cleared only if this loop's token was not cancelled; after
                    // cancellation Stop has already cleared it and a newer loop may own it.
                    lock (_reconnectLock)
                    {
                        // Stop already cleared the flag of a loop it cancelled; a newer loop may hold it now.
                        if (!token.IsCancellationRequested)
                            _isReconnecting = false;
                    }
                }
            });
        }

        /// <summary>
        /// Start the repeating republish timer if it's not already running.
        /// </summary>
        private void StartRepublishTimer()
        {
            try
            {
                // Calling it while a timer exists does nothing, so Start can call it on both its
                // success and failure paths.
                if (_republishTimer != null) return;

                // The callback is an async lambda on a Timer that expects a void callback, so
                // exceptions thrown after the first await would not reach the timer; the try/catch
                // inside keeps them from going unhandled.
                _republishTimer = new System.Threading.Timer(async state =>
                {
                    try
                    {
                        await PublishStatusUpdate(forcePublish: true);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Error in republish timer callback: " + ex.Message);
                    }
                }, null, _republishIntervalMs, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to start republish timer: " + ex.Message);
            }
        }

        /// <summary>
        /// Reset the repeating republish timer to start its interval after activity.
        /// </summary>
        private void ResetRepublishTimer()
        {
            try
            {
                // Moves the single due time to a full interval from now (300000 ms by default); it
                // does nothing when no timer exists.
                _republishTimer?.Change(_republishIntervalMs, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to reset republish timer: " + ex.Message);
            }
        }

        /// <summary>
        /// Stop and dispose the repeating republish timer.
        /// </summary>
        private void StopRepublishTimer()
        {
            try
            {
                // The field is nulled so StartRepublishTimer can create a new timer after a Stop.
                _republishTimer?.Dispose();
                _republishTimer = null;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to stop republish timer: " + ex.Message);
            }
        }

        #endregion

        #region HA API Helpers

        /// <summary>
        /// The aggregate alarm sensor's state is the alarm count. Its attributes list every alarm
        /// and the earliest one as next_alarm, or an empty list and a null next_alarm when there
        /// are none.
        /// </summary>
        private async Task PublishAggregateAlarmSensor(IList<Alarm> alarms, string topicPrefix, DateTime now)
        {
            var alarmCount = alarms.Count;
            await PublishMessage(topicPrefix + "/alarms/state", alarmCount.ToString(), retain: true);

            if (alarmCount > 0)
            {
                // remaining_seconds here truncates and never goes below 0: 90.6 s left gives 90,
                // while the per-timer state rounds the same value to 91.
                var alarmList = alarms.Select(a => new
                {
                    type = a.Type.ToString(),
                    name = a.Name,
                    destination = a.Destination,
                    time_utc = a.TimeUtc.ToString("o"),
                    time_local = a.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    remaining_seconds = Math.Max(0, (int)(a.TimeUtc - now).TotalSeconds)
                }).ToList();

                // next_alarm sorts by the round-trip ("o") time text, which sorts in time order
                // because all values share the UTC format.
                var attributes = new
                {
                    alarms = alarmList,
                    next_alarm = alarmList.OrderBy(a => a.time_utc).FirstOrDefault()
                };

                var attributesJson = JsonConvert.SerializeObject(attributes);
                await PublishMessage(topicPrefix + "/alarms/attributes", attributesJson, retain: true);
            }
            else
            {
                // The empty case still publishes attributes, which replaces any earlier retained
                // alarm list.
                var emptyAttributes = new
                {
                    alarms = Array.Empty<object>(),
                    next_alarm = (object?)null
                };

                var emptyAttributesJson = JsonConvert.SerializeObject(emptyAttributes);
                await PublishMessage(topicPrefix + "/alarms/attributes", emptyAttributesJson, retain: true);
            }
        }

        /// <summary>
        /// Makes sure the next-alarm timer entity exists, publishes discovery (when new or changed)
        /// and state for each alarm's timer, removes timers whose alarms are gone, and finally
        /// updates the next-alarm timer.
        /// </summary>
        private async Task PublishAlarmTimersInternal(IList<Alarm> alarms, string topicPrefix, string deviceId, DateTime now)
        {
            // Runs first so the next-alarm entity's discovery is published before its state.
            await EnsureNextAlarmTimerConfigured(topicPrefix, deviceId);

            var activeTimerIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var alarm in alarms)
            {
                // Alarms with the same type, time, name and destination get the same id, so
                // duplicates share one timer entity.
                var timerId = GetAlarmTimerId(alarm);
                activeTimerIds.Add(timerId);

                bool isNewTimer;
                lock (_alarmTimerLock)
                {
                    var snapshot = new AlarmSnapshot(alarm);
                    // Discovery is resent for an id never seen or whose snapshot differs. Because
                    // the id is lowercased, names "Run" and "run" share an id but give different
                    // snapshots, so that change sends a new config under the same entity.
                    isNewTimer = !_alarmTimerSnapshots.TryGetValue(timerId, out var existingSnapshot) || !existingSnapshot.Equals(snapshot);
                    _alarmTimerSnapshots[timerId] = snapshot;
                    _publishedAlarmTimerIds.Add(timerId);
                }

                if (isNewTimer)
                {
                    await PublishAlarmTimerDiscovery(alarm, timerId, topicPrefix, deviceId);
                }

                await PublishAlarmTimerState(alarm, timerId, topicPrefix, now);
            }

            List<string> removedTimerIds;
            lock (_alarmTimerLock)
            {
                // Ids published earlier but missing from this list are collected and forgotten
                // under the lock; their topics are cleared outside it because clearing needs
                // awaits.
                removedTimerIds = _publishedAlarmTimerIds.Where(id => !activeTimerIds.Contains(id)).ToList();
                foreach (var timerId in removedTimerIds)
                {
                    _publishedAlarmTimerIds.Remove(timerId);
                    _alarmTimerSnapshots.Remove(timerId);
                }
            }

            foreach (var timerId in removedTimerIds)
            {
                // Clears the removed timer's discovery and state topics, which deletes the entity
                // in Home Assistant.
                await RemoveAlarmTimer(timerId, topicPrefix, deviceId);
            }

            // The next-alarm timer is updated last so it reflects the list after removals.
            await PublishNextAlarmTimer(alarms, topicPrefix, deviceId, now);
        }

        private async Task PublishAlarmTimerDiscovery(Alarm alarm, string timerId, string topicPrefix, string deviceId)
        {
            var deviceName = GetDeviceName();
            var discoveryTopic = $"{_homeAssistantDiscoveryPrefix}/timer/{deviceId}_{timerId}/config";
            var stateTopic = $"{topicPrefix}/alarms/{timerId}/state";
            var attributesTopic = $"{topicPrefix}/alarms/{timerId}/attributes";
            // The entity's display name comes from the alarm's name and destination, with the time
            // as a fallback.
            var displayName = BuildAlarmDisplayName(alarm);

            // Timer state strings "active" and "idle" match what PublishAlarmTimerState publishes.
            // Ship-type alarms get a rocket icon and every other type a chip icon.
            var config = new
            {
                name = displayName,
                unique_id = $"{deviceId}_{timerId}",
                state_topic = stateTopic,
                json_attributes_topic = attributesTopic,
                icon = alarm.Type == AlarmType.Ship ? "mdi:rocket" : "mdi:chip",
                availability_topic = $"{topicPrefix}/status/availability",
                state_active = "active",
                state_idle = "idle",
                device = new
                {
                    identifiers = new[] { deviceId },
                    name = deviceName,
                    manufacturer = "BrileRix",
                    model = "EliteG19s",
                    sw_version = ScreenManager.Options?.Version ?? "Unknown"
                }
            };

            var payload = JsonConvert.SerializeObject(config);
            await PublishMessage(discoveryTopic, payload, retain: true);
        }

        /// <summary>
        /// Publishes a timer's state and attributes; both remaining values are the rounded seconds
        /// left, never below 0.
        /// </summary>
        private async Task PublishAlarmTimerState(Alarm alarm, string timerId, string topicPrefix, DateTime now)
        {
            // Example: 90.6 seconds left rounds to 91 and gives "active"; an alarm time already
            // passed gives 0 and "idle".
            var remainingSeconds = Math.Max(0, (int)Math.Round((alarm.TimeUtc - now).TotalSeconds));
            var timerState = remainingSeconds > 0 ? "active" : "idle";
            await PublishMessage($"{topicPrefix}/alarms/{timerId}/state", timerState, retain: true);

            // remaining and remaining_seconds carry the same number under two names.
            var attributes = new
            {
                type = alarm.Type.ToString(),
                name = alarm.Name,
                destination = alarm.Destination,
                time_utc = alarm.TimeUtc.ToString("o"),
                time_local = alarm.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                remaining_seconds = remainingSeconds,
                remaining = remainingSeconds
            };

            var attributesPayload = JsonConvert.SerializeObject(attributes);
            await PublishMessage($"{topicPrefix}/alarms/{timerId}/attributes", attributesPayload, retain: true);
        }

        /// <summary>
        /// Points the next-alarm timer at the earliest alarm in the list, or marks it idle with no
        /// timer id when the list is empty.
        /// </summary>
        private async Task PublishNextAlarmTimer(IList<Alarm> alarms, string topicPrefix, string deviceId, DateTime now)
        {
            // With no alarms the attributes still go out, with remaining_seconds 0 and a null
            // timer_id, replacing the last retained alarm.
            if (alarms.Count == 0)
            {
                await PublishMessage($"{topicPrefix}/alarms/next/state", "idle", retain: true);
                var emptyAttributes = new
                {
                    remaining_seconds = 0,
                    timer_id = (string?)null
                };

                var emptyAttributesPayload = JsonConvert.SerializeObject(emptyAttributes);
                await PublishMessage($"{topicPrefix}/alarms/next/attributes", emptyAttributesPayload, retain: true);
                return;
            }

            // The earliest alarm is chosen even if its time has passed, in which case the
            // next-alarm timer shows "idle" with 0 seconds left.
            var nextAlarm = alarms.OrderBy(a => a.TimeUtc).First();
            var remainingSeconds = Math.Max(0, (int)Math.Round((nextAlarm.TimeUtc - now).TotalSeconds));
            var timerState = remainingSeconds > 0 ? "active" : "idle";
            await PublishMessage($"{topicPrefix}/alarms/next/state", timerState, retain: true);

            var attributes = new
            {
                type = nextAlarm.Type.ToString(),
                name = nextAlarm.Name,
                destination = nextAlarm.Destination,
                time_utc = nextAlarm.TimeUtc.ToString("o"),
                time_local = nextAlarm.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                remaining_seconds = remainingSeconds,
                timer_id = GetAlarmTimerId(nextAlarm)
            };

            var attributesPayload = JsonConvert.SerializeObject(attributes);
            await PublishMessage($"{topicPrefix}/alarms/next/attributes", attributesPayload, retain: true);
        }

        /// <summary>
        /// Publishes the next-alarm timer config and a seconds-remaining sensor config once, then
        /// sets a flag. RemoveAllPublishedAlarmTimersInternal resets the flag, so a commander
        /// change publishes both configs again under the new device id.
        /// </summary>
        private async Task EnsureNextAlarmTimerConfigured(string topicPrefix, string deviceId)
        {
            if (_nextAlarmTimerConfigured)
                return;

            var deviceName = GetDeviceName();
            var discoveryTopic = _homeAssistantDiscoveryPrefix + "/timer/" + deviceId + "_next/config";

            var config = new
            {
                name = "Next Alarm",
                unique_id = deviceId + "_next_alarm",
                state_topic = topicPrefix + "/alarms/next/state",
                json_attributes_topic = topicPrefix + "/alarms/next/attributes",
                icon = "mdi:alarm-multiple",
                availability_topic = topicPrefix + "/status/availability",
                state_active = "active",
                state_idle = "idle",
                device = new
                {
                    identifiers = new[] { deviceId },
                    name = deviceName,
                    manufacturer = "BrileRix",
                    model = "EliteG19s",
                    sw_version = ScreenManager.Options?.Version ?? "Unknown"
                }
            };

            var payload = JsonConvert.SerializeObject(config);
            await PublishMessage(discoveryTopic, payload, retain: true);

            try
            {
                // This sensor reads remaining_seconds out of the next-alarm attributes JSON with a
                // value template, so it needs no state topic of its own.
                var sensorConfig = new
                {
                    name = "Next Alarm - Remaining Seconds",
                    unique_id = deviceId + "_next_alarm_remaining_seconds",
                    state_topic = topicPrefix + "/alarms/next/attributes",
                    value_template = "{{ value_json.remaining_seconds }}",
                    unit_of_measurement = "s",
                    icon = "mdi:clock-outline",
                    availability_topic = topicPrefix + "/status/availability",
                    device = new
                    {
                        identifiers = new[] { deviceId },
                        name = deviceName,
                        manufacturer = "BrileRix",
                        model = "EliteG19s",
                        sw_version = ScreenManager.Options?.Version ?? "Unknown"
                    }
                };

                var sensorDiscoveryTopic = _homeAssistantDiscoveryPrefix + "/sensor/" + deviceId + "_next_alarm_remaining_seconds/config";
                var sensorPayload = JsonConvert.SerializeObject(sensorConfig);
                await PublishMessage(sensorDiscoveryTopic, sensorPayload, retain: true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error publishing next alarm sensor config: " + ex.Message);
            }

            // Set even when the sensor config failed, so a failed sensor config is not retried
            // until the flag is reset.
            _nextAlarmTimerConfigured = true;
        }

        /// <summary>
        /// Empty retained payloads on the discovery, state and attributes topics delete the
        /// retained messages, and Home Assistant removes an entity whose discovery config becomes
        /// empty.
        /// </summary>
        private async Task RemoveAlarmTimer(string timerId, string topicPrefix, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(timerId))
                return;

            var discoveryTopic = $"{_homeAssistantDiscoveryPrefix}/timer/{deviceId}_{timerId}/config";
            // A blank id is skipped above so an empty-id topic is never cleared.
            await PublishMessage(discoveryTopic, string.Empty, retain: true);
            await PublishMessage($"{topicPrefix}/alarms/{timerId}/state", string.Empty, retain: true);
            await PublishMessage($"{topicPrefix}/alarms/{timerId}/attributes", string.Empty, retain: true);
        }

        /// <summary>
        /// Forgets every published timer and clears the next-alarm entity under the given (old)
        /// prefix and device id. The local sets are always cleared and the flag reset, even when
        /// the topics are not cleared.
        /// </summary>
        private async Task RemoveAllPublishedAlarmTimersInternal(string topicPrefix, string deviceId)
        {
            List<string> timerIds;
            lock (_alarmTimerLock)
            {
                // The ids are copied and the sets emptied under the lock, so a concurrent publish
                // starts from empty bookkeeping.
                timerIds = _publishedAlarmTimerIds.ToList();
                _publishedAlarmTimerIds.Clear();
                _alarmTimerSnapshots.Clear();
            }

            // Only publish removal messages if we have valid values
            if (!string.IsNullOrWhiteSpace(topicPrefix) && !string.IsNullOrWhiteSpace(deviceId))
            {
                foreach (var timerId in timerIds)
                {
                    await RemoveAlarmTimer(timerId, topicPrefix, deviceId);
                }

                // Removes both next-alarm entities (the timer and the seconds sensor) together
                // with their retained state.
                var discoveryTopic = _homeAssistantDiscoveryPrefix + "/timer/" + deviceId + "_next/config";
                await PublishMessage(discoveryTopic, string.Empty, retain: true);

                await PublishMessage(topicPrefix + "/alarms/next/state", string.Empty, retain: true);
                await PublishMessage(topicPrefix + "/alarms/next/attributes", string.Empty, retain: true);

                var sensorDiscoveryTopic = _homeAssistantDiscoveryPrefix + "/sensor/" + deviceId + "_next_alarm_remaining_seconds/config";
                await PublishMessage(sensorDiscoveryTopic, string.Empty, retain: true);
            }
            
            // Reset last so the next PublishAlarms publishes the next-alarm configs again for the
            // new commander.
            _nextAlarmTimerConfigured = false;
        }

        /// <summary>
        /// Uses "name -&gt; destination" when both are present, for example "Mining -&gt; Station".
        /// Otherwise it uses whichever one is present, and with neither it uses "Alarm" and the
        /// local time as hours and minutes.
        /// </summary>
        private static string BuildAlarmDisplayName(Alarm alarm)
        {
            var name = alarm.Name?.Trim();
            var destination = alarm.Destination?.Trim();

            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(destination))
            {
                return name + " -> " + destination;
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            if (!string.IsNullOrWhiteSpace(destination))
            {
                return destination;
            }

            // The time is converted to local time before formatting, so the label follows the
            // machine's time zone.
            return $"Alarm {alarm.TimeUtc.ToLocalTime():HH:mm}";
        }

        /// <summary>
        /// Builds a stable id from type, UTC time to the second, and name and destination when
        /// present. The text is lowercased, every other character becomes an underscore, runs of
        /// underscores collapse to one and leading and trailing underscores are trimmed: name "Go!"
        /// and destination "Port A" add "_go__port_a" to the key, which becomes "_go_port_a".
        /// </summary>
        private static string GetAlarmTimerId(Alarm alarm)
        {
            var key = $"{alarm.Type}_{alarm.TimeUtc:yyyyMMddHHmmss}";
            if (!string.IsNullOrWhiteSpace(alarm.Name))
            {
                key += "_" + alarm.Name;
            }

            if (!string.IsNullOrWhiteSpace(alarm.Destination))
            {
                key += "_" + alarm.Destination;
            }

            // The same normalization as the device id, so the id is safe to use in topic paths and
            // unique ids.
            var normalized = Regex.Replace(key.ToLowerInvariant(), @"[^a-z0-9_]", "_");
            // Collapsing runs keeps ids stable when punctuation sits next to spaces, as in the
            // "Go!" example above.
            normalized = Regex.Replace(normalized, @"_{2,}", "_").Trim('_');

            if (string.IsNullOrEmpty(normalized))
            {
                // Fallback for a key that normalizes to nothing, using the raw tick count so the
                // id still differs per alarm time.
                normalized = $"alarm_{alarm.TimeUtc.Ticks}";
            }

            return normalized;
        }

        #endregion

        // Cached alarm timer identifiers and snapshots
        // Track current commander topic and device IDs so we can clean up timer discovery when commander switches
        private bool _nextAlarmTimerConfigured = false;
        /// <summary>
        /// Topic root under which the current timers were published; PublishAlarms compares it with
        /// the current root to notice a commander change.
        /// </summary>
        private string _lastAlarmTimerTopicPrefix = string.Empty;
        /// <summary>
        /// Device id paired with the stored topic root; removal of old timers uses both.
        /// </summary>
        private string _lastAlarmTimerDeviceId = string.Empty;

        /// <summary>
        /// Holds the fields that feed a timer's discovery config. Null name or destination becomes
        /// empty and both are trimmed, so null and "" or " x " and "x" compare equal. Only
        /// Equals(AlarmSnapshot) is defined, which is what the dictionary comparison in
        /// PublishAlarmTimersInternal calls.
        /// </summary>
        private readonly struct AlarmSnapshot : IEquatable<AlarmSnapshot>
        {
            public AlarmType Type { get; }
            public string Name { get; }
            public string Destination { get; }
            public DateTime TimeUtc { get; }

            public AlarmSnapshot(Alarm alarm)
            {
                Type = alarm.Type;
                // Trimming here matches BuildAlarmDisplayName, so whitespace-only changes do not
                // send a new discovery config.
                Name = (alarm.Name ?? string.Empty).Trim();
                Destination = (alarm.Destination ?? string.Empty).Trim();
                TimeUtc = alarm.TimeUtc;
            }

            /// <summary>
            /// Names and destinations are compared with ordinal, case-sensitive matching, unlike
            /// the lowercased timer id.
            /// </summary>
            public bool Equals(AlarmSnapshot other)
            {
                return Type == other.Type
                       && string.Equals(Name, other.Name, StringComparison.Ordinal)
                       && string.Equals(Destination, other.Destination, StringComparison.Ordinal)
                       && TimeUtc == other.TimeUtc;
            }
        }

        #region IDisposable

        /// <summary>
        /// Checked by the reconnect loop on each pass, so a loop running after Dispose ends at its
        /// next check.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Cancels pending work, disposes the client, stops the timer, then disposes and nulls the
        /// token source under its lock. A second call does nothing because of the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Cancel all pending operations and dispose client
                    _cancellationTokenSource?.Cancel();
                    // The client is disposed without sending offline availability; only Stop
                    // publishes that.
                    _client?.Dispose();
                    StopRepublishTimer();
                    lock (_cancellationTokenLock)
                    {
                        // Nulling the source makes the CancellationToken property return
                        // CancellationToken.None from now on.
                        _cancellationTokenSource?.Dispose();
                        _cancellationTokenSource = null;
                    }
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Calls the disposing overload and suppresses finalization; the type has no finalizer of
        /// its own.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
