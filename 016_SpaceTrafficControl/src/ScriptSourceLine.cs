namespace SpaceTrafficControl;

/// <summary>Represents one source line with its one-based source line number.</summary>
internal sealed class ScriptSourceLine
{
    public ScriptSourceLine(int lineNumber, string text)
    {
        // One-based, so the first line of a file is 1.
        LineNumber = lineNumber;
        Text = text;
    }

    public int LineNumber { get; }

    public string Text { get; }
}
