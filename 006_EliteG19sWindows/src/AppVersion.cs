/*
 * Reads this assembly's file version attribute once, in the static constructor, and exposes it
 * both as text and as a parsed Version.
 */
using System;
using System.Reflection;

namespace EliteG19s.Windows
{
    internal class AppVersion
    {
        public static string CurrentText { get; private set; }

        public static Version Current { get; private set; }

        static AppVersion()
        {
            CurrentText = Assembly.GetAssembly(typeof(AppVersion))
                .GetCustomAttribute<AssemblyFileVersionAttribute>()
                .Version;
            Current = new Version(CurrentText);
        }
    }
}
