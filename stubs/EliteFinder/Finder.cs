// Stand-in for the EliteFinder library (not served): finds the game's installation folders from the options.
// The configured folder counts when it exists; its sibling product folders (the launcher keeps one per game
// edition) count when they hold the game's AppConfig.xml.
using System.IO;

namespace EliteFinder
{
    public interface IFinderOptions
    {
        string EliteFolder { get; }
    }

    public sealed class Finder : IDisposable
    {
        private readonly IFinderOptions options;

        public Finder(IFinderOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public IEnumerable<string> FindInstallationPaths()
        {
            var configured = options.EliteFolder;
            if (string.IsNullOrWhiteSpace(configured)) yield break;
            configured = configured.Replace('\\', Path.DirectorySeparatorChar);
            if (Directory.Exists(configured)) yield return Path.GetFullPath(configured);

            var products = Path.GetDirectoryName(configured.TrimEnd(Path.DirectorySeparatorChar));
            if (string.IsNullOrEmpty(products) || !Directory.Exists(products)) yield break;
            foreach (var folder in Directory.GetDirectories(products))
            {
                if (File.Exists(Path.Combine(folder, "AppConfig.xml"))
                    && !string.Equals(Path.GetFullPath(folder), Path.GetFullPath(configured), StringComparison.OrdinalIgnoreCase))
                {
                    yield return Path.GetFullPath(folder);
                }
            }
        }

        public void Dispose() { }
    }
}
