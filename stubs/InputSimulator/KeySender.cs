// Stand-in for the input simulation library's key sending (Win32 SendInput). This machine has no Windows input
// queue to reach, so each key sent is written to the trace instead.
using System.Diagnostics;

namespace InputSimulator;

public static class KeySender
{
    public static void KeyDown(VirtualKeyShort key) => Trace.TraceInformation($"InputSimulator: key down {key}");

    public static void KeyUp(VirtualKeyShort key) => Trace.TraceInformation($"InputSimulator: key up {key}");
}
