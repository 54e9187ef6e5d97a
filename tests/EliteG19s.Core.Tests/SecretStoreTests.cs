using EliteG19s.Security;
using LiteDB;
using Xunit;

namespace EliteG19s.Core.Tests;

public class SecretStoreTests
{
    [Fact]
    public void SecretSurvivesANewStoreOnTheSameFolderAndBlankDeletesIt()
    {
        using var folder = new TempFolder();
        new SecretStore(folder.Path).SetString(SecretStoreKeys.OptionsMqttPassword, "s3cret");

        var store = new SecretStore(folder.Path);
        Assert.Equal("s3cret", store.GetString(SecretStoreKeys.OptionsMqttPassword));

        store.SetString(SecretStoreKeys.OptionsMqttPassword, " ");
        Assert.Null(new SecretStore(folder.Path).GetString(SecretStoreKeys.OptionsMqttPassword));
    }

    [Fact]
    public void SecretIsNotStoredInClearText()
    {
        using var folder = new TempFolder();
        new SecretStore(folder.Path).SetString("k", "plain-marker-1234");

        byte[] file = File.ReadAllBytes(System.IO.Path.Combine(folder.Path, "memory.db"));
        Assert.DoesNotContain("plain-marker-1234", System.Text.Encoding.UTF8.GetString(file));
        Assert.DoesNotContain("plain-marker-1234", System.Text.Encoding.Unicode.GetString(file));
    }

    [Fact]
    public void UnreadablePayloadReadsAsNullAndIsRemoved()
    {
        using var folder = new TempFolder();
        string db = System.IO.Path.Combine(folder.Path, "memory.db");
        using (var database = new LiteDatabase(new ConnectionString { Filename = db, Connection = ConnectionType.Shared }))
            database.GetCollection("secrets").Upsert(new BsonDocument { ["_id"] = "k", ["Payload"] = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } });

        Assert.Null(new SecretStore(folder.Path).GetString("k"));

        using (var database = new LiteDatabase(new ConnectionString { Filename = db, Connection = ConnectionType.Shared }))
            Assert.Null(database.GetCollection("secrets").FindById("k"));
    }

    [Fact]
    public void ReadingFromAnEmptyFolderCreatesNoDatabase()
    {
        using var folder = new TempFolder();
        var store = new SecretStore(folder.Path);

        Assert.Null(store.GetString("k"));
        store.Delete("k");
        store.SetString("k", null);
        Assert.False(File.Exists(System.IO.Path.Combine(folder.Path, "memory.db")));
    }
}
