/*
 * Keeps a per-commander Memory of ships, cargo and missions in step with journal events. The
 * constructor subscribes to the watcher. FileHeader and LoadGame are handled at once, while the
 * other typed events are wrapped and queued by OnWatcherEvent. A background task drains that queue
 * only after LoadGame or Stop opens the loadEventSeen gate, so updates land on a memory whose
 * current ship is already known. The handlers queue doubles as the lock shared by the journal
 * callback, the enqueue path and the drain, and InvokeHandler uses the memory's LastTimestamp to
 * skip events older than what was already applied.
 */
using EliteJournalReader;
using EliteJournalReader.Events;
using System.Diagnostics;
using EliteG19s.Memories;
using EliteG19s.Utilities;

namespace EliteG19s.Memories
{
    public class EventProcessor : IDisposable
    {
        private MemoryManager MemoryManager { get; set; }
        private IScreenManager ScreenManager { get; }

        /// <summary>
        /// Both are re-read from the screen manager on each access; Watcher is null when there is
        /// no journal watcher manager, and then the constructor attaches no handlers.
        /// </summary>
        private JournalWatcher Watcher => ScreenManager.JournalWatcherManager?.JournalWatcher;
        private StatusManager StatusManager => ScreenManager.StatusManager;

        /// <summary>
        /// Gate for the drain task: it stays closed until LoadGame has run or Stop is called, so
        /// events seen before the first LoadGame wait in the queue.
        /// </summary>
        private readonly ManualResetEvent loadEventSeen = new(false);
        /// <summary>
        /// Cleared by Stop; a drain task released by the gate checks it and returns without running
        /// the queued handlers.
        /// </summary>
        private bool isRunning = true;
        /// <summary>
        /// Pending handlers, applied in arrival order; the queue object is also the lock that
        /// serialises enqueueing, draining and the MessageReceived timestamp update.
        /// </summary>
        private readonly Queue<Action<Memory>> handlers = new();

        public EventProcessor(MemoryManager memoryManager, IScreenManager screenManager)
        {
            this.MemoryManager = memoryManager;
            this.ScreenManager = screenManager;

            // Without a watcher no handler is attached, and loadEventSeen can then only open
            // through Stop.
            if (Watcher == null)
                return;

            // Journal messages move LastTimestamp forward while nothing is queued; queued events
            // move it forward as they run. InvokeHandler then drops any queued event older than
            // that, which keeps replayed history from being applied twice.
            Watcher.MessageReceived += (s, e) =>
            {
                lock (handlers)
                {
                    if (handlers.Count == 0)
                        MemoryManager.Memory.TryUpdateLastTimestamp(e.Timestamp);
                }
            };

            // These two are not queued: FileHeader sets the beta flag at once, and LoadGame runs
            // directly because it is what opens the gate for queued events.
            Watcher.GetEvent<FileheaderEvent>().Fired += OnFileHeader;
            Watcher.GetEvent<LoadGameEvent>().Fired += OnLoadGame;
            // Shutdown has an empty handler but is still queued, so InvokeHandler moves
            // LastTimestamp past it.
            Watcher.GetEvent<ShutdownEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnShutdownEvent);
            Watcher.GetEvent<MissionAcceptedEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnMissionAccepted);
            Watcher.GetEvent<MissionCompletedEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnMissionCompleted);
            Watcher.GetEvent<MissionFailedEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnMissionFailed);
            Watcher.GetEvent<MissionAbandonedEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnMissionAbandoned);
            Watcher.GetEvent<CollectCargoEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnCollectCargo);
            Watcher.GetEvent<EjectCargoEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnEjectCargo);
            Watcher.GetEvent<MarketBuyEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnMarketBuy);
            Watcher.GetEvent<MarketSellEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnMarketSell);
            Watcher.GetEvent<EngineerCraftEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnEngineerCraft);
            Watcher.GetEvent<FSDJumpEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnFSDJumpEvent);
            Watcher.GetEvent<LoadoutEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnLoadoutEvent);
            Watcher.GetEvent<ShipyardBuyEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnShipyardBuy);
            Watcher.GetEvent<ShipyardNewEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnShipyardNew);
            Watcher.GetEvent<ShipyardSwapEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnShipyardSwap);
            Watcher.GetEvent<ShipyardSellEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnShipyardSell);
            Watcher.GetEvent<SetUserShipNameEvent>().Fired += (s, e) =>
                OnWatcherEvent(s, e, OnSetUserShipName);
        }

        public void Stop()
        {
            isRunning = false;
            // Opens the gate so a drain task blocked in WaitOne wakes, sees isRunning false and
            // exits.
            loadEventSeen.Set();
        }

        /// <summary>
        /// Queues one event and, when the queue was empty, starts the task that will drain it;
        /// later events only enqueue, because the waiting or running task picks them up. For
        /// example, three events arriving before LoadGame give one task and a queue of three, which
        /// run in order once the gate opens.
        /// </summary>
        private void OnWatcherEvent<T>(object a, T args, Action<object, Memory, T> eventHandler) where T : JournalEventArgs
        {
            lock (handlers)
            {
                // Decided under the lock: only the change from empty to non-empty starts a task,
                // so at most one task is waiting on or draining a batch.
                bool shouldStartThread = handlers.Count == 0;
                handlers.Enqueue(mem => InvokeHandler(mem, eventHandler, args));
                if (!shouldStartThread)
                {
                    return;
                }
            }

            Task.Run(() =>
            {
                // Blocks a thread-pool thread until LoadGame or Stop; nothing here resets the gate
                // afterwards, so later batches pass straight through.
                loadEventSeen.WaitOne();
                if (!isRunning) return;
                // The whole queue is emptied while the lock is held, so enqueuers and the
                // timestamp callback wait until the batch is done.
                lock (handlers)
                {
                    try
                    {
                        // Read once per batch; every handler in the batch works on this same
                        // memory instance.
                        var memory = MemoryManager.Memory;
                        while (handlers.Count > 0)
                        {
                            var handler = handlers.Dequeue();
                            try
                            {
                                // When the commander is not on PC, the handler is still dequeued
                                // and is dropped rather than kept for later.
                                if (StatusManager.Commander.IsPC)
                                    handler?.Invoke(memory);
                            }
                            catch (Exception ex)
                            {
                                // A failing handler is logged, and the loop goes on with the next
                                // queued event.
                                Trace.TraceError("Error processing memory event: " + ex.GetErrorMessage());
                                Trace.TraceInformation(ex.StackTrace);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside a single handler, such as reading
                        // MemoryManager.Memory, and ends this batch.
                        Trace.TraceError("Error processing memory event: " + ex.GetErrorMessage());
                        Trace.TraceInformation(ex.StackTrace);
                    }
                }
            });
        }

        /// <summary>
        /// Applies one event unless it is older than the memory's LastTimestamp, then advances that
        /// timestamp. An event stamped exactly at LastTimestamp still runs: with LastTimestamp
        /// 12:00:05, an event at 12:00:03 is skipped and one at 12:00:05 is applied.
        /// </summary>
        private void InvokeHandler<T>(Memory memory, Action<object, Memory, T> eventHandler, T args) where T : JournalEventArgs
        {
            if (args.Timestamp < memory.LastTimestamp)
            {
                return;
            }
            eventHandler.Invoke(this, memory, args);
            // Runs after the handler, so a handler that throws leaves the timestamp where it was.
            memory.TryUpdateLastTimestamp(args.Timestamp);
        }

        /// <summary>
        /// Runs directly on the watcher callback; the upper-cased version string is checked for
        /// three pre-release markers, so "4.0 Beta 2" sets IsBetaAccount to true.
        /// </summary>
        private void OnFileHeader(object sender, FileheaderEvent.FileheaderEventArgs e)
        {
            MemoryManager.IsBetaAccount = e.GameVersion.ToUpperInvariant().Contains("BETA")
                || e.GameVersion.ToUpperInvariant().Contains("ALPHA")
                || e.GameVersion.ToUpperInvariant().Contains("GAMMA");
        }

        /// <summary>
        /// Only the fuel level is taken from a jump, and only when a current ship is already known.
        /// </summary>
        private static void OnFSDJumpEvent(object sender, Memory memory, FSDJumpEvent.FSDJumpEventArgs e)
        {
            Ship ship = memory.CurrentShip;
            if (ship != null)
            {
                ship.FuelLevel = e.FuelLevel;
            }
        }

        /// <summary>
        /// Handled directly rather than queued, because it supplies the current ship that queued
        /// events build on and then opens the gate.
        /// </summary>
        private void OnLoadGame(object sender, LoadGameEvent.LoadGameEventArgs e)
        {
            if (ScreenManager is ScreenManager sm)
            {
                // IsLive falls back to false when there is no journal watcher manager; the seeding
                // decision itself is left to ShipEquipmentHandler.
                if (EliteG19s.JournalHandlers.ShipEquipmentHandler.ShouldSeedCommanderIdentityFromLoadGame(ScreenManager.JournalWatcherManager?.IsLive ?? false, StatusManager.Commander, e))
                {
                    sm.SeedCommanderIdentity(e.Commander, e.FID, "pc");
                }
            }

            // A non-PC commander changes no memory here, but the gate is still opened below.
            if (StatusManager.Commander.IsPC)
            {
                Memory memory = MemoryManager.Memory;
                memory.CurrentShipId = e.ShipID;

                // Create/update the current Ship object
                Ship ship = memory.CurrentShip;
                if (ship == null)
                {
                    ship = new Ship(e.ShipID, e.Ship, e.ShipName, e.ShipIdent);
                    memory.Ships[e.ShipID] = ship;
                }
                else
                {
                    ship.Type = e.Ship;
                    ship.Name = e.ShipName;
                    ship.Identifier = e.ShipIdent;
                }
                // Relies on CurrentShip resolving to the entry for the CurrentShipId assigned
                // above, which is the ship just created or updated.
                memory.CurrentShip.FuelLevel = e.FuelLevel;
                memory.CurrentShip.FuelCapacity = e.FuelCapacity;

                // Advancing the timestamp here means queued events stamped before this LoadGame
                // are skipped by InvokeHandler once the gate opens.
                memory.TryUpdateLastTimestamp(e.Timestamp);
            }

            // Set only after the memory update, so the drain task sees the loaded ship.
            loadEventSeen.Set();
        }

        private static void OnMissionAccepted(object sender, Memory memory, MissionAcceptedEvent.MissionAcceptedEventArgs e)
        {

            // Keyed by mission id, so a repeated accept replaces the earlier entry.
            memory.Missions[e.MissionID] = new Mission(e);
        }

        /// <summary>
        /// Completion, failure and abandonment all simply drop the mission by its id.
        /// </summary>
        private static void OnMissionCompleted(object sender, Memory memory, MissionCompletedEvent.MissionCompletedEventArgs e)
        {
            memory.Missions.Remove(e.MissionID);
        }

        private static void OnMissionFailed(object sender, Memory memory, MissionFailedEvent.MissionFailedEventArgs e)
        {
            memory.Missions.Remove(e.MissionID);
        }

        private static void OnMissionAbandoned(object sender, Memory memory, MissionAbandonedEvent.MissionAbandonedEventArgs e)
        {
            memory.Missions.Remove(e.MissionID);
        }

        private static void OnShutdownEvent(object sender, Memory memory, ShutdownEvent.ShutdownEventArgs e)
        {
        }

        /// <summary>
        /// Adds units to a commodity keyed by name while keeping a quantity-weighted average price.
        /// For example, 10 units at 100 plus 5 at 160 gives (100*10 + 160*5) / 15 = 120.
        /// </summary>
        private static void AddCargo(Memory memory, string name, int quantity, int price)
        {
            if (!memory.Cargo.TryGetValue(name, out var item))
            {
                item = new CargoItem(name, quantity, price);
                memory.Cargo[name] = item;
                return;
            }

            var newQuantity = item.Quantity + quantity;
            // A total of zero removes the entry instead of dividing by zero below.
            if (newQuantity == 0)
            {
                memory.Cargo.Remove(name);
            }
            else
            {
                // Uses the old Quantity, so it must run before the quantity is updated.
                item.AverageValue = (item.AverageValue * item.Quantity + price * quantity) / newQuantity;
                item.Quantity = newQuantity;
            }
        }

        /// <summary>
        /// Unknown commodities are ignored; removing as much as or more than is held drops the
        /// entry rather than leaving a zero or negative count.
        /// </summary>
        private static void RemoveCargo(Memory memory, string name, int quantity)
        {
            if (memory.Cargo.TryGetValue(name, out var item))
            {
                item.Quantity -= quantity;
                if (item.Quantity <= 0)
                {
                    memory.Cargo.Remove(item.CommodityName);
                }
            }
        }

        private static void OnCollectCargo(object sender, Memory memory, CollectCargoEvent.CollectCargoEventArgs e)
        {
            // Collected cargo counts as one unit at price 0, which pulls the average down: 10 at
            // 100 plus one collected unit gives 1000 / 11.
            AddCargo(memory, e.Type, 1, 0);
        }

        private static void OnEjectCargo(object sender, Memory memory, EjectCargoEvent.EjectCargoEventArgs e)
        {
            RemoveCargo(memory, e.Type, e.Count);
        }

        private static void OnMarketBuy(object sender, Memory memory, MarketBuyEvent.MarketBuyEventArgs e)
        {
            AddCargo(memory, e.Type, e.Count, e.BuyPrice);
        }

        private static void OnMarketSell(object sender, Memory memory, MarketSellEvent.MarketSellEventArgs e)
        {
            RemoveCargo(memory, e.Type, e.Count);
        }

        private static void OnEngineerCraft(object sender, Memory memory, EngineerCraftEvent.EngineerCraftEventArgs e)
        {
            // Each ingredient is taken from cargo by name; RemoveCargo ignores ingredients that
            // are not held.
            foreach (var ingredient in e.Ingredients)
            {
                RemoveCargo(memory, ingredient.Name, ingredient.Count);
            }
        }

        /// <summary>
        /// Creates or refreshes the ship from the loadout, makes it current and records its hull,
        /// module and rebuy values.
        /// </summary>
        private static void OnLoadoutEvent(object sender, Memory memory, LoadoutEvent.LoadoutEventArgs e)
        {
            memory.CurrentShipId = e.ShipID;
            if (!memory.Ships.TryGetValue(e.ShipID, out var ship))
            {
                ship = new Ship(e.ShipID, e.Ship, e.ShipName, e.ShipIdent);
                memory.Ships[ship.Id] = ship;
            }
            else
            {
                ship.Type = e.Ship;
                ship.Name = e.ShipName;
                ship.Identifier = e.ShipIdent;
            }

            memory.CurrentShipId = e.ShipID;
            memory.CurrentShip.HullValue = e.HullValue;
            memory.CurrentShip.ModulesValue = e.ModulesValue;
            memory.CurrentShip.Rebuy = e.Rebuy;
        }

        /// <summary>
        /// Instance method because it reads StatusManager. The sold ship leaves the list, and the
        /// stored old ship is created if unknown and placed at the system and closest station known
        /// when the handler runs, which can be later than the event because of the queue.
        /// </summary>
        private void OnShipyardBuy(object sender, Memory memory, ShipyardBuyEvent.ShipyardBuyEventArgs e)
        {
            if (e.SellShipId != null)
            {
                memory.Ships.Remove(e.SellShipId.Value);
            }
            if (e.StoreShipId != null)
            {
                if (!memory.Ships.TryGetValue(e.StoreShipId.Value, out var ship))
                {
                    ship = new Ship(e.StoreShipId.Value, e.StoreOldShip, null, null);
                    memory.Ships[ship.Id] = ship;
                }
                ship.System = StatusManager.CurrentSystem?.Name;
                ship.Station = StatusManager.ClosestStation?.DisplayName;
            }
        }

        private static void OnShipyardNew(object sender, Memory memory, ShipyardNewEvent.ShipyardNewEventArgs e)
        {
            // A reused id has its name and ident cleared, so the new ship starts with neither, and
            // it becomes the current ship.
            if (!memory.Ships.TryGetValue(e.NewShipID, out var ship))
            {
                ship = new Ship(e.NewShipID, e.ShipType, null, null);
                memory.Ships[ship.Id] = ship;
            }
            else
            {
                ship.Type = e.ShipType;
                ship.Name = null;
                ship.Identifier = null;
            }
            memory.CurrentShipId = e.NewShipID;
        }

        /// <summary>
        /// Same bookkeeping as OnShipyardBuy for the sold ship and the stored ship.
        /// </summary>
        private void OnShipyardSwap(object sender, Memory memory, ShipyardSwapEvent.ShipyardSwapEventArgs e)
        {
            if (e.SellShipId != null)
            {
                memory.Ships.Remove(e.SellShipId.Value);
            }
            if (e.StoreShipId != null)
            {
                if (!memory.Ships.TryGetValue(e.StoreShipId.Value, out var ship))
                {
                    ship = new Ship(e.StoreShipId.Value, e.StoreOldShip, null, null);
                    memory.Ships[ship.Id] = ship;
                }
                ship.System = StatusManager.CurrentSystem?.Name;
                ship.Station = StatusManager.ClosestStation?.DisplayName;
            }
        }

        private static void OnShipyardSell(object sender, Memory memory, ShipyardSellEvent.ShipyardSellEventArgs e)
        {
            memory.Ships.Remove(e.SellShipID);
        }

        private static void OnSetUserShipName(object sender, Memory memory, SetUserShipNameEvent.SetUserShipNameEventArgs e)
        {

            // Update ship names
            if (memory.Ships.TryGetValue(e.ShipID, out var ship))
            {
                ship.Name = e.UserShipName;
                ship.Identifier = e.UserShipId;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the gate handle is released here, whatever the value of disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            loadEventSeen.Dispose();
        }
    }
}
