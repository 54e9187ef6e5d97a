namespace EliteG19s.BassShakerEffects;

/// <summary>
/// Levels of the last buffer that went through the output limiter.
/// </summary>
internal sealed class BassShakerOutputMixDiagnostics
{
    public static readonly BassShakerOutputMixDiagnostics Inactive = new(false, 0f, 0f, 0f, 0f, 1f, 1f, 0);

    public BassShakerOutputMixDiagnostics(bool isRunning, float peakLeft, float peakRight, float peakMid, float peakSide,
        float averageMidScale, float minLimiterScale, int ceilingHitCount)
    {
        IsRunning = isRunning;
        PeakLeft = peakLeft;
        PeakRight = peakRight;
        PeakMid = peakMid;
        PeakSide = peakSide;
        AverageMidScale = averageMidScale;
        MinLimiterScale = minLimiterScale;
        CeilingHitCount = ceilingHitCount;
    }

    public bool IsRunning { get; }
    public float PeakLeft { get; }
    public float PeakRight { get; }
    public float PeakMid { get; }
    public float PeakSide { get; }
    public float AverageMidScale { get; }
    public float MinLimiterScale { get; }
    public int CeilingHitCount { get; }
}
