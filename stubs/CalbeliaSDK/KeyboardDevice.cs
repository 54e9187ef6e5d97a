// Stand-in for the keyboard LCD and LED SDK (namespace CalbeliaSDK): a keyboard with a colour LCD 320x240, a mono
// LCD 160x43, LCD soft buttons and per-key RGB LEDs. No such keyboard is attached here, so the device is absent
// unless the environment variable ELITEG19S_KEYBOARD_DIR names a folder. Then it reports both LCDs and the LEDs and
// works on that folder: each frame shown goes to color.png / mono.png, the LED colours to leds.txt, and every line
// written to buttons.txt (a soft-button name such as "Ok" or "Mono2") becomes a press of that button.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace CalbeliaSDK;

/// <summary>The LCD soft buttons: four under the mono LCD, seven beside the colour LCD.</summary>
public enum LcdButton { Mono0, Mono1, Mono2, Mono3, Left, Right, Ok, Cancel, Up, Down, Menu }

/// <summary>Lights that take one colour at a time.</summary>
public enum LedZone { Keyboard, Mouse }

public class LcdButtonEventArgs(LcdButton button) : EventArgs
{
    public LcdButton Button { get; } = button;
}

public sealed class KeyboardDevice : IDisposable
{
    public const string FolderVariable = "ELITEG19S_KEYBOARD_DIR";
    public const int ColorWidth = 320, ColorHeight = 240, MonoWidth = 160, MonoHeight = 43;
    public const int LedBitmapWidth = 21, LedBitmapHeight = 6;

    private readonly string folder;
    private readonly object ledLock = new();
    private readonly object frameLock = new();
    private readonly int[][] zones = [[0, 0, 0], [0, 0, 0]];
    private readonly SortedDictionary<string, int[]> keys = new(StringComparer.Ordinal);
    private readonly Timer buttonPoll;
    private byte[]? ledBitmap;
    private byte[]? lastColorFrame, lastMonoFrame;

    private KeyboardDevice(string folder)
    {
        this.folder = folder;
        buttonPoll = new Timer(_ => PollButtons(), null, 100, 100);
    }

    /// <summary>Opens the keyboard; null when none is attached.</summary>
    public static KeyboardDevice? Open(string appName)
    {
        var folder = Environment.GetEnvironmentVariable(FolderVariable);
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        Directory.CreateDirectory(folder);
        Trace.TraceInformation($"Keyboard stand-in for '{appName}' writes LCD frames and LED colours to {folder}");
        return new KeyboardDevice(folder);
    }

    public bool HasColorLcd => true;
    public bool HasMonoLcd => true;
    public bool HasLeds => true;

    public event EventHandler<LcdButtonEventArgs>? ButtonDown;

    /// <summary>Shows a colour frame: ColorWidth x ColorHeight pixels, 4 bytes each in B, G, R, A order.</summary>
    public void ShowColorFrame(byte[] bgra)
    {
        lock (frameLock)
        {
            if (IsNewFrame(ref lastColorFrame, bgra, ColorWidth * ColorHeight * 4))
            {
                SavePng("color.png", ColorWidth, ColorHeight, i => Color.FromArgb(bgra[i * 4 + 2], bgra[i * 4 + 1], bgra[i * 4]));
            }
        }
    }

    /// <summary>Shows a mono frame: MonoWidth x MonoHeight pixels, one byte each, non-zero = dark.</summary>
    public void ShowMonoFrame(byte[] pixels)
    {
        lock (frameLock)
        {
            if (IsNewFrame(ref lastMonoFrame, pixels, MonoWidth * MonoHeight))
            {
                SavePng("mono.png", MonoWidth, MonoHeight, i => pixels[i] != 0 ? Color.Black : Color.White);
            }
        }
    }

    /// <summary>Sets a zone to one colour, each channel 0-100 %. The keyboard zone also clears the per-key colours.</summary>
    public void SetLighting(LedZone zone, int redPercent, int greenPercent, int bluePercent)
    {
        lock (ledLock)
        {
            zones[(int)zone] = [Percent(redPercent), Percent(greenPercent), Percent(bluePercent)];
            if (zone == LedZone.Keyboard)
            {
                keys.Clear();
                ledBitmap = null;
            }

            WriteLeds();
        }
    }

    /// <summary>Sets the keys from a LedBitmapWidth x LedBitmapHeight bitmap, 4 bytes per key in B, G, R, A order.</summary>
    public void SetLightingFromBitmap(byte[] bgra)
    {
        lock (ledLock)
        {
            ledBitmap = bgra.Take(LedBitmapWidth * LedBitmapHeight * 4).ToArray();
            keys.Clear();
            WriteLeds();
        }
    }

    /// <summary>Sets one key, each channel 0-100 %.</summary>
    public void SetKeyLighting(string keyName, int redPercent, int greenPercent, int bluePercent)
    {
        lock (ledLock)
        {
            keys[keyName] = [Percent(redPercent), Percent(greenPercent), Percent(bluePercent)];
            WriteLeds();
        }
    }

    private static int Percent(int value) => Math.Max(0, Math.Min(100, value));

    private void WriteLeds()
    {
        var text = new StringBuilder();
        text.AppendLine($"keyboard {string.Join(" ", zones[0])}");
        text.AppendLine($"mouse {string.Join(" ", zones[1])}");
        foreach (var key in keys)
        {
            text.AppendLine($"key {key.Key} {string.Join(" ", key.Value)}");
        }

        if (ledBitmap is not null)
        {
            text.AppendLine("bitmap");
            for (int y = 0; y < LedBitmapHeight; y++)
            {
                var row = Enumerable.Range(0, LedBitmapWidth).Select(x => (y * LedBitmapWidth + x) * 4)
                    .Select(i => i + 2 < ledBitmap.Length ? $"{ledBitmap[i + 2]:X2}{ledBitmap[i + 1]:X2}{ledBitmap[i]:X2}" : "000000");
                text.AppendLine(string.Join(" ", row));
            }
        }

        Replace("leds.txt", path => File.WriteAllText(path, text.ToString()));
    }

    private static bool IsNewFrame(ref byte[]? last, byte[] frame, int expectedLength)
    {
        if (frame is null || frame.Length < expectedLength)
        {
            throw new ArgumentException($"A frame needs {expectedLength} bytes", nameof(frame));
        }

        if (last is not null && last.AsSpan().SequenceEqual(frame.AsSpan(0, expectedLength)))
        {
            return false;
        }

        last = frame.Take(expectedLength).ToArray();
        return true;
    }

    private void SavePng(string name, int width, int height, Func<int, Color> pixel)
    {
        using var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        var argb = new int[width * height];
        for (int i = 0; i < argb.Length; i++)
        {
            argb[i] = pixel(i).ToArgb();
        }

        for (int y = 0; y < height; y++)
        {
            Marshal.Copy(argb, y * width, data.Scan0 + y * data.Stride, width);
        }

        image.UnlockBits(data);
        Replace(name, path => image.Save(path, ImageFormat.Png));
    }

    /// <summary>Writes a file next to its target and then swaps it in, so a reader never sees half a file.</summary>
    private void Replace(string name, Action<string> write)
    {
        var target = Path.Combine(folder, name);
        var temp = target + "." + Environment.CurrentManagedThreadId + ".tmp";
        try
        {
            write(temp);
            if (File.Exists(target))
            {
                File.Replace(temp, target, null);
            }
            else
            {
                File.Move(temp, target);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Keyboard stand-in could not write {target}: {ex.Message}");
            try { File.Delete(temp); } catch { }
        }
    }

    private void PollButtons()
    {
        var path = Path.Combine(folder, "buttons.txt");
        string[] lines;
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            lines = File.ReadAllLines(path);
            File.Delete(path);
        }
        catch (IOException)
        {
            return; // still being written; next poll
        }

        foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            if (Enum.TryParse(line, true, out LcdButton button) && Enum.IsDefined(typeof(LcdButton), button))
            {
                ButtonDown?.Invoke(this, new LcdButtonEventArgs(button));
            }
            else
            {
                Trace.TraceWarning($"Keyboard stand-in: '{line}' in buttons.txt is no soft button ({string.Join(", ", Enum.GetNames(typeof(LcdButton)))})");
            }
        }
    }

    public void Dispose() => buttonPoll.Dispose();
}
