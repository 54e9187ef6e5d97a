namespace SpaceTrafficControl;

/// <summary>Represents a script parsing problem.</summary>
public sealed class ScriptParserDiagnostic
{
    internal ScriptParserDiagnostic(
        ScriptParserDiagnosticCode code,
        string message,
        string sourceName,
        int lineNumber,
        int columnNumber)
    {
        Code = code;
        Message = message;
        SourceName = sourceName;
        LineNumber = lineNumber;
        ColumnNumber = columnNumber;
    }

    /// <summary>Gets the diagnostic code.</summary>
    public ScriptParserDiagnosticCode Code { get; }

    /// <summary>Gets the human-readable diagnostic message.</summary>
    public string Message { get; }

    /// <summary>Gets the source file name.</summary>
    public string SourceName { get; }

    /// <summary>Gets the one-based source line number.</summary>
    public int LineNumber { get; }

    /// <summary>Gets the source column number.</summary>
    public int ColumnNumber { get; }

    /// <summary>Gets a human-readable description of the diagnostic.</summary>
    public override string ToString()
    {
        // Formatted as "name(line,column): Code: message", e.g. "a.txt(3,5): X: msg".
        return SourceName + "(" + LineNumber + "," + ColumnNumber + "): " + Code + ": " + Message;
    }
}
