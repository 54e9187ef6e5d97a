/*
 * Wraps an options object so it can be passed wherever an IOptionsProvider is expected; the
 * constructor rejects null, and Options returns that same instance.
 */
using EliteG19s.Options;
using System;

namespace EliteG19s.Windows.Pages
{
    partial class PhilipsHueSettingsPageControl
    {
        private class OptionsProviderAdapter : IOptionsProvider
        {
            private readonly EliteG19sOptions options;

            public OptionsProviderAdapter(EliteG19sOptions options)
            {
                this.options = options ?? throw new ArgumentNullException(nameof(options));
            }

            public EliteG19sOptions Options => this.options;
        }
    }
}
