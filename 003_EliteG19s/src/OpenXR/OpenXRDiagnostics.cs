/*
 * The Conditional("DEBUG") attribute removes these trace calls, and the evaluation of their
 * arguments, from builds that do not define DEBUG.
 */
using System.Diagnostics;

namespace EliteG19s.OpenXR;

internal static class OpenXRDiagnostics
{
    [Conditional("DEBUG")]
    internal static void TraceInformation(string message)
    {
        Trace.TraceInformation(message);
    }

    [Conditional("DEBUG")]
    internal static void TraceWarning(string message)
    {
        Trace.TraceWarning(message);
    }

    [Conditional("DEBUG")]
    internal static void TraceError(string message)
    {
        Trace.TraceError(message);
    }
}
