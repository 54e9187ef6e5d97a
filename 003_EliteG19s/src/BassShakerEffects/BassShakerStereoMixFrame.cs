namespace EliteG19s.BassShakerEffects;

/// <summary>
/// One limited stereo frame and how much the limiter scaled it.
/// </summary>
internal readonly struct BassShakerStereoMixFrame
{
    public BassShakerStereoMixFrame(float left, float right, float midScale, float limiterScale, bool ceilingApplied)
    {
        Left = left;
        Right = right;
        MidScale = midScale;
        LimiterScale = limiterScale;
        CeilingApplied = ceilingApplied;
    }

    public float Left { get; }
    public float Right { get; }
    public float MidScale { get; }
    public float LimiterScale { get; }
    public bool CeilingApplied { get; }
}
