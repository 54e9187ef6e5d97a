/*
 * Keeps small secrets by key in a LiteDB file named memory.db inside the given folder. Each value
 * is serialized to JSON with Newtonsoft.Json and encrypted with Windows DPAPI for the current user
 * before it is stored. Every call opens and closes its own database connection. Reads and deletes
 * return early, without creating the file, when it does not exist yet. A stored payload that can
 * no longer be decrypted or parsed is removed on read and reported as missing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LiteDB;
using Newtonsoft.Json;

namespace EliteG19s.Security
{
    internal sealed class SecretStore
    {
        private const string DatabaseFileName = "memory.db";
        private const string SecretsCollectionName = "secrets";

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. Data only unprotects with the same
        /// bytes, so changing them makes every stored payload unreadable, and Get would then delete
        /// each one.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("EliteG19s.SecretStore.v1");

        private readonly string dbPath;
        private readonly ConnectionString connectionString;

        public SecretStore(string dataFolder)
        {
            if (string.IsNullOrWhiteSpace(dataFolder))
            {
                throw new ArgumentException("A data folder is required for the secret store.", nameof(dataFolder));
            }

            // Creates the folder if needed, so the first Set can create the database file inside
            // it.
            Directory.CreateDirectory(dataFolder);
            this.dbPath = Path.Combine(dataFolder, DatabaseFileName);
            // Shared connection mode lets more than one process open the same file. Each method's
            // using block closes the connection before returning.
            this.connectionString = new ConnectionString
            {
                Filename = this.dbPath,
                Connection = ConnectionType.Shared
            };
        }

        public string GetString(string key)
        {
            return this.Get<string>(key);
        }

        public void SetString(string key, string value)
        {
            // Blank or whitespace values become null, which Set treats as a delete, so storing an
            // empty string removes the key.
            this.Set(key, string.IsNullOrWhiteSpace(value) ? null : value);
        }

        public T Get<T>(string key)
            where T : class
        {
            ValidateKey(key);

            // Checking for the file first avoids creating an empty database just to read. A
            // missing file reads as null.
            if (!File.Exists(this.dbPath))
            {
                return default;
            }

            using var database = new LiteDatabase(this.connectionString);
            var collection = database.GetCollection<SecretEntry>(SecretsCollectionName);
            var entry = collection.FindById(key);

            // A missing entry and an empty payload both read as null.
            if (entry?.Payload == null || entry.Payload.Length == 0)
            {
                return default;
            }

            try
            {
                // Decryption is tied to the current Windows user, so a database copied to another
                // account raises the CryptographicException caught below.
                byte[] protectedData = ProtectedData.Unprotect(entry.Payload, entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(protectedData);
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (CryptographicException ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Unable to decrypt secret '{key}' from secure store. Removing the invalid stored payload.");
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                // Deleting the bad entry means the next Get returns null at once instead of
                // failing again, and a later Set can store a fresh value.
                TryDeleteUnreadableSecret(collection, key);
                return default;
            }
            catch (JsonException ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Unable to deserialize secret '{key}' from secure store. Removing the invalid stored payload.");
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                TryDeleteUnreadableSecret(collection, key);
                return default;
            }
        }

        public void Set<T>(string key, T value)
            where T : class
        {
            ValidateKey(key);

            // Clearing a value when no file exists does nothing, so the file is not created just
            // to delete from it.
            if (value == null && !File.Exists(this.dbPath))
            {
                return;
            }

            using var database = new LiteDatabase(this.connectionString);
            var collection = database.GetCollection<SecretEntry>(SecretsCollectionName);

            if (value == null)
            {
                collection.Delete(key);
                return;
            }

            // Serializing before encrypting lets any reference type be stored. Get<T> must be
            // called with a type that the same JSON can deserialize into.
            string json = JsonConvert.SerializeObject(value, Formatting.None);
            byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), entropy, DataProtectionScope.CurrentUser);

            // Upsert replaces any entry with the same key, overwriting its payload and timestamp.
            collection.Upsert(new SecretEntry
            {
                Id = key,
                Payload = protectedData,
                UpdatedAtUtc = DateTime.UtcNow
            });
        }

        public void Delete(string key)
        {
            ValidateKey(key);

            if (!File.Exists(this.dbPath))
            {
                return;
            }

            using var database = new LiteDatabase(this.connectionString);
            var collection = database.GetCollection<SecretEntry>(SecretsCollectionName);
            collection.Delete(key);
        }

        /// <summary>
        /// Null, empty and whitespace keys are rejected before any file access.
        /// </summary>
        private static void ValidateKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Secret keys cannot be empty.", nameof(key));
            }
        }

        /// <summary>
        /// Removal is best effort: a failure is only traced, so Get can still return null.
        /// </summary>
        private static void TryDeleteUnreadableSecret(ILiteCollection<SecretEntry> collection, string key)
        {
            try
            {
                collection.Delete(key);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Failed to remove unreadable secret '{key}' from secure store: {ex.Message}");
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Database record. The key is the document id, so each key holds at most one entry, and
        /// Payload holds the DPAPI ciphertext.
        /// </summary>
        private sealed class SecretEntry
        {
            [BsonId]
            public string Id { get; set; }

            public byte[] Payload { get; set; }

            public DateTime UpdatedAtUtc { get; set; }
        }
    }
}
