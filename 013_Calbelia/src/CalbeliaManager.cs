using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using CalbeliaSDK;

namespace Calbelia;

/// <summary>
/// Drives the keyboard through its SDK: frames for the colour and mono LCDs, the LCD soft buttons, and the LEDs
/// (keyboard and mouse zones, single keys, the per-key bitmap) with timed fades and flashes. LED colours can also go
/// to another light provider. Without a keyboard, Initialize reports nothing available and every call is a no-op.
/// </summary>
public class CalbeliaManager : IDisposable
{
    public const int ColorWidth = 320;
    public const int ColorHeight = 240;
    public const int MonoWidth = 160;
    public const int MonoHeight = 43;

    private const int TimerIntervalMs = 40;

    // Static because per-key colours are set through a static call; there is one keyboard.
    private static KeyboardDevice? device;

    private readonly string appName;
    private readonly bool useDirectUsb;
    private readonly object ledLock = new();
    private readonly Timer ledTimer;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly byte[] colorPixels = new byte[ColorWidth * ColorHeight * 4];
    private readonly byte[] monoPixels = new byte[MonoWidth * MonoHeight * 4];
    private readonly byte[] monoFrame = new byte[MonoWidth * MonoHeight];

    private CalbeliaLedTarget ledTarget = CalbeliaLedTarget.Zones;
    private bool timerEnabled;
    // Colours are R, G, B(, A) from 0 to 255.
    private float[] restingColor = [0, 0, 0];
    private float[]? fadeFrom, fadeTo;
    private LedZone[] fadeZones = [];
    private long fadeStartMs;
    private int fadeDurationMs;
    private bool isFlashing;
    private float[] flashColor = [0, 0, 0], flashAltColor = [0, 0, 0];
    private LedZone[] flashZones = [];
    private long flashStartMs;
    private int flashPeriodMs;
    private bool flashUpdatesOtherProvider;
    private double otherProviderIntensity = 1;
    // The displays that draw on the LCDs: presses of each LCD's buttons belong to its display.
    private object? colorDisplay, monoDisplay;

    public CalbeliaManager(string appName, bool useDirectUsb)
    {
        this.appName = appName;
        this.useDirectUsb = useDirectUsb;
        ledTimer = new Timer(_ => OnTimer(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public event EventHandler<CalbeliaButtonEventArgs>? OnButtonDown;

    public bool IsColorAvailable { get; private set; }
    public bool IsMonoAvailable { get; private set; }
    public bool IsLedAvailable { get; private set; }

    /// <summary>The Arx applet host (a phone companion of the keyboard software) is never present here.</summary>
    public bool IsArxAvailable => false;

    public bool IsSetBackgroundColor { get; set; }

    public IOtherLightProvider? OtherLightProvider { get; set; }

    public bool IsOtherLightProviderAvailable => OtherLightProvider?.IsAvailable == true;

    /// <summary>False while a flash owns the lights, or when there are no lights.</summary>
    public bool CanLedColorBeSet => (IsLedAvailable || IsOtherLightProviderAvailable) && !isFlashing;

    public (bool colorLcd, bool monoLcd, bool led) Initialize(float[] defaultLedColors, bool setBackground)
    {
        IsSetBackgroundColor = setBackground;
        device = KeyboardDevice.Open(appName);
        if (device is null)
        {
            Trace.TraceInformation($"No Calbelia keyboard found (direct USB: {useDirectUsb})");
            return (false, false, false);
        }

        device.ButtonDown += Device_ButtonDown;
        IsColorAvailable = device.HasColorLcd;
        IsMonoAvailable = device.HasMonoLcd;
        IsLedAvailable = device.HasLeds;

        if (IsLedAvailable && setBackground && defaultLedColors is { Length: >= 3 })
        {
            restingColor = defaultLedColors;
            Apply([LedZone.Keyboard], defaultLedColors);
        }

        return (IsColorAvailable, IsMonoAvailable, IsLedAvailable);
    }

    /// <summary>
    /// Raises OnButtonDown for a down event, as a press on the device would. The sender is the display the press
    /// belongs to, or null for all keyboard displays.
    /// </summary>
    public void SimulateEvent(object? sender, CalbeliaEvents calbeliaEvent, CalbeliaButtons button)
    {
        if (button != CalbeliaButtons.None &&
            calbeliaEvent is CalbeliaEvents.ButtonDown or CalbeliaEvents.LCDSoftButtonDown)
        {
            OnButtonDown?.Invoke(sender, new CalbeliaButtonEventArgs(button));
        }
    }

    private void Device_ButtonDown(object? sender, LcdButtonEventArgs e)
    {
        // The mono buttons carry the up, down, OK and menu hints the mono display draws above them.
        var button = e.Button switch
        {
            LcdButton.Mono0 or LcdButton.Up => CalbeliaButtons.Up,
            LcdButton.Mono1 or LcdButton.Down => CalbeliaButtons.Down,
            LcdButton.Mono2 or LcdButton.Ok => CalbeliaButtons.OK,
            LcdButton.Mono3 or LcdButton.Menu => CalbeliaButtons.Menu,
            LcdButton.Left => CalbeliaButtons.Left,
            LcdButton.Right => CalbeliaButtons.Right,
            LcdButton.Cancel => CalbeliaButtons.Cancel,
            _ => CalbeliaButtons.None,
        };
        try
        {
            SimulateEvent(e.Button is LcdButton.Mono0 or LcdButton.Mono1 or LcdButton.Mono2 or LcdButton.Mono3 ? monoDisplay : colorDisplay,
                CalbeliaEvents.ButtonDown, button);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Calbelia button {button} failed: {ex.Message}");
            Trace.TraceInformation(ex.ToString());
        }
    }

    public void EnableTimer()
    {
        timerEnabled = true;
        ledTimer.Change(0, TimerIntervalMs);
    }

    public void DisableTimer()
    {
        timerEnabled = false;
        ledTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    public bool SetLedTarget(CalbeliaLedTarget target)
    {
        if (!IsLedAvailable)
        {
            return false;
        }

        ledTarget = target;
        return true;
    }

    public void SetLedColor(float[] color, bool test) => SetLedColor(color, 1, test);

    /// <summary>
    /// Sets the LEDs of the current target at once, scaled by brightness (0-1). A test colour is shown but not kept
    /// as the colour a flash returns to.
    /// </summary>
    public void SetLedColor(float[] color, double brightness, bool test)
    {
        var scale = (float)Math.Max(0, Math.Min(1, brightness));
        var scaled = new[] { color[0] * scale, color[1] * scale, color[2] * scale };
        lock (ledLock)
        {
            fadeTo = null;
            if (!test)
            {
                restingColor = scaled;
            }

            Apply(TargetZones(), scaled);
        }
    }

    public static void SetLedColor(KeyboardNames key, int[] percentages)
    {
        device?.SetKeyLighting(key.ToString(), percentages[0], percentages[1], percentages[2]);
    }

    public void SetLedColorSmooth(Color color, double intensity, int milliseconds, bool updateOtherLightProvider) =>
        SetLedColorSmooth([color.R, color.G, color.B, color.A], intensity, milliseconds, updateOtherLightProvider);

    /// <summary>
    /// Fades the LEDs of the current target to the colour over the given time (at once while the timer is off).
    /// The other light provider, when asked for, gets the colour at the given intensity.
    /// </summary>
    public void SetLedColorSmooth(float[] color, double intensity, int milliseconds, bool updateOtherLightProvider)
    {
        lock (ledLock)
        {
            restingColor = color;
            var zones = TargetZones();
            if (timerEnabled && milliseconds > 0 && zones.Length > 0)
            {
                fadeFrom = CurrentColor();
                fadeTo = color;
                fadeZones = zones;
                fadeStartMs = clock.ElapsedMilliseconds;
                fadeDurationMs = milliseconds;
            }
            else
            {
                fadeTo = null;
                Apply(zones, color);
            }

            if (updateOtherLightProvider)
            {
                otherProviderIntensity = intensity;
                SetOtherLightProvider(color, intensity);
            }
        }
    }

    /// <summary>The per-key bitmap: CalbeliaSdk.LOGI_LED_BITMAP_WIDTH x _HEIGHT keys, 4 bytes (B, G, R, A) each.</summary>
    public void SetLightingFromBitmap(byte[] bitmap)
    {
        if (IsLedAvailable)
        {
            device?.SetLightingFromBitmap(bitmap);
        }
    }

    public void SetLedBlack()
    {
        if (IsLedAvailable)
        {
            device?.SetLighting(LedZone.Keyboard, 0, 0, 0);
        }
    }

    /// <summary>Alternates the current target's LEDs between two colours, each shown for the given time.</summary>
    public void StartFlashLedColor(float[] color, float[] alternateColor, int milliseconds, bool updateOtherLightProvider)
    {
        lock (ledLock)
        {
            flashColor = color;
            flashAltColor = alternateColor;
            flashZones = TargetZones();
            flashPeriodMs = Math.Max(TimerIntervalMs, milliseconds);
            flashStartMs = clock.ElapsedMilliseconds;
            flashUpdatesOtherProvider = updateOtherLightProvider;
            isFlashing = true;
            fadeTo = null;
            ShowFlash(color);
        }
    }

    public void StopFlashLedColor(bool restore)
    {
        lock (ledLock)
        {
            if (!isFlashing)
            {
                return;
            }

            isFlashing = false;
            if (restore)
            {
                Apply(flashZones, restingColor);
                if (flashUpdatesOtherProvider)
                {
                    SetOtherLightProvider(restingColor, otherProviderIntensity);
                }
            }
        }
    }

    public static int[] ConvertColorToPercentages(Color color) => [color.R * 100 / 255, color.G * 100 / 255, color.B * 100 / 255];

    public void DisplayColor(object sender, SharpDX.WIC.Bitmap bitmap)
    {
        if (!IsColorAvailable || device is null || bitmap is null || !HasSize(bitmap, ColorWidth, ColorHeight))
        {
            return;
        }

        colorDisplay = sender;
        lock (colorPixels)
        {
            bitmap.CopyPixels(colorPixels, ColorWidth * 4);
            device?.ShowColorFrame(colorPixels);
        }
    }

    /// <summary>The mono panel shows one bit per pixel; CalbeliaMonoFrameQuantizer decides which pixels are dark.</summary>
    public void DisplayMono(object sender, SharpDX.WIC.Bitmap bitmap)
    {
        if (!IsMonoAvailable || device is null || bitmap is null || !HasSize(bitmap, MonoWidth, MonoHeight))
        {
            return;
        }

        monoDisplay = sender;
        lock (monoPixels)
        {
            bitmap.CopyPixels(monoPixels, MonoWidth * 4);
            for (int y = 0; y < MonoHeight; y++)
            {
                for (int x = 0; x < MonoWidth; x++)
                {
                    int i = (y * MonoWidth + x) * 4;
                    monoFrame[y * MonoWidth + x] = CalbeliaMonoFrameQuantizer.IsDarkPixel(monoPixels[i], monoPixels[i + 1], monoPixels[i + 2], x, y)
                        ? (byte)255
                        : (byte)0;
                }
            }

            device?.ShowMonoFrame(monoFrame);
        }
    }

    public void ArxAddContent(byte[] content, string fileName)
    {
    }

    public void ArxSetIndex(string fileName)
    {
    }

    public void ArxUpdateTagContent(string tagId, string content)
    {
    }

    public void Shutdown()
    {
        DisableTimer();
        lock (ledLock)
        {
            isFlashing = false;
            fadeTo = null;
        }

        var current = device;
        device = null;
        if (current is not null)
        {
            current.ButtonDown -= Device_ButtonDown;
            current.Dispose();
        }

        IsColorAvailable = IsMonoAvailable = IsLedAvailable = false;
    }

    public void Dispose()
    {
        Shutdown();
        ledTimer.Dispose();
        GC.SuppressFinalize(this);
    }

    private static bool HasSize(SharpDX.WIC.Bitmap bitmap, int width, int height) =>
        bitmap.Size.Width == width && bitmap.Size.Height == height;

    private LedZone[] TargetZones() => ledTarget switch
    {
        CalbeliaLedTarget.Mouse => [LedZone.Mouse],
        CalbeliaLedTarget.All => [LedZone.Keyboard, LedZone.Mouse],
        _ => [LedZone.Keyboard],
    };

    private float[] CurrentColor()
    {
        if (fadeTo is null || fadeFrom is null)
        {
            return restingColor;
        }

        var t = Math.Min(1f, (clock.ElapsedMilliseconds - fadeStartMs) / (float)Math.Max(1, fadeDurationMs));
        return [Lerp(0), Lerp(1), Lerp(2)];
        float Lerp(int i) => fadeFrom[i] + (fadeTo[i] - fadeFrom[i]) * t;
    }

    private void OnTimer()
    {
        try
        {
            lock (ledLock)
            {
                if (isFlashing)
                {
                    var phase = (clock.ElapsedMilliseconds - flashStartMs) / flashPeriodMs;
                    ShowFlash(phase % 2 == 0 ? flashColor : flashAltColor);
                }
                else if (fadeTo is not null)
                {
                    var color = CurrentColor();
                    Apply(fadeZones, color);
                    if (clock.ElapsedMilliseconds - fadeStartMs >= fadeDurationMs)
                    {
                        fadeTo = null;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Calbelia LED timer: {ex.Message}");
        }
    }

    private void ShowFlash(float[] color)
    {
        Apply(flashZones, color);
        if (flashUpdatesOtherProvider)
        {
            SetOtherLightProvider(color, otherProviderIntensity);
        }
    }

    private void Apply(LedZone[] zones, float[] color)
    {
        if (!IsLedAvailable || device is null)
        {
            return;
        }

        var p = ToPercentages(color);
        foreach (var zone in zones)
        {
            device.SetLighting(zone, p[0], p[1], p[2]);
        }
    }

    private void SetOtherLightProvider(float[] color, double intensity)
    {
        if (IsOtherLightProviderAvailable)
        {
            OtherLightProvider!.SetColor(ToPercentages(color), intensity);
        }
    }

    private static int[] ToPercentages(float[] color) => [Percent(color[0]), Percent(color[1]), Percent(color[2])];

    private static int Percent(float value) => (int)Math.Round(Math.Max(0, Math.Min(255, value)) * 100 / 255);
}
