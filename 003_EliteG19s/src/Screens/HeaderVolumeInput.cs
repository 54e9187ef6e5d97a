/*
 * Enums for header volume input, with None as zero and the others opening the menu or stepping
 * media volume, and a three-level mirror quality.
 */
using EliteG19s.Screens;
using EliteG19s.Screens.AudioVisualizations;
using EliteG19s.Screens.GPS;
using EliteG19s.Screens.Status;
using EliteG19s.Screens.Ticker;
using EliteJournalReader;
using SharpDX;

namespace EliteG19s.Screens;

internal enum HeaderVolumeAction
{
    None = 0,
    OpenMenu = 1,
    DecreaseMediaVolume = 2,
    IncreaseMediaVolume = 3
}

public enum MirrorQuality
{
    Low = 0,
    Medium = 1,
    High = 2
}
