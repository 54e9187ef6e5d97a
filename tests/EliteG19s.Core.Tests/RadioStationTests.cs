/*
 * Serves the program's own synthesized speech, repeated three times, from a loopback HTTP server
 * as an MP3 stream with an ICY title block after every 8192 audio bytes. The station is added to
 * both the options and the radio manager, then started through the remote-control proxy by its
 * name in lower case. The test waits until the audio provider plays it and shows the station name
 * joined to the stream title. It then waits for a new file in the audio folder, lets playback run
 * a second, stops the radio, and checks that a new file holds audible samples.
 */
extern alias plugin;
using System.Text;
using EliteG19s.Radio;
using NAudio.Wave;
using Xunit;
using Proxy = plugin::EliteG19s.VoiceAttack.RemoteControlProxy;

namespace EliteG19s.Core.Tests;

// A configured internet radio station, started by the remote command, plays its MP3 stream through the radio manager
// onto the output stand-in and shows the stream's ICY title.
[Collection(ProgramCollection.Name)]
public class RadioStationTests(ProgramFixture program)
{
    /// <summary>
    /// The file is opened with read-write sharing so it can be read while it may still be open for
    /// writing; only IEEE float files can pass, and a sample counts as sound above 0.05 in
    /// magnitude, with any trailing partial sample ignored.
    /// </summary>
    private static bool HasStreamSound(string file)
    {
        using var reader = new WaveFileReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        if (reader.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat) return false;
        var bytes = new byte[reader.Length];
        int read = reader.Read(bytes, 0, bytes.Length);
        return Enumerable.Range(0, read / 4).Any(i => Math.Abs(BitConverter.ToSingle(bytes, 4 * i)) > 0.05f);
    }

    [Fact]
    public async Task StationStreamPlaysAndShowsItsIcyTitle()
    {
        // Real MP3 audio from the program's own speech, a few times over, with an ICY title block after every 8 KiB.
        var speech = await program.Sm.TTSManager.SpeakAsync("<speak version=\"1.0\" xml:lang=\"en-GB\"><voice name=\"en-GB-RyanNeural\">This is Loopback FM, the sound of the black.</voice></speak>");
        var audio = Enumerable.Repeat(speech, 3).SelectMany(b => b).ToArray();
        const int metaInt = 8192;
        var title = Encoding.ASCII.GetBytes("StreamTitle='Lave Radio - Fuel Rats Anthem';");
        // One length byte, then the title padded with zeros to a multiple of 16: the 44-byte title
        // gives 48 bytes, a 49-byte block and a length byte of 3.
        var block = new byte[1 + (title.Length + 15) / 16 * 16];
        block[0] = (byte)((block.Length - 1) / 16);
        title.CopyTo(block, 1);
        using var server = new LoopbackHttpServer(c =>
        {
            c.Response.ContentType = "audio/mpeg";
            c.Response.AddHeader("icy-metaint", metaInt.ToString());
            // Only whole 8192-byte chunks are sent, each followed by one title block, so the
            // client finds metadata exactly where icy-metaint says; a shorter tail is dropped.
            for (int at = 0; at + metaInt <= audio.Length; at += metaInt)
            {
                c.Response.OutputStream.Write(audio, at, metaInt);
                c.Response.OutputStream.Write(block, 0, block.Length);
            }
        });
        var station = new RadioStation { Name = "Loopback FM", Url = new Uri(server.BaseUrl + "live") };
        program.Sm.Options.RadioStations.Add(station);
        program.Sm.RadioManager.Stations.AddLast(station);
        // Files already there are remembered so that later checks look only at files this playback
        // writes.
        var before = Directory.CreateDirectory(program.AudioFolder).GetFiles().Select(f => f.FullName).ToArray();
        var controller = program.Sm.AudioController;

        new Proxy().ListenToRadiostation("loopback fm");
        Assert.True(ProgramFixture.Eventually(() => program.Sm.RadioManager.StationPlaying == station && controller.AudioProvider.IsPlaying
            && controller.AudioProvider.CurrentTitle == "Loopback FM: Lave Radio - Fuel Rats Anthem"), $"shown: {controller.AudioProvider.CurrentTitle}");
        Assert.Equal("Fuel Rats Anthem", controller.AudioProvider.ShortTitle);
        Assert.True(ProgramFixture.Eventually(() => Directory.GetFiles(program.AudioFolder).Except(before).Any()), "the stream did not reach the output");
        // Gives playback time to write samples before the radio stops.
        Thread.Sleep(1000);
        program.Sm.RadioManager.Stop();

        // The output file of the stream's playback has sound in it.
        Assert.Contains(Directory.GetFiles(program.AudioFolder).Except(before), HasStreamSound);
    }
}
