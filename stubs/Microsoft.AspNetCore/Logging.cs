// Stand-in for Microsoft.Extensions.Logging as the minimal-hosting shim uses it: the host traces request
// failures unless the providers are cleared.
namespace Microsoft.Extensions.Logging
{
    public sealed class LoggingBuilder
    {
        internal bool HasProviders { get; private set; } = true;

        public LoggingBuilder ClearProviders()
        {
            HasProviders = false;
            return this;
        }
    }
}
