/*
 * Maps a profile name to a per-installation folder under local application data and deletes such
 * folders with retries. Deletion runs either inline with a fixed 250 ms wait between attempts, or
 * on a background task after a 750 ms pause with waits growing by 1.5× up to 1 s. Failures end in
 * a trace message rather than an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s
{
    internal static class WebView2ProfileManager
    {
        /// <summary>
        /// Base of the backoff curve; immediate resets also pass it as the cap, so each of their up
        /// to 11 waits is exactly 250 ms.
        /// </summary>
        private static readonly TimeSpan BaseDeleteRetryDelay = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan ScheduledDeleteInitialDelay = TimeSpan.FromMilliseconds(750);
        private static readonly TimeSpan MaxScheduledDeleteRetryDelay = TimeSpan.FromSeconds(1);
        private const int ImmediateDeleteRetryCount = 12;
        /// <summary>
        /// Eighteen attempts give 17 waits of 250, 375, 562.5 and 843.75 ms, then 1 s each, about
        /// 15 s after the initial pause.
        /// </summary>
        private const int ScheduledDeleteRetryCount = 18;

        /// <summary>
        /// Different data folders hash to different scope folders, so separate installs keep
        /// separate WebView2 profiles; a blank name throws ArgumentException.
        /// </summary>
        public static string GetProfilePath(string dataFolder, string profileName)
        {
            if (string.IsNullOrWhiteSpace(profileName))
            {
                throw new ArgumentException("Profile name is required.", nameof(profileName));
            }

            string profilesRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EliteG19s",
                "WebView2Profiles",
                GetInstallationScope(dataFolder));

            return Path.Combine(profilesRoot, profileName);
        }

        public static void ResetDisposableProfile(string userDataFolder)
        {
            DeleteProfileDirectory(
                userDataFolder,
                TimeSpan.Zero,
                ImmediateDeleteRetryCount,
                BaseDeleteRetryDelay);
        }

        public static void ScheduleDeleteProfileDirectory(string userDataFolder)
        {
            if (string.IsNullOrWhiteSpace(userDataFolder))
            {
                return;
            }

            // Fire-and-forget: the caller gets no result, and failures reach only the trace log.
            _ = Task.Run(() => DeleteProfileDirectory(
                userDataFolder,
                ScheduledDeleteInitialDelay,
                ScheduledDeleteRetryCount,
                MaxScheduledDeleteRetryDelay));
        }

        private static void DeleteProfileDirectory(
            string userDataFolder,
            TimeSpan initialDelay,
            int retryCount,
            TimeSpan maxRetryDelay)
        {
            // A blank or already missing path counts as done, with nothing logged.
            if (string.IsNullOrWhiteSpace(userDataFolder) || !Directory.Exists(userDataFolder))
            {
                return;
            }

            if (initialDelay > TimeSpan.Zero)
            {
                Thread.Sleep(initialDelay);
            }

            Exception? lastException = null;
            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                try
                {
                    Directory.Delete(userDataFolder, recursive: true);
                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    // Caught ahead of IOException, which it derives from, so a folder that
                    // vanishes between retries counts as deleted.
                    return;
                }
                catch (IOException ex) when (attempt < retryCount)
                {
                    // Locked or denied files are retried while attempts remain; on the last
                    // attempt the when filters are false, so the exception drops to the general
                    // handler, which logs and returns.
                    lastException = ex;
                    Thread.Sleep(GetRetryDelay(attempt, maxRetryDelay));
                }
                catch (UnauthorizedAccessException ex) when (attempt < retryCount)
                {
                    lastException = ex;
                    Thread.Sleep(GetRetryDelay(attempt, maxRetryDelay));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"Failed to delete WebView2 profile directory '{userDataFolder}': {ex.Message}");
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                    return;
                }
            }

            System.Diagnostics.Trace.TraceWarning(
                $"Failed to delete WebView2 profile directory '{userDataFolder}' after {retryCount} attempts: {lastException?.Message}");
            if (lastException is not null)
            {
                System.Diagnostics.Trace.TraceInformation(lastException.ToString());
            }
        }

        private static TimeSpan GetRetryDelay(int attempt, TimeSpan maxRetryDelay)
        {
            // Example: attempt 3 gives 250 × 1.5² = 562.5 ms; attempt 5 would give 1265.6 ms, but
            // a 1 s cap returns 1000 ms.
            double delayMilliseconds = BaseDeleteRetryDelay.TotalMilliseconds * Math.Pow(1.5, attempt - 1);
            return TimeSpan.FromMilliseconds(Math.Min(delayMilliseconds, maxRetryDelay.TotalMilliseconds));
        }

        private static string GetInstallationScope(string dataFolder)
        {
            string normalized = string.IsNullOrWhiteSpace(dataFolder)
                ? AppContext.BaseDirectory
                : Path.GetFullPath(dataFolder);
            // Trimming trailing separators and uppercasing make C:\Data\ and c:\data produce the
            // same scope.
            normalized = normalized
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();

            // Keeps 8 of the 32 hash bytes, giving a 16-character uppercase hex folder name.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
            return Convert.ToHexString(hash.AsSpan(0, 8));
        }
    }
}
