using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Tests;

// Part 006: the desktop program as a user starts it, mono on its executable with a portable data folder and the keyboard
// stand-in: the splash draws text before the renderer starts, and the LCD's icons still come from the embedded icon font.
public class ProgramStartTests
{
    [Fact]
    public void HeaderMenuIconDrawsWithTheEmbeddedIconFont()
    {
        string root = Path.Combine(Path.GetTempPath(), "eliteg19s-exe-" + Guid.NewGuid().ToString("N"));
        string data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName, keyboard = Path.Combine(root, "keyboard");
        File.WriteAllText(Path.Combine(data, "options.json"), new JObject
        {
            ["Version"] = "1.0", ["JournalsFolder"] = root, ["DisplayOptions"] = new JObject { ["UseWindow"] = "never" },
        }.ToString());
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "EliteG19s.Windows.exe")}\" --portable \"{data}\"") { UseShellExecute = false };
        // Its own temporary folder holds its remote-control pipe.
        start.EnvironmentVariables["TMPDIR"] = start.EnvironmentVariables["HOME"] = root;
        start.EnvironmentVariables["ELITEG19S_KEYBOARD_DIR"] = keyboard;
        using var program = Process.Start(start);
        try
        {
            // The menu icon at the header's left is three bars; without the icon font it is a box with the code in hex.
            int bars = 0;
            for (var until = DateTime.UtcNow.AddSeconds(90); bars < 3 && DateTime.UtcNow < until && !program.HasExited; Thread.Sleep(500))
                bars = Bars(Path.Combine(keyboard, "color.png"));
            Assert.True(bars >= 3, $"the menu icon shows {bars} bars");
        }
        finally
        {
            if (!program.HasExited) program.Kill();
            program.WaitForExit(10000);
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    // Rows of the icon's cell (left of the colour LCD's header) lit across 10 pixels or more.
    private static int Bars(string lcd)
    {
        try
        {
            using var file = new FileStream(lcd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var frame = new Bitmap(file);
            int bars = 0;
            for (int y = 2; y < 20; y++)
            {
                int run = 0, longest = 0;
                for (int x = 0; x < 24; x++)
                    longest = Math.Max(longest, run = frame.GetPixel(x, y).GetBrightness() > 0.4f ? run + 1 : 0);
                if (longest >= 10) bars++;
            }
            return bars;
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            return 0;
        }
    }
}
