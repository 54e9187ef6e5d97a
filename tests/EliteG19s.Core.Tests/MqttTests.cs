using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MQTTnet;
using MQTTnet.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Core.Tests;

// Home automation talks to the program through an MQTT broker (mosquitto, started by the fixture).
[Collection(ProgramCollection.Name)]
public class MqttTests(ProgramFixture program)
{
    private const string Prefix = "eliteg19s/journal/jameson";

    private async Task<(IMqttClient, BlockingCollection<MqttApplicationMessage>)> Connect()
    {
        var client = new MqttClientFactory().CreateMqttClient();
        var received = new BlockingCollection<MqttApplicationMessage>();
        client.ApplicationMessageReceivedAsync += e => { received.Add(e.ApplicationMessage); return Task.CompletedTask; };
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("localhost", program.MqttPort).Build());
        await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(f => f.WithTopic(Prefix + "/#").WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)).Build());
        return (client, received);
    }

    private static MqttApplicationMessage WaitFor(BlockingCollection<MqttApplicationMessage> received, string topic, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
            if (received.TryTake(out var m, 200) && m.Topic == topic) return m;
        return null;
    }

    /// <summary>Publishes the GetStatus command until its result comes back (null if it never does).</summary>
    private async Task<MqttApplicationMessage> AskForStatus()
    {
        var (client, received) = await Connect();
        using (client)
        {
            // The program subscribes to commands once it is connected and live; until then a command is not heard.
            MqttApplicationMessage result = null;
            for (int i = 0; i < 20 && result == null; i++)
            {
                await client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(Prefix + "/command/GetStatus").WithPayload("{}").Build());
                result = WaitFor(received, Prefix + "/command/GetStatus/result", 500);
            }
            return result;
        }
    }

    [Fact]
    public async Task CommandPublishedToTheBrokerRunsAndItsResultComesBack()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.MqttManager.IsEnabled && program.Sm.StatusManager.Commander.Name == "Jameson"));
        var result = await AskForStatus();

        Assert.NotNull(result);
        Assert.Equal("Jameson", (string)JObject.Parse(result.ConvertPayloadToString())["CommanderName"]);
    }

    [Fact]
    public async Task CommandIsHeardAgainAfterTheConnectionIsRestarted()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.MqttManager.IsEnabled && program.Sm.StatusManager.Commander.Name == "Jameson"));
        await program.Sm.MqttManager.OnCommanderChanged(); // the commander's entities are set up on this connection
        await program.Sm.MqttManager.Restart(); // a new clean session: the broker has forgotten the program's subscriptions
        Assert.NotNull(await AskForStatus());
    }

    [Fact]
    public async Task StopEndsTheReconnectLoopSoTheNextStartConnectsOnce()
    {
        // A second manager of the program whose broker first refuses (a reconnect loop waits 5 s to retry), then takes
        // connections and never answers, so the next start waits 10 s for its answer.
        var options = program.Sm.Options.Mqtt;
        int realPort = options.Port, port = ProgramFixture.FreeTcpPort(), accepted = 0;
        var broker = new TcpListener(IPAddress.Loopback, port);
        var connections = new ConcurrentBag<TcpClient>();
        var manager = new EliteG19s.Mqtt.MqttManager(program.Sm, program.Sm._remoteControl);
        Task start = null;
        try
        {
            options.Port = port;
            await manager.Start();
            await manager.Stop();
            broker.Start();
            _ = Task.Run(async () => { while (true) { connections.Add(await broker.AcceptTcpClientAsync()); Interlocked.Increment(ref accepted); } });
            start = manager.Start();
            await Task.Delay(7000);
            Assert.Equal(1, Volatile.Read(ref accepted)); // the stopped loop did not connect a second client
        }
        finally
        {
            options.Port = realPort;
            await manager.Stop();
            if (start != null) await start;
            manager.Dispose();
            broker.Stop();
            foreach (var connection in connections) connection.Close();
        }
    }

    [Fact]
    public async Task JournalEventIsPublishedToTheBroker()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.MqttManager.IsEnabled && program.Sm.StatusManager.IsLive));
        var (client, received) = await Connect();
        using (client)
        {
            // Only events of the live game are published; until the program is live an event is not sent.
            MqttApplicationMessage message = null;
            for (int i = 0; i < 20 && message == null; i++)
            {
                program.AppendJournal(new JObject { ["event"] = "Music", ["MusicTrack"] = "Exploration" });
                message = WaitFor(received, Prefix + "/Music", 500);
            }

            Assert.NotNull(message);
            Assert.Contains("Exploration", message.ConvertPayloadToString());
        }
    }
}
