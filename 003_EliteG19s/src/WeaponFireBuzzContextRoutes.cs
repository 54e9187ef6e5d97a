/*
 * Maps each firegroup number and trigger to a buzz category and size, and supplies display names
 * and parsing for those enums. WeaponFireBuzzContextRoutes keeps a dictionary keyed by firegroup.
 * Its Resolve methods read that dictionary and fall back to Generic and Large when the firegroup
 * is negative or has no entry, so a missing route and a default route give the same answer.
 * GetOrCreateFiregroupRoute adds an entry for editing, and RemoveFiregroupRouteIfDefault drops it
 * once it is back to defaults, which keeps the dictionary sparse. CreateSnapshot returns deep
 * copies, so readers do not share the live route objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace EliteG19s
{
    public sealed class WeaponFireBuzzFiregroupRoute
    {
        /// <summary>
        /// Computed from the four properties and marked JsonIgnore so it is never written as a
        /// field. It is true only when every value equals the initializers below, and
        /// RemoveFiregroupRouteIfDefault uses it as its test.
        /// </summary>
        [JsonIgnore]
        public bool IsDefault
            => Primary == WeaponFireBuzzCategory.Generic &&
               Secondary == WeaponFireBuzzCategory.Generic &&
               PrimarySize == WeaponFireBuzzSize.Large &&
               SecondarySize == WeaponFireBuzzSize.Large;

        /// <summary>
        /// Each of the four enum properties is serialized by name rather than by number through
        /// StringEnumConverter.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public WeaponFireBuzzCategory Primary { get; set; } = WeaponFireBuzzCategory.Generic;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public WeaponFireBuzzCategory Secondary { get; set; } = WeaponFireBuzzCategory.Generic;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public WeaponFireBuzzSize PrimarySize { get; set; } = WeaponFireBuzzSize.Large;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public WeaponFireBuzzSize SecondarySize { get; set; } = WeaponFireBuzzSize.Large;

        /// <summary>
        /// Any trigger value other than Primary maps to the Secondary slot, here and in the three
        /// accessors below.
        /// </summary>
        public WeaponFireBuzzCategory GetCategory(WeaponFireTrigger trigger)
            => trigger == WeaponFireTrigger.Primary ? Primary : Secondary;

        public void SetCategory(WeaponFireTrigger trigger, WeaponFireBuzzCategory category)
        {
            if (trigger == WeaponFireTrigger.Primary)
                Primary = category;
            else
                Secondary = category;
        }

        public WeaponFireBuzzSize GetSize(WeaponFireTrigger trigger)
            => trigger == WeaponFireTrigger.Primary ? PrimarySize : SecondarySize;

        public void SetSize(WeaponFireTrigger trigger, WeaponFireBuzzSize size)
        {
            if (trigger == WeaponFireTrigger.Primary)
                PrimarySize = size;
            else
                SecondarySize = size;
        }

        /// <summary>
        /// All four fields are value-typed enums, so this member-wise copy shares nothing with the
        /// original.
        /// </summary>
        public WeaponFireBuzzFiregroupRoute Clone()
            => new WeaponFireBuzzFiregroupRoute
            {
                Primary = Primary,
                Secondary = Secondary,
                PrimarySize = PrimarySize,
                SecondarySize = SecondarySize
            };
    }

    public sealed class WeaponFireBuzzContextRoutes
    {
        /// <summary>
        /// Keyed by firegroup number. Entries may be missing or null, and the public setter can
        /// leave the whole dictionary null, so each method below either re-creates it or checks for
        /// null.
        /// </summary>
        public Dictionary<int, WeaponFireBuzzFiregroupRoute> Firegroups { get; set; } = new Dictionary<int, WeaponFireBuzzFiregroupRoute>();

        /// <summary>
        /// Example: firegroup 2 with no entry returns Generic through the null-conditional. A
        /// negative firegroup returns Generic without reading the dictionary.
        /// </summary>
        public WeaponFireBuzzCategory ResolveCategory(int firegroup, WeaponFireTrigger trigger)
        {
            if (firegroup < 0)
                return WeaponFireBuzzCategory.Generic;

            return GetFiregroupRoute(firegroup)?.GetCategory(trigger) ?? WeaponFireBuzzCategory.Generic;
        }

        public WeaponFireBuzzSize ResolveSize(int firegroup, WeaponFireTrigger trigger)
        {
            if (firegroup < 0)
                return WeaponFireBuzzSize.Large;

            return GetFiregroupRoute(firegroup)?.GetSize(trigger) ?? WeaponFireBuzzSize.Large;
        }

        /// <summary>
        /// A read-only lookup that returns null for negative or unknown firegroups and adds no
        /// entry, although it does replace a null dictionary with an empty one.
        /// </summary>
        public WeaponFireBuzzFiregroupRoute GetFiregroupRoute(int firegroup)
        {
            if (firegroup < 0)
                return null;

            Firegroups ??= new Dictionary<int, WeaponFireBuzzFiregroupRoute>();
            return Firegroups.TryGetValue(firegroup, out WeaponFireBuzzFiregroupRoute route) ? route : null;
        }

        /// <summary>
        /// Unlike GetFiregroupRoute, a negative firegroup throws here, because the returned route
        /// is stored and meant to be edited.
        /// </summary>
        public WeaponFireBuzzFiregroupRoute GetOrCreateFiregroupRoute(int firegroup)
        {
            if (firegroup < 0)
                throw new ArgumentOutOfRangeException(nameof(firegroup));

            Firegroups ??= new Dictionary<int, WeaponFireBuzzFiregroupRoute>();
            // A stored null value is treated like a missing key and replaced with a fresh default
            // route.
            if (!Firegroups.TryGetValue(firegroup, out WeaponFireBuzzFiregroupRoute route) || route == null)
            {
                route = new WeaponFireBuzzFiregroupRoute();
                Firegroups[firegroup] = route;
            }

            return route;
        }

        /// <summary>
        /// Drops a firegroup whose route is null or back to Generic/Large on both triggers.
        /// Resolving that firegroup afterwards still yields the same defaults.
        /// </summary>
        public void RemoveFiregroupRouteIfDefault(int firegroup)
        {
            if (firegroup < 0 || Firegroups == null)
                return;

            if (Firegroups.TryGetValue(firegroup, out WeaponFireBuzzFiregroupRoute route) &&
                (route == null || route.IsDefault))
            {
                Firegroups.Remove(firegroup);
            }
        }

        /// <summary>
        /// Skips negative keys and null routes and clones every remaining route, so edits to the
        /// snapshot never reach Firegroups. A null dictionary yields an empty snapshot.
        /// </summary>
        public Dictionary<int, WeaponFireBuzzFiregroupRoute> CreateSnapshot()
            => (Firegroups ?? new Dictionary<int, WeaponFireBuzzFiregroupRoute>())
                .Where(pair => pair.Key >= 0 && pair.Value != null)
                .ToDictionary(pair => pair.Key, pair => pair.Value.Clone());
    }

    public static class WeaponFireBuzzCategoryInfo
    {
        /// <summary>
        /// The categories a user may choose, in this order. Parsing accepts only these, and
        /// AllowedValueNames lists them in the same order.
        /// </summary>
        private static readonly WeaponFireBuzzCategory[] editableCategories =
        {
            WeaponFireBuzzCategory.Off,
            WeaponFireBuzzCategory.Generic,
            WeaponFireBuzzCategory.PulseLaser,
            WeaponFireBuzzCategory.BurstLaser,
            WeaponFireBuzzCategory.BeamLaser,
            WeaponFireBuzzCategory.Gun,
            WeaponFireBuzzCategory.Cannon,
            WeaponFireBuzzCategory.Railgun
        };

        public static IReadOnlyList<WeaponFireBuzzCategory> EditableCategories => editableCategories;

        /// <summary>
        /// Builds a new array on every access, so callers may change it freely.
        /// </summary>
        public static string[] AllowedValueNames => editableCategories.Select(ToDisplayName).ToArray();

        /// <summary>
        /// Categories outside the editable list fall back to the enum's own name.
        /// </summary>
        public static string ToDisplayName(WeaponFireBuzzCategory category) => category switch
        {
            WeaponFireBuzzCategory.Off => "Off",
            WeaponFireBuzzCategory.Generic => "Generic",
            WeaponFireBuzzCategory.PulseLaser => "Pulse Laser",
            WeaponFireBuzzCategory.BurstLaser => "Burst Laser",
            WeaponFireBuzzCategory.BeamLaser => "Beam Laser",
            WeaponFireBuzzCategory.Gun => "Gun",
            WeaponFireBuzzCategory.Cannon => "Cannon",
            WeaponFireBuzzCategory.Railgun => "Railgun",
            _ => category.ToString()
        };

        /// <summary>
        /// Matches case-insensitively against both the display name and the enum name, so "pulse
        /// laser" and "PulseLaser" both yield PulseLaser. A failed match, including null input,
        /// sets Generic and returns false.
        /// </summary>
        public static bool TryParseDisplayName(string value, out WeaponFireBuzzCategory category)
        {
            foreach (WeaponFireBuzzCategory candidate in editableCategories)
            {
                if (string.Equals(value, ToDisplayName(candidate), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    category = candidate;
                    return true;
                }
            }

            category = WeaponFireBuzzCategory.Generic;
            return false;
        }
    }

    public static class WeaponFireBuzzSizeInfo
    {
        private static readonly WeaponFireBuzzSize[] editableSizes =
        {
            WeaponFireBuzzSize.Small,
            WeaponFireBuzzSize.Medium,
            WeaponFireBuzzSize.Large
        };

        public static IReadOnlyList<WeaponFireBuzzSize> EditableSizes => editableSizes;

        public static string[] AllowedValueNames => editableSizes.Select(ToDisplayName).ToArray();

        /// <summary>
        /// Small and Medium lower the gain. Large and any other value, including undefined ones,
        /// get 1.0, so every result lies within the 0..1 range that CreateScaledClone keeps
        /// unclamped.
        /// </summary>
        public static float GetGainMultiplier(WeaponFireBuzzSize size) => size switch
        {
            WeaponFireBuzzSize.Small => 0.75f,
            WeaponFireBuzzSize.Medium => 0.85f,
            _ => 1.0f
        };

        public static string ToDisplayName(WeaponFireBuzzSize size) => size switch
        {
            WeaponFireBuzzSize.Small => "Small",
            WeaponFireBuzzSize.Medium => "Medium",
            WeaponFireBuzzSize.Large => "Large",
            _ => size.ToString()
        };

        /// <summary>
        /// Uses the same matching rules as the category parser. Unmatched input yields Large, which
        /// is also the route default.
        /// </summary>
        public static bool TryParseDisplayName(string value, out WeaponFireBuzzSize size)
        {
            foreach (WeaponFireBuzzSize candidate in editableSizes)
            {
                if (string.Equals(value, ToDisplayName(candidate), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    size = candidate;
                    return true;
                }
            }

            size = WeaponFireBuzzSize.Large;
            return false;
        }
    }
}
