/*
 * Stores a vessel identity as a LiteDB document whose key is built from the launch id and loadout.
 * TryGetIdentity turns a record back into an identity only when the id is positive and the loadout
 * is not blank; otherwise it returns false and a default identity.
 */
using System;
using System.Globalization;
using System.Text;
using LiteDB;

namespace EliteG19s
{
    internal sealed class KnownVesselRecord
    {
        [BsonId]
        public string? Id { get; set; }
        public long LaunchId { get; set; }
        public string? LaunchLoadout { get; set; }

        public bool TryGetIdentity(out VesselIdentity identity)
        {
            if (LaunchId > 0 && !string.IsNullOrWhiteSpace(LaunchLoadout))
            {
                identity = new VesselIdentity(LaunchId, LaunchLoadout!);
                return true;
            }

            identity = default;
            return false;
        }

        /// <summary>
        /// The loadout is Base64-encoded from UTF-8, and the Base64 alphabet has no ':', so the
        /// first ':' always separates the id. For example, id 42 with loadout "ab" gives "42:YWI=".
        /// </summary>
        public static string CreateId(VesselIdentity identity)
        {
            string encodedLoadout = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(identity.LaunchLoadout));
            return $"{identity.LaunchId.ToString(CultureInfo.InvariantCulture)}:{encodedLoadout}";
        }

        public static KnownVesselRecord FromIdentity(VesselIdentity identity)
        {
            return new KnownVesselRecord
            {
                Id = CreateId(identity),
                LaunchId = identity.LaunchId,
                LaunchLoadout = identity.LaunchLoadout
            };
        }
    }
}
