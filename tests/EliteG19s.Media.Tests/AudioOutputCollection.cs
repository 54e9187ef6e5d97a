using Xunit;

namespace EliteG19s.Media.Tests;

/// <summary>
/// Tests whose played audio the output stand-in writes into the folder named by ELITEG19S_AUDIO_DIR, a variable of the
/// whole process: they run one after the other, each with its own folder.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class AudioOutputCollection
{
    public const string Name = "Audio output";
}

internal static class AudioOutput
{
    /// <summary>Points the output stand-in at a new folder under the test's folder and returns it.</summary>
    public static string CaptureOutputInto(TempFolder folder)
    {
        string played = Path.Combine(folder.Path, "played");
        Environment.SetEnvironmentVariable("ELITEG19S_AUDIO_DIR", played);
        return played;
    }

    public static bool Eventually(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
