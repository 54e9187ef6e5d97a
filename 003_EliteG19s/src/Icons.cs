/*
 * Builds one Icon for each entry of a fixed table pairing an IconType with a resource name, all
 * against the single Display given to the constructor, and hands them out by type through a
 * read-only indexer. The whole table is built once at construction, so every listed icon exists
 * before the first lookup. This object owns those Icon instances, and disposing it disposes each
 * of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EliteG19s
{
    public class Icons : IDisposable
    {
        /// <summary>
        /// Filled only in the constructor and never changed afterwards, so the indexer always sees
        /// the same fixed set of icons.
        /// </summary>
        private readonly Dictionary<IconType, Icon> _icons = new Dictionary<IconType, Icon>();

        public Icons (Display display)
        {
            (IconType type, string resourceName)[] iconDefinitions = new (IconType type, string resourceName)[]
            {
                (IconType.Elite, "EliteLogo"),
                (IconType.Alliance, "Alliance"),
                (IconType.Empire, "Empire"),
                (IconType.Federation, "Federation"),
                (IconType.Galnet, "Galnet"),
                (IconType.UniversalCartographics, "Universal-Cartographics"),
                (IconType.Coriolis, "Coriolis"),
                (IconType.Ocellus, "Ocellus"),
                (IconType.Orbis, "Orbis"),
                (IconType.Outpost, "Outpost"),
                (IconType.Planet, "Planet"),
                (IconType.Settlement, "settlement"),
                (IconType.SurfacePort, "surface_port"),
                (IconType.MegaShip, "MegaShip"),
                (IconType.FleetCarrier, "FleetCarrier"),
                (IconType.AsteroidBase, "AsteroidBase"),
                (IconType.Transmission1, "transmission1"),
                (IconType.Transmission2, "transmission2"),
                (IconType.Transmission3, "transmission3"),
                (IconType.StockLevel0, "stock-level-0"),
                (IconType.StockLevel1, "stock-level-1"),
                (IconType.StockLevel2, "stock-level-2"),
                (IconType.StockLevel3, "stock-level-3"),
                (IconType.DemandLevel0, "demand_level_0"),
                (IconType.DemandLevel1, "demand_level_1"),
                (IconType.DemandLevel2, "demand_level_2"),
                (IconType.DemandLevel3, "demand_level_3"),
                (IconType.SupplyLevel0, "supply_level_0"),
                (IconType.SupplyLevel1, "supply_level_1"),
                (IconType.SupplyLevel2, "supply_level_2"),
                (IconType.SupplyLevel3, "supply_level_3"),
                (IconType.Number0, "number0"),
                (IconType.Number1, "number1"),
                (IconType.Number2, "number2"),
                (IconType.Number3, "number3"),
                (IconType.Number4, "number4"),
                (IconType.Number5, "number5"),
                (IconType.Number6, "number6"),
                (IconType.Number7, "number7"),
                (IconType.Number8, "number8"),
                (IconType.Number9, "number9"),
                (IconType.LetterA, "lettera"),
                (IconType.LetterB, "letterb"),
                (IconType.LetterC, "letterc"),
                (IconType.LetterD, "letterd"),
                (IconType.LetterE, "lettere"),
                (IconType.LetterF, "letterf"),
                (IconType.LetterG, "letterg"),
                (IconType.LetterH, "letterh"),
                (IconType.LetterI, "letteri"),
                (IconType.LetterJ, "letterj"),
                (IconType.Danger, "danger"),
                (IconType.GasStation, "gas-station"),
                (IconType.Lights, "car-lights"),
                (IconType.ParkingBrake, "parking-brake"),
                (IconType.Charging, "charging"),
                (IconType.ApexInterstellarTravel, "services/apex_interstellar_travel"),
                (IconType.Bartender, "services/bartender"),
                (IconType.BlackMarket, "services/black_market"),
                (IconType.CarrierServices, "services/carrier_services"),
                (IconType.CrewLounge, "services/crew_lounge"),
                (IconType.Engineer, "services/engineer"),
                (IconType.FrontlineSolutions, "services/frontline_solutions"),
                (IconType.InterstellarFactors, "services/interstellar_factors"),
                (IconType.Market, "services/market"),
                (IconType.Missions, "services/missions"),
                (IconType.Outfitting, "services/outfitting"),
                (IconType.PioneerSupplies, "services/pioneer_supplies"),
                (IconType.Refuel, "services/refuel"),
                (IconType.Repair, "services/repair"),
                (IconType.Restock, "services/restock"),
                (IconType.SearchAndRescue, "services/search_and_rescue"),
                (IconType.Shipyard, "services/shipyard"),
                (IconType.UniversalCartographicsService, "services/universal_cartographics"),
                (IconType.VistaGenomics, "services/vista_genomics"),
                (IconType.PowerContact, "services/power_contact"),
                (IconType.RedemptionOffice, "services/redemption_office"),
                (IconType.SystemColonisation, "services/colonisation_services"),
                (IconType.TechnologyBroker, "services/technology_broker"),
                (IconType.RefineryContact, "services/refinery_contact"),
                (IconType.Unknown, "services/unknown")
            };

            // Each pair gets a new Icon sharing the one display. Assigning through the dictionary
            // indexer means a type listed twice keeps only its last Icon.
            foreach ((IconType type, string resourceName) in iconDefinitions)
            {
                _icons[type] = new Icon(resourceName, display);
            }
        }

        /// <summary>
        /// Returns the same prebuilt Icon instance on every call for a given type. A type missing
        /// from the table makes the dictionary throw KeyNotFoundException instead of returning
        /// null.
        /// </summary>
        public Icon this[IconType type]
        {
            get { return _icons[type]; }
        }

        #region IDisposable Support

        /// <summary>
        /// Set on the first dispose so that later Dispose calls do nothing.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Icons are released only on the disposing path; with disposing false the object is just
        /// marked disposed.
        /// </summary>
        protected virtual void Dispose (bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Iterates over a copy of the values. Each Dispose call is wrapped so that an
                    // exception from one icon is swallowed and the remaining icons are still
                    // released.
                    foreach (Icon i in _icons.Values.ToArray())
                    {
                        try
                        {
                            i.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }

                disposedValue = true;
            }
        }

        #endregion IDisposable Support

        #region IDisposable Support

        /// <summary>
        /// Public entry of the dispose pattern. SuppressFinalize tells the runtime that this
        /// instance needs no finalization pass.
        /// </summary>
        public void Dispose ()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Support
    }
}
