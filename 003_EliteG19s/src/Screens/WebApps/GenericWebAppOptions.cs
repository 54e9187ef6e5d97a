using System;

namespace EliteG19s.Screens.WebApps
{
    public class GenericWebAppOptions
    {
        // Url can be empty which leads to user controlled browser
        public string Url { get; set; }

        public override bool Equals(object obj) => Equals(obj as GenericWebAppOptions);
        /// <summary>
        /// The Url is compared ordinally, so a case difference counts as different options.
        /// </summary>
        public bool Equals(GenericWebAppOptions go) => go != null && string.Equals(go.Url, Url, StringComparison.Ordinal);
        public override int GetHashCode() => Url?.GetHashCode() ?? 0;
    }
}
