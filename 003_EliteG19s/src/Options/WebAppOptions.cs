using System;

namespace EliteG19s.Options
{
    /// <summary>
    /// Overrides for the frontend web app and where it points its API calls.
    /// Off and empty by default.
    /// </summary>
    public class WebAppOptions
    {
        /// <summary>
        /// Master switch for the web app integration. Off by default.
        /// </summary>
        public bool IsEnabled { get; set; } = false;

        /// <summary>
        /// Override for the frontend release root. Empty (default) means not set.
        /// Invalid values are rejected and the previous value is kept.
        /// </summary>
        public string CdnBaseUrlOverride
        {
            get => _cdnBaseUrlOverride;
            set
            {
                // Null is stored as empty, so the getter never returns null and assigning null
                // clears the override.
                var normalized = value ?? "";
                // A rejected value leaves the field unchanged and only writes a trace warning. No
                // exception reaches the caller, so the rest of the options still load.
                if (!IsValidOverrideUrl(normalized))
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"Rejected WebAppOptions.CdnBaseUrlOverride value '{Truncate(normalized)}'; retaining previous value.");
                    return;
                }
                _cdnBaseUrlOverride = normalized;
            }
        }

        /// <summary>
        /// Override for the API base URL used by the web app. Empty (default)
        /// means not set. Invalid values are rejected and the previous value is kept.
        /// </summary>
        public string LanApiBaseUrlOverride
        {
            get => _lanApiBaseUrlOverride;
            set
            {
                var normalized = value ?? "";
                if (!IsValidOverrideUrl(normalized))
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"Rejected WebAppOptions.LanApiBaseUrlOverride value '{Truncate(normalized)}'; retaining previous value.");
                    return;
                }
                _lanApiBaseUrlOverride = normalized;
            }
        }

        /// <summary>
        /// Both fields start empty, which IsValidOverrideUrl treats as unset. They change only
        /// through the validating setters.
        /// </summary>
        private string _cdnBaseUrlOverride = "";
        private string _lanApiBaseUrlOverride = "";

        /// <summary>
        /// Validation rule for the override properties above: empty is allowed
        /// and means "not set"; a non-empty value must be an absolute http/https
        /// URI of at most 2048 characters.
        /// </summary>
        public static bool IsValidOverrideUrl(string value)
        {
            // Null is rejected here, but the setters turn null into empty before calling.
            if (value == null)
            {
                return false;
            }

            if (value.Length == 0)
            {
                // Empty means "unset"/default — always valid.
                return true;
            }

            // The length cap is checked before parsing. For example, a 2049-character value fails
            // without reaching Uri.TryCreate.
            if (value.Length > 2048)
            {
                return false;
            }

            if (!System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri))
            {
                return false;
            }

            // Only http and https pass, so an absolute ftp or file URI is refused.
            return uri.Scheme == System.Uri.UriSchemeHttp
                || uri.Scheme == System.Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Trim an override value for trace logging, so a huge value can't
        /// dump unbounded data into logs.
        /// </summary>
        private static string Truncate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? "";
            }

            // Keeps the first 64 characters and adds an ellipsis. A 100-character value is logged
            // as 65 characters.
            return value.Length > 64 ? value.Substring(0, 64) + "…" : value;
        }
    }
}
