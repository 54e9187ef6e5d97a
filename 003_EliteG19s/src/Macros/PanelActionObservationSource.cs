/*
 * Tells whether a panel action came from the app, a keyboard binding or a device binding.
 */
using EliteG19s.Utilities;

namespace EliteG19s.Macros
{
    internal enum PanelActionObservationSource
    {
        AppDispatched,
        KeyboardBinding,
        DeviceBinding
    }
}
