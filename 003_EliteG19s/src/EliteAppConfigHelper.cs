/*
 * Reads and rewrites the game's AppConfigLocal.xml and AppConfig.xml so that their Journal element
 * carries the address and port from the UDP journal options. Each public method builds a Finder
 * from the options, lists installation paths, and hands every path to a private per-path helper.
 * That helper walks the two file names in order, AppConfigLocal.xml first, and calls a per-file
 * helper that loads the XML with XDocument and reads or sets the address and port attributes.
 * Configure, check, disable and status all share this file order but differ in when they stop.
 * Exceptions are caught and traced, so public methods return false or a status string rather than
 * throwing.
 */
using System.Diagnostics;
using System.Xml.Linq;
using EliteFinder;
using EliteG19s.Options;

namespace EliteG19s;

public static class EliteAppConfigHelper
{
    /// <summary>
    /// Configures Elite Dangerous to broadcast journal events via UDP.
    /// Automatically detects installation paths and modifies AppConfigLocal.xml or AppConfig.xml.
    /// </summary>
    /// <param name="options">Configured options supplying finder and UDP settings</param>
    /// <returns>True if configuration was applied, false otherwise</returns>
    public static bool ConfigureUdpJournalBroadcast(EliteG19sOptions options)
    {
        // Nothing is touched unless the UDP journal options exist and AutoConfigureElite is set; a
        // null options object also lands here through the null-conditional.
        if (options?.UdpJournal == null || !options.UdpJournal.AutoConfigureElite)
        {
            return false;
        }

        try
        {
            // The Finder is disposed when the try block exits, including when an exception is
            // caught below.
            using var finder = new Finder(options);
            // ToList materialises the paths once, so the Any check and the loop share one
            // enumeration of FindInstallationPaths.
            var installationPaths = finder.FindInstallationPaths().ToList();

            if (!installationPaths.Any())
            {
                Trace.TraceWarning("Elite AppConfig Helper: No Elite Dangerous installation paths found");
                return false;
            }

            // Every path is attempted, so one success among several installations is enough for
            // the method to return true.
            bool anySuccess = false;

            foreach (var installPath in installationPaths)
            {
                var result = ConfigureAppConfigForPath(installPath, options.UdpJournal);
                // Relies on the numeric order of ConfigureResult: AlreadyConfigured (3) and
                // Success (4) count as success, while Failed, NoPath and NoConfig do not; only
                // freshly written paths get the information trace.
                if (result >= ConfigureResult.AlreadyConfigured)
                {
                    anySuccess = true;
                    if (result == ConfigureResult.Success)
                    {
                        Trace.TraceInformation($"Elite AppConfig Helper: Successfully configured UDP journal for {installPath}");
                    }
                }
            }

            return anySuccess;
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Elite AppConfig Helper: Error configuring UDP journal: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the highest ConfigureResult seen across the two files and stops at the first file
    /// that reaches AlreadyConfigured or better. Because AppConfigLocal.xml is created when
    /// missing, AppConfig.xml is reached only when the local file could not be read or saved. For
    /// example, malformed XML makes UpdateAppConfig return Failed, and the loop moves on to
    /// AppConfig.xml, which is edited only if it exists.
    /// </summary>
    private static ConfigureResult ConfigureAppConfigForPath(string installPath, UdpJournalOptions udpOptions)
    {
        if (!Directory.Exists(installPath))
        {
            return ConfigureResult.NoPath;
        }

        // Try AppConfigLocal.xml first
        var configFiles = new[] { "AppConfigLocal.xml", "AppConfig.xml" };
        // Starts at the lowest value so any per-file result can replace it.
        var overallResult = ConfigureResult.Failed;

        foreach (var configFile in configFiles)
        {
            var configPath = Path.Combine(installPath, configFile);
            // Only the local file may be created; a missing AppConfig.xml yields NoConfig instead.
            var result = UpdateAppConfig(configPath, udpOptions, createIfMissing: configFile == "AppConfigLocal.xml");

            if (result > overallResult)
            {
                overallResult = result;
            }

            // If we successfully configured one file, we're done
            if (result >= ConfigureResult.AlreadyConfigured)
            {
                break;
            }
        }

        return overallResult;
    }

    /// <summary>
    /// Returns AlreadyConfigured without writing when both attributes already match; otherwise sets
    /// address and port and saves the file. Any load, parse or save exception becomes Failed after
    /// an error trace.
    /// </summary>
    private static ConfigureResult UpdateAppConfig(string configPath, UdpJournalOptions udpOptions, bool createIfMissing)
    {
        try
        {
            XDocument doc;
            bool fileExists = File.Exists(configPath);

            if (fileExists)
            {
                doc = XDocument.Load(configPath);
            }
            else if (createIfMissing)
            {
                // Create minimal AppConfigLocal.xml structure
                doc = new XDocument(
                    new XElement("AppConfig")
                );
            }
            else
            {
                return ConfigureResult.NoConfig;
            }

            // Ensure root element exists
            if (doc.Root == null)
            {
                // Guarantees doc.Root is non-null for the Element lookup and Add calls below.
                doc.Add(new XElement("AppConfig"));
            }

            // Look for existing Journal element
            var journalElement = doc.Root.Element("Journal");

            if (journalElement == null)
            {
                // Create new Journal element
                journalElement = new XElement("Journal");
                // A freshly added Journal element has no attributes, so the match check below is
                // skipped and the write path runs.
                doc.Root.Add(journalElement);
            }

            // Check if already configured correctly
            var addressAttr = journalElement.Attribute("address");
            var portAttr = journalElement.Attribute("port");

            if (addressAttr != null && portAttr != null)
            {
                var currentAddress = addressAttr.Value;
                var currentPort = portAttr.Value;

                // Both values are compared as text, with the port checked against
                // ListenPort.ToString(). If ListenPort is 123, an attribute of "0123" does not
                // match and is rewritten.
                if (string.Equals(currentAddress, udpOptions.ListenAddress, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(currentPort, udpOptions.ListenPort.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return ConfigureResult.AlreadyConfigured;
                }
            }

            // Update the configuration
            journalElement.SetAttributeValue("address", udpOptions.ListenAddress);
            journalElement.SetAttributeValue("port", udpOptions.ListenPort);

            // Save the document
            doc.Save(configPath);
            Trace.TraceInformation($"Elite AppConfig Helper: Updated {configPath} with UDP journal settings");
                
            return ConfigureResult.Success;
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Elite AppConfig Helper: Failed to update {configPath}: {ex.Message}");
            return ConfigureResult.Failed;
        }
    }

    /// <summary>
    /// Checks if Elite Dangerous is already configured for UDP journal broadcast.
    /// Ignores disabled configurations (address="0.0.0.0").
    /// </summary>
    /// <param name="options">Configured options supplying finder and UDP settings</param>
    /// <returns>True if already configured with compatible settings, false otherwise</returns>
    public static bool IsUdpJournalConfigured(EliteG19sOptions options)
    {
        // Unlike configuration, this check runs regardless of AutoConfigureElite.
        if (options?.UdpJournal == null)
        {
            return false;
        }

        try
        {
            using var finder = new Finder(options);
            var installationPaths = finder.FindInstallationPaths().ToList();

            foreach (var installPath in installationPaths)
            {
                // Returns at the first installation with a matching file; later paths are not
                // inspected.
                if (IsUdpConfiguredForPath(installPath, options.UdpJournal))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Elite AppConfig Helper: Error checking UDP configuration: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// AppConfigLocal.xml is checked before AppConfig.xml, and a match in either file is enough.
    /// </summary>
    private static bool IsUdpConfiguredForPath(string installPath, UdpJournalOptions udpOptions)
    {
        if (!Directory.Exists(installPath))
        {
            return false;
        }

        var configFiles = new[] { "AppConfigLocal.xml", "AppConfig.xml" };

        foreach (var configFile in configFiles)
        {
            var configPath = Path.Combine(installPath, configFile);
            if (CheckUdpConfigInFile(configPath, udpOptions))
            {
                return true;
            }
        }

        return false;
    }

    private static bool CheckUdpConfigInFile(string configPath, UdpJournalOptions udpOptions)
    {
        try
        {
            if (!File.Exists(configPath))
            {
                return false;
            }

            var doc = XDocument.Load(configPath);
            var journalElement = doc.Root?.Element("Journal");

            if (journalElement == null)
            {
                return false;
            }

            var addressAttr = journalElement.Attribute("address");
            var portAttr = journalElement.Attribute("port");

            if (addressAttr == null || portAttr == null)
            {
                return false;
            }

            var currentAddress = addressAttr.Value;
            var currentPort = portAttr.Value;

            // Ignore disabled configurations
            if (currentAddress.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return currentPort.Equals(udpOptions.ListenPort.ToString(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Read and parse errors are traced at information level and treated as not configured.
            Trace.TraceInformation(ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// Disables Elite Dangerous UDP journal broadcast (sets to 0.0.0.0)
    /// </summary>
    public static bool DisableUdpJournalBroadcast(EliteG19sOptions options)
    {
        // Disabling also ignores AutoConfigureElite and needs only the UDP journal options to be
        // present.
        if (options?.UdpJournal == null)
        {
            return false;
        }

        try
        {
            using var finder = new Finder(options);
            var installationPaths = finder.FindInstallationPaths().ToList();
            bool anySuccess = false;

            foreach (var installPath in installationPaths)
            {
                if (DisableUdpForPath(installPath))
                {
                    anySuccess = true;
                    Trace.TraceInformation($"Elite AppConfig Helper: Disabled UDP journal for {installPath}");
                }
            }

            return anySuccess;
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Elite AppConfig Helper: Error disabling UDP journal: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Both files are processed when both exist, unlike configuration, which stops after the first
    /// successful file.
    /// </summary>
    private static bool DisableUdpForPath(string installPath)
    {
        if (!Directory.Exists(installPath))
        {
            return false;
        }

        var configFiles = new[] { "AppConfigLocal.xml", "AppConfig.xml" };
        bool anyDisabled = false;

        foreach (var configFile in configFiles)
        {
            var configPath = Path.Combine(installPath, configFile);
            if (File.Exists(configPath))
            {
                if (DisableUdpInFile(configPath))
                {
                    anyDisabled = true;
                }
            }
        }

        return anyDisabled;
    }

    private static bool DisableUdpInFile(string configPath)
    {
        try
        {
            var doc = XDocument.Load(configPath);
            var journalElement = doc.Root?.Element("Journal");

            if (journalElement != null)
            {
                // Only the address changes and the port is left in place; the file is saved and
                // true returned even if the address was already 0.0.0.0.
                journalElement.SetAttributeValue("address", "0.0.0.0");
                doc.Save(configPath);
                return true;
            }

            // Without a Journal element there is nothing to disable, so the file is not saved.
            return false;
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Elite AppConfig Helper: Failed to disable UDP in {configPath}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Gets a human-readable status of current UDP journal configuration
    /// </summary>
    public static string GetConfigurationStatus(EliteG19sOptions options)
    {
        if (options?.UdpJournal == null)
        {
            return "UDP Journal options not available";
        }

        try
        {
            using var finder = new Finder(options);
            var installationPaths = finder.FindInstallationPaths().ToList();

            // An empty path list gets its own message, rather than an empty joined string.
            if (!installationPaths.Any())
            {
                return "No Elite Dangerous installations found";
            }

            var statusLines = new List<string>();

            foreach (var installPath in installationPaths)
            {
                var status = GetPathConfigStatus(installPath, options.UdpJournal);
                statusLines.Add($"{installPath}: {status}");
            }

            // Produces one line per installation in the form "path: status", separated by newline
            // characters.
            return string.Join("\n", statusLines);
        }
        catch (Exception ex)
        {
            return $"Error checking configuration: {ex.Message}";
        }
    }

    private static string GetPathConfigStatus(string installPath, UdpJournalOptions udpOptions)
    {
        if (!Directory.Exists(installPath))
        {
            return "Path not found";
        }

        var configFiles = new[] { "AppConfigLocal.xml", "AppConfig.xml" };

        foreach (var configFile in configFiles)
        {
            var configPath = Path.Combine(installPath, configFile);
            var fileStatus = GetFileConfigStatus(configPath, udpOptions);
            // Falls through to the next file on "Not configured" or "File not found"; "Disabled"
            // and read errors stop the search and are reported for this file.
            if (!fileStatus.StartsWith("Not configured") && fileStatus != "File not found")
            {
                return $"{configFile}: {fileStatus}";
            }
        }

        // Reached when neither file exists or has a complete Journal entry.
        return "Not configured";
    }

    private static string GetFileConfigStatus(string configPath, UdpJournalOptions udpOptions)
    {
        try
        {
            if (!File.Exists(configPath))
            {
                return "File not found";
            }

            var doc = XDocument.Load(configPath);
            var journalElement = doc.Root?.Element("Journal");

            if (journalElement == null)
            {
                return "Not configured";
            }

            var addressAttr = journalElement.Attribute("address");
            var portAttr = journalElement.Attribute("port");

            if (addressAttr == null || portAttr == null)
            {
                return "Not configured";
            }

            var currentAddress = addressAttr.Value;
            var currentPort = portAttr.Value;

            if (currentAddress.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase))
            {
                return "Disabled";
            }

            if (currentPort.Equals(udpOptions.ListenPort.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return $"Configured: {currentAddress}:{currentPort}";
            }

            return $"Configured (different port): {currentAddress}:{currentPort}";
        }
        catch (Exception ex)
        {
            return $"Error reading file: {ex.Message}";
        }
    }

    /// <summary>
    /// Values are ordered so callers can compare them with &gt; and &gt;=. A higher value means
    /// closer to a working configuration.
    /// </summary>
    private enum ConfigureResult
    {
        Failed = 0,
        NoPath = 1,
        NoConfig = 2,
        AlreadyConfigured = 3,
        Success = 4
    }
}
