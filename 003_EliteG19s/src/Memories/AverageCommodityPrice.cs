/*
 * Holds the data shapes for commodity average prices: single price rows, the seed file that wraps
 * them, and the metadata record describing the last import. It also holds the name and time
 * helpers that the importer and the stored rows share. CommodityNameNormalizer turns any spelling
 * of a commodity name into one lowercase alphanumeric key. It also makes every timestamp UTC
 * before comparison. CargoItem and its name set stand apart from the price types and are used only
 * through their own members.
 */
namespace EliteG19s.Memories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using LiteDB;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Carries a commodity name, quantity and average value. BuyPrice is never set by either
    /// constructor, so it stays 0 unless assigned afterwards.
    /// </summary>
    public class CargoItem
    {
        public string CommodityName { get; set; }
        public int Quantity { get; set; }
        public double AverageValue { get; set; }
        public int BuyPrice { get; set; }

        /// <summary>
        /// Leaves every property at its default: null name and zero numbers.
        /// </summary>
        public CargoItem() { }

        public CargoItem(string commodityName, int quantity, double avgValue)
        {
            CommodityName = commodityName;
            Quantity = quantity;
            AverageValue = avgValue;
        }

        /// <summary>
        /// Entries are lowercase letters and digits with no spaces or punctuation. The set uses the
        /// default ordinal, case-sensitive comparer, so a lookup only matches when the key is
        /// already in that form, such as the output of CommodityNameNormalizer.Normalize.
        /// </summary>
        public static readonly HashSet<string> RareGoodNames =
        [
            "cetiaepyornisegg", "aganipperush", "alacarakmoskinart", "albinoquechuamammoth",
            "altairianskin", "alyabodilysoap", "anduligafireworks", "anynacoffee", "aroucaconventualsweets",
            "azcancriformula42", "bluemilk", "baltahsinevacuumkrill", "bakedgreebles", "bankiamphibiousleather",
            "bastsnakegin", "belalansrayleather", "borasetanipathogenetics", "burnhambiledistillate", "cd75catcoffee",
            "centaurimegagin", "ceremonialheiketea", "cetirabbits", "chameleoncloth", "chateaudeaegaeon",
            "cherbonesbloodcrystals", "chieridanimarinepaste", "coquimspongiformvictuals", "cromsilverfesh",
            "crystallinespheres", "damnacarapaces", "deltaphoenicispalms", "deuringastruffles", "disomacorn",
            "aerialedenapple", "eleuthermals", "eraninpearlwhisky", "eshuumbrellas", "esusekucaviar", "ethgrezeteabuds",
            "fujintea", "galactictravelguide", "geawendancedust", "gerasiangueuzebeer", "giantirukamasnails", "giantverrix",
            "gilyasignatureweapons", "gomanyauponcoffee", "haidneblackbrew", "havasupaidreamcatcher", "helvetitjpearls",
            "hip10175bushmeat", "hip118311swarm", "hiporganophosphates", "hip41181squid", "holvaduellingblades",
            "honestypills", "hr7221wheat", "indibourbon", "jaquesquinentianstill", "jaradharrepuzzlebox", "jarouarice",
            "jotunmookah", "kachiriginleaches", "kamitracigars", "kamorinhistoricweapons", "karetiicouture", "karsukilocusts",
            "kinagoinstruments", "konggaale", "korrokungpellets", "lavianbrandy", "alieneggs", "leestianeviljuice",
            "livehecateseaworms", "ltthypersweet", "lyraeweed", "transgeniconionhead", "masterchefs", "mechucoshightea",
            "medbstarlube", "mokojingbeastfeast", "momusbogspaniel", "motronaexperiencejelly", "mukusubiichitinos",
            "mulachigiantfungus", "neritusberries", "ngadandarifireopals", "ngunamodernantiques", "njangarisaddles",
            "noneuclidianexotanks", "ochoengchillies", "onionhead", "onionheada", "onionheadb", "onionheadc",
            "onionheadd", "onionheade", "onionheadderivatives", "onionheadsamples", "ophiuchiexinoartefacts", "orrerianviciousbrew",
            "pantaaprayersticks", "pavoniseargrubs", "personalgifts", "rajukrustoves", "rapabaosnakeskins", "rusanioldsmokey",
            "sanumameat", "saxonwine", "shanscharisorchid", "soontillrelics", "sothiscrystallinegold", "tanmarktranquiltea",
            "tarachtorspice", "taurichimes", "terramaterbloodbores", "thehuttonmug", "thrutiscream", "tiegfriessynthsilk",
            "tiolcewaste2pasteunits", "toxandjivirocide", "advert1", "uszaiantreegrub", "utgaroarmillenialeggs", "uzumokulowgwings",
            "vherculisbodyrub", "vacuumkrill", "vanayequirhinofur", "vegaslimweed", "vidavantianlace", "lftvoidextractcoffee",
            "voidworms", "volkhabbeedrones", "watersofshintara", "wheemetewheatcakes", "witchhaulkobebeef", "wolf1301fesh", "wulpahyperboresystems"];
    }

    public sealed class CommodityAveragePrice
    {
        /// <summary>
        /// JsonIgnore keeps the seed file from supplying this key, so rows read by the importer
        /// arrive with a null Id.
        /// </summary>
        [BsonId]
        [JsonIgnore]
        public string Id { get; set; }

        /// <summary>
        /// API/canonical commodity name such as tritium.
        /// </summary>
        [JsonProperty("commodityName")]
        public string CommodityName { get; set; }

        /// <summary>
        /// Nullable because a row may lack one side of the price; the importer treats null and
        /// values of 0 or below as missing.
        /// </summary>
        [JsonProperty("avgBuyPrice")]
        public long? AverageBuyPrice { get; set; }

        [JsonProperty("avgSellPrice")]
        public long? AverageSellPrice { get; set; }

        /// <summary>
        /// The importer passes this through CommodityNameNormalizer.ToUtc and takes the maximum
        /// across rows when the seed has no overall latest timestamp.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime? SourceTimestampUtc { get; set; }
    }

    /// <summary>
    /// Matches the object form of the seed JSON; a bare JSON array is wrapped into this type by the
    /// importer instead.
    /// </summary>
    public sealed class CommodityAveragePriceSeed
    {
        [JsonProperty("sourceUrl")]
        public string SourceUrl { get; set; }

        [JsonProperty("downloadedAtUtc")]
        public DateTime? DownloadedAtUtc { get; set; }

        [JsonProperty("sourceLatestTimestampUtc")]
        public DateTime? SourceLatestTimestampUtc { get; set; }

        /// <summary>
        /// Defaults to an empty list, but JSON containing an explicit null can still set it to
        /// null, which the importer guards against.
        /// </summary>
        [JsonProperty("commodities")]
        public List<CommodityAveragePrice> Commodities { get; set; } = [];
    }

    /// <summary>
    /// One record of this type, stored under the id "lastImport", lets the importer decide whether
    /// a seed file was already imported. That check compares DataTimestampUtc, SourceFileLength and
    /// RecordCount against the current file and collection.
    /// </summary>
    internal sealed class CommodityAveragePriceMeta
    {
        public string Id { get; set; }
        public DateTime DataTimestampUtc { get; set; }
        public DateTime ImportedAtUtc { get; set; }
        public DateTime? SourceLatestTimestampUtc { get; set; }
        public string SourceUrl { get; set; }
        public long SourceFileLength { get; set; }
        public long SourceFileLastWriteTicks { get; set; }
        public int RecordCount { get; set; }
    }

    internal static class CommodityNameNormalizer
    {
        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture, so " Onion Head A"
        /// becomes "onionheada" and "Tritium" becomes "tritium". Null, empty or whitespace input
        /// returns an empty string, which the importer treats as an unusable name.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);
            var trimmed = value.Trim();

            for (var i = 0; i < trimmed.Length; i++)
            {
                var ch = trimmed[i];
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(char.ToLowerInvariant(ch));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Local values are converted through the machine's time zone. Unspecified values are
        /// relabelled as UTC without shifting the clock time, so a seed timestamp with no offset is
        /// taken to already be UTC.
        /// </summary>
        public static DateTime ToUtc(DateTime value)
        {
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }
    }
}
