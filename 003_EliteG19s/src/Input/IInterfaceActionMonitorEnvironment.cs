/*
 * Supplies native window handles and virtual-key state to an input monitor.
 */
#nullable enable

using InputSimulator;

namespace EliteG19s.Input;

internal interface IInterfaceActionMonitorEnvironment
{
    nint FindEliteWindow();
    nint GetForegroundWindow();
    bool IsVirtualKeyPressed(VirtualKeyShort virtualKey);
}
