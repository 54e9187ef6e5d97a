/*
 * Adds a typed options payload to a screen switch request.
 */
namespace EliteG19s
{
    public class ScreenSwitchRequest<TOptions> : ScreenSwitchRequest
    {
        internal TOptions Options { get; set; }
    }
}
