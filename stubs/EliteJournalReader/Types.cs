// Stands in for the outside EliteJournalReader library: value types and enums that journal events carry.
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EliteJournalReader
{
    /// <summary>A galactic position, written by the journal as [x, y, z] in light years.</summary>
    [JsonConverter(typeof(SystemPositionConverter))]
    public class SystemPosition
    {
        public decimal X { get; set; }
        public decimal Y { get; set; }
        public decimal Z { get; set; }
        public bool IsZero() => X == 0 && Y == 0 && Z == 0;
        public decimal[] ToArray() => [X, Y, Z];
    }

    internal sealed class SystemPositionConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(SystemPosition);
        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
            => JToken.Load(reader) is JArray { Count: >= 3 } a ? new SystemPosition { X = a[0].Value<decimal>(), Y = a[1].Value<decimal>(), Z = a[2].Value<decimal>() } : null;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var p = (SystemPosition)value;
            new JArray(p.X, p.Y, p.Z).WriteTo(writer);
        }
    }

    public class RouteElement
    {
        public string StarSystem { get; set; }
        public long SystemAddress { get; set; }
        public SystemPosition StarPos { get; set; }
        public string StarClass { get; set; }
    }

    public class Faction
    {
        public string Name { get; set; }
        public string FactionState { get; set; }
        public string Government { get; set; }
        public double Influence { get; set; }
        public string Allegiance { get; set; }
        public string Happiness { get; set; }
        public double MyReputation { get; set; }
    }

    public class MarketItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Name_Localised { get; set; }
        public string Category { get; set; }
        public string Category_Localised { get; set; }
        public int BuyPrice { get; set; }
        public int SellPrice { get; set; }
        public int MeanPrice { get; set; }
        public int StockBracket { get; set; }
        public int DemandBracket { get; set; }
        public int Stock { get; set; }
        public int Demand { get; set; }
        public bool Consumer { get; set; }
        public bool Producer { get; set; }
        public bool Rare { get; set; }
    }

    public class CargoInventoryItem
    {
        public string Name { get; set; }
        public string Name_Localised { get; set; }
        public int Count { get; set; }
        public int Stolen { get; set; }
        public long? MissionID { get; set; }
    }

    public class PlanetRing
    {
        public string Name { get; set; }
        public string RingClass { get; set; }
        public double MassMT { get; set; }
        public double InnerRad { get; set; }
        public double OuterRad { get; set; }
    }

    public class MaterialComposition
    {
        public string Name { get; set; }
        public double Percent { get; set; }
    }

    /// <summary>One entry of "Parents": the journal writes it as {"Planet": 3}.</summary>
    [JsonConverter(typeof(ParentItemConverter))]
    public class ParentItem
    {
        public string Type { get; set; }
        public int BodyID { get; set; }
    }

    internal sealed class ParentItemConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(ParentItem);
        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
            => JToken.Load(reader) is JObject o && o.Properties().FirstOrDefault() is { } p ? new ParentItem { Type = p.Name, BodyID = p.Value.Value<int>() } : null;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var p = (ParentItem)value;
            new JObject(new JProperty(p.Type, p.BodyID)).WriteTo(writer);
        }
    }

    public class Signal
    {
        public string Type { get; set; }
        public string Type_Localised { get; set; }
        public int Count { get; set; }
    }

    public class SAASignal : Signal { }

    public class GenusItem
    {
        public string Genus { get; set; }
        public string Genus_Localised { get; set; }
    }

    public class EngineeringModifiers
    {
        public ModuleAttribute Label { get; set; }
        public double Value { get; set; }
        public double OriginalValue { get; set; }
        public int LessIsGood { get; set; }
        public string ValueStr { get; set; }
    }

    public class Engineering
    {
        public string Engineer { get; set; }
        public long EngineerID { get; set; }
        public long BlueprintID { get; set; }
        public string BlueprintName { get; set; }
        public int Level { get; set; }
        public double Quality { get; set; }
        public string ExperimentalEffect { get; set; }
        public EngineeringModifiers[] Modifiers { get; set; }
    }

    public class LoadoutModule
    {
        public string Slot { get; set; }
        public string Item { get; set; }
        public bool On { get; set; }
        public int Priority { get; set; }
        public double Health { get; set; }
        public long Value { get; set; }
        public int AmmoInClip { get; set; }
        public int AmmoInHopper { get; set; }
        public Engineering Engineering { get; set; }
    }

    public class FuelCapacity
    {
        public double Main { get; set; }
        public double Reserve { get; set; }
    }

    public class NameCount
    {
        public string Name { get; set; }
        public string Name_Localised { get; set; }
        public int Count { get; set; }
    }

    public enum GameMode { Unknown, Open, Solo, Group, CQC, MainMenu, Menu }

    public enum FriendStatus { Unknown, Requested, Declined, Added, Lost, Offline, Online }

    public enum TextChannel
    {
        Unknown, Local, Wing, Player, Friend, [EnumMember(Value = "npc")] Station, VoiceChat, Squadron,
        [EnumMember(Value = "squadleaders")] SquadronVoice, StarSystem,
    }

    public enum ModuleAttribute
    {
        Unknown, FuelCapacity, MaxFuelPerJump, MaximumFuelPerJump, MaximumRange,
        [EnumMember(Value = "FSDOptimalMass")] FsdOptimalMassModifier, Mass, Integrity, PowerDraw, BootTime, FSDHeatRate,
    }

    public enum ScanType { Unknown, Basic, NavBeacon, AutoScan, NavBeaconDetail, Detailed }

    public enum TerraformState { None, Terraformable, Terraforming, Terraformed }

    public enum AtmosphereClass
    {
        None, Ammonia, AmmoniaOxygen, AmmoniaRich, Argon, ArgonRich, CarbonDioxide, CarbonDioxideRich, EarthLike, Helium,
        Methane, MethaneRich, MetallicVapour, Neon, NeonRich, Nitrogen, NitrogenRich, Oxygen, SilicateVapour, SulphurDioxide, Water, WaterRich,
    }

    public enum Luminosity { None, O, I, I0, Ia, Ia0, Iab, Ib, II, IIa, IIab, IIb, III, IIIa, IIIab, IIIb, IV, IVa, IVab, IVb, V, Va, Vab, Vb, Vz, VI, VII }

    public enum StarType
    {
        Unknown, O, B, A, F, G, K, M, L, T, Y,
        [EnumMember(Value = "TTS")] T_Tauri, [EnumMember(Value = "AeBe")] Herbig_Ae_Be,
        [EnumMember(Value = "W")] WolfRayet, [EnumMember(Value = "WN")] WolfRayet_N, [EnumMember(Value = "WNC")] WolfRayet_NC,
        [EnumMember(Value = "WC")] WolfRayet_C, [EnumMember(Value = "WO")] WolfRayet_O,
        CS, C, CN, CJ, CH, CHd, MS, S,
        D, DA, DAB, DAO, DAZ, DAV, DB, DBZ, DBV, DO, DOV, DQ, DC, DCV, DX,
        N, H, X, SupermassiveBlackHole,
        [EnumMember(Value = "A_BlueWhiteSuperGiant")] SuperGiant_A, [EnumMember(Value = "B_BlueWhiteSuperGiant")] SuperGiant_B,
        [EnumMember(Value = "F_WhiteSuperGiant")] SuperGiant_F, [EnumMember(Value = "G_WhiteSuperGiant")] SuperGiant_G,
        [EnumMember(Value = "M_RedSuperGiant")] SuperGiant_M, [EnumMember(Value = "K_OrangeGiant")] KGiant, [EnumMember(Value = "M_RedGiant")] MGiant,
        RoguePlanet, Nebula, StellarRemnantNebula,
    }

    public enum CombatRank { Harmless, [EnumMember(Value = "Mostly Harmless")] MostlyHarmless, Novice, Competent, Expert, Master, Dangerous, Deadly, Elite, Elite1, Elite2, Elite3, Elite4, Elite5 }
    public enum TradeRank { Penniless, [EnumMember(Value = "Mostly Penniless")] MostlyPenniless, Peddler, Dealer, Merchant, Broker, Entrepreneur, Tycoon, Elite, Elite1, Elite2, Elite3, Elite4, Elite5 }
    public enum ExplorationRank { Aimless, [EnumMember(Value = "Mostly Aimless")] MostlyAimless, Scout, Surveyor, Trailblazer, Pathfinder, Ranger, Pioneer, Elite, Elite1, Elite2, Elite3, Elite4, Elite5 }
    public enum CQCRank { Helpless, [EnumMember(Value = "Mostly Helpless")] MostlyHelpless, Amateur, [EnumMember(Value = "Semi Professional")] SemiProfessional, Professional, Champion, Hero, Legend, Elite, Elite1, Elite2, Elite3, Elite4, Elite5 }
    public enum FederationRank { None, Recruit, Cadet, Midshipman, PettyOfficer, ChiefPettyOfficer, WarrantOfficer, Ensign, Lieutenant, LieutenantCommander, PostCommander, PostCaptain, RearAdmiral, ViceAdmiral, Admiral }
    public enum EmpireRank { None, Outsider, Serf, Master, Squire, Knight, Lord, Baron, Viscount, Count, Earl, Marquis, Duke, Prince, King }
}
