using System.Diagnostics;

namespace EliteG19s.Music
{
    /// <summary>
    /// Performs lightweight filesystem discovery for audiobook candidates. This
    /// intentionally leaves all tag/chapter extraction to the shared Track reader so the
    /// feature can reuse the music player's asynchronous lifecycle and dispatcher-safe UI.
    /// </summary>
    public sealed class AudiobookScanner
    {
        private const string Mp3Extension = ".mp3";
        private const string M4bExtension = ".m4b";

        /// <summary>
        /// Returns an empty list for a blank or missing root and never throws for unreadable
        /// subfolders. Single files come before folders, then items are sorted by name.
        /// </summary>
        public IReadOnlyList<AudiobookSource> Scan(string rootFolder)
        {
            if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder))
            {
                return Array.Empty<AudiobookSource>();
            }

            var candidates = new List<AudiobookSource>();
            // .m4b files are taken only from the root itself, not from subfolders.
            foreach (string file in EnumerateFiles(rootFolder, M4bExtension, SearchOption.TopDirectoryOnly))
            {
                candidates.Add(new AudiobookSource
                {
                    Id = file,
                    SourceType = AudiobookSourceType.SingleFile,
                    RootPath = file,
                    PlayableFiles = new[] { file }
                });
            }

            // This includes the root folder itself, so MP3 files directly in the root form one
            // folder audiobook.
            foreach (string directory in EnumerateDirectoriesRecursively(rootFolder))
            {
                // Keep scans bounded to the folder's top-level files. Recursing further
                // would double-count nested child folders as separate audiobooks and
                // would also hide the fact that each entry is part of one title.
                var mp3Files = EnumerateFiles(directory, Mp3Extension, SearchOption.TopDirectoryOnly)
                    .OrderBy(path => Path.GetFileName(path), StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                if (mp3Files.Count == 0)
                {
                    continue;
                }

                candidates.Add(new AudiobookSource
                {
                    Id = directory,
                    SourceType = AudiobookSourceType.Folder,
                    RootPath = directory,
                    PlayableFiles = mp3Files
                });
            }

            // This sort relies on the enum's declared order of SourceType values.
            return candidates
                .OrderBy(a => a.SourceType)
                .ThenBy(a => Path.GetFileName(a.RootPath), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static IEnumerable<string> EnumerateDirectoriesRecursively(string rootFolder)
        {
            var pending = new Stack<string>();
            pending.Push(rootFolder);

            while (pending.Count > 0)
            {
                // Permission failures on one nested directory must not erase the rest
                // of the scan. Walk iteratively so an unusually deep setup cannot
                // consume the UI thread call stack while the view is loading.
                string current = pending.Pop();
                // The folder is yielded before its children are listed, so it is reported even if
                // listing its children then fails.
                yield return current;

                IEnumerable<string> children;
                try
                {
                    // Only this call is guarded. Errors that surface later, while iterating the
                    // children, are not caught here.
                    children = Directory.EnumerateDirectories(current);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Trace.TraceWarning($"Access denied while enumerating audiobook folders in {current}: {ex.Message}");
                    continue;
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Error while enumerating audiobook folders in {current}: {ex.Message}");
                    continue;
                }

                foreach (string child in children)
                {
                    pending.Push(child);
                }
            }
        }

        private static IEnumerable<string> EnumerateFiles(string folder, string extension, SearchOption option)
        {
            IEnumerable<string> files;
            try
            {
                // Files are filtered by extension afterwards with a case-insensitive match. Like
                // the directory walk, only this call is guarded.
                files = Directory.EnumerateFiles(folder, "*.*", option);
            }
            catch (UnauthorizedAccessException ex)
            {
                Trace.TraceWarning($"Access denied while enumerating audiobook files in {folder}: {ex.Message}");
                return Array.Empty<string>();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error while enumerating audiobook files in {folder}: {ex.Message}");
                return Array.Empty<string>();
            }

            return files.Where(path => extension.Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase));
        }
    }
}
