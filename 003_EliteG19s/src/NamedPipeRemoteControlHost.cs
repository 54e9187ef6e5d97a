using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EliteG19s
{
    /// <summary>
    /// Serves the remote-control pipe the voice-command plug-in talks to. Each connection carries
    /// one JSON line {"command": IRemoteControl method, "args": [positional]} and gets one line
    /// back, {"success": true, "result": ...} or {"success": false, "error": "..."}. The method is
    /// called on the program's RemoteControl with the arguments bound by position; missing trailing
    /// arguments take the parameter defaults. The host ends when the kill event is set.
    /// </summary>
    internal sealed class NamedPipeRemoteControlHost : IDisposable
    {
        private readonly ScreenManager screenManager;
        private readonly AutoResetEvent killEvent;
        private readonly string pipeName;
        private readonly CancellationTokenSource cts = new();
        private Thread? listenThread;
        private RegisteredWaitHandle? killRegistration;

        public NamedPipeRemoteControlHost(ScreenManager screenManager, AutoResetEvent killEvent, string pipeName)
        {
            this.screenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));
            this.killEvent = killEvent;
            this.pipeName = pipeName;
        }

        public void Start()
        {
            if (listenThread != null) return;
            if (killEvent != null)
                killRegistration = ThreadPool.RegisterWaitForSingleObject(killEvent, (_, _) => Shutdown(), null, Timeout.Infinite, true);
            listenThread = new Thread(Listen) { IsBackground = true, Name = "Remote control pipe" };
            listenThread.Start();
            Trace.TraceInformation($"Remote control listening on pipe '{pipeName}'");
        }

        public void Dispose()
        {
            Shutdown();
            killRegistration?.Unregister(null);
        }

        private void Shutdown()
        {
            if (cts.IsCancellationRequested) return;
            cts.Cancel();
            // A blocking wait for a client is released by connecting to it once.
            try
            {
                using var wake = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                wake.Connect(200);
            }
            catch (Exception)
            {
            }
        }

        private void Listen()
        {
            while (!cts.IsCancellationRequested)
            {
                NamedPipeServerStream server;
                try
                {
                    server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    server.WaitForConnection();
                }
                catch (Exception ex)
                {
                    if (cts.IsCancellationRequested) break;
                    Trace.TraceError("Remote control pipe error: " + ex.Message);
                    Thread.Sleep(1000);
                    continue;
                }
                if (cts.IsCancellationRequested)
                {
                    server.Dispose();
                    break;
                }
                Task.Run(() => Serve(server));
            }
            Trace.TraceInformation("Remote control pipe stopped");
        }

        private void Serve(NamedPipeServerStream server)
        {
            using (server)
            {
                try
                {
                    var reader = new StreamReader(server, new UTF8Encoding(false));
                    string? line = reader.ReadLine();
                    if (line == null) return;
                    string reply = Handle(line).ToString(Formatting.None);
                    var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
                    writer.WriteLine(reply);
                    try { server.WaitForPipeDrain(); } catch (PlatformNotSupportedException) { }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Remote control pipe connection failed: " + ex.Message);
                }
            }
        }

        private JObject Handle(string line)
        {
            string command = "";
            try
            {
                var request = JObject.Parse(line);
                command = request.Value<string>("command") ?? "";
                var args = request["args"] as JArray ?? new JArray();
                var remoteControl = screenManager._remoteControl ?? throw new InvalidOperationException("Remote control is not running");
                MethodInfo method = typeof(IRemoteControl).GetMethods().FirstOrDefault(m => m.Name == command && m.GetParameters().Length >= args.Count)
                    ?? throw new MissingMethodException($"Unknown remote control command '{command}'");
                object? result = method.Invoke(remoteControl, BindArguments(method.GetParameters(), args));
                return new JObject { ["success"] = true, ["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result) };
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException { InnerException: not null } tie ? tie.InnerException : ex;
                Trace.TraceWarning($"Remote control command '{command}' failed: {error.Message}");
                return new JObject { ["success"] = false, ["error"] = error.Message };
            }
        }

        private static object?[] BindArguments(ParameterInfo[] parameters, JArray args)
        {
            var values = new object?[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (i < args.Count)
                    values[i] = args[i].Type == JTokenType.Null ? (type.IsValueType ? Activator.CreateInstance(type) : null) : args[i].ToObject(type);
                else if (parameters[i].HasDefaultValue)
                    values[i] = parameters[i].DefaultValue;
                else if (parameters[i].IsDefined(typeof(ParamArrayAttribute)))
                    values[i] = Array.CreateInstance(type.GetElementType()!, 0);
                else
                    throw new ArgumentException($"Missing argument '{parameters[i].Name}'");
            }
            return values;
        }
    }
}
