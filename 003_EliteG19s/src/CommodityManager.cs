/*
 * Lets a voice command find where to buy or sell a commodity, and keeps a spoken shopping list. A
 * spoken name is fuzzy-matched against AllCommodities, and the match's numeric id is sent to the
 * Inara commodity search with the current system and the ship's landing pad size. The HTML result
 * table is scraped into CommoditySearchResult rows, and FindBestSearchResult picks one by a tiered
 * rule. The pick's station or system name goes to the clipboard and is spoken through the space
 * traffic manager's ship chatter. Two static tables translate between compact commodity symbols
 * and display names, and the shopping list lives in the memory provider's Memory object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EDDBInfo.Models.Spansh;
using EliteG19s.Utilities;
using HtmlAgilityPack;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;

namespace EliteG19s;

public class CommodityManager
{
    /// <summary>
    /// Supplies the current system, the ship size and the jump range that drive both the search
    /// request and the choice of result.
    /// </summary>
    private readonly IStatusProvider statusProvider;
    /// <summary>
    /// Gives access to the space traffic manager and the app-exit cancellation token, both used by
    /// Speak.
    /// </summary>
    private readonly ISpaceTrafficControlProvider spaceTrafficControlProvider;
    /// <summary>
    /// Holds the Memory object whose ShoppingList dictionary the shopping-list methods read and
    /// change in place.
    /// </summary>
    private readonly EliteG19s.Memories.IMemoryProvider memoryProvider;
    /// <summary>
    /// Maps each numeric id sent in the search query to a lower-case name. FindBestMatch scores
    /// spoken input against these values, and the Commodities array is built from them.
    /// Shopping-list entries are keyed by these names, so "gold" and a close mishearing of it land
    /// on the same entry.
    /// </summary>
    private static readonly Dictionary<int, string> AllCommodities = new()
    {
        {166, "advanced medicines"},
        {1, "agri-medicines"},
        {10268, "agronomic treatment"},
        {89, "ai relics"},
        {10249, "alexandrite"},
        {15, "algae"},
        {37, "aluminium"},
        {121, "ancient artefact"},
        {10240, "ancient key"},
        {16, "animal meat"},
        {62, "animal monitors"},
        {10270, "anomaly particles"},
        {10167, "antimatter containment unit"},
        {10209, "antique jewellery"},
        {91, "antiquities"},
        {63, "aquaponic systems"},
        {182, "articulation motors"},
        {169, "assault plans"},
        {87, "atmospheric processors"},
        {65, "auto-fabricators"},
        {33, "basic medicines"},
        {88, "battle weapons"},
        {51, "bauxite"},
        {10, "beer"},
        {10247, "benitoite"},
        {52, "bertrandite"},
        {38, "beryllium"},
        {66, "bioreducing lichen"},
        {76, "biowaste"},
        {106, "bismuth"},
        {122, "black box"},
        {10456, "bone fragments"},
        {95, "bootleg liquor"},
        {148, "bromellite"},
        {102, "building fabricators"},
        {10439, "caustic tissue sample"},
        {100, "ceramic composites"},
        {32, "chemical waste"},
        {7, "clothing"},
        {140, "cmm composite"},
        {39, "cobalt"},
        {17, "coffee"},
        {55, "coltan"},
        {34, "combat stabilisers"},
        {170, "commercial samples"},
        {67, "computer components"},
        {165, "conductive fabrics"},
        {8, "consumer technology"},
        {40, "copper"},
        {10451, "coral sap"},
        {29, "crop harvesters"},
        {110, "cryolite"},
        {10459, "cyst specimen"},
        {10215, "damaged escape pod"},
        {10166, "data core"},
        {171, "diplomatic bag"},
        {9, "domestic appliances"},
        {10210, "earth relics"},
        {158, "emergency power cells"},
        {172, "encrypted correspondence"},
        {173, "encrypted data storage"},
        {149, "energy grid assembly"},
        {99, "evacuation shelter"},
        {159, "exhaust manifold"},
        {123, "experimental chemicals"},
        {3, "explosives"},
        {18, "fish"},
        {19, "food cartridges"},
        {10221, "fossil remnants"},
        {20, "fruit and vegetables"},
        {56, "gallite"},
        {41, "gallium"},
        {10211, "gene bank"},
        {103, "geological equipment"},
        {174, "geological samples"},
        {42, "gold"},
        {111, "goslarite"},
        {21, "grain"},
        {10248, "grandidierite"},
        {10153, "guardian casket"},
        {10154, "guardian orb"},
        {10155, "guardian relic"},
        {10156, "guardian tablet"},
        {10157, "guardian totem"},
        {10158, "guardian urn"},
        {68, "h.e. suits"},
        {10486, "haematite"},
        {124, "hafnium 178"},
        {155, "hardware diagnostic sensor"},
        {151, "heatsink interlink"},
        {150, "hn shock mount"},
        {175, "hostages"},
        {4, "hydrogen fuel"},
        {138, "hydrogen peroxide"},
        {49, "imperial slaves"},
        {10452, "impure spire mineral"},
        {57, "indite"},
        {43, "indium"},
        {141, "insulating membrane"},
        {160, "ion distributor"},
        {168, "jadeite"},
        {71, "land enrichment systems"},
        {118, "landmines"},
        {107, "lanthanum"},
        {125, "large survey data cache"},
        {73, "leather"},
        {58, "lepidolite"},
        {137, "liquid oxygen"},
        {11, "liquor"},
        {44, "lithium"},
        {147, "lithium hydroxide"},
        {144, "low temperature diamonds"},
        {152, "magnetic emitter coil"},
        {86, "marine equipment"},
        {154, "medical diagnostic equipment"},
        {101, "meta-alloys"},
        {145, "methane clathrate"},
        {146, "methanol monohydrate crystals"},
        {185, "micro-weave cooling hoses"},
        {85, "microbial furnaces"},
        {156, "micro controllers"},
        {157, "military grade fabrics"},
        {126, "military intelligence"},
        {127, "military plans"},
        {31, "mineral extractors"},
        {5, "mineral oil"},
        {181, "modular terminals"},
        {116, "moissanite"},
        {10256, "mollusc brain tissue"},
        {10255, "mollusc fluid"},
        {10252, "mollusc membrane"},
        {10253, "mollusc mycelium"},
        {10254, "mollusc soft tissue"},
        {10251, "mollusc spores"},
        {10245, "monazite"},
        {119, "muon imager"},
        {10246, "musgravite"},
        {10219, "mysterious idol"},
        {167, "nanobreakers"},
        {12, "narcotics"},
        {74, "natural fabrics"},
        {183, "neofabric insulation"},
        {96, "nerve agents"},
        {78, "non-lethal weapons"},
        {129, "occupied escape pod"},
        {10435, "onionhead gamma strain"},
        {10458, "organ sample"},
        {72, "osmium"},
        {84, "painite"},
        {45, "palladium"},
        {35, "performance enhancers"},
        {10159, "personal effects"},
        {79, "personal weapons"},
        {6, "pesticides"},
        {81, "platinum"},
        {10259, "pod core tissue"},
        {10257, "pod dead tissue"},
        {10262, "pod mesoglea"},
        {10260, "pod outer tissue"},
        {10261, "pod shell tissue"},
        {10258, "pod surface tissue"},
        {10263, "pod tissue"},
        {177, "political prisoners"},
        {26, "polymers"},
        {153, "power converter"},
        {83, "power generators"},
        {161, "power transfer bus"},
        {143, "praseodymium"},
        {10165, "precious gems"},
        {36, "progenitor cells"},
        {10220, "prohibited research materials"},
        {10449, "protective membrane scrap"},
        {130, "prototype tech"},
        {112, "pyrophyllite"},
        {162, "radiation baffle"},
        {131, "rare artwork"},
        {80, "reactive armour"},
        {132, "rebel transmissions"},
        {163, "reinforced mounting plate"},
        {69, "resonating separators"},
        {10243, "rhodplumsite"},
        {70, "robotics"},
        {10264, "rockforth fertiliser"},
        {59, "rutile"},
        {142, "samarium"},
        {90, "sap 8 core container"},
        {178, "scientific research"},
        {179, "scientific samples"},
        {77, "scrap"},
        {10453, "semi-refined spire mineral"},
        {28, "semiconductors"},
        {10244, "serendibite"},
        {46, "silver"},
        {104, "skimmer components"},
        {53, "slaves"},
        {10208, "small survey data cache"},
        {10164, "space pioneer relics"},
        {10487, "steel"},
        {117, "structural regulators"},
        {27, "superconductors"},
        {97, "surface stabilisers"},
        {164, "survival equipment"},
        {75, "synthetic fabrics"},
        {23, "synthetic meat"},
        {98, "synthetic reagents"},
        {120, "taaffeite"},
        {180, "tactical data"},
        {47, "tantalum"},
        {22, "tea"},
        {133, "technical blueprints"},
        {184, "telemetry suite"},
        {108, "thallium"},
        {10236, "thargoid basilisk tissue sample"},
        {10450, "thargoid bio-storage capsule"},
        {10160, "thargoid biological matter"},
        {10234, "thargoid cyclops tissue sample"},
        {10441, "thargoid glaive tissue sample"},
        {10235, "thargoid heart"},
        {10239, "thargoid hydra tissue sample"},
        {10161, "thargoid link"},
        {10237, "thargoid medusa tissue sample"},
        {10438, "thargoid orthrus tissue sample"},
        {186, "thargoid probe"},
        {10162, "thargoid resin"},
        {10238, "thargoid scout tissue sample"},
        {10448, "thargoid scythe tissue sample"},
        {10226, "thargoid sensor"},
        {10163, "thargoid technology samples"},
        {105, "thermal cooling units"},
        {109, "thorium"},
        {10212, "time capsule"},
        {10442, "titan deep tissue sample"},
        {10457, "titan drive component"},
        {48, "titanium"},
        {10445, "titan maw deep tissue sample"},
        {10446, "titan maw partial tissue sample"},
        {10447, "titan maw tissue sample"},
        {10444, "titan partial tissue sample"},
        {10443, "titan tissue sample"},
        {13, "tobacco"},
        {54, "toxic waste"},
        {134, "trade data"},
        {135, "trinkets of hidden fortune"},
        {10269, "tritium"},
        {10437, "unclassified relic"},
        {10440, "unoccupied escape pod"},
        {176, "unstable data core"},
        {60, "uraninite"},
        {50, "uranium"},
        {10250, "void opal"},
        {139, "water"},
        {82, "water purifiers"},
        {14, "wine"},
        {10207, "wreckage components"}
    };

    /// <summary>
    /// Maps compact lower-case symbols to display names, for example "agriculturalmedicines" to
    /// "agri-medicines". Lookups use the default case-sensitive comparer, which is why
    /// TryGetCommodityNameBySymbol lower-cases its input first. Its reverse is built from this
    /// table at type initialization.
    /// </summary>
    public static readonly Dictionary<string, string> CommodityNames = new ()
    {
        { "advancedcatalysers", "advanced catalysers"},
        { "advancedmedicines", "advanced medicines"},
        { "advert1", "ultra-compact processor prototypes"},
        { "aerialedenapple", "eden apples of aerial"},
        { "agriculturalmedicines", "agri-medicines"},
        { "agronomictreatment", "agronomic treatment"},
        { "alacarakmoskinart", "alacarakmo skin art"},
        { "albinoquechuamammoth", "albino quechua mammoth meat"},
        { "alexandrite", "alexandrite"},
        { "algae", "algae"},
        { "alieneggs", "leathery eggs"},
        { "altairianskin", "altairian skin"},
        { "aluminium", "aluminium"},
        { "alyabodilysoap", "alya body soap"},
        { "ancientcasket", "guardian casket"},
        { "ancientkey", "ancient key"},
        { "ancientorb", "guardian orb"},
        { "ancientrelic", "guardian relic"},
        { "ancientrelictg", "unclassified relic"},
        { "ancienttablet", "guardian tablet"},
        { "ancienttotem", "guardian totem"},
        { "ancienturn", "guardian urn"},
        { "anduligafireworks", "anduliga fire works"},
        { "animalmeat", "animal meat"},
        { "animalmonitors", "animal monitors"},
        { "antiquejewellery", "antique jewellery"},
        { "anynacoffee", "any na coffee"}, 
        { "apavietii", "apa vietii"},
        { "aquaponicsystems", "aquaponic systems"},
        { "aroucaconventualsweets", "arouca conventual sweets"},
        { "articulationmotors", "articulation motors"},
        { "assaultplans", "assault plans"},
        { "atmosphericextractors", "atmospheric processors"},
        { "autofabricators", "auto-fabricators"},
        { "azcancriformula42", "az cancri formula 42"},
        { "bakedgreebles", "baked greebles"},
        { "baltahsinevacuumkrill", "baltah'sine vacuum krill"},
        { "bankiamphibiousleather", "banki amphibious leather"},
        { "basicmedicines", "basic medicines"},
        { "bastsnakegin", "bast snake gin"},
        { "bauxite", "bauxite"},
        { "beer", "beer"},
        { "belalansrayleather", "belalans ray leather"},
        { "benitoite", "benitoite"},
        { "bertrandite", "bertrandite"},
        { "beryllium", "beryllium"},
        { "bioreducinglichen", "bioreducing lichen"},
        { "biowaste", "biowaste"},
        { "bismuth", "bismuth"},
        { "bluemilk", "azure milk"},
        { "bromellite", "bromellite"},
        { "buckyballbeermats", "buckyball beer mats"},
        { "buildingfabricators", "building fabricators"},
        { "burnhambiledistillate", "burnham bile distillate"},
        { "cd75catcoffee", "cd-75 kitten brand coffee"},
        { "centaurimegagin", "centauri mega gin"},
        { "ceramiccomposites", "ceramic composites"},
        { "ceremonialheiketea", "ceremonial heike tea"},
        { "cetiaepyornisegg", "aepyornis egg"},
        { "cetirabbits", "ceti rabbits"},
        { "chameleoncloth", "chameleon cloth"},
        { "chateaudeaegaeon", "chateau de aegaeon"},
        { "chemicalwaste", "chemical waste"},
        { "cherbonesbloodcrystals", "cherbones blood crystals"},
        { "chieridanimarinepaste", "chi eridani marine paste"},
        { "classifiedexperimentalequipment", "classified experimental equipment"},
        { "clothing", "clothing"},
        { "cmmcomposite", "cmm composite"},
        { "cobalt", "cobalt"},
        { "coffee", "coffee"},
        { "coltan", "coltan"},
        { "comercialsamples", "commercial samples"},
        { "computercomponents", "computer components"},
        { "conductivefabrics", "conductive fabrics"},
        { "consumertechnology", "consumer technology"},
        { "coolinghoses", "micro-weave cooling hoses"},
        { "copper", "copper"},
        { "coquimspongiformvictuals", "coquim spongiform victuals"},
        { "coralsap", "coral sap"},
        { "cropharvesters", "crop harvesters"},
        { "cryolite", "cryolite"},
        { "crystallinespheres", "crystalline spheres"},
        { "damnacarapaces", "damna carapaces"},
        { "datacore", "data core"},
        { "deltaphoenicispalms", "delta phoenicis palms"},
        { "deuringastruffles", "deuringas truffles"},
        { "diagnosticsensor", "hardware diagnostic sensor"},
        { "diplomaticbag", "diplomatic bag"},
        { "disomacorn", "diso ma corn"},
        { "domesticappliances", "domestic appliances"},
        { "duradrives", "duradrives"},
        { "earthrelics", "earth relics"},
        { "eleuthermals", "eleu thermals"},
        { "emergencypowercells", "emergency power cells"},
        { "encripteddatastorage", "encrypted data storage"},
        { "encryptedcorrespondence", "encrypted correspondence"},
        { "eraninpearlwhisky", "eranin pearl whisky"},
        { "eshuumbrellas", "eshu umbrellas"},
        { "esusekucaviar", "esuseku caviar"},
        { "ethgrezeteabuds", "ethgreze tea buds"},
        { "evacuationshelter", "evacuation shelter"},
        { "exhaustmanifold", "exhaust manifold"},
        { "explosives", "explosives"},
        { "fish", "fish"},
        { "foodcartridges", "food cartridges"},
        { "fossilremnants", "fossil remnants"},
        { "fruitandvegetables", "fruit and vegetables"},
        { "fujintea", "fujin tea"},
        { "galactictravelguide", "galactic travel guide"},
        { "gallite", "gallite"},
        { "gallium", "gallium"},
        { "geawendancedust", "geawen dance dust"},
        { "genebank", "gene bank"},
        { "geologicalequipment", "geological equipment"},
        { "geologicalsamples", "geological samples"},
        { "gerasiangueuzebeer", "gerasian gueuze beer"},
        { "giantirukamasnails", "giant irukama snails"},
        { "giantverrix", "giant verrix"},
        { "gilyasignatureweapons", "gilya signature weapons"},
        { "gold", "gold"},
        { "gomanyauponcoffee", "goman yaupon coffee"},
        { "goslarite", "goslarite"},
        { "grain", "grain"},
        { "grandidierite", "grandidierite"},
        { "haematite", "haematite" },
        { "haidneblackbrew", "haiden black brew"},
        { "harmasilversearum", "harma silver sea rum"},
        { "havasupaidreamcatcher", "havasupai dream catcher"},
        { "hazardousenvironmentsuits", "h.e. suits"},
        { "heatsinkinterlink", "heatsink interlink"},
        { "heliostaticfurnaces", "microbial furnaces"},
        { "helvetitjpearls", "helvetitj pearls"},
        { "hip10175bushmeat", "hip 10175 bush meat"},
        { "hip41181squid", "hip proto-squid"},
        { "hnshockmount", "hn shock mount"},
        { "holvaduellingblades", "holva duelling blades"},
        { "hr7221wheat", "hr 7221 wheat"},
        { "hydrogenfuel", "hydrogen fuel"},
        { "hydrogenperoxide", "hydrogen peroxide"},
        { "indibourbon", "indi bourbon"},
        { "indite", "indite"},
        { "indium", "indium"},
        { "insulatingmembrane", "insulating membrane"},
        { "iondistributor", "ion distributor"},
        { "jadeite", "jadeite"},
        { "jaquesquinentianstill", "jaques quinentian still"},
        { "jaradharrepuzzlebox", "jaradharre puzzle box"},
        { "jarouarice", "jaroua rice"},
        { "jotunmookah", "jotun mookah"},
        { "kachiriginleaches", "kachirigin filter leeches"},
        { "kamitracigars", "kamitra cigars"},
        { "kamorinhistoricweapons", "kamorin historic weapons"},
        { "karetiicouture", "karetii couture"},
        { "karsukilocusts", "karsuki locusts"},
        { "kinagoinstruments", "kinago violins"},
        { "konggaale", "kongga ale"},
        { "korrokungpellets", "koro kung pellets"},
        { "landmines", "landmines"},
        { "lanthanum", "lanthanum"},
        { "largeexplorationdatacash", "large survey data cache"},
        { "lavianbrandy", "lavian brandy"},
        { "leather", "leather"},
        { "leestianeviljuice", "leestian evil juice"},
        { "lepidolite", "lepidolite"},
        { "lftvoidextractcoffee", "void extract coffee"}, 
        { "liquidoxygen", "liquid oxygen"},
        { "liquor", "liquor"},
        { "lithium", "lithium"},
        { "lithiumhydroxide", "lithium hydroxide"},
        { "livehecateseaworms", "live hecate sea worms"},
        { "lowtemperaturediamond", "low temp. diamonds"},
        { "ltthypersweet", "ltt hyper sweet"},
        { "m_tissuesample_fluid", "mollusc fluid"},
        { "m_tissuesample_nerves", "mollusc brain tissue"},
        { "m_tissuesample_soft", "mollusc soft tissue"},
        { "m3_tissuesample_membrane", "mollusc membrane"},
        { "m3_tissuesample_mycelium", "mollusc mycelium"},
        { "m3_tissuesample_spores", "mollusc spores"},
        { "magneticemittercoil", "magnetic emitter coil"},
        { "marinesupplies", "marine equipment"},
        { "mechucoshightea", "mechucos high tea"},
        { "medbstarlube", "medb starlube"},
        { "medicaldiagnosticequipment", "medical diagnostic equipment"},
        { "metaalloys", "meta-alloys"},
        { "methaneclathrate", "methane clathrate"},
        { "methanolmonohydratecrystals", "methanol monohydrate crystals"},
        { "microcontrollers", "micro controllers"},
        { "militarygradefabrics", "military grade fabrics"},
        { "mineralextractors", "mineral extractors"},
        { "mineraloil", "mineral oil"},
        { "modularterminals", "modular terminals"},
        { "moissanite", "moissanite"},
        { "mokojingbeastfeast", "mokojing beast feast"},
        { "momusbogspaniel", "momus bog spaniel"},
        { "monazite", "monazite"},
        { "mukusubiichitinos", "mukusubii chitin-os"},
        { "mulachigiantfungus", "mulachi giant fungus"},
        { "musgravite", "musgravite"},
        { "mutomimager", "muon imager"},
        { "mysteriousidol", "mysterious idol"},
        { "nanobreakers", "nanobreakers"},
        { "nanomedicines", "nanomedicines"},
        { "naturalfabrics", "natural fabrics"},
        { "neofabricinsulation", "neofabric insulation"},
        { "neritusberries", "neritus berries"},
        { "ngadandarifireopals", "ngadandari fire opals"},
        { "ngunamodernantiques", "nguna modern antiques"},
        { "njangarisaddles", "njangari saddles"},
        { "noneuclidianexotanks", "non euclidian exotanks"},
        { "nonlethalweapons", "non-lethal weapons"},
        { "ochoengchillies", "ochoeng chillies"},
        { "onionheadb", "onionhead beta strain"},
        { "onionheadc", "onionhead gamma strain"},
        { "opal", "void opal"},
        { "ophiuchiexinoartefacts", "ophiuch exino artefacts"},
        { "orrerianviciousbrew", "orrerian vicious brew"},
        { "osmium", "osmium"},
        { "p_particulatesample", "anomaly particles"},
        { "painite", "painite"},
        { "palladium", "palladium"},
        { "pantaaprayersticks", "pantaa prayer sticks"},
        { "performanceenhancers", "performance enhancers"},
        { "personalgifts", "festive gifts"},
        { "personalweapons", "personal weapons"},
        { "pesticides", "pesticides"},
        { "platinum", "platinum"},
        { "platinumaloy", "platinum alloy"},
        { "polymers", "polymers"},
        { "powerconverter", "power converter"},
        { "powergenerators", "power generators"},
        { "powergridassembly", "energy grid assembly"}, 
        { "powertransferconduits", "power transfer bus"},
        { "praseodymium", "praseodymium"},
        { "preciousgems", "precious gems"},
        { "progenitorcells", "progenitor cells"},
        { "pyrophyllite", "pyrophyllite"},
        { "radiationbaffle", "radiation baffle"},
        { "rajukrustoves", "rajukru multi-stoves"},
        { "rapabaosnakeskins", "rapa bao snake skins"},
        { "reactivearmour", "reactive armour"},
        { "reinforcedmountingplate", "reinforced mounting plate"},
        { "resonatingseparators", "resonating separators"},
        { "rhodplumsite", "rhodplumsite"},
        { "robotics", "robotics"},
        { "rockforthfertiliser", "rockforth fertiliser"},
        { "rusanioldsmokey", "rusani old smokey"},
        { "rutile", "rutile"},
        { "s_tissuesample_cells", "pod core tissue"},
        { "s_tissuesample_core", "pod surface tissue"},
        { "s_tissuesample_surface", "pod dead tissue"},
        { "s6_tissuesample_cells", "pod outer tissue"},
        { "s6_tissuesample_coenosarc", "pod shell tissue"},
        { "s6_tissuesample_mesoglea", "pod mesoglea"},
        { "s9_tissuesample_shell", "pod tissue"},
        { "samarium", "samarium"},
        { "sanumameat", "sanuma decorative meat"},
        { "sap8corecontainer", "sap 8 core container"},
        { "saxonwine", "saxon wine"},
        { "scientificresearch", "scientific research"},
        { "scientificsamples", "scientific samples"}
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below CommodityNames. If it were
    /// moved above, CreateReverseCommodityNames would enumerate a null dictionary and the type
    /// initializer would fail.
    /// </summary>
    private static readonly Dictionary<string, string> CommodityNamesReverse = CreateReverseCommodityNames();

    /// <summary>
    /// Inverts CommodityNames so that a display name can be turned back into its symbol. The
    /// reverse lookup ignores case, so "Agri-Medicines" still finds "agriculturalmedicines".
    /// </summary>
    private static Dictionary<string, string> CreateReverseCommodityNames()
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> kvp in CommodityNames)
        {
            // When two symbols share one display name, the first one met in enumeration keeps the
            // slot and later ones are dropped. Using the indexer without this check would let the
            // last one win instead.
            if (!result.ContainsKey(kvp.Value))
            {
                result[kvp.Value] = kvp.Key;
            }
        }
        return result;
    }

    // Get commodity short name/key from commodity description, this is the reverse process of CommodityNames above.
    public static bool TryGetCommodityKeyByDescription(string description, out string shortKey)
    {
        // The out value is set to null before any return, so it is null whenever the method
        // returns false. A null or empty description is rejected without a lookup. The text is not
        // trimmed, but case is ignored by the reverse table's comparer.
        shortKey = null;
        if (string.IsNullOrEmpty(description))
        {
            return false;
        }
        return CommodityNamesReverse.TryGetValue(description, out shortKey);
    }

    /// <summary>
    /// Resolves a symbol such as " Gold " to its display name. The input is trimmed and lower-cased
    /// with the invariant culture, because the forward table's keys are lower-case and compared
    /// case-sensitively.
    /// </summary>
    public static bool TryGetCommodityNameBySymbol(string symbol, out string commodityName)
    {
        commodityName = null;
        // Whitespace-only input is rejected here, since trimming would otherwise turn it into an
        // empty key that cannot match.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        return CommodityNames.TryGetValue(symbol.Trim().ToLowerInvariant(), out commodityName);
    }

    /// <summary>
    /// Sorted once when the type initializes, using the default culture-aware string ordering. This
    /// line depends on AllCommodities being declared above it.
    /// </summary>
    private static string[] commodities = AllCommodities.Values.OrderBy(a => a).ToArray();

    /// <summary>
    /// Returns the same array instance on every call, not a copy.
    /// </summary>
    public static string[] Commodities => commodities;

    /// <summary>
    /// Set by FindCommodity each time a result table is parsed, and null when no row qualified. It
    /// is left unchanged when the request fails or the page has no table body, so it can still hold
    /// an earlier search.
    /// </summary>
    public CommoditySearchResult BestSearchResult { get; set; }

    /// <summary>The market site searched for commodities; the environment variable ELITEG19S_INARA_SITE_URL points it elsewhere (a local stand-in).</summary>
    public static string SiteAddress { get; set; } = Environment.GetEnvironmentVariable("ELITEG19S_INARA_SITE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://inara.cz";

    /// <summary>
    /// Only stores the three providers. All lookups through them happen later, when each command
    /// runs.
    /// </summary>
    public CommodityManager(IStatusProvider statusProvider, ISpaceTrafficControlProvider spaceTrafficControlProvider, EliteG19s.Memories.IMemoryProvider memoryProvider)
    {
        this.statusProvider = statusProvider;
        this.spaceTrafficControlProvider = spaceTrafficControlProvider;
        this.memoryProvider = memoryProvider;
    }

    /// <summary>
    /// Builds the announcement for a best station outside the current system. Station and system
    /// names pass through Speech's cleaning helpers with the given culture before they are spoken,
    /// and the buy-or-sell action message is nested inside it.
    /// </summary>
    internal static SpeechMessage CreateBestStationOtherSystemSpeechMessage(SpeechMessage buyOrSellAction, string commodityName, string stationName, string systemName, CultureInfo culture)
    {
        return new SpeechMessage("ShipAI_BestStationOtherSystem", buyOrSellAction, commodityName, Speech.CleanGalacticName(stationName, culture), Speech.CleanGalacticNamePair(systemName, culture));
    }

    /// <summary>
    /// Builds the confirmation that the system name was copied, using the same name-pair cleaning
    /// as the other-system announcement so both are spoken alike.
    /// </summary>
    internal static SpeechMessage CreateCopiedSystemSpeechMessage(string systemName, CultureInfo culture)
    {
        return new SpeechMessage("ShipAI_CopiedSystem", Speech.CleanGalacticNamePair(systemName, culture));
    }
    /// <summary>
    /// Runs the whole search for one command. The spoken name is matched, the query URL is built,
    /// the page is fetched and parsed, one row is chosen, its name is copied and the result is
    /// spoken. Every outcome, including failure, ends in a spoken message and never a return value.
    /// The one exception is a missing current system, which returns silently.
    /// </summary>
    public void FindCommodity(string commodity, bool isBuying)
    {
        // A negative id means the fuzzy match was rejected. The caller's raw text is then spoken
        // back, because there is no canonical name to use.
        var (commodityId, commodityName) = FindBestMatch(commodity);
        if (commodityId < 0)
        {
            Speak(new SpeechMessage("ShipAI_CommodityNotFound", commodity), true);
            return;
        }

        // Without a reference system the query has nothing to measure distances from, so the
        // method ends quietly before any request is sent.
        string systemName = statusProvider.CurrentSystem?.Name;
        if (string.IsNullOrEmpty(systemName))
        {
            return;
        }

        try
        {
            // Only "Large" and "Medium" raise the minimum pad. Any other value, including null,
            // maps to 1, which is the smallest pad filter.
            int minimumPadSize = statusProvider.ShipSize switch
            {
                "Large" => 3,
                "Medium" => 2,
                _ => 1
            };
            int pi1DemandSupplyVariable = isBuying ? 1 : 2;  //If isBuying, pass 1, use value 2 for isSelling.
            // The commodity id goes in as "pa1[]", with the brackets percent-encoded. The system
            // name is escaped so spaces and symbols stay inside one query value. The remaining
            // parameters are fixed values that are sent unchanged on every call.
            string requestUrl = $"{SiteAddress}/elite/commodities/" +
                $"?formbrief=1" +
                $"&pi1={pi1DemandSupplyVariable}" +
                $"&pa1%5B%5D={commodityId}" +
                $"&ps1={Uri.EscapeDataString(systemName)}" +  // Reference system name
                $"&pi10=3&pi11=100" +
                $"&pi3={minimumPadSize}" +                    // Minimum landing pad size: 1 Small, 2 Medium, 3 Large
                $"&pi9=0" +
                $"&pi4=0" +
                $"&pi14=0" +
                $"&pi5=720" +
                $"&pi12=0" +
                $"&pi7=0" +
                $"&pi8=0" +
                $"&pi13=0";
            // Blocks the calling thread until the whole page arrives. Network failures and
            // non-success HTTP statuses throw from GetStringAsync and end up in the catch below,
            // which speaks the error message.
            string responseHtml = HttpHelper.Client.GetStringAsync(requestUrl).GetAwaiter().GetResult();

            HtmlDocument document = new();
            document.LoadHtml(responseHtml);
            HtmlNode doc = document.DocumentNode;
            
            // Only the first tbody in the page is read. A page with no table is treated as "no
            // results", and its URL and full HTML are traced to help diagnose it.
            HtmlNode listbody = doc.SelectSingleNode("//tbody");
            if (listbody == null)
            {
                Trace.TraceInformation("No result from Inara: " + requestUrl);
                Trace.TraceInformation(responseHtml);
                Speak(new SpeechMessage("ShipAI_NoInaraResults", commodityName), true);
                return;
            }
            
            // XPath "tr" selects only direct row children of the table body, in page order. That
            // order matters later, because ties in price or distance keep the earlier row.
            var rows = listbody.SelectNodes("tr");
            var allResults = new List<CommoditySearchResult>();

            foreach (var row in rows)
            {
                // XPath positions start at 1. Column 1 holds a link with two spans: the station
                // name, with "|" separators stripped, and the system name.
                var stationName = row.SelectSingleNode("td[1]/a/span[1]").InnerText.Replace("|", "").Trim();
                var systemNameCell = row.SelectSingleNode("td[1]/a/span[2]").InnerText.Trim();
                // Price and distance come from the data-order attributes of columns 6 and 4, not
                // from the visible text. The distance is parsed with the invariant culture, so
                // "12.5" reads the same whatever the machine's locale is.
                var priceStr = row.SelectSingleNode("td[6]").Attributes["data-order"].Value.Trim();
                var distStr = row.SelectSingleNode("td[4]").Attributes["data-order"].Value.Trim();

                bool priceOk = int.TryParse(priceStr, out int price);
                bool distOk = double.TryParse(distStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double dist);

                // A row that lacks a station or system name, or whose price or distance does not
                // parse, is skipped. If none survive, the list stays empty and
                // FindBestSearchResult returns null.
                if (!string.IsNullOrEmpty(stationName) && !string.IsNullOrEmpty(systemNameCell) && priceOk && distOk)
                {
                    allResults.Add(new CommoditySearchResult
                    {
                        CommodityName = commodityName,
                        StationName = stationName,
                        SystemName = systemNameCell,
                        Price = price,
                        DistanceLy = dist,
                        IsBuying = isBuying
                    });
                }
            }

            // Stored in the property before the null check, so a search whose rows all fail to
            // parse clears any earlier result.
            BestSearchResult = FindBestSearchResult(allResults, isBuying);
            if (BestSearchResult == null)
            {
                Speak(new SpeechMessage("ShipAI_NoInaraResults", commodityName), true);
                return;
            }

            // Names are cleaned for speech with a fixed English culture rather than the user's
            // current culture.
            CultureInfo speechCulture = CultureInfo.GetCultureInfo("en");
            List<SpeechMessage> messages = new List<SpeechMessage>();
            SpeechMessage actionMessage = new SpeechMessage(isBuying ? "ShipAI_Buy" : "ShipAI_Sell");
            // If the best row lies in the current system, only the station name is useful to
            // paste. Otherwise the system name is copied, for use as a route target.
            if (BestSearchResult.SystemName == statusProvider.CurrentSystem.Name)
            {
                string cleanStationName = Speech.CleanGalacticName(BestSearchResult.StationName, speechCulture);
                messages.Add(new SpeechMessage("ShipAI_BestStationSameSystem", actionMessage, commodityName, cleanStationName));
                messages.Add(new SpeechMessage("ShipAI_CommodityPrice", BestSearchResult.Price));
                // The clipboard is set before the "copied" line is queued, so the text is already
                // in place when it is announced.
                WindowsClipboard.SetText(BestSearchResult.StationName);
                messages.Add(new SpeechMessage("ShipAI_CopiedStation", cleanStationName));
            }
            else
            {
                messages.Add(CreateBestStationOtherSystemSpeechMessage(actionMessage, commodityName, BestSearchResult.StationName, BestSearchResult.SystemName, speechCulture));
                messages.Add(new SpeechMessage("ShipAI_CommodityPrice", BestSearchResult.Price));
                WindowsClipboard.SetText(BestSearchResult.SystemName);
                messages.Add(CreateCopiedSystemSpeechMessage(BestSearchResult.SystemName, speechCulture));
            }
            // All lines go out as one combined message, so they are spoken together as a single
            // chatter entry.
            Speak(new CombinedSpeechMessage(messages), true);
        }
        catch (Exception ex)
        {
            // Any failure in the try block is caught here, whether from the request, the HTML
            // parsing or Speak itself. Only the message and stack trace are traced, and the user
            // hears a generic error.
            Trace.TraceError("Error retrieving from Inara's commodity search: " + ex.Message);
            Trace.TraceInformation(ex.StackTrace);
            Speak(new SpeechMessage("ShipAI_InaraError"), true);
        }
    }

    /// <summary>
    /// Picks one row in three tiers. First comes the best price in the current system. Next is the
    /// best price within the current jump range. Last is distance alone. Buying prefers the lowest
    /// price and selling the highest. For example, with a jump range of 30 and rows A (20 ly, 100),
    /// B (25 ly, 90) and C (40 ly, 50), buying picks B and selling picks A. With a range of 10,
    /// buying picks the closest, A, and selling the farthest, C.
    /// </summary>
    private CommoditySearchResult FindBestSearchResult(List<CommoditySearchResult> results, bool isBuying)
    {
        if (results.Count == 0)
        {
            return null;
        }
        // The system and jump range are read once per call, so every row in one pass is compared
        // against the same values.
        StarSystem localSystem = statusProvider.CurrentSystem;
        double jumpRange = statusProvider.ShipCurrentJumpRange;
        // Filter by current system, sort by price (best price first)
        var systemResults = results.Where(r => r.SystemName == localSystem.Name).ToList();
        // OrderBy and OrderByDescending are stable, so among equal prices the row that came first
        // on the page wins.
        if (systemResults.Count > 0)
        {
            return isBuying ? systemResults.OrderBy(r => r.Price).First() : systemResults.OrderByDescending(r => r.Price).First();
        }

        // Jump range filter, sort by price (best price first)
        var jumpRangeResults = results.Where(r => r.DistanceLy <= jumpRange).ToList();
        // The comparison is inclusive: a row exactly at the jump range still qualifies. If no row
        // qualifies, the final fallback ranks every row by distance alone and ignores price.
        if (jumpRangeResults.Count > 0)
        {
            return isBuying ? jumpRangeResults.OrderBy(r => r.Price).First() : jumpRangeResults.OrderByDescending(r => r.Price).First();
        }

        // Sort by distance (closest first when buying, farthest first when selling)
        return isBuying ? results.OrderBy(r => r.DistanceLy).First() : results.OrderByDescending(r => r.DistanceLy).First();
    }

    /// <summary>
    /// Queues a message on the ship chatter, tied to the app-exit cancellation token. With wait
    /// set, the caller blocks until the chatter task finishes, so messages queued one after another
    /// keep their order. Every call in this class passes true.
    /// </summary>
    private void Speak(SpeechMessage message, bool wait = true)
    {
        Task task = spaceTrafficControlProvider.SpaceTrafficManager.AddShipChatter(message, spaceTrafficControlProvider.ExitAppCancellationToken);
        if (wait)
        {
            // Task.Wait rethrows a fault or cancellation as an AggregateException. Inside
            // FindCommodity, the catch there turns that into the spoken error message.
            task.Wait();
        }
    }


    /// <summary>
    /// Sets the count for one commodity, keyed by its canonical name. An amount of zero or less
    /// removes the entry instead. A missing memory or list is reported aloud and nothing is
    /// changed.
    /// </summary>
    public void AddToShoppingList(string commodity, int amount)
    {
        var memory = memoryProvider.Memory;
        if (memory == null || memory.ShoppingList == null)
        {
            Speak(new SpeechMessage("ShipAI_NoShoppingList"), true);
            return;
        }

        // Unknown names are rejected before the list is touched, so no entry is ever keyed by
        // unmatched text.
        var (commodityId, commodityName) = FindBestMatch(commodity);
        if (commodityId < 0)
        {
            Speak(new SpeechMessage("ShipAI_UnknownCommodity", commodity), true);
            return;
        }
        // Speaks an update only when an entry with a positive count is being replaced by a
        // positive amount. For example, if gold is 5 and the command is "gold 3", it says 5 to 3,
        // stores 3, and skips the "added" message below. When the key is missing, TryGetValue
        // leaves originalAmount at 0.
        if (memory.ShoppingList.TryGetValue(commodityName, out int originalAmount) && originalAmount > 0 && amount > 0)
        {
            Speak(new SpeechMessage("ShipAI_ShoppingListUpdate", commodityName, originalAmount, amount), true);
        }
        // Removal is announced even when the commodity was not on the list, because Remove on a
        // missing key does nothing and does not throw.
        if (amount <= 0)
        {
            memory.ShoppingList.Remove(commodityName);
            Speak(new SpeechMessage("ShipAI_RemovedFromShoppingList", commodityName), true);
            return;
        }
        memory.ShoppingList[commodityName] = amount;
        // An amount is "added", rather than "updated", when the previous count was missing or 0. A
        // stored 0 therefore counts as a new entry.
        if (originalAmount == 0)
        {
            // Only an amount of exactly 1 drops the plural suffix. Zero cannot reach this line,
            // because amounts of zero or less returned above.
            string plural = amount == 1 ? "" : "s";
            Speak(new SpeechMessage("ShipAI_AddedToShoppingList", amount, plural, commodityName), true);
        }
    }

    /// <summary>
    /// The header is spoken as its own message, and the items are then spoken together as one
    /// combined message. Items come out in the dictionary's enumeration order, not sorted.
    /// </summary>
    public void ReadShoppingList()
    {
        var memory = memoryProvider.Memory;
        if (memory == null || memory.ShoppingList == null)
        {
            Speak(new SpeechMessage("ShipAI_NoShoppingList"), true);
            return;
        }       
        var messages = new List<SpeechMessage>();
        if (memory.ShoppingList.Count == 0)
        {
            Speak(new SpeechMessage("ShipAI_ShoppingListEmpty"), true);
        }
        else
        {
            Speak(new SpeechMessage("ShipAI_ShoppingListHeader"), true);
            foreach (var item in memory.ShoppingList)
            {
                // Uses the same singular-or-plural rule as AddToShoppingList, so items are read
                // back in the form they were added.
                string plural = item.Value == 1 ? "" : "s";
                messages.Add(new SpeechMessage("ShipAI_ShoppingListItem", item.Value, plural, item.Key));
            }
        }
        Speak(new CombinedSpeechMessage(messages), true);
    }

    /// <summary>
    /// Empties the list in place on the same Memory object, so any other holder of that dictionary
    /// sees it cleared.
    /// </summary>
    public void ClearShoppingList()
    {
        var memory = memoryProvider.Memory;
        if (memory == null || memory.ShoppingList == null)
        {
            Speak(new SpeechMessage("ShipAI_NoShoppingList"), true);
            return;
        }       
        memory.ShoppingList.Clear();
        Speak(new SpeechMessage("ShipAI_ShoppingListCleared"), true);
    }

    /// <summary>
    /// Scores the input against every value in AllCommodities and keeps the lowest distance.
    /// Because the comparison is strict, the first entry in enumeration order wins a tie. Returns
    /// the id and canonical name, or (-1, null) when the best score is too weak.
    /// </summary>
    private (int id, string name) FindBestMatch(string commodity)
    {
        double minDistance = Double.MaxValue;
        var bestMatch = new KeyValuePair<int, string>();
        foreach (var match in AllCommodities)
        {
            // Similarity is at most 1 for an exact match, so the distance below is 0 for identical
            // text. As the similarity drops, the distance grows in proportion to the longer of the
            // two names.
            double distance = TextUtilities.JaroWinklerSimilarity(commodity, match.Value, 0.1, 4);
            // Convert Jaro WinklerSimilarity into distance, keeping the fraction so that close names
            // ("tritium", "titanium") do not tie.
            double levenshteinDistance = (1.0 - distance) * Math.Max(commodity.Length, match.Value.Length);

            // For example, "copper" scored 0.9 against a six-letter candidate gives 0.1 × 6 = 0.6.
            // That truncates to 0 and passes the limit of 6 / 4 = 1. A score of 0.7 against an
            // eight-letter name gives 2.4, which truncates to 2 and is rejected.
            if (levenshteinDistance < minDistance)
            {
                minDistance = levenshteinDistance;
                bestMatch = match;
            }
        }
        // Accepts a match only when the rough edit count, truncated, is at most a quarter of the
        // spoken length, using integer division. "copper" (6 characters) allows 1, "gold" allows
        // 1, and anything under 4 characters must score 0. Value is null only if AllCommodities
        // were empty, because the first entry always beats Double.MaxValue.
        if (bestMatch.Value == null || (int)minDistance > commodity.Length / 4)
        {
            // Callers treat a negative id as "not found". Their own text is spoken back, and the
            // shopping list is left as it was.
            return (-1, null);
        }
        // The returned name is the table's exact spelling. It becomes the shopping-list key and
        // the spoken commodity name.
        return (bestMatch.Key, bestMatch.Value);
    }
}
