using System.Diagnostics;
using System.Xml.Linq;

namespace EliteMotionTelemetry.MemoryAccess;

/// <summary>
/// Loads the motion offset XML kept beside the program (MotionOffsets.xml). The root element
/// names the game version it was taken for in its Version attribute and may give the source
/// revision in Commit; the file time is the retrieval time.
/// </summary>
internal static class MotionOffsetSource
{
    internal const string FileName = "MotionOffsets.xml";

    private static readonly Lazy<MotionOffsetCatalog> Catalog = new(() =>
        LoadCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName)));

    public static MotionOffsetCatalog LoadCatalog() => Catalog.Value;

    internal static MotionOffsetCatalog LoadCatalog(string path)
    {
        try
        {
            if (!File.Exists(path))
                return MotionOffsetCatalog.Empty;

            var xml = File.ReadAllText(path);
            var root = XDocument.Parse(xml).Root;
            return OffsetTable.ParseCatalog(xml, root?.Attribute("Version")?.Value ?? string.Empty,
                root?.Attribute("Commit")?.Value, new DateTimeOffset(File.GetLastWriteTimeUtc(path)));
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Motion telemetry offsets could not be loaded: {ex.Message}");
            return MotionOffsetCatalog.Empty;
        }
    }
}
