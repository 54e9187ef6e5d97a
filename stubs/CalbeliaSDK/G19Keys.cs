// Stand-in for the keyboard's USB key library (namespace G19USB): the G-key and M-bank values a hotkey stores.
namespace G19USB;

/// <summary>The twelve G-keys, one bit each from 0x100 to 0x80000.</summary>
[Flags]
public enum G19Keys : uint
{
    G1 = 0x100,
    G2 = 0x200,
    G3 = 0x400,
    G4 = 0x800,
    G5 = 0x1000,
    G6 = 0x2000,
    G7 = 0x4000,
    G8 = 0x8000,
    G9 = 0x10000,
    G10 = 0x20000,
    G11 = 0x40000,
    G12 = 0x80000,
}

/// <summary>The M1-M3 banks a G-key press comes with.</summary>
public enum GKeyBank
{
    Bank_1,
    Bank_2,
    Bank_3,
}
