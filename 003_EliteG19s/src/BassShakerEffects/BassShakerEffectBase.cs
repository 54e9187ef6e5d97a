namespace EliteG19s.BassShakerEffects;

/// <summary>
/// Common state of a bass shaker effect: the context it plays through and the task of the run in
/// progress, which Stop cancels.
/// </summary>
public abstract class BassShakerEffectBase
{
    protected readonly IBassShakerContext context;
    protected CancellationTokenSource cancellationTokenSource;
    protected Task effectTask;

    protected BassShakerEffectBase(IBassShakerContext context)
    {
        this.context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public bool IsActive => effectTask is { IsCompleted: false };

    /// <summary>
    /// Cancels the current run and waits briefly for its cleanup, so a restart never finds the old
    /// generator still in the mixer.
    /// </summary>
    public virtual void Stop()
    {
        var cts = cancellationTokenSource;
        var task = effectTask;
        cancellationTokenSource = null;
        cts?.Cancel();
        try { task?.Wait(500); }
        catch (AggregateException) { }
    }
}
