namespace SpaceTrafficControl;

/// <summary>Represents the source contents of one block.</summary>
internal sealed class ScriptSourceBlock
{
    public ScriptSourceBlock(IReadOnlyList<ScriptSourceLine> lines)
    {
        Lines = lines;
    }

    public IReadOnlyList<ScriptSourceLine> Lines { get; }

    /// <summary>
    /// An empty block reports line 0, which is not a real one-based line.
    /// </summary>
    public int FirstLineNumber => Lines.Count == 0 ? 0 : Lines[0].LineNumber;
}
