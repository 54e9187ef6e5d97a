namespace Calbelia;

/// <summary>
/// The per-key LED bitmap: 21 columns by 6 rows, 4 bytes (B, G, R, A) per key.
/// </summary>
public static class CalbeliaSdk
{
    public const int LOGI_LED_BITMAP_WIDTH = 21;
    public const int LOGI_LED_BITMAP_HEIGHT = 6;
    public const int LOGI_LED_BITMAP_BYTES_PER_KEY = 4;
}
