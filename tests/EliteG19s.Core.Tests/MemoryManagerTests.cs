using EliteG19s.Memories;
using EliteJournalReader;
using EliteJournalReader.Events;
using LiteDB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Core.Tests;

public class MemoryManagerTests
{
    private static EliteG19sOptions Options(TempFolder folder) => new(new Version(1, 0), new[] { "--portable", folder.Path });

    [Fact]
    public void CommanderMemorySurvivesARestartOnTheSameDataFolder()
    {
        using var folder = new TempFolder();
        var options = Options(folder);
        var first = new MemoryManager(folder.Path, options);
        first.SetCommanderName("Jameson", "F42", "PC");
        first.Memory.ShoppingList["gold"] = 12;
        first.Memory.EDSMApiKey = "edsm-key";
        first.Stop();

        var second = new MemoryManager(folder.Path, options);
        second.SetCommanderName("Jameson", "F42", "PC");

        Assert.Equal(12, second.Memory.ShoppingList["gold"]);
        Assert.Equal("edsm-key", second.Memory.EDSMApiKey);
        Assert.Equal("F42", second.Memory.FrontierId);
    }

    [Fact]
    public void ApiKeyIsKeptOutOfTheStoredMemory()
    {
        using var folder = new TempFolder();
        var memories = new MemoryManager(folder.Path, Options(folder));
        memories.SetCommanderName("Jameson", "F42", "PC");
        memories.Memory.InaraApiKey = "inara-key-123";
        memories.Save();

        using var db = new LiteDatabase(new ConnectionString { Filename = Path.Combine(folder.Path, "memory.db"), Connection = ConnectionType.Shared });
        var stored = Assert.Single(db.GetCollection("memories").FindAll());
        Assert.DoesNotContain("inara-key-123", stored["Json"].AsString);
    }

    [Fact]
    public void MemoryRemovedOnTheSettingsPagesLeavesTheDatabase()
    {
        using var folder = new TempFolder();
        var options = Options(folder);
        var first = new MemoryManager(folder.Path, options);
        first.SetCommanderName("Jameson", "F42", "PC");
        first.SetCommanderName("Other", "F43", "PC");
        first.Save();
        first.Memories.Remove(first.Memories.Keys.Single(k => k.CommanderName == "Jameson"));
        first.Save();

        var second = new MemoryManager(folder.Path, options);
        Assert.Equal(new[] { "Other" }, second.Memories.Keys.Select(k => k.CommanderName));
    }

    [Fact]
    public void LegacyMemoryJsonIsTakenOnTheFirstStart()
    {
        using var folder = new TempFolder();
        File.WriteAllText(Path.Combine(folder.Path, "memory.json"), new JArray(new JObject
        {
            ["Key"] = new JObject { ["CommanderName"] = "Jameson", ["IsBetaAccount"] = false, ["Platform"] = "PC" },
            ["Memory"] = new JObject { ["ShoppingList"] = new JObject { ["gold"] = 3 }, ["EDSMApiKey"] = "old-key" },
        }).ToString());
        var options = Options(folder);
        new MemoryManager(folder.Path, options);

        var restarted = new MemoryManager(folder.Path, options);
        restarted.SetCommanderName("Jameson", null, "PC");
        Assert.Equal(3, restarted.Memory.ShoppingList["gold"]);
        Assert.Equal("old-key", restarted.Memory.EDSMApiKey);
    }

    [Fact]
    public void LessDetailedScanDoesNotReplaceADetailedOne()
    {
        using var folder = new TempFolder();
        var memories = new MemoryManager(folder.Path, Options(folder));
        memories.SaveScanEvent(new ScanEvent.ScanEventArgs { SystemAddress = 10477373803, BodyID = 3, BodyName = "Earth", ScanType = ScanType.Detailed });
        memories.SaveScanEvent(new ScanEvent.ScanEventArgs { SystemAddress = 10477373803, BodyID = 3, BodyName = "Earth", ScanType = ScanType.AutoScan });
        memories.SaveScanEvent(new ScanEvent.ScanEventArgs { SystemAddress = 10477373803, BodyID = 4, BodyName = "Moon", ScanType = ScanType.Basic });

        Assert.Equal(ScanType.Detailed, memories.GetScanEvent(10477373803, 3).ScanType);
        Assert.Equal(new[] { "Earth", "Moon" }, memories.GetScanEvents(10477373803).Select(s => s.BodyName).OrderBy(n => n));
    }

    [Fact]
    public void LegacyScanOfThePrimaryStarIsConverted()
    {
        using var folder = new TempFolder();
        JObject Scan(int bodyId, string name) => new() { ["Type"] = "Scan", ["Value"] = new JObject { ["SystemAddress"] = 10477373803L, ["BodyID"] = bodyId, ["BodyName"] = name } };
        File.WriteAllText(Path.Combine(folder.Path, "memory.json"), new JArray(new JObject
        {
            ["Key"] = new JObject { ["CommanderName"] = "Jameson", ["IsBetaAccount"] = false, ["Platform"] = "PC" },
            ["Memory"] = new JObject { ["RecentScanEvents"] = new JObject { ["Sol"] = new JArray(Scan(0, "Sol"), Scan(3, "Earth")) } },
        }).ToString());
        var memories = new MemoryManager(folder.Path, Options(folder));

        MemoryConverter.ConvertHistoricalEvents(memories, null, null);

        Assert.Equal(new[] { "Earth", "Sol" }, memories.GetScanEvents(10477373803).Select(s => s.BodyName).OrderBy(n => n));
    }

    [Fact]
    public void LegacyMusicFolderPositionIsTakenOnTheFirstStart()
    {
        using var folder = new TempFolder();
        Directory.CreateDirectory(Path.Combine(folder.Path, "MusicCache"));
        File.WriteAllText(Path.Combine(folder.Path, "MusicCache", "music.json"), new JObject
        {
            ["Podcasts"] = new JArray(),
            ["MusicFolders"] = new JObject { ["/music/album"] = new JObject { ["CurrentlyPlaying"] = "02 High.mp3", ["CurrentPos"] = 1234, ["LastPlayed"] = "2024-01-02T03:04:05Z" } },
        }.ToString());
        var memories = new MemoryManager(folder.Path, Options(folder));

        MemoryConverter.ConvertMusic(memories);

        var migrated = Assert.Single(memories.GetMusicFolders());
        Assert.Equal(("/music/album", "02 High.mp3", 1234L), (migrated.Id, migrated.CurrentlyPlaying, migrated.CurrentlyPlayingPosition));
    }
}
