/*
 * Decides per pixel whether a BGR colour becomes ink on a one-bit panel, and declares button,
 * LED-target and event enums plus a light-provider interface. Pixels with a clear colour cast are
 * always ink, while near-grey ones are dithered by panel position, so mid greys print as patterns.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Runtime.Versioning;

namespace Calbelia;

public static class CalbeliaMonoFrameQuantizer
{
    public const int MinimumInkDistance = 8;
    public const int MinimumSaturatedInkRange = 8;

    // Fixed 4x4 Bayer thresholds, indexed by panel coordinates.
    private static readonly byte[,] Bayer4 =
    {
        { 0, 8, 2, 10 },
        { 12, 4, 14, 6 },
        { 3, 11, 1, 9 },
        { 15, 7, 13, 5 },
    };

    public static bool IsDarkPixel(byte blue, byte green, byte red, int x, int y)
    {
        var lightestChannel = Math.Min(red, Math.Min(green, blue));
        var darkestChannel = Math.Max(red, Math.Max(green, blue));
        // ink is how far the lowest channel falls below 255; a spread of at least 8 between
        // channels counts as colour and is always ink.
        var ink = 255 - lightestChannel;
        var saturatedInk = darkestChannel - lightestChannel;
        // Pixels within 8 of white, such as (250,250,250) with ink 5, are never ink.
        if (ink <= MinimumInkDistance)
            return false;
        if (saturatedInk >= MinimumSaturatedInkRange)
            return true;

        var lightnessInk = (ink - MinimumInkDistance) * 255 / (255 - MinimumInkDistance);
        // Bayer4.Length is 16, so thresholds run from 7 for cell 0 to 247 for cell 15. Grey 128
        // gives lightnessInk 122, which beats the thresholds of cells 0 to 7 only, inking half the
        // cells.
        var threshold = (Bayer4[y & 3, x & 3] * 2 + 1) * 255 / (Bayer4.Length * 2);
        return lightnessInk > threshold;
    }
}

public enum CalbeliaButtons
{
    None,
    Up,
    Down,
    Left,
    Right,
    Cancel,
    Menu,
    OK,
    Mono0,
    Mono1,
    Mono2,
    Mono3,
    Back,
    Select,
    VolumeUp,
    VolumeDown,
    Button_H,
    Button_J,
    Button1,
    Button2,
    Button3,
    Button4,
    BUTTON2,
    BUTTON3,
    BUTTON8,
    Triangle,
    Three,
    Play,
    Black,
    // Other spellings of the same buttons.
    Ok = OK,
    UP = Up,
    DOWN = Down,
    LEFT = Left,
    RIGHT = Right,
    MENU = Menu,
    Config = Menu, // the menu button InputController opens and closes the menu with
    BUTTON4 = Cancel, // the colour menu's Cancel
    BUTTON5 = Back,
}

public enum CalbeliaLedTarget
{
    Monochrome,
    RGB,
    PerKeyRGB,
    AllButPerKeyRGB,
    All,
    Zones,
    Color,
    Bitmap,
    Background,
    Mouse,
}

public enum CalbeliaEvents
{
    ButtonDown,
    ButtonUp,
    ButtonPressed,
    LCDSoftButtonDown,
    LCDSoftButtonUp
}

public interface IOtherLightProvider
{
    bool IsAvailable { get; }
    double BaseIntensity { get; }
    bool Ambilight { get; }
    void SetColor(int[] rgbPercentages, double brightness);
    void SetAmbilight(Color[] values, double brightness);
    void PauseAmbilight();
    void ResumeAmbilight();
}
