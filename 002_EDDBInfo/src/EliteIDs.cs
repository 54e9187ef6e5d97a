/*
 * Turns game-style identifier tokens for system governments and economies into readable labels
 * through two fixed lookup tables. Each key keeps the leading "$" and trailing ";" of the token,
 * and lookups use the default case-sensitive string comparer, so a token must match exactly.
 */
using System.Collections.Generic;

namespace EDDBInfo;

public static class EliteIDs
{
    #region Systems

    /// <summary>
    /// Maps government tokens to display names. A token missing from the table makes the indexer
    /// throw and TryGetValue return false. The Carrier token reads "Private Ownership" rather than
    /// its own suffix.
    /// </summary>
    public static readonly Dictionary<string, string> Governments = new()
    {
        {"$government_Anarchy;", "Anarchy"},
        {"$government_Communism;", "Communism"},
        {"$government_Confederacy;", "Confederacy"},
        {"$government_Cooperative;", "Cooperative"},
        {"$government_Corporate;", "Corporate"},
        {"$government_Democracy;", "Democracy"},
        {"$government_Dictatorship;", "Dictatorship"},
        {"$government_Feudal;", "Feudal"},
        {"$government_Imperial;", "Imperial"},
        {"$government_None;", "None"},
        {"$government_Patronage;", "Patronage"},
        {"$government_PrisonColony;", "Prison Colony"},
        {"$government_Theocracy;", "Theocracy"},
        {"$government_Engineer;", "Engineer"},
        {"$government_Carrier;", "Private Ownership"},
        {"$government_Prison;", "Prison"},
        {"$government_Megaconstruction;", "Megaconstruction"}
    };

    /// <summary>
    /// Maps economy tokens to display names by the same exact-match rule. The Carrier token reads
    /// "Private Enterprise" and Engineer reads "Engineering", so the labels cannot be rebuilt from
    /// the token text.
    /// </summary>
    public static readonly Dictionary<string, string> Economies = new()
    {
        {"$economy_Agri;", "Agriculture"},
        {"$economy_Colony;", "Colony"},
        {"$economy_Extraction;", "Extraction"},
        {"$economy_HighTech;", "High Tech"},
        {"$economy_Industrial;", "Industrial"},
        {"$economy_Military;", "Military"},
        {"$economy_None;", "None"},
        {"$economy_Refinery;", "Refinery"},
        {"$economy_Service;", "Service"},
        {"$economy_Terraforming;", "Terraforming"},
        {"$economy_Tourism;", "Tourism"},
        {"$economy_Prison;", "Prison"},
        {"$economy_Damaged;", "Damaged"},
        {"$economy_Rescue;", "Rescue"},
        {"$economy_Repair;", "Repair"},
        {"$economy_Carrier;", "Private Enterprise"},
        {"$economy_Engineer;", "Engineering"}
    };
    #endregion
}
