using System.Diagnostics;
using System.Runtime.ConstrainedExecution;
using EDDBInfo;
using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;
using EliteG19s.Memories;
using EliteG19s.Utilities;
using EliteJournalReader.Events;

namespace EliteG19s;

internal class SystemDataMerger
{

    // Applies memories for a system (scan, barycentre, FSS, SAA and docked events) to the system object.
    // FSS and barycentre memories are deleted when the main DB already holds equal or newer data.
    internal void MergeSystemScanData(EDDBInfo.Models.Spansh.StarSystem system, MemoryManager mem)
    {
        if (system == null || mem is null) return;

        // gather currently-stored memory events for this system (don't delete yet)
        List<EliteJournalReader.Events.ScanEvent.ScanEventArgs> memScans =
            mem.GetScanEvents(system.Id64)?.ToList() ?? new List<EliteJournalReader.Events.ScanEvent.ScanEventArgs>();

        // Apply memory barycentre scans to system representation as well
        var memBaryAll = mem.GetScanBaryCentreEvents(system.Id64)?.ToList() ?? new List<EliteJournalReader.Events.ScanBaryCentreEvent.ScanBaryCentreEventArgs>();
        var memFSSAll = mem.GetFSSBodySignalsEvents(system.Id64)?.ToList() ?? new List<EliteJournalReader.Events.FSSBodySignalsEvent.FSSBodySignalsEventArgs>();
        var memSAAAll = mem.GetSAASignalsFoundEvents(system.Id64)?.ToList() ?? new List<EliteJournalReader.Events.SAASignalsFoundEvent.SAASignalsFoundEventArgs>();

        // Only the newest memory per BodyID is used; older duplicates for the same body are
        // ignored here but stay stored, since nothing below deletes them.
        var latestMemScanByBody = memScans.GroupBy(s => s.BodyID).ToDictionary(g => g.Key, g => g.OrderByDescending(x=>x.Timestamp).First());
        var latestMemBaryByBody = memBaryAll.GroupBy(s => s.BodyID).ToDictionary(g => g.Key, g => g.OrderByDescending(x=>x.Timestamp).First());

        var latestMemFSSByBody = memFSSAll.GroupBy(s => s.BodyID).ToDictionary(g => g.Key, g => g.OrderByDescending(x=>x.Timestamp).First());
        var latestMemSAAByBody = memSAAAll.GroupBy(s => s.BodyID).ToDictionary(g => g.Key, g => g.OrderByDescending(x=>x.Timestamp).First());

        var bodies = system.Bodies?.ToList() ?? new List<EDDBInfo.Models.Spansh.Body>();
        foreach (var body in bodies)
        {
            if (body is null) continue;

            // newest update time from any journal events in main DB (if known)
            DateTime? dbUpdateUtc = null;
            // A non-default Signals.UpdateTime takes priority over the body's own UpdateTime, so a
            // body with fresh signals but an old scan compares against the signals time.
            if (body.Signals != null && body.Signals.UpdateTime != default(DateTime))
                dbUpdateUtc = body.Signals.UpdateTime.ToUniversalTime();
            else if (body.UpdateTime != default(DateTime))
                dbUpdateUtc = body.UpdateTime.ToUniversalTime();

            // FSS body signals
            if (latestMemFSSByBody.TryGetValue(body.BodyId, out var memFss))
            {
                var memTimestamp = memFss.Timestamp.ToUniversalTime();
                // A missing DB time counts as older than any memory, so memory is always applied
                // when the DB has no timestamp.
                if (dbUpdateUtc.HasValue && dbUpdateUtc.Value >= memTimestamp)
                {
                    // main DB already has equal or newer info — delete memory
                    mem.DeleteFSSBodySignalsEvent(system.Id64, body.BodyId);
                }
                else
                {
                    // try merge and resolve
                    try
                    {
                        if (body.Signals == null) body.Signals = new EDDBInfo.Models.Spansh.Signals();

                        var newMap = new Dictionary<string, long>();
                        if (memFss.Signals != null)
                        {
                            foreach (var sig in memFss.Signals)
                            {
                                // Counts of the same signal type are summed rather than
                                // overwritten. A signal with a null Type goes under "unknown". A
                                // failed Int64 conversion drops only that one signal.
                                try { var key = sig.Type ?? "unknown"; var val = Convert.ToInt64(sig.Count); if (newMap.ContainsKey(key)) newMap[key] += val; else newMap[key] = val; }
                                catch { }
                            }
                        }

                        // FSS replaces the whole map instead of merging with it, so any signal
                        // types the DB had that the memory lacks are lost.
                        body.Signals.SignalsMap = newMap;
                        // Stamping the memory time here raises dbUpdateUtc's source for later
                        // merges, so the same FSS memory is deleted as stale next time.
                        body.Signals.UpdateTime = memTimestamp;
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"Error applying FSS memory to body {body.BodyId}: {ex.Message}");
                        // leave memory intact on error
                    }
                }
            }

            // SAA
            if (latestMemSAAByBody.TryGetValue(body.BodyId, out var memSaa))
            {
                var memTimestamp = memSaa.Timestamp.ToUniversalTime();
                // Unlike FSS, an SAA memory is never deleted, even when the DB is newer.
                // dbUpdateUtc was taken before the FSS step, so an FSS merge above does not
                // suppress this SAA merge.
                if (dbUpdateUtc.HasValue && dbUpdateUtc.Value >= memTimestamp)
                {
                    // main DB already has equal or newer info — leave memory intact
                }
                else
                {
                    try
                    {
                        if (body.Signals == null) body.Signals = new EDDBInfo.Models.Spansh.Signals();

                        if (memSaa.Genuses != null)
                        {
                            // Genuses are replaced outright, not merged, when the memory lists
                            // any.
                            body.Signals.Genuses = memSaa.Genuses.Select(g => g.Genus_Localised).ToList();
                        }

                        var newMap = new Dictionary<string, long>();
                        if (memSaa.Signals != null)
                        {
                            foreach (var s in memSaa.Signals)
                            {
                                try
                                {
                                    // Signals with a null Type are skipped here, whereas the FSS
                                    // merge files them under "unknown".
                                    if (s.Type != null) { var key = s.Type; var val = Convert.ToInt64(s.Count); if (newMap.ContainsKey(key)) newMap[key] += val; else newMap[key] = val; }
                                }
                                catch (Exception ex) { Trace.TraceInformation(ex.ToString()); }
                            }
                        }

                        if (body.Signals.SignalsMap == null)
                            body.Signals.SignalsMap = newMap;
                        else
                        {
                            // SAA counts replace existing counts for the same signal type, so a
                            // type reported by both FSS and SAA is counted once.
                            foreach (var kv in newMap) body.Signals.SignalsMap[kv.Key] = kv.Value;
                        }

                        body.Signals.UpdateTime = memTimestamp;
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"Error applying SAA memory to body {body.BodyId}: {ex.Message}");
                    }
                }
            }

            // scan data
            if (latestMemScanByBody.TryGetValue(body.BodyId, out var memScan))
            {
                var memTimestamp = memScan.Timestamp.ToUniversalTime();

                // only consider newer memory events
                DateTime? bodyUpdate = null;
                // Only the body's own UpdateTime is compared here, not Signals.UpdateTime, so a
                // signals merge does not block a scan merge.
                try { if (body.UpdateTime != default(DateTime)) bodyUpdate = body.UpdateTime.ToUniversalTime(); } catch { bodyUpdate = null; }

                if (bodyUpdate.HasValue && bodyUpdate.Value >= memTimestamp)
                {
                    // main DB already has equal or newer info — leave memory intact
                }
                else
                {
                    try
                    {
                        // attempt to resolve the memory scan into the system model
                        BodyResolver.RetrieveBody(memScan, system);

                        // The body is looked up again after resolving because RetrieveBody may
                        // replace or add the body object rather than edit the one being iterated.
                        var updated = system.Bodies.FirstOrDefault(b => b.BodyId == memScan.BodyID);
                        if (updated != null)
                            updated.UpdateTime = memTimestamp; // mark DB timestamp
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"Error applying scan memory to body {body.BodyId}: {ex.Message}");
                    }
                }
            }

            // bary centre scan data

            if (latestMemBaryByBody.TryGetValue(body.BodyId, out var memBary))
            {
                var memTimestamp = memBary.Timestamp.ToUniversalTime();
                // The barycentre time is read from the list after the scan merge, so a scan
                // applied above with a newer timestamp can make this memory stale and delete it.
                var sysBody = system.Bodies.FirstOrDefault(b => b.BodyId == memBary.BodyID);
                DateTime? bodyUpdate = null;
                if (sysBody != null && sysBody.UpdateTime != default(DateTime)) bodyUpdate = sysBody.UpdateTime.ToUniversalTime();

                if (bodyUpdate.HasValue && bodyUpdate.Value >= memTimestamp)
                {
                    // main DB already has equal or newer info — delete memory
                    mem.DeleteScanBaryCentreEvent(system.Id64, body.BodyId);
                }
                else
                {
                    try
                    {
                        BodyResolver.UpdateBaryCentre(system, memBary);

                        var sysBodyAfter = system.Bodies.FirstOrDefault(b => b.BodyId == memBary.BodyID);
                        // Stamping the memory time means the next run finds the DB equal to the
                        // memory and deletes this barycentre memory.
                        if (sysBodyAfter != null) sysBodyAfter.UpdateTime = memTimestamp;
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"Error applying barycentre memory to body {body.BodyId}: {ex.Message}");
                    }
                }
            }
        }

        //Apply memory scans for bodies not present in the DB system
        var appliedBodyIds = new HashSet<int>(bodies.Select(b => b.BodyId));
        // Memory scans for bodies absent from the DB are resolved without any timestamp check, and
        // their memories are never deleted.
        var missingMemScans = latestMemScanByBody.Where(kv => !appliedBodyIds.Contains(kv.Key)).Select(kv => kv.Value);
        foreach (var memScan in missingMemScans)
        {
            try
            {
                // RetrieveBody is expected to add the missing body to system.Bodies.
                BodyResolver.RetrieveBody(memScan, system);
            }
            catch (Exception ex)
            {
                // leave per-body memory unchanged on error (it will remain to retry later)
                Trace.TraceError($"Error applying missing body scan from memory (BodyID={memScan.BodyID}): {ex.GetErrorMessage()}");
                Trace.TraceInformation($"Stack trace: {ex}");
            }
        }

        // Apply memory barycentre events for bodies not present in DB
        var missingMemBary = latestMemBaryByBody.Where(kv => !appliedBodyIds.Contains(kv.Key)).Select(kv => kv.Value);
        // Barycentres for unknown bodies are applied here and then applied again by the loop
        // below.
        foreach (var memBary in missingMemBary)
        {
            try
            {
                BodyResolver.UpdateBaryCentre(system, memBary);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error applying missing barycentre from memory (BodyID={memBary.BodyID}): {ex.GetErrorMessage()}");
                Trace.TraceInformation($"Stack trace: {ex}");
            }
        }

        // Also re-apply barycentre events for bodies that were already present in the DB
        // so that parent/child relationships encoded in memory are retained and attached
        foreach (var kv in latestMemBaryByBody)
        {
            try
            {
                // Every latest barycentre memory is applied a second time, including ones already
                // merged or deleted as stale in the body loop, so UpdateBaryCentre must tolerate
                // repeats.
                BodyResolver.UpdateBaryCentre(system, kv.Value);
            }
            catch (Exception ex)
            {
                // if attaching fails, leave memory intact
                Trace.TraceError($"Error re-applying barycentre parents (BodyID={kv.Key}): {ex.GetErrorMessage()}");
                Trace.TraceInformation($"Stack trace: {ex}");
            }
        }
        // Ensure parent relations exist so children know they are children of barycentres
        foreach (var baryBody in (system.Bodies ?? Enumerable.Empty<EDDBInfo.Models.Spansh.Body>()).Where(b => b.BodyId > 0 && b.Parents == null && (b.Type == "Null" || b.Type == "Barycentre")).ToList())
        {
            // The first body whose immediate parent is this barycentre lends its parent chain,
            // minus the barycentre itself, to the barycentre. BodyId 0 is excluded.
            var sb = system.Bodies.FirstOrDefault(b => b.Parents?.FirstOrDefault()?.Null == baryBody.BodyId);
            if (sb?.Parents != null)
                // Remove any recorded child entry that points back at this barycentre so
                // the barycentre carries only its own parents.
                baryBody.Parents = sb.Parents.Where(p => p.Null != baryBody.BodyId).ToList();
        }

        // Apply memorized docked events (persisted in memory). This allows us to apply
        // station data even when the player isn't currently docked.
        try
        {
            // Every docked step sits in one outer try, so a failure while loading or grouping
            // skips all station updates but still reaches the topology refresh.
            var memDocks = mem.GetDockedEvents(system.Id64) ?? Enumerable.Empty<EliteJournalReader.Events.DockedEvent.DockedEventArgs>();
            var memDocksList = memDocks?.ToList() ?? new List<EliteJournalReader.Events.DockedEvent.DockedEventArgs>();

            // group by MarketID (non-zero) and take most recent timestamp per MarketID
            var latestMemDockByMarket = memDocksList
                .Where(d => d.MarketID != 0)
                .GroupBy(d => d.MarketID)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Timestamp).First());

            // group named-only docks (MarketID == 0) by StationName and take most recent
            var namedOnly = memDocksList
                .Where(d => d.MarketID == 0 && !string.IsNullOrEmpty(d.StationName))
                .GroupBy(d => d.StationName)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Timestamp).First());

            foreach (var memDock in latestMemDockByMarket.Values)
            {
                try
                {
                    // normalize memory data
                    var normalized = memDock.StationServices != null ? EDDBInfo.StationServiceNormalizer.Normalize(memDock.StationServices).ToList() : null;
                    // Unknown government or economy keys leave the normalized value null. The
                    // market loop then falls back to the existing station value rather than the
                    // localised text.
                    EDDBInfo.EliteIDs.Governments.TryGetValue(memDock.StationGovernment, out var normalizedGov);
                    EDDBInfo.EliteIDs.Economies.TryGetValue(memDock.StationEconomy, out var normalizedEcon);

                    // Try match by MarketID then fallback to name matching
                    var existing = memDock.MarketID != 0 ? system.Stations.FirstOrDefault(s => s.Id == memDock.MarketID) : null;
                    if (existing == null && !string.IsNullOrEmpty(memDock.StationName))
                    {
                        // Try to extract a fleet-carrier callsign (e.g. 'V7N-B3Z') and also
                        // match a system station that only contains the Callsign (e.g. 'Fleet Carrier V7N-B3Z').
                        var (_, code) = memDock.StationName.MatchFleetCarrierName();
                        // A station name equal to just the extracted carrier code also matches, so
                        // a carrier stored by callsign is found from a full 'Fleet Carrier' name.
                        existing = system.Stations.FirstOrDefault(s => s.Name == memDock.StationName || (!string.IsNullOrEmpty(code) && s.Name == code));
                    }

                    // If we found an existing station that exactly matches the parsed values, delete the memory
                    if (existing != null && existing.Id == memDock.MarketID &&
                        (existing.Services ?? Enumerable.Empty<string>()).ToHashSet().SetEquals(normalized ?? Enumerable.Empty<string>()) &&
                        existing.Type == memDock.StationType &&
                        existing.PrimaryEconomy == normalizedEcon &&
                        existing.Government == normalizedGov)
                    {
                        // if controlling faction present and matches too, delete memory
                        if (existing.ControllingFaction == memDock.StationFaction?.Name)
                        {
                            // Delete is keyed by MarketID, so the named-only loop below never
                            // deletes its memories.
                            mem.DeleteDockedEvent(system.Id64, memDock.MarketID);
                            continue;
                        }
                    }

                    // If not found, create a new station
                    if (existing == null)
                    {
                            // Name falls back to "Unknown Station" only for an empty name, since
                            // this loop still takes market docks without one.
                            var newStation = new EDDBInfo.Models.Spansh.Station
                            {
                                Name = string.IsNullOrEmpty(memDock.StationName) ? "Unknown Station" : memDock.StationName,
                                Type = memDock.StationType,
                                PrimaryEconomy = normalizedEcon,
                                Government = normalizedGov,
                                ControllingFaction = memDock.StationFaction?.Name,
                                Services = normalized,
                                Id = memDock.MarketID
                            };

                        system.Stations.Add(newStation);
                    }
                    else
                    {
                        // update existing station with non-null fields from memory (works even when not docked)
                        existing.Type = memDock.StationType ?? existing.Type;
                        existing.PrimaryEconomy = normalizedEcon ?? existing.PrimaryEconomy;
                        existing.Government = normalizedGov ?? existing.Government;
                        existing.ControllingFaction = memDock.StationFaction?.Name ?? existing.ControllingFaction;
                        existing.Services = normalized ?? existing.Services;
                        // The guard is always true in this loop because MarketID is non-zero. It
                        // replaces the Id of a station found by name.
                        if (memDock.MarketID != 0) existing.Id = memDock.MarketID;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Error applying docked memory (market) to system: {ex.Message}");
                }
            }

            // apply named-only docks (matching by string, not id)
            foreach (var memDock in namedOnly.Values)
            {
                try
                {
                    var normalized = memDock.StationServices != null ? EDDBInfo.StationServiceNormalizer.Normalize(memDock.StationServices).ToList() : null;
                    EDDBInfo.EliteIDs.Governments.TryGetValue(memDock.StationGovernment, out var normalizedGov);
                    EDDBInfo.EliteIDs.Economies.TryGetValue(memDock.StationEconomy, out var normalizedEcon);

                    // Named-only docks match on exact name first and on the carrier code only as a
                    // fallback.
                    var existing = system.Stations.FirstOrDefault(s => s.Name == memDock.StationName);
                    if (existing == null)
                    {
                        var (_, code) = memDock.StationName.MatchFleetCarrierName();
                        existing = system.Stations.FirstOrDefault(s => !string.IsNullOrEmpty(code) && s.Name == code);
                    }
                    
                    if (existing == null)
                    {
                        // A station created here keeps Id 0, and the economy and government fall
                        // back to localised text when the key is unknown.
                        var newStation = new EDDBInfo.Models.Spansh.Station
                        {
                            Name = memDock.StationName,
                            Type = memDock.StationType,
                            PrimaryEconomy = normalizedEcon ?? memDock.StationEconomy_Localised,
                            Government = normalizedGov ?? memDock.StationGovernment_Localised,
                            ControllingFaction = memDock.StationFaction?.Name,
                            Services = normalized,
                            Id = memDock.MarketID
                        };

                        system.Stations.Add(newStation);
                    }

                    else
                    {
                        existing.Type = memDock.StationType ?? existing.Type;
                        existing.PrimaryEconomy = normalizedEcon ?? existing.PrimaryEconomy;
                        existing.Government = normalizedGov ?? existing.Government;
                        existing.ControllingFaction = memDock.StationFaction?.Name ?? existing.ControllingFaction;
                        // Id is left untouched, since a named-only dock carries no MarketID.
                        existing.Services = normalized ?? existing.Services;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Error applying docked memory (name) to system: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Error while applying saved docked events: {ex.Message}");
        }

        // Rebuild station topology after applying memory updates
        system.RefreshStationTopologySnapshot();
    }
}
