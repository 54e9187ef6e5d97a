/*
 * Turns a parsed data object into ship and frame-shift-drive records and passes each list to
 * MemoryManager. The "ship" and "module" maps are read independently, each in its own try/catch
 * that traces a parse error. Records collected before an error are still saved. A list is saved
 * only when it has at least one entry, so a missing or empty map leaves stored data untouched.
 */
using EliteG19s.Memories;
using EliteG19s.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace EliteG19s.EdDb
{
    public class EdDbImporter
    {
        private readonly MemoryManager memoryManager;

        public EdDbImporter(MemoryManager memoryManager)
        {
            this.memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        }

        /// <summary>
        /// Import ships and modules from the given EDDB JObject into the MemoryManager.
        /// eddb: JObject with top-level "ship" and "module" objects.
        /// </summary>
        public void ImportFromEdDbJObject(JObject eddb)
        {
            if (eddb == null)
                throw new ArgumentNullException(nameof(eddb));

            // --- SHIPS ---
            var ships = new List<ShipData>();

            try
            {
                var shipsToken = eddb["ship"];
                if (shipsToken != null && shipsToken.Type == JTokenType.Object)
                {
                    // Property keys are ignored; only the value objects are read.
                    foreach (var prop in shipsToken.Children<JProperty>())
                    {
                        if (!(prop.Value is JObject shipObj)) continue;

                        var fdname = shipObj.Value<string>("fdname");
                        // Entries without fdname are skipped, since it is the key both record
                        // types are built on.
                        if (string.IsNullOrEmpty(fdname)) continue;

                        var name = shipObj.Value<string>("name");
                        // A missing class gives Size 0; a value that can't convert throws, ending
                        // the loop at the catch while keeping ships already added.
                        var size = shipObj.Value<int?>("class") ?? 0;

                        // Provide fallback name if missing
                        if (string.IsNullOrEmpty(name)) name = fdname;

                        ships.Add(new ShipData
                        {
                            FdName = fdname,
                            Name = name,
                            Size = size
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("EdDbImporter: error parsing ships: " + ex.Message);
            }

            if (ships.Count > 0)
            {
                // Save to memory
                memoryManager.SaveShipsData(ships);
            }

            // --- MODULES (FSDs) ---
            var fsdList = new List<FrameShiftDriveData>();

            try
            {
                var moduleToken = eddb["module"];
                if (moduleToken != null && moduleToken.Type == JTokenType.Object)
                {
                    foreach (var prop in moduleToken.Children<JProperty>())
                    {
                        if (!(prop.Value is JObject modObj)) continue;

                        var mtype = modObj.Value<string>("mtype");
                        // Only modules whose mtype equals one of the two accepted codes, ignoring
                        // case, are kept; a missing mtype is null and is skipped.
                        if (!string.Equals(mtype, "cfsd", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(mtype, "cfsdo", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var fdname = modObj.Value<string>("fdname");
                        if (string.IsNullOrEmpty(fdname)) continue;

                        // Missing numeric fields default to 0, Rating may stay null, and the
                        // module's fdname becomes Symbol.
                        var fsd = new FrameShiftDriveData
                        {
                            Symbol = fdname,
                            Class = modObj.Value<int?>("class") ?? 0,
                            Rating = modObj.Value<string>("rating"),
                            FuelMultiplier = modObj.Value<double?>("fuelmul") ?? 0,
                            FuelPower = modObj.Value<double?>("fuelpower") ?? 0,
                            MaxFuel = modObj.Value<double?>("maxfuel") ?? 0,
                            OptimalMass = modObj.Value<int?>("fsdoptmass") ?? 0
                        };

                        fsdList.Add(fsd);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("EdDbImporter: error parsing modules: " + ex.Message);
            }

            if (fsdList.Count > 0)
            {
                // Save to memory
                memoryManager.SaveFsdData(fsdList);
            }
        }
    }
}
