/*
 * Deletes files older than a maximum age from a folder tree, then removes any subfolders left
 * empty and, if asked, the root folder itself. Each filesystem step has its own try/catch, so a
 * failure is traced and skipped instead of thrown. One locked file or unreadable folder therefore
 * does not stop the rest of the pass. Files are handled before folders, so folders emptied by the
 * file pass can be removed in the same call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EDDBInfo
{
    public static class CacheCleaner
    {
        public static void CleanCacheFolder(string path, TimeSpan? maxAge = null, bool preserveRoot = true)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            if (!Directory.Exists(path))
            {
                return;
            }
            // The one-hour default applies only when maxAge is null. An explicit TimeSpan.Zero
            // makes every file whose last-write time is already past eligible for deletion.
            var utility = maxAge ?? TimeSpan.FromHours(1);
            try
            {
                // Enumerate all subdirectories recursively
                List<string> subdirs;
                try
                {
                    subdirs = Directory.GetDirectories(path, "*", SearchOption.AllDirectories).ToList();
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation("Could not enumerate subdirectories of '" + path + "': " + ex.Message);
                    // If the recursive listing fails, only files directly under the root are
                    // checked, and no subfolders are removed afterwards.
                    subdirs = new List<string>();
                }
                // Include root path itself to enumerate files directly under it
                var directoriesToScan = new List<string>(subdirs) { path };
                foreach (var dir in directoriesToScan)
                {
                    string[] files = Array.Empty<string>();
                    try
                    {
                        files = Directory.GetFiles(dir);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation("Could not enumerate files in '" + dir + "': " + ex.Message);
                        continue;
                    }
                    foreach (var filePath in files)
                    {
                        try
                        {
                            var age = File.GetLastWriteTime(filePath);
                            // Both sides use local time. For example, a file last written at 10:00
                            // with the one-hour default is deleted only once the current time is
                            // past 11:00.
                            if (age + utility < DateTime.Now)
                            {
                                File.Delete(filePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceInformation("Could not delete cache file '" + filePath + "': " + ex.Message);
                        }
                    }
                }
                // Cleanup empty subdirectories (deepest first)
                var subdirsDeepestFirst = subdirs.OrderByDescending(d => d.Length);
                foreach (var subdir in subdirsDeepestFirst)
                {
                    try
                    {
                        // Directory.Delete is called only on folders with no entries left, so
                        // folders that still hold newer files stay in place.
                        if (Directory.Exists(subdir) && !Directory.EnumerateFileSystemEntries(subdir).Any())
                        {
                            Directory.Delete(subdir);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation("Could not delete cache subfolder '" + subdir + "': " + ex.Message);
                    }
                }
                // Optionally cleanup root if empty and allowed
                if (!preserveRoot)
                {
                    try
                    {
                        if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
                        {
                            Directory.Delete(path);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation("Could not delete cache folder '" + path + "': " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation("Error cleaning cache folder '" + path + "': " + ex.Message);
            }
        }
    }
}
