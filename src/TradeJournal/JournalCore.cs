/*
 * Rebuilds closed round-trip trades from trading account executions and keeps them as one journal
 * instance shared by every caller. A 15-second account scan attaches execution and order handlers
 * to each account. Each execution then flows through HandleExecution and ApplyExecution, which
 * grow or work down one open position per account|instrument key. When that position goes flat,
 * FinalizeTrade turns its legs into a TradeRecord, and PublishNewRecord announces it, queues
 * excursion measurement and schedules post-exit tracking plus a chart capture. Stop orders seen
 * around the entry supply each position's initial stop, and imports replay stored executions
 * through the same path with trade-level dedupe. State sits behind the sync lock, and a
 * five-second timer writes it to disk whenever RequestSave or a dirty flag has marked it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// The single running copy of the journal, shared by every window that shows it.
    /// </summary>
    public sealed class JournalCore
    {
        /// <summary>
        /// Guards only the lazy creation of the shared instance; the journal's own state is guarded
        /// by sync, not by this lock.
        /// </summary>
        private static readonly object singletonLock = new object();
        private static JournalCore instance;

        /// <summary>
        /// The first read builds the journal under singletonLock, so concurrent first callers all
        /// get the same object. The constructor only creates settings, the risk guard and the
        /// meter; nothing is loaded from disk until Start is called.
        /// </summary>
        public static JournalCore Instance
        {
            get
            {
                lock (singletonLock)
                {
                    return instance ?? (instance = new JournalCore());
                }
            }
        }

        // ------------------------------------------------------------------
        // State
        // ------------------------------------------------------------------
        private readonly object sync = new object();
        // One save at a time, snapshot and write together, so the newest snapshot is the one that lands last.
        private readonly object saveSync = new object();

        /// <summary>
        /// Closed trades, read and changed only under sync: FinalizeTrade appends, Remove deletes,
        /// and GetRecordsSnapshot, TallyFor and SaveCore read copies or tallies taken under the
        /// lock.
        /// </summary>
        private readonly List<TradeRecord> records = new List<TradeRecord>();
        /// <summary>
        /// At most one open position per MakeKey key (account|instrument). A reversing fill
        /// replaces the entry with a new opposite-side position rather than keeping both.
        /// </summary>
        private readonly Dictionary<string, OpenPosition> openPositions = new Dictionary<string, OpenPosition>();
        /// <summary>
        /// The latest stop order seen for a key that had no open position yet, one per key, so a
        /// newer stop overwrites an older one. ApplyPendingStop consumes or discards it when a
        /// position opens on that key.
        /// </summary>
        private readonly Dictionary<string, PendingStop> pendingStops = new Dictionary<string, PendingStop>();
        /// <summary>
        /// Maps each execution's dedupe key to the local time it was first handled. Entries older
        /// than KeepProcessedIdsDays (at least one day) are dropped on load and left out of saves,
        /// so after that age the same id would be handled again.
        /// </summary>
        private readonly Dictionary<string, DateTime> processedExecs = new Dictionary<string, DateTime>();
        /// <summary>
        /// Accounts that currently have OnExecutionUpdate and OnOrderUpdate attached; guarded by
        /// accountLock and kept in step with the platform's list by ScanAccounts.
        /// </summary>
        private readonly List<Account> subscribedAccounts = new List<Account>();
        /// <summary>
        /// One market data handler per instrument full name, ref-counted across post-exit watches
        /// on that instrument; guarded by watchLock together with postExitWatches.
        /// </summary>
        private readonly Dictionary<string, DataSubscription> dataSubs = new Dictionary<string, DataSubscription>();
        private readonly List<PostExitWatch> postExitWatches = new List<PostExitWatch>();
        /// <summary>
        /// Names of playback and simulator accounts that RepairLiveFlags has already handled this
        /// session. It is case-insensitive to match the comparison used against record account
        /// names.
        /// </summary>
        private readonly HashSet<string> liveFlagsRepaired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serialises ImportAccount and ImportHistory, because Replay keeps its dedupe set,
        /// backfill list and historical stops in the shared fields below.
        /// </summary>
        private readonly object importLock = new object();

        /// <summary>
        /// Non-null only while a Replay runs and set under sync. When it is set, ApplyStop first
        /// tries to match a stored stop order by time before falling back to pending stops.
        /// </summary>
        private Dictionary<string, List<HistoricalStop>> historicalStops;
        /// <summary>
        /// Trade keys already journaled when a replay began, plus those the replay adds. It is null
        /// outside a replay, and FinalizeTrade relies on that null to tell live handling from
        /// replay.
        /// </summary>
        private HashSet<string> replayDedupe;
        /// <summary>
        /// Existing trades that gained fills during the current replay, collected so they can be
        /// announced after the lock is released.
        /// </summary>
        private List<TradeRecord> replayBackfilled;
        private readonly object watchLock = new object();
        private readonly object accountLock = new object();

        /// <summary>
        /// Created by StartRecording to fire first after one second and then every 15 seconds;
        /// DetachFromPlatform disposes it.
        /// </summary>
        private Timer accountScanTimer;
        private Timer saveTimer;

        private bool started;
        /// <summary>
        /// Set by RequestSave and cleared by SaveCore. The trades file is rewritten on every save,
        /// while the processed-ids and open-position files are rewritten only when their own dirty
        /// flags are set.
        /// </summary>
        private bool pendingSave;
        private bool processedDirty;
        private bool openDirty;
        /// <summary>
        /// Volatile because timer callbacks, FlushSaves and RefuseWhenBlocked read it without
        /// taking any lock.
        /// </summary>
        private volatile bool stopped;

        /// <summary>
        /// Holds method|reason pairs already logged by RefuseWhenBlocked, so each pair produces one
        /// log line per process; the set is locked on itself.
        /// </summary>
        private readonly HashSet<string> refusedOnce = new HashSet<string>();

        /// <summary>
        /// Snapshots of the open journal windows, keyed by window id and guarded by sync;
        /// WriteHandoffHint writes them out when the journal stops.
        /// </summary>
        private readonly Dictionary<Guid, WindowSnapshot> windows = new Dictionary<Guid, WindowSnapshot>();

        public JournalSettings Settings { get; private set; }
        public RiskGuard Risk { get; private set; }
        public ExcursionMeter Excursions { get; private set; }

        /// <summary>
        /// True once this journal has been stopped. The running copy is left alone so the window
        /// that is open stays usable.
        /// </summary>
        public bool IsStopped { get { return stopped; } }

        /// <summary>
        /// Public methods that change the journal call this first and see true when the journal
        /// is stopped or the licence does not allow journaling. Each refusal is logged once.
        /// </summary>
        private bool RefuseWhenBlocked(string method)
        {
            // The stopped check comes before the licence check, so a stopped journal reports that
            // reason even when the licence allows journaling.
            string why;
            if (stopped) why = "this journal was stopped by a recompile.";
            else if (!Entitlement.Current.AllowsJournaling) why = "the trial is over.";
            else return false;

            bool first;
            // The combined key means a method refused for two different reasons logs twice.
            // Example: three SaveNow calls after Stop produce one log line, and all three return
            // true.
            lock (refusedOnce) first = refusedOnce.Add(method + "|" + why);
            if (first) JournalStore.Log("Ignored " + method + ": " + why);
            return true;
        }

        // ------------------------------------------------------------------
        // Events
        // ------------------------------------------------------------------
        public event Action<TradeRecord> RecordAdded;
        /// <summary>
        /// Raised on the thread that made the change. NotifyChanged swallows handler exceptions for
        /// RecordChanged, while Remove calls the RecordRemoved handler directly, so an exception
        /// there reaches Remove's caller.
        /// </summary>
        public event Action<TradeRecord> RecordChanged;
        public event Action<TradeRecord> RecordRemoved;
        /// <summary>
        /// Receives the id returned by WriteHandoffHint, which is Guid.Empty when no windows were
        /// registered or the hint could not be written.
        /// </summary>
        public event Action<Guid> Stopping;

        /// <summary>
        /// Read under recordingSync because StartRecording and StopRecording flip the flag from
        /// entitlement events on other threads.
        /// </summary>
        public bool IsRecording { get { lock (recordingSync) return recording; } }

        private readonly object recordingSync = new object();

        private bool recording;

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------
        private JournalCore()
        {
            // These defaults only last until Start replaces Settings with the saved ones;
            // StartRecording also replaces Excursions with a fresh meter.
            Settings = new JournalSettings();
            Risk = new RiskGuard(this);
            Excursions = ExcursionMeter.ForJournal(this);
        }

        public void Start()
        {
            lock (sync)
            {
                // A second Start while already started returns at once. A Start after Stop clears
                // stopped and loads everything from disk again.
                if (started) return;
                started = true;
                stopped = false;
            }

            try
            {
                // Settings load first because EnsureDirs and the processed-id cutoff below both
                // depend on them.
                Settings = JournalStore.LoadSettings();
                JournalStore.EnsureDirs(Settings);

                List<TradeRecord> loaded = JournalStore.LoadTrades();
                lock (sync)
                {
                    records.Clear();
                    records.AddRange(loaded);

                    processedExecs.Clear();
                    // Example: with KeepProcessedIdsDays set to 0 or a negative number, Math.Max
                    // raises it to one day, so ids seen within the last 24 hours survive the load.
                    var cutoff = DateTime.Now.AddDays(-Math.Max(1, Settings.KeepProcessedIdsDays));
                    foreach (var p in JournalStore.LoadProcessed())
                    {
                        if (p == null || string.IsNullOrEmpty(p.Key) || p.Time <= cutoff) continue;
                        processedExecs[p.Key] = p.Time;
                    }

                    openPositions.Clear();
                    foreach (OpenPositionState s in JournalStore.LoadOpen())
                    {
                        // Only positions with quantity left are restored. FromState marks each one
                        // Restored so the next ReconcileRestored can check it against the broker's
                        // positions.
                        if (s == null || string.IsNullOrEmpty(s.Key) || s.OpenQty <= 0) continue;
                        openPositions[s.Key] = OpenPosition.FromState(s);
                    }
                }

                int openNow;
                lock (sync) openNow = openPositions.Count;
                JournalStore.Log(string.Format("Started. {0} trades loaded, {1} known executions, {2} open position(s) restored.",
                    loaded.Count, processedExecs.Count, openNow));

                // The flush timer starts before the licence check, so saves keep running even when
                // recording never begins.
                saveTimer = new Timer(FlushSaves, null, 5000, 5000);

                // Subscribing before Refresh lets later licence changes start or stop recording
                // through OnEntitlementChanged. The refreshed answer only decides the starting
                // state.
                Entitlement.Changed += OnEntitlementChanged;
                Entitlement.StartHourly();
                if (Entitlement.Refresh().AllowsJournaling)
                {
                    StartRecording();
                }
                else
                {
                    JournalStore.Log("Not recording: the trial is over. Journaling and risk guardrails are off until a licence is installed.");
                }
            }
            catch (Exception ex)
            {
                // After a failure here, started stays true, so a second Start does nothing until
                // Stop has been called.
                JournalStore.Log("Start failed: " + ex);
            }
        }

        /// <summary>
        /// Brings account subscriptions and background work up - but only once the licence allows
        /// it. The files still load, and the window still opens, in either case.
        /// </summary>
        private void StartRecording()
        {
            lock (recordingSync)
            {
                // Makes repeated allow events harmless: only the first one while not recording
                // does the setup below, and a stopped journal never starts recording.
                if (recording || stopped) return;
                recording = true;
            }

            Risk.Start();
            // A fresh meter is created on each start because DetachFromPlatform stopped the
            // previous one. The local copy below keeps the queued work on this meter even if
            // Excursions is later replaced.
            Excursions = ExcursionMeter.ForJournal(this);

            List<TradeRecord> unmeasured;
            // Trades with no MaeTicks are gathered under the lock and handed to the meter on a
            // pool thread, so this call does not wait for the backfill.
            lock (sync) unmeasured = records.Where(r => r.MaeTicks == null).ToList();
            ExcursionMeter meter = Excursions;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { meter.EnqueueMissing(unmeasured); }
                catch (Exception ex) { JournalStore.Log("MAE/MFE backfill failed: " + ex.Message); }
            });

            // The first account scan runs one second after recording starts, then every 15
            // seconds.
            accountScanTimer = new Timer(ScanAccounts, null, 1000, 15000);
        }

        private void StopRecording()
        {
            lock (recordingSync)
            {
                // Only platform hooks are undone here. Records, open positions and the save timer
                // remain, so the window keeps working and pending saves still flush.
                if (!recording) return;
                recording = false;
            }

            DetachFromPlatform();
            JournalStore.Log("Stopped recording: the trial is over. Journaling and risk guardrails are off until a licence is installed.");
        }

        private void OnEntitlementChanged(object sender, EventArgs e)
        {
            try
            {
                if (stopped) return;
                if (Entitlement.Current.AllowsJournaling) StartRecording();
                else StopRecording();
            }
            catch (Exception ex)
            {
                JournalStore.Log("Entitlement change failed: " + ex.Message);
            }
        }

        private void DetachFromPlatform()
        {
            // The timer is disposed first so no new scan re-subscribes accounts while they are
            // being detached below.
            if (accountScanTimer != null) { accountScanTimer.Dispose(); accountScanTimer = null; }

            Risk.Stop();
            if (Excursions != null) Excursions.Stop();

            List<Account> accounts;
            List<DataSubscription> subs;
            // Both collections are copied and cleared under their locks, and the handlers are then
            // removed outside those locks. Post-exit timers that are still pending run later, find
            // no subscription entry in ReleaseData and go on to capture.
            lock (accountLock)
            {
                accounts = subscribedAccounts.ToList();
                subscribedAccounts.Clear();
            }
            lock (watchLock)
            {
                subs = dataSubs.Values.ToList();
                dataSubs.Clear();
                postExitWatches.Clear();
            }

            foreach (Account a in accounts) UnsubscribeAccount(a);
            foreach (DataSubscription s in subs) Detach(s);
        }

        public void Stop()
        {
            lock (sync)
            {
                if (!started) return;
                started = false;
            }

            // Set before touching anything else, so replacement windows can be told
            // this copy is already spent. The file is written first so the windows
            // closed below find it on disk rather than racing the save.
            stopped = true;
            Guid hintId = WriteHandoffHint();

            // Close our windows while the journal they drive is still the live one.
            Action<Guid> stopping = Stopping;
            if (stopping != null)
            {
                // Each handler is called on its own so that one throwing does not stop the
                // remaining windows from being told.
                foreach (Delegate d in stopping.GetInvocationList())
                {
                    var handler = (Action<Guid>)d;
                    try { handler(hintId); }
                    catch (Exception ex) { JournalStore.Log("Stopping handler failed: " + ex.Message); }
                }
            }

            try
            {
                // Disposing the save timer first stops periodic flushes during teardown;
                // FlushSaves would also return early because stopped is already true.
                if (saveTimer != null) { saveTimer.Dispose(); saveTimer = null; }

                Entitlement.Changed -= OnEntitlementChanged;
                Entitlement.StopHourly();

                // recording is cleared directly instead of through StopRecording, which would log
                // the trial-over message.
                lock (recordingSync) recording = false;
                DetachFromPlatform();

                // Waits up to five seconds for sync. If another thread holds it longer, the final
                // save is skipped and the log says so.
                if (TrySaveCore(5000)) JournalStore.Log("Stopped.");
                else JournalStore.Log("Stopped, but the journal was busy and the final save was skipped.");
            }
            catch (Exception ex)
            {
                JournalStore.Log("Stop failed: " + ex);
            }
        }

        /// <summary>
        /// Records which windows are open so they can be reopened after the journal stops.
        /// Returns the id of the written hint, or Guid.Empty when nothing was written.
        /// </summary>
        private Guid WriteHandoffHint()
        {
            List<WindowSnapshot> snapshot;
            // Snapshots are copied under sync so windows registering or closing at the same time
            // cannot change the list while it is written.
            lock (sync) snapshot = windows.Values.ToList();
            if (snapshot.Count == 0) return Guid.Empty;

            var hint = new ReopenHint
            {
                HandoffId = Guid.NewGuid(),
                WrittenAt = DateTime.Now,
                Windows = snapshot
            };
            // A failed write returns Guid.Empty, so Stopping handlers get the same id as when
            // there were no windows to hand off.
            if (!JournalStore.WriteReopenHint(hint)) return Guid.Empty;

            JournalStore.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Handoff {0}: wrote {1} window snapshot(s).", HandoffRules.ShortId(hint.HandoffId), snapshot.Count));
            return hint.HandoffId;
        }

        /// <summary>Called by the window when it is constructed.</summary>
        public void RegisterWindow(WindowSnapshot snapshot)
        {
            if (snapshot == null) return;
            // Registering the same window id again replaces its earlier snapshot instead of adding
            // a second entry.
            lock (sync) windows[snapshot.WindowId] = snapshot;
        }

        /// <summary>Replaces the snapshot of a window that is already registered.</summary>
        public void UpdateWindow(WindowSnapshot snapshot)
        {
            if (snapshot == null) return;
            lock (sync)
            {
                // Unknown ids are ignored, so an update that arrives after UnregisterWindow does
                // not bring a closed window back.
                if (windows.ContainsKey(snapshot.WindowId)) windows[snapshot.WindowId] = snapshot;
            }
        }

        /// <summary>Forgets a window.</summary>
        public void UnregisterWindow(Guid windowId)
        {
            lock (sync) windows.Remove(windowId);
        }

        // ------------------------------------------------------------------
        // Accounts and executions
        // ------------------------------------------------------------------
        private void ScanAccounts(object state)
        {
            try
            {
                var current = new List<Account>();
                // Runs on a timer thread. It compares the platform's accounts with
                // subscribedAccounts, attaches handlers to new accounts, detaches vanished ones,
                // then reconciles and repairs every current account. The platform list is copied
                // under its own lock first.
                lock (Account.All) { current.AddRange(Account.All); }

                List<Account> newAccounts = new List<Account>();
                List<Account> removed = new List<Account>();
                lock (accountLock)
                {
                    foreach (Account a in current)
                    {
                        // Null entries are skipped, and accounts already subscribed are left as
                        // they are, so each account gets its handlers attached once.
                        if (a == null || subscribedAccounts.Contains(a)) continue;
                        subscribedAccounts.Add(a);
                        newAccounts.Add(a);
                    }
                    foreach (Account a in subscribedAccounts.ToList())
                    {
                        if (current.Contains(a)) continue;
                        subscribedAccounts.Remove(a);
                        removed.Add(a);
                    }
                }

                foreach (Account a in removed) UnsubscribeAccount(a);

                foreach (Account a in newAccounts)
                {
                    // Handlers are attached outside accountLock. An execution that arrives before
                    // the import below is handled live, and the import's replay then deduplicates
                    // at trade level.
                    a.ExecutionUpdate += OnExecutionUpdate;
                    a.OrderUpdate += OnOrderUpdate;
                    JournalStore.Log("Watching account " + a.Name);

                    // Runs for accounts seen for the first time on any scan, not only the first
                    // scan, so an account connected later is also imported when AutoImportOnStart
                    // is on.
                    if (Settings.AutoImportOnStart) ImportAccount(a);
                }

                foreach (Account a in current)
                {
                    // Called for every current account on every scan. ReconcileRestored returns
                    // early when nothing restored belongs to the account, and RepairLiveFlags does
                    // its work once per account name.
                    ReconcileRestored(a);
                    RepairLiveFlags(a);
                }
            }
            catch (Exception ex)
            {
                JournalStore.Log("ScanAccounts failed: " + ex.Message);
            }
        }

        /// <summary>
        /// After a startup restore, decide whether each restored position is still held.
        /// Only a connected account reporting no matching position clears it; otherwise it
        /// stays restored so a later scan can settle it.
        /// </summary>
        private void ReconcileRestored(Account account)
        {
            if (account == null) return;
            try
            {
                // A disconnected account's position list cannot prove that a position closed, so
                // restored positions wait for a scan that finds the account connected.
                if (account.ConnectionStatus != ConnectionStatus.Connected) return;

                var restored = new List<OpenPosition>();
                lock (sync)
                {
                    foreach (OpenPosition p in openPositions.Values)
                        if (p != null && p.Restored && p.AccountName == account.Name) restored.Add(p);
                }
                if (restored.Count == 0) return;

                var held = new Dictionary<string, Position>();
                // Held positions are indexed by instrument full name, with flat ones skipped, so
                // only positions the account actually holds can confirm a restored one.
                lock (account.Positions)
                {
                    foreach (Position p in account.Positions)
                    {
                        if (p == null || p.Instrument == null) continue;
                        if (p.MarketPosition == MarketPosition.Flat) continue;
                        held[p.Instrument.FullName] = p;
                    }
                }

                foreach (OpenPosition op in restored)
                {
                    Position match;
                    // Only instrument and side are compared, not quantity. Example: a restored
                    // long x2 is kept if the account holds a long x1 on that instrument, and
                    // dropped if it holds a short.
                    bool stillOpen = held.TryGetValue(op.InstrumentFullName, out match)
                        && match.MarketPosition == (op.IsLong ? MarketPosition.Long : MarketPosition.Short);

                    lock (sync)
                    {
                        OpenPosition current;
                        // Between the copy and this point, an execution or import may have
                        // replaced or removed the position, so only the very same object is
                        // confirmed or dropped.
                        if (!openPositions.TryGetValue(op.Key, out current) || !ReferenceEquals(current, op)) continue;

                        // A confirmed position loses its Restored mark so later scans no longer
                        // check it.
                        if (stillOpen) { current.Restored = false; continue; }

                        openPositions.Remove(op.Key);
                        openDirty = true;
                    }

                    if (!stillOpen)
                    {
                        JournalStore.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Restored position {0} {1} x{2} dropped - {3} reports no matching position. Use Load history if that trade is missing.",
                            op.InstrumentFullName, op.IsLong ? "Long" : "Short", op.OpenQty, account.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                JournalStore.Log("ReconcileRestored failed for " + account.Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Trades recorded on playback and simulator accounts must not be marked live. Clears the
        /// flag on those accounts' trades. Runs once per account per session so the file is not
        /// rewritten on every 15 second scan.
        /// </summary>
        private void RepairLiveFlags(Account account)
        {
            if (account == null) return;

            string name;
            try
            {
                // Only the playback and simulator providers are repaired.
                if (account.Provider != Provider.Playback && account.Provider != Provider.Simulator) return;
                // If the provider or name cannot be read, the account is left unmarked, so a later
                // scan tries it again.
                name = account.Name;
            }
            catch { return; }
            if (string.IsNullOrEmpty(name)) return;

            int changed = 0;
            lock (sync)
            {
                // The name is marked before records are scanned, so each account name is processed
                // once per process even when no trade needed changing.
                if (!liveFlagsRepaired.Add(name)) return;

                foreach (TradeRecord r in records)
                {
                    if (r == null) continue;
                    if (!r.AccountIsLive) continue;
                    if (!string.Equals(r.Account, name, StringComparison.OrdinalIgnoreCase)) continue;
                    r.AccountIsLive = false;
                    changed++;
                }
            }

            if (changed == 0) return;
            JournalStore.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Corrected the live/sim flag on {0} trade(s) for {1} - it is a {2} account.",
                changed, name, account.Provider == Provider.Playback ? "playback" : "simulator"));
            // Only marks the journal dirty; the five-second flush writes the change.
            RequestSave();
        }

        private void UnsubscribeAccount(Account a)
        {
            try
            {
                // Exceptions are swallowed so that one failing account does not stop
                // DetachFromPlatform or ScanAccounts from detaching the rest.
                a.ExecutionUpdate -= OnExecutionUpdate;
                a.OrderUpdate -= OnOrderUpdate;
            }
            catch { }
        }

        /// <summary>
        /// Loads every execution the platform still holds for an account and rebuilds closed
        /// trades from them. Executions that already belong to a saved trade are skipped, so
        /// running this twice does not duplicate anything.
        /// </summary>
        public int ImportAccount(Account account)
        {
            // The return value is how much records grew between the before and after counts, so
            // trades closed by live executions on other threads during the import are counted too.
            if (RefuseWhenBlocked("ImportAccount")) return 0;
            int before;
            lock (sync) before = records.Count;

            // One replay at a time: a history import shares the replay's dedupe set and stops.
            lock (importLock)
            try
            {
                var executions = new List<Execution>();
                try
                {
                    // Copied under the collection's own lock so the platform cannot change it mid-copy.
                    lock (account.Executions) executions.AddRange(account.Executions);
                }
                catch (Exception ex) { JournalStore.Log("Execution read failed: " + ex.Message); }

                // No historical stops and no result object are passed: stops come only from
                // pending stops, and skipped executions are not counted anywhere.
                Replay(executions, null, null);

                var leftover = new List<Position>();
                try
                {
                    lock (account.Positions) leftover.AddRange(account.Positions);
                }
                catch (Exception ex) { JournalStore.Log("Position read failed: " + ex.Message); }

                // Positions the platform still holds after the replay are seeded at their average
                // price. SeedOpenPosition skips any key the replay already left open from real
                // fills.
                foreach (Position pos in leftover)
                {
                    if (pos == null || pos.Instrument == null) continue;
                    if (pos.MarketPosition == MarketPosition.Flat || pos.Quantity <= 0) continue;
                    SeedOpenPosition(account, pos);
                }
            }
            catch (Exception ex)
            {
                JournalStore.Log("ImportAccount failed: " + ex.Message);
            }

            int after;
            lock (sync) after = records.Count;
            int added = after - before;
            if (added > 0) RequestSave();
            return added;
        }

        public int ImportAllAccounts()
        {
            // Each account imports under importLock on its own, so live handling can run between
            // accounts; the total is the sum of the per-account counts.
            if (RefuseWhenBlocked("ImportAllAccounts")) return 0;
            int total = 0;
            var all = new List<Account>();
            lock (Account.All) all.AddRange(Account.All);
            foreach (Account a in all) total += ImportAccount(a);
            return total;
        }

        // ------------------------------------------------------------------
        // Trade history import
        //
        // Executions and orders are read back from the platform's database for the chosen date
        // range and each account, and replayed to rebuild the closed trades and their stops.
        // ------------------------------------------------------------------
        public sealed class HistoryImportResult
        {
            /// <summary>
            /// Trades is the growth of the journal during the import, Executions the replayed
            /// fills, and Skipped the fills dropped because they belonged to positions opened
            /// before the range.
            /// </summary>
            public int Trades;
            public int Executions;
            public int Skipped;
            public readonly List<string> Notes = new List<string>();
            public readonly List<string> Errors = new List<string>();
        }

        public HistoryImportResult ImportHistory(IList<Account> accounts, DateTime fromDate, DateTime toDate)
        {
            var result = new HistoryImportResult();
            if (RefuseWhenBlocked("ImportHistory"))
            {
                // The refusal is reported through Errors so the calling window has something to
                // show; nothing is imported.
                result.Errors.Add("This window was disconnected by a recompile. Close it and use the journal window that replaced it.");
                return result;
            }
            if (accounts == null || accounts.Count == 0)
            {
                result.Errors.Add("No account selected.");
                return result;
            }
            if (toDate.Date < fromDate.Date)
            {
                result.Errors.Add("The end date is before the start date.");
                return result;
            }

            // Example: choosing the same day for both dates gives a range from that midnight to
            // one tick before the next midnight, so the whole day is covered.
            DateTime min = fromDate.Date;
            DateTime max = toDate.Date.AddDays(1).AddTicks(-1);

            // Holding importLock for every account keeps this import's replays from interleaving
            // with an ImportAccount started by a scan.
            lock (importLock)
            {
                int before;
                lock (sync) before = records.Count;

                foreach (Account account in accounts)
                {
                    if (account == null) continue;
                    // A failure on one account is recorded and logged, and the loop moves on to
                    // the next account.
                    try { ImportHistoryForAccount(account, min, max, result); }
                    catch (Exception ex)
                    {
                        result.Errors.Add(account.Name + ": " + ex.Message);
                        JournalStore.Log("ImportHistory failed for " + account.Name + ": " + ex);
                    }
                }

                int after;
                lock (sync) after = records.Count;
                result.Trades = after - before;
            }

            if (result.Trades > 0) RequestSave();
            JournalStore.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "History import {0:yyyy-MM-dd}..{1:yyyy-MM-dd}: {2} trades from {3} executions ({4} skipped).",
                min, max, result.Trades, result.Executions, result.Skipped));
            return result;
        }

        private void ImportHistoryForAccount(Account account, DateTime min, DateTime max, HistoryImportResult result)
        {
            // DbGet reads the executions stored by the platform for the account and range; an
            // empty or null result ends the account's import without a note.
            ICollection<Execution> db = Execution.DbGet(account, min, max);
            if (db == null || db.Count == 0) return;

            // Stop orders are loaded from up to the lookback before the range start, so a stop
            // placed just before the first entry can still be matched. Example: a lookback of 3 is
            // raised to 5 seconds.
            int lookback = Math.Max(5, Settings.StopLookbackSeconds);
            Dictionary<string, List<HistoricalStop>> stops =
                LoadHistoricalStops(account, min.AddSeconds(-lookback), max);

            int done = Replay(new List<Execution>(db), stops, result);
            // done counts only executions replayed after IsSynced let them through. Zero means
            // every fill was treated as the tail of a position opened before the range.
            if (done == 0 && db.Count > 0)
                result.Notes.Add(account.Name + ": " + db.Count + " executions found, but none of them opened a position inside this range. Start the range earlier so the entries are included.");
        }

        /// <summary>
        /// Feeds a block of executions through the normal execution path in a replay mode, in the
        /// order they happened, so trades already in the journal are not added twice.
        /// </summary>
        private int Replay(List<Execution> executions, Dictionary<string, List<HistoricalStop>> stops, HistoryImportResult result)
        {
            // Fills with no instrument, account or quantity are dropped. Sorting by time and then
            // Id gives a fixed order for fills with the same timestamp.
            var ordered = executions
                .Where(x => x != null && x.Instrument != null && x.Account != null && x.Quantity > 0)
                .OrderBy(x => x.Time)
                .ThenBy(x => x.Id)
                .ToList();
            if (ordered.Count == 0) return 0;

            // Keys are computed once and read by index alongside ordered, so keys[i] always
            // belongs to ordered[i].
            var keys = new List<string>();
            foreach (Execution x in ordered)
                keys.Add(MakeKey(x.Account.Name, x.Instrument.FullName));

            // Open positions touched by this batch are taken out so the replay rebuilds them from
            // their fills instead of stacking replayed fills onto them. The originals are kept to
            // restore or compare afterwards, and a repeated key finds nothing the second time.
            var snapshot = new Dictionary<string, OpenPosition>();
            lock (sync)
            {
                foreach (string key in keys)
                {
                    OpenPosition found;
                    if (!openPositions.TryGetValue(key, out found)) continue;
                    snapshot[key] = found;
                    openPositions.Remove(key);
                    openDirty = true;
                }

                // Seeded with every trade already in the journal; FinalizeTrade adds each trade it
                // rebuilds, so a trade closed twice in one replay is kept once.
                replayDedupe = new HashSet<string>();
                replayBackfilled = new List<TradeRecord>();
                foreach (TradeRecord r in records)
                    replayDedupe.Add(TradeKey(r.Account, r.Instrument, r.TradeId));
                historicalStops = stops;
            }

            var synced = new Dictionary<string, bool>();
            int done = 0;
            List<TradeRecord> backfilled = null;
            try
            {
                for (int i = 0; i < ordered.Count; i++)
                {
                    Execution x = ordered[i];
                    string key = keys[i];

                    // IsSynced works per key: each account/instrument pair is skipped until one of
                    // its fills is seen opening from flat.
                    if (!IsSynced(synced, key, x))
                    {
                        // Anything earlier belonged to a position that was already open when the
                        // range started; replaying it would build a trade out of its exit fills.
                        if (result != null) result.Skipped++;
                        continue;
                    }
                    done++;
                    // The true flag lets the fill through even when its id is already known, while
                    // still recording the id, so a later live repeat of it is ignored.
                    HandleExecution(x, true);
                }
            }
            finally
            {
                // Runs even if the replay throws, so the replay fields are always cleared and
                // taken-out positions are put back or compared.
                lock (sync)
                {
                    replayDedupe = null;
                    historicalStops = null;
                    backfilled = replayBackfilled;
                    replayBackfilled = null;

                    foreach (KeyValuePair<string, OpenPosition> kv in snapshot)
                    {
                        OpenPosition rebuilt;
                        // A snapshot key with no rebuilt position was either closed by the replay
                        // or never touched by it; the synced check below tells these apart.
                        if (!openPositions.TryGetValue(kv.Key, out rebuilt))
                        {
                            // None of its fills started from flat, so the replay never saw the
                            // position opened: it is still open and goes back as it was.
                            if (!synced.ContainsKey(kv.Key)) { openPositions[kv.Key] = kv.Value; openDirty = true; }
                            continue;
                        }

                        // The position was rebuilt by the replay, so any stop recorded against it
                        // was dropped. Only restore it when the opening leg is unchanged.
                        double? stop = StopAfterRebuild(
                            FirstExecId(kv.Value), kv.Value.IsLong, kv.Value.InitialStop,
                            FirstExecId(rebuilt), rebuilt.IsLong, rebuilt.InitialStop);
                        // Example: the dropped position opened with execution A, long, with stop
                        // 99.5; the rebuilt one opens with A, long, with no stop, so 99.5 is kept.
                        // If it had opened with B, the rebuilt stop would stand.
                        if (stop != rebuilt.InitialStop)
                        {
                            rebuilt.InitialStop = stop;
                            openDirty = true;
                            JournalStore.Log(string.Format(
                                "Initial stop {0} kept for {1} through the import",
                                stop, kv.Key));
                        }
                    }
                }

                // Trades that gained fills are notified outside the lock.
                if (backfilled != null && backfilled.Count > 0)
                {
                    // Notification and the save request happen after sync is released, so
                    // RecordChanged handlers can read the journal without waiting on this thread.
                    foreach (TradeRecord r in backfilled) NotifyChanged(r);
                    RequestSave();
                    JournalStore.Log(string.Format(
                        "Fills added to {0} trade(s) journaled before fills were kept.", backfilled.Count));
                }
            }

            // Only fills that passed IsSynced are counted; skipped ones were already added to
            // Skipped inside the loop.
            if (result != null) result.Executions += done;
            return done;
        }

        /// <summary>
        /// Orders entry and exit legs by time, entries first on a tie, and records the running
        /// position after each fill.
        /// </summary>
        public static List<TradeFill> BuildFills(bool isLong, IList<OpenLegState> entries, IList<OpenLegState> exits)
        {
            // Null legs are dropped. Each remaining leg is tagged true for entry or false for exit
            // before they are merged into one time-ordered list.
            var all = new List<KeyValuePair<OpenLegState, bool>>();
            if (entries != null) foreach (OpenLegState l in entries) if (l != null) all.Add(new KeyValuePair<OpenLegState, bool>(l, true));
            if (exits != null) foreach (OpenLegState l in exits) if (l != null) all.Add(new KeyValuePair<OpenLegState, bool>(l, false));
            // On equal times entries sort before exits, and the original index breaks any
            // remaining ties, so legs keep their input order within a group.
            var ordered = all.Select((p, i) => new { p, i }).OrderBy(x => x.p.Key.Time).ThenBy(x => x.p.Value ? 0 : 1).ThenBy(x => x.i).Select(x => x.p).ToList();

            var fills = new List<TradeFill>();
            int position = 0;
            foreach (KeyValuePair<OpenLegState, bool> pair in ordered)
            {
                // For a long, entries are buys and exits sells; for a short, the reverse. Example:
                // a short with an entry of 2 and then exits of 1 and 1 gives PositionAfter values
                // of -2, -1 and 0.
                bool isBuy = pair.Value == isLong;
                position += isBuy ? pair.Key.Qty : -pair.Key.Qty;
                fills.Add(new TradeFill { Time = pair.Key.Time, IsBuy = isBuy, Qty = pair.Key.Qty, Price = pair.Key.Price,
                    PositionAfter = position, OrderName = pair.Key.OrderName ?? string.Empty, ExecId = pair.Key.ExecId ?? string.Empty });
            }
            return fills;
        }

        /// <summary>
        /// A trade journaled before fills were kept comes back from a replay as a duplicate. Its
        /// fills are attached to the trade already journaled when it has none.
        /// </summary>
        public static bool AttachFillsIfMissing(TradeRecord existing, List<TradeFill> fills)
        {
            // Returns true only when it actually attached fills. A trade that already has any
            // fills keeps them, even if the replay produced different ones.
            if (existing == null || fills == null || fills.Count == 0) return false;
            if (existing.Fills != null && existing.Fills.Count > 0) return false;
            existing.Fills = fills;
            return true;
        }

        /// <summary>
        /// Keeps the stop of a position that was dropped and rebuilt only when the rebuilt
        /// position opens with the same execution on the same side.
        /// </summary>
        public static double? StopAfterRebuild(string droppedFirstExecId, bool droppedIsLong, double? droppedStop,
                                               string rebuiltFirstExecId, bool rebuiltIsLong, double? rebuiltStop)
        {
            // An empty or missing first id never counts as the same opening, so a position with no
            // entries cannot carry its stop across a rebuild.
            bool sameOpening = !string.IsNullOrEmpty(droppedFirstExecId)
                && droppedFirstExecId == rebuiltFirstExecId
                && droppedIsLong == rebuiltIsLong;
            if (sameOpening && droppedStop.HasValue) return droppedStop;
            return rebuiltStop;
        }

        private static string FirstExecId(OpenPosition op)
        {
            // Returns null when the position has no entries, which StopAfterRebuild treats as a
            // different opening.
            return op.Entries.Count > 0 ? op.Entries[0].ExecId : null;
        }

        /// <summary>
        /// A trade is identified by the execution that opened it. Prefixed with the account and
        /// instrument because two accounts can produce the same id.
        /// </summary>
        private static string TradeKey(string account, string instrument, string tradeId)
        {
            // The trade id is the first entry's execution id from FinalizeTrade, so the same
            // opening fill on the same account and instrument always yields the same key.
            return account + "|" + instrument + "|" + tradeId;
        }

        /// <summary>
        /// Skips executions of a position that was already open when the range began, until one
        /// that starts from flat is found. A fill that ends flat marks the key synced and is itself
        /// skipped.
        /// </summary>
        private static bool IsSynced(Dictionary<string, bool> synced, string key, Execution execution)
        {
            bool known;
            // Once a key has seen an opening fill, every later fill on it passes without further
            // checks.
            if (synced.TryGetValue(key, out known) && known) return true;

            // Position is the account's position after this fill, signed positive for long and
            // negative for short, which is how the checks below read it.
            int position = execution.Position;
            bool isBuy = execution.MarketPosition == MarketPosition.Long;
            // flat after this fill: the next one opens a position
            if (position == 0) { synced[key] = true; return false; }
            // Matches only when this fill alone makes up the whole position on its own side, that
            // is, it opened from flat. Example: buying 2 leaving +2 passes; selling 1 leaving +1
            // is an exit of an earlier long and is skipped.
            bool matches = Math.Abs(position) == execution.Quantity && (isBuy ? position > 0 : position < 0);
            if (!matches) return false;
            synced[key] = true;
            return true;
        }

        /// <summary>
        /// Every stop order on each account/instrument in the range, sorted by time, so that an
        /// import of older trades can find the stop by when it was placed.
        /// </summary>
        private Dictionary<string, List<HistoricalStop>> LoadHistoricalStops(Account account, DateTime min, DateTime max)
        {
            // A lookup failure is logged, and whatever stops were gathered before it are returned.
            var result = new Dictionary<string, List<HistoricalStop>>();
            try
            {
                ICollection<Order> orders = Order.DbGet(account, min, max);
                if (orders == null) return result;
                foreach (Order order in orders)
                {
                    if (order == null || order.Instrument == null) continue;
                    // Only stop-market and stop-limit orders are kept, and those without a
                    // positive first stop price are dropped below.
                    if (order.OrderType != OrderType.StopMarket && order.OrderType != OrderType.StopLimit) continue;

                    double price = FirstStopPrice(order);
                    if (price <= 0) continue;

                    string key = MakeKey(account.Name, order.Instrument.FullName);
                    List<HistoricalStop> list;
                    if (!result.TryGetValue(key, out list))
                    {
                        list = new List<HistoricalStop>();
                        result[key] = list;
                    }
                    list.Add(new HistoricalStop
                    {
                        Time = order.Time,
                        Price = price,
                        SellSide = order.OrderAction == OrderAction.Sell || order.OrderAction == OrderAction.SellShort
                    });
                }
                // Each list is sorted by time so that ApplyHistoricalStop can stop scanning once
                // it passes the end of the lookback window.
                foreach (List<HistoricalStop> list in result.Values)
                    list.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
            catch (Exception ex)
            {
                JournalStore.Log("Historical stop lookup failed for " + account.Name + ": " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the first positive stop price found in the order's update history, so a stop
        /// that was later moved reports where it was first placed. If none is found or the history
        /// cannot be read, it falls back to the order's current StopPrice.
        /// </summary>
        private static double FirstStopPrice(Order order)
        {
            try
            {
                IList<OrderEventArgs> updates = order.OrderUpdates;
                if (updates != null)
                {
                    foreach (OrderEventArgs u in updates)
                    {
                        if (u == null) continue;
                        if (u.StopPrice > 0) return u.StopPrice;
                    }
                }
            }
            catch { }
            return order.StopPrice;
        }

        /// <summary>
        /// A position that is already open when the journal starts cannot produce an entry
        /// execution, so it is recorded on the average entry price at the time it is first seen,
        /// with the entry time marked approximate.
        /// </summary>
        private void SeedOpenPosition(Account account, Position position)
        {
            string accountName = account.Name;
            bool isLive = IsLiveAccount(account);

            string instrumentName = position.Instrument.FullName;
            MasterInstrument master = position.Instrument.MasterInstrument;
            string masterName = master != null ? master.Name : instrumentName;
            // When the master instrument is missing or reports zero, tick size falls back to 0.01
            // and point value to 1, the same defaults ExecutionFacts uses.
            double tickSize = master != null && master.TickSize > 0 ? master.TickSize : 0.01;
            double pointValue = master != null && master.PointValue > 0 ? master.PointValue : 1;

            bool isLong = position.MarketPosition == MarketPosition.Long;
            int quantity = position.Quantity;
            double avgPrice = position.AveragePrice;

            string key = MakeKey(accountName, instrumentName);
            lock (sync)
            {
                // Checked under sync, so a position already built from real fills is never
                // overwritten by a seeded one.
                if (openPositions.ContainsKey(key)) return; // already tracked by its execution

                var op = new OpenPosition
                {
                    Key = key,
                    AccountName = accountName,
                    AccountIsLive = isLive,
                    InstrumentFullName = instrumentName,
                    MasterInstrumentName = masterName,
                    TickSize = tickSize,
                    PointValue = pointValue,
                    IsLong = isLong,
                    OpenQty = quantity,
                    EntryTime = DateTime.Now,
                    EntryApproximate = true
                };
                // The seed execution id is random ("seed-" plus 8 hex characters), so each seeded
                // position gets its own trade id and never matches a replayed trade.
                op.Entries.Add(new Leg { Price = avgPrice, Qty = quantity, Time = DateTime.Now,
                    ExecId = "seed-" + Guid.NewGuid().ToString("N").Substring(0, 8), OrderName = "(open at journal start)" });

                openPositions[key] = op;
                // Runs inside sync, which ApplyPendingStop relies on, so a stop seen just before
                // the position was seeded can still attach to it.
                ApplyPendingStop(op);
                openDirty = true;
            }

            JournalStore.Log(string.Format("Seeded open position {0} {1} x{2} @ {3}",
                account.Name, position.Instrument.FullName, position.Quantity, position.AveragePrice));
        }

        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            try
            {
                // The blocked check comes before any state is touched, so no execution id is
                // recorded while the journal is stopped or unlicensed.
                if (RefuseWhenBlocked("OnExecutionUpdate")) return;
                if (e == null || e.Execution == null) return;
                HandleExecution(e.Execution, false);
            }
            catch (Exception ex)
            {
                JournalStore.Log("OnExecutionUpdate failed: " + ex);
            }
        }

        private void HandleExecution(Execution execution, bool replay)
        {
            // Every fact the reconstruction needs from the execution is captured once.
            if (execution == null || execution.Instrument == null || execution.Account == null) return;
            if (execution.Quantity <= 0) return;

            ExecutionFacts facts = ExecutionFacts.Resolve(execution);
            string dedupeKey = facts.DedupeKey;
            TradeRecord completed = null;

            lock (sync)
            {
                // Reconnects can repeat executions, so every execution id is remembered.
                // A replay is not skipped on a known id; trades it rebuilds are deduplicated instead.
                // A live fill that arrives while a replay runs is still a live fill.
                if (!replay && processedExecs.ContainsKey(dedupeKey)) return;
                // The stored time is when the journal handled the fill, not the fill time; the
                // processed-id cutoff ages entries by this time.
                processedExecs[dedupeKey] = DateTime.Now;
                processedDirty = true;

                // Position changes and trade completion happen under the same lock that recorded
                // the id, so two threads cannot apply the same execution.
                completed = ApplyExecution(facts);
            }

            // Publishing happens outside the lock; PublishNewRecord requests a save itself, and
            // every other outcome only asks for one here.
            if (completed != null)
                PublishNewRecord(completed, execution.Instrument, replay);
            else
                RequestSave();
        }

        private TradeRecord ApplyExecution(ExecutionFacts f)
        {
            string key = f.Key;
            bool isBuy = f.IsBuy;
            int quantity = f.Quantity;
            // Commission is spread per unit so that a fill split between closing and reversing
            // charges each part in proportion. Example: 3 units with 6.00 commission, closing 2
            // and opening 1, gives legs of 4.00 and 2.00.
            double commissionPerUnit = quantity > 0 ? f.Commission / quantity : 0;

            OpenPosition op;
            openPositions.TryGetValue(key, out op);

            TradeRecord completed = null;

            if (op == null)
            {
                // An exit that arrives with no open position is the tail end of a position the
                // journal never saw opened, so its entry fills are not available and the record
                // would be built from the wrong execution. Load history rebuilds the real trade.
                if (f.IsClosingFill)
                {
                    JournalStore.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Ignoring {0} {1} x{2} on {3} - it closes a position the journal never saw opened. Use Load history to rebuild it.",
                        isBuy ? "buy" : "sell", f.InstrumentFullName, quantity, f.AccountName));
                    // Nothing is recorded for an orphan exit, but its id was already stored by
                    // HandleExecution, so a repeat of the same fill is not logged again.
                    return null;
                }

                // A fill with no open position and not closing anything opens a new position at
                // the fill's own time.
                op = NewOpenPosition(f, isBuy);
                openPositions[key] = op;
                op.Entries.Add(f.MakeLeg(quantity, commissionPerUnit));
                op.OpenQty = quantity;
                ApplyStop(op, f.Time);
                openDirty = true;
                return null;
            }

            // A live execution confirms the position, so it is no longer just restored.
            op.Restored = false;

            // A fill on the same side as the position adds to it; anything else works it down
            // first.
            bool isAdd = op.IsLong == isBuy;

            if (isAdd)
            {
                // InitialStop belongs to the trade, not to the shares it opens with: adding
                // must not overwrite the stop of the trade already on.
                op.Entries.Add(f.MakeLeg(quantity, commissionPerUnit));
                op.OpenQty += quantity;
                openDirty = true;
                return null;
            }

            // Opposite side fill: first work down the open position, then any excess opens a new one.
            int closeNow = Math.Min(quantity, op.OpenQty);
            // Example: long 2 and a sell of 5 gives closeNow 2, so the long closes as a finished
            // trade and the remaining 3 open a short below.
            if (closeNow > 0)
            {
                op.Exits.Add(f.MakeLeg(closeNow, commissionPerUnit));
                op.OpenQty -= closeNow;
            }

            if (op.OpenQty <= 0)
            {
                openPositions.Remove(key);
                completed = FinalizeTrade(op, f.Time);
            }

            // Only the part of the fill beyond the open quantity starts the reverse position, and
            // it gets its own stop lookup at the fill time.
            int remainder = quantity - closeNow;
            if (remainder > 0)
            {
                OpenPosition reverse = NewOpenPosition(f, isBuy);
                reverse.Entries.Add(f.MakeLeg(remainder, commissionPerUnit));
                reverse.OpenQty = remainder;
                openPositions[key] = reverse;
                ApplyStop(reverse, f.Time);
            }

            openDirty = true;
            return completed;
        }

        /// <summary>
        /// Live means a live-mode, non-demo connection on a provider other than playback or the
        /// simulator. Any failure reading the account counts as not live.
        /// </summary>
        public static bool IsLiveAccount(Account account)
        {
            try
            {
                // Reading the connection can throw, and any such failure is treated as not live.
                if (account == null) return false;
                Connection c = account.Connection;
                ConnectOptions o = c == null ? null : c.Options;
                // No connection object is judged on the account's own provider alone.
                if (o == null) return IsLive(account.Provider, false, Mode.Live, false, Provider.Simulator);
                return IsLive(account.Provider, true, o.Mode, o.IsDemo, o.Provider);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides from plain values whether an account is live.
        /// </summary>
        public static bool IsLive(Provider accountProvider, bool hasConnection, Mode connectionMode, bool isDemo, Provider connectionProvider)
        {
            // Each check can only return false; the result is true only when every condition
            // passes. Example: a live-mode, non-demo connection whose provider is Playback is
            // still not live.
            if (accountProvider == Provider.Playback || accountProvider == Provider.Simulator) return false;
            if (!hasConnection) return false;
            if (connectionMode != Mode.Live) return false;
            if (isDemo) return false;
            if (connectionProvider == Provider.Playback || connectionProvider == Provider.Simulator) return false;
            return true;
        }

        private static OpenPosition NewOpenPosition(ExecutionFacts f, bool isLong)
        {
            // OpenQty and the legs are left empty for the caller to fill in with the quantity that
            // actually opens the position.
            return new OpenPosition
            {
                Key = f.Key,
                AccountName = f.AccountName,
                AccountIsLive = f.AccountIsLive,
                InstrumentFullName = f.InstrumentFullName,
                MasterInstrumentName = f.MasterInstrumentName,
                TickSize = f.TickSize,
                PointValue = f.PointValue,
                IsLong = isLong,
                EntryTime = f.Time
            };
        }

        private static double SafeCommission(Execution execution)
        {
            // A commission that cannot be read counts as zero, so the trade still records its
            // gross result.
            try { return execution.Commission; }
            catch { return 0; }
        }

        private static string SafeOrderName(Execution execution)
        {
            // Falls back to the execution's own name when the order is missing, has no name, or
            // cannot be read.
            try
            {
                Order order = execution.Order;
                if (order != null && !string.IsNullOrEmpty(order.Name)) return order.Name;
            }
            catch { }
            return execution.Name;
        }

        private static string MakeKey(string account, string instrument)
        {
            // Shared by positions, pending stops, historical stops and replay so all of them agree
            // on one key per account and instrument.
            return account + "|" + instrument;
        }

        // ------------------------------------------------------------------
        // Stop capture
        // ------------------------------------------------------------------
        private void OnOrderUpdate(object sender, OrderEventArgs e)
        {
            try
            {
                // There is no licence check here. The handler is only attached while recording,
                // and every order reaches the risk guard before the stop filters below.
                Order order = e == null ? null : e.Order;
                if (order == null || order.Instrument == null || order.Account == null) return;

                // Every order goes past the risk guard first, not only stop orders.
                Risk.InspectOrder(order, e.OrderState);

                if (order.OrderType != OrderType.StopMarket && order.OrderType != OrderType.StopLimit) return;
                // Only Submitted and Accepted updates count, so later moves, fills or cancels of
                // the same stop do not change the stop that was captured.
                if (e.OrderState != OrderState.Submitted && e.OrderState != OrderState.Accepted) return;

                // The event's stop price is preferred over the order's, since the order may
                // already have moved on by the time the handler runs.
                double stopPrice = e.StopPrice > 0 ? e.StopPrice : order.StopPrice;
                if (stopPrice <= 0) return;

                bool sellSide = order.OrderAction == OrderAction.Sell || order.OrderAction == OrderAction.SellShort;
                string key = MakeKey(order.Account.Name, order.Instrument.FullName);

                lock (sync)
                {
                    OpenPosition op;
                    if (openPositions.TryGetValue(key, out op))
                    {
                        // Only the first protective stop while the position is open becomes its
                        // initial stop. A stop on the profit side, or on the same side as the
                        // position, is ignored.
                        if (IsProtectiveStop(op.IsLong, sellSide, WeightedAvg(op.Entries), stopPrice) && op.InitialStop == null)
                        {
                            op.InitialStop = stopPrice;
                            openDirty = true;
                            JournalStore.Log(string.Format("Initial stop {0} captured for {1}", stopPrice, key));
                        }
                    }
                    else
                    {
                        // With no position yet, the stop is held for the entry fill that is
                        // expected to follow; a newer stop on the same key replaces it.
                        pendingStops[key] = new PendingStop { Price = stopPrice, Time = DateTime.Now, SellSide = sellSide };
                    }
                }
            }
            catch (Exception ex)
            {
                JournalStore.Log("OnOrderUpdate failed: " + ex.Message);
            }
        }

        private void ApplyStop(OpenPosition op, DateTime entryTime)
        {
            // During a replay, a matched historical stop takes priority; if none matches, a
            // pending stop can still apply.
            if (historicalStops != null && ApplyHistoricalStop(op, entryTime)) return;
            ApplyPendingStop(op);
        }

        /// <summary>
        /// During an import the stop is chosen by when it existed relative to the entry.
        /// </summary>
        private bool ApplyHistoricalStop(OpenPosition op, DateTime entryTime)
        {
            List<HistoricalStop> candidates;
            // Returns false when the key has no stored stops, which lets ApplyStop fall back to
            // pending stops.
            if (!historicalStops.TryGetValue(op.Key, out candidates) || candidates == null) return false;

            double lookback = Math.Max(5, Settings.StopLookbackSeconds);
            foreach (HistoricalStop h in candidates)
            {
                // Example with lookback 10: a stop 15 s before entry is skipped, one 3 s before is
                // considered, and one 12 s after ends the loop, since the list is sorted by time.
                double secsFromEntry = (h.Time - entryTime).TotalSeconds;
                if (secsFromEntry < -lookback) continue;
                if (secsFromEntry > lookback) break;
                // A used stop cannot serve a second trade in the same replay, even if it falls
                // inside the later trade's window.
                if (h.Used) continue;
                if (!IsProtectiveStop(op.IsLong, h.SellSide, WeightedAvg(op.Entries), h.Price)) continue;

                h.Used = true;
                op.InitialStop = h.Price;
                return true;
            }
            return false;
        }

        private void ApplyPendingStop(OpenPosition op)
        {
            PendingStop pending;
            if (!pendingStops.TryGetValue(op.Key, out pending)) return;

            // A pending stop older than the lookback (at least 5 s) is discarded. Example with
            // lookback 30: a stop seen 45 s ago is removed without being applied.
            if ((DateTime.Now - pending.Time).TotalSeconds > Math.Max(5, Settings.StopLookbackSeconds))
            {
                pendingStops.Remove(op.Key);
                return;
            }

            if (op.InitialStop == null && IsProtectiveStop(op.IsLong, pending.SellSide, WeightedAvg(op.Entries), pending.Price))
                op.InitialStop = pending.Price;

            // The pending stop is consumed whether or not it matched, so it cannot attach to a
            // later position on the same key.
            pendingStops.Remove(op.Key);
        }

        /// <summary>
        /// A protective stop is on the closing side and on the losing side of the entry, so it is
        /// not confused with a profit-taking order.
        /// </summary>
        private static bool IsProtectiveStop(bool isLong, bool sellSide, double entryPrice, double stopPrice)
        {
            // A zero entry price, which WeightedAvg returns for no legs, rejects the stop.
            // Example: a long entered at 100 accepts a sell stop at 98, but not a sell stop at 102
            // or a buy stop at 98.
            if (stopPrice <= 0 || entryPrice <= 0) return false;
            // A long is protected by a sell-side stop, a short by a buy-side one.
            if (isLong != sellSide) return false;
            return isLong ? stopPrice < entryPrice : stopPrice > entryPrice;
        }

        // ------------------------------------------------------------------
        // Market data for post-exit high/low tracking
        // ------------------------------------------------------------------
        private void SubscribeData(Instrument instrument)
        {
            if (!Settings.TrackPostExit || instrument == null) return;
            string key = instrument.FullName;

            DataSubscription sub;
            lock (watchLock)
            {
                DataSubscription existing;
                if (dataSubs.TryGetValue(key, out existing))
                {
                    // A later watch on the same instrument shares the existing handler and only
                    // raises its count; ReleaseData lowers it again.
                    existing.RefCount++;
                    return;
                }

                sub = new DataSubscription { Instrument = instrument, RefCount = 1 };
                sub.Handler = delegate(object s, MarketDataEventArgs e) { OnMarketData(key, e); };
                dataSubs[key] = sub;
            }

            try
            {
                if (instrument.MarketData == null)
                    throw new InvalidOperationException("instrument has no market data feed");
                // The handler is attached outside watchLock, so the platform's event code runs
                // without the journal's watch lock held.
                instrument.MarketData.Update += sub.Handler;
            }
            catch (Exception ex)
            {
                // On failure the entry is removed, so a later ReleaseData for this instrument
                // finds nothing and returns; the watch itself stays until its timer removes it.
                lock (watchLock) dataSubs.Remove(key);
                JournalStore.Log("Market data subscribe failed for " + key + ": " + ex.Message);
            }
        }

        private void ReleaseData(Instrument instrument)
        {
            if (instrument == null) return;
            string key = instrument.FullName;

            DataSubscription sub = null;
            lock (watchLock)
            {
                DataSubscription existing;
                if (!dataSubs.TryGetValue(key, out existing)) return;
                existing.RefCount--;
                // The handler stays attached while other watches on the instrument still hold a
                // reference.
                if (existing.RefCount > 0) return;

                dataSubs.Remove(key);
                sub = existing;
            }
            // Detaching happens outside watchLock, after the entry is gone, so OnMarketData can no
            // longer reach this subscription through dataSubs.
            Detach(sub);
        }

        private static void Detach(DataSubscription sub)
        {
            if (sub == null) return;
            try
            {
                // Each reference is checked and any exception is swallowed, so detaching never
                // throws into DetachFromPlatform or ReleaseData.
                if (sub.Instrument != null && sub.Instrument.MarketData != null && sub.Handler != null)
                    sub.Instrument.MarketData.Update -= sub.Handler;
            }
            catch { }
        }

        private void OnMarketData(string instrumentKey, MarketDataEventArgs e)
        {
            try
            {
                // Only last-trade prices count, and non-positive prices are ignored.
                if (e == null || e.MarketDataType != MarketDataType.Last) return;
                double price = e.Price;
                if (price <= 0) return;

                lock (watchLock)
                {
                    foreach (PostExitWatch w in postExitWatches)
                    {
                        if (w.InstrumentFullName != instrumentKey) continue;
                        // A high or low of zero or less counts as unset, so the first price
                        // replaces it. Every watch on the instrument is updated, even when several
                        // trades share it.
                        if (price > w.HighPrice || w.HighPrice <= 0) w.HighPrice = price;
                        if (price < w.LowPrice || w.LowPrice <= 0) w.LowPrice = price;
                        w.HasPriceData = true;
                    }
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Trade completion
        // ------------------------------------------------------------------
        private TradeRecord FinalizeTrade(OpenPosition op, DateTime exitTime)
        {
            // Example: a long with entries 2 @ 100 and 1 @ 103 and exits 3 @ 104, tick 0.25, point
            // value 50. Averages are 101 and 104, priceDiff is 3, gross is 3 × 3 × 50 = 450, and
            // PnlTicks is 12.
            int totalEntryQty = op.Entries.Sum(l => l.Qty);
            int totalExitQty = op.Exits.Sum(l => l.Qty);

            // Use matched quantity for the round trip: report what actually round-tripped.
            int matched = Math.Min(totalEntryQty, totalExitQty);
            // The caller has already removed the position from openPositions, so a trade with no
            // matched quantity is simply dropped.
            if (matched <= 0) return null;

            double entryPrice = WeightedAvg(op.Entries);
            double exitPrice = WeightedAvg(op.Exits);

            double direction = op.IsLong ? 1.0 : -1.0;
            double tick = op.TickSize > 0 ? op.TickSize : 0.01;
            double pointValue = op.PointValue > 0 ? op.PointValue : 1;

            // Multiplying by direction makes a favourable move positive for both sides: a short
            // entered at 101 and exited at 99 gives +2.
            double priceDiff = (exitPrice - entryPrice) * direction;
            double grossPnl = priceDiff * matched * pointValue;
            double commission = op.Entries.Sum(l => l.Commission) + op.Exits.Sum(l => l.Commission);
            double pnl = grossPnl - commission;

            var rec = new TradeRecord
            {
                TradeId = op.Entries.Count > 0 ? op.Entries[0].ExecId : Guid.NewGuid().ToString("N").Substring(0, 10),
                Account = string.IsNullOrEmpty(op.AccountName) ? "-" : op.AccountName,
                AccountIsLive = op.AccountIsLive,
                Instrument = op.InstrumentFullName,
                MasterInstrument = string.IsNullOrEmpty(op.MasterInstrumentName) ? op.InstrumentFullName : op.MasterInstrumentName,
                EntryTime = op.EntryTime,
                ExitTime = exitTime,
                Direction = op.IsLong ? "Long" : "Short",
                Quantity = matched,
                EntryPrice = entryPrice,
                ExitPrice = exitPrice,
                TickSize = tick,
                PointValue = pointValue,
                GrossPnl = grossPnl,
                Commission = commission,
                Pnl = pnl,
                PnlTicks = tick > 0 ? priceDiff / tick : 0,
                InitialStop = op.InitialStop,
                EntryOrderName = op.Entries.Count > 0 ? op.Entries[0].OrderName : string.Empty,
                ExitOrderName = op.Exits.Count > 0 ? op.Exits[op.Exits.Count - 1].OrderName : string.Empty,
                Fills = BuildFills(op.IsLong, op.Entries.Select(l => l.ToState()).ToList(), op.Exits.Select(l => l.ToState()).ToList())
            };
            // The note is placed at the start of the journal text so it is visible on every trade
            // rebuilt from a seeded position.
            if (op.EntryApproximate)
                rec.Journal = "[Entry time is approximate - this position was already open when the journal started.]" + Environment.NewLine;

            // During a replay a trade already in the journal is not added again; it only gains
            // the fills it is missing.
            string tradeKey = TradeKey(rec.Account, rec.Instrument, rec.TradeId);
            // HashSet.Add returns false when the key is already present, which here means the
            // trade existed before the replay or was rebuilt earlier in it.
            if (replayDedupe != null && !replayDedupe.Add(tradeKey))
            {
                // Runs under sync because ApplyExecution is only called inside that lock, so
                // records cannot change during the search.
                TradeRecord existing = records.FirstOrDefault(r => TradeKey(r.Account, r.Instrument, r.TradeId) == tradeKey);
                bool added = AttachFillsIfMissing(existing, rec.Fills);
                if (added && replayBackfilled != null) replayBackfilled.Add(existing);
                return null;
            }

            records.Add(rec);
            return rec;
        }

        private static double WeightedAvg(List<Leg> legs)
        {
            // Quantity-weighted mean price. Example: 2 @ 100 and 1 @ 103 give 303 / 3 = 101. Empty
            // legs give 0.
            int qty = legs.Sum(l => l.Qty);
            if (qty <= 0) return 0;
            double notional = legs.Sum(l => l.Price * l.Qty);
            return notional / qty;
        }

        private void PublishNewRecord(TradeRecord rec, Instrument instrument, bool replayed)
        {
            // The save is requested before the handlers run, so the new trade is written even if a
            // handler fails.
            RequestSave();

            Action<TradeRecord> handler = RecordAdded;
            if (handler != null)
            {
                try { handler(rec); }
                catch (Exception ex) { JournalStore.Log("RecordAdded handler failed: " + ex.Message); }
            }

            // The guard counts closed trades, so a replay must not re-trigger it.
            if (!replayed)
            {
                // Only live trades reach the risk guard; failures are logged so the excursion and
                // post-exit steps below still run.
                try { Risk.OnTradeClosed(rec); }
                catch (Exception ex) { JournalStore.Log("Risk guard failed on closed trade: " + ex.Message); }
            }

            // Runs for replayed trades too; its elapsed-time check turns old imports into a note
            // instead of a timer.
            ScheduleAfterExit(rec, instrument);

            // The meter is copied before queuing, so the work goes to the meter that existed when
            // the trade closed.
            ExcursionMeter meter = Excursions;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { meter.Enqueue(rec); }
                catch (Exception ex) { JournalStore.Log("MAE/MFE queue failed: " + ex.Message); }
            });
        }

        /// <summary>
        /// Waits the configured delay from exit, then records the post-exit move and captures a
        /// chart snapshot. Trades found long after their exit get no snapshot.
        /// </summary>
        private void ScheduleAfterExit(TradeRecord rec, Instrument instrument)
        {
            // Example with delay 30: an exit 10 s ago gets a 20 s timer, one 40 s ago gets an
            // immediate timer with no watch, and one 100 s ago passes the 90 s limit and gets only
            // a note.
            int delay = Settings.GetDelaySeconds(rec.MasterInstrument);
            double elapsed = (DateTime.Now - rec.ExitTime).TotalSeconds;

            if (elapsed > delay + 60)
            {
                // Imported after the fact - capturing a chart now would show today's market, not then.
                rec.ScreenshotNote = "Imported after the fact - no screenshot taken. Use the right-click menu to capture the chart as it looks now.";
                rec.NotifyRefreshed();
                return;
            }

            // The cast truncates, so 19.6 s remaining becomes a 19 s timer.
            int remaining = (int)Math.Max(0, delay - elapsed);

            PostExitWatch watch = null;
            // Post-exit tracking needs time left to run; with no remaining time only the capture
            // happens.
            if (Settings.TrackPostExit && instrument != null && remaining > 0)
            {
                watch = new PostExitWatch
                {
                    InstrumentFullName = rec.Instrument,
                    HighPrice = rec.ExitPrice,
                    LowPrice = rec.ExitPrice
                };
                lock (watchLock) postExitWatches.Add(watch);
                SubscribeData(instrument);
            }

            Timer timer = null;
            // One-shot timer: its period is Infinite, and it disposes itself in finally. The null
            // check covers a callback that starts before the assignment has finished.
            timer = new Timer(delegate (object _)
            {
                try
                {
                    if (watch != null)
                    {
                        lock (watchLock) postExitWatches.Remove(watch);
                        ReleaseData(instrument);

                        if (watch.HasPriceData && rec.TickSize > 0)
                        {
                            double direction = rec.IsLong ? 1.0 : -1.0;
                            // For a long the move after exit is measured to the high;
                            // for a short to the low. Measured from the recorded exit price.
                            double extreme = rec.IsLong ? watch.HighPrice : watch.LowPrice;
                            // Example: a long exited at 100 with a high of 101 and tick 0.25 gives
                            // 4 ticks; a short exited at 100 with a low of 99 also gives 4.
                            rec.PostExitTicks = (extreme - rec.ExitPrice) * direction / rec.TickSize;
                        }
                    }
                    // The capture runs whether or not a watch was set up, so an exit with no time
                    // left is still captured.
                    CaptureFor(rec);
                }
                catch (Exception ex)
                {
                    JournalStore.Log("Post-exit task failed: " + ex.Message);
                }
                finally
                {
                    if (timer != null) timer.Dispose();
                }
            }, null, remaining * 1000, Timeout.Infinite);
        }

        // ------------------------------------------------------------------
        // Screenshots
        // ------------------------------------------------------------------
        public void CaptureFor(TradeRecord rec)
        {
            // Automatic captures pass false, so they follow the live-only setting and are not
            // refused when the journal is blocked.
            CaptureFor(rec, false);
        }

        /// <param name="manual">
        /// True when a person has asked for this specific capture. It then goes ahead even when
        /// screenshots are set to live accounts only.
        /// </param>
        public void CaptureFor(TradeRecord rec, bool manual)
        {
            if (rec == null) return;
            // Only a manual request checks for a blocked journal; scheduled captures from the
            // post-exit timer go ahead either way.
            if (manual && RefuseWhenBlocked("CaptureFor")) return;

            // NotifyRefreshed and NotifyChanged are both raised so that a window waiting on this
            // trade stops waiting.
            if (!Settings.ScreenshotsEnabled)
            {
                // Nothing will be captured, so say so and let a waiting dialog give up rather
                // than sitting on a progress message until it times out.
                rec.NotifyRefreshed();
                NotifyChanged(rec);
                return;
            }
            // The live-only rule only applies to automatic captures; a manual request overrides
            // it.
            if (!manual && !Settings.ShouldCaptureFor(rec.AccountIsLive))
            {
                // Said plainly rather than left waiting for a capture that will not come.
                rec.ScreenshotNote = "No screenshot - screenshots are set to live accounts only. Right-click and pick \"Re-capture chart now\" to take one anyway.";
                rec.NotifyRefreshed();
                NotifyChanged(rec);
                RequestSave();
                return;
            }

            // The base name joins the exit time (yyyyMMdd_HHmmss), the instrument and the
            // direction, so two captures of trades that exited in the same second on the same
            // instrument and side share it.
            string baseName = string.Format("{0:yyyyMMdd_HHmmss}_{1}_{2}", rec.ExitTime, rec.Instrument, rec.Direction);

            List<SnapshotResult> results = ChartSnapshot.CaptureAll(rec.Instrument, rec.MasterInstrument, Settings, baseName);

            var saved = new List<string>();
            string firstError = null;
            foreach (SnapshotResult r in results)
            {
                if (r.Success) saved.Add(r.Path);
                else if (firstError == null) firstError = r.Error;
            }

            // The first saved image becomes the main screenshot and the rest go to
            // ExtraScreenshots; the note is cleared once any image is saved.
            if (saved.Count > 0)
            {
                rec.ScreenshotPath = saved[0];
                rec.ExtraScreenshots = saved.GetRange(1, saved.Count - 1);
                rec.ScreenshotNote = string.Empty;
            }
            else
            {
                // With no image saved, the first reported error is kept as the note, or a generic
                // message when no error came back.
                rec.ScreenshotNote = firstError ?? "Chart capture produced no image";
                JournalStore.Log("No screenshot for " + rec.Instrument + ": " + rec.ScreenshotNote);
            }

            rec.NotifyRefreshed();
            NotifyChanged(rec);
            RequestSave();
        }

        // ------------------------------------------------------------------
        // Record access
        // ------------------------------------------------------------------

        /// <summary>
        /// A copy, newest exit first, taken under the same lock as every other reader.
        /// </summary>
        public List<TradeRecord> GetRecordsSnapshot()
        {
            // The list is new, but the records in it are the same objects the journal holds.
            lock (sync) return records.OrderByDescending(r => r.ExitTime).ToList();
        }

        /// <summary>
        /// Totals for one account's trades that exited since the given time, tallied under the lock.
        /// </summary>
        public SessionTally TallyFor(string accountName, DateTime since)
        {
            var tally = new SessionTally();
            // An empty account name gives an empty tally. A trade with a Pnl of exactly zero
            // counts as a win.
            if (string.IsNullOrEmpty(accountName)) return tally;

            var day = new List<TradeRecord>();
            lock (sync)
            {
                foreach (TradeRecord r in records)
                {
                    if (r == null || r.ExitTime < since) continue;
                    if (!string.Equals(r.Account, accountName, StringComparison.OrdinalIgnoreCase)) continue;
                    day.Add(r);
                    tally.Realized += r.Pnl;
                    tally.Trades++;
                    if (r.Pnl < 0) tally.Losses++; else tally.Wins++;
                }
            }

            // The sort runs outside the lock on a private list. Example: Pnl by exit of +50, -20,
            // 0, -10, -5 counts backward as -5 and -10, stops at 0, and gives 2 consecutive
            // losses.
            day.Sort((a, b) => a.ExitTime.CompareTo(b.ExitTime));
            for (int i = day.Count - 1; i >= 0; i--)
            {
                if (day[i].Pnl >= 0) break;
                tally.ConsecutiveLosses++;
            }
            return tally;
        }

        public void Remove(TradeRecord rec)
        {
            if (rec == null || RefuseWhenBlocked("Remove")) return;
            // Removal compares by reference; a record not in the list still triggers RecordRemoved
            // and a save.
            lock (sync) records.Remove(rec);

            Action<TradeRecord> handler = RecordRemoved;
            if (handler != null) handler(rec);

            RequestSave();
        }

        public void NotifyChanged(TradeRecord rec)
        {
            Action<TradeRecord> handler = RecordChanged;
            if (handler == null) return;
            // Handler exceptions are discarded so that callers such as CaptureFor and Replay
            // always finish.
            try { handler(rec); } catch { }
        }

        public void UpdateSettings(JournalSettings updated)
        {
            if (updated == null || RefuseWhenBlocked("UpdateSettings")) return;
            // Replaces the whole settings object. Code that reads Settings later, such as lookback
            // and delays, picks up the new values on its next read.
            Settings = updated;
            JournalStore.EnsureDirs(Settings);
            JournalStore.SaveSettings(Settings);
        }

        // ------------------------------------------------------------------
        // Persistence
        // ------------------------------------------------------------------
        public void RequestSave()
        {
            // Only sets a flag under sync; the next FlushSaves tick does the write, so many
            // requests within five seconds give one save.
            lock (sync) pendingSave = true;
        }

        /// <summary>
        /// Waits for the journal lock with a deadline before saving. Returns false when the lock
        /// was not obtained in time.
        /// </summary>
        private bool TrySaveCore(int timeoutMs)
        {
            // This only proves that sync can be taken within the deadline. It then releases sync,
            // and SaveCore takes saveSync and sync in its usual order.
            if (!Monitor.TryEnter(sync, timeoutMs)) return false;
            try { /* the monitor is reacquired in SaveCore */ }
            finally { Monitor.Exit(sync); }
            SaveCore();
            return true;
        }

        public void SaveNow()
        {
            // Writes at once on the caller's thread instead of waiting for the five-second flush.
            if (RefuseWhenBlocked("SaveNow")) return;
            SaveCore();
        }

        private void SaveCore()
        {
            // saveSync is always taken before sync here, and no path takes them in the other
            // order.
            lock (saveSync)
            {
                List<TradeRecord> trades;
                List<ProcessedExecution> processed = null;
                List<OpenPositionState> open = null;

                lock (sync)
                {
                    // Flags are cleared when the snapshot is taken, so changes made after this
                    // point are picked up by the next flush.
                    pendingSave = false;
                    trades = records.ToList();

                    if (openDirty)
                    {
                        openDirty = false;
                        open = new List<OpenPositionState>();
                        foreach (OpenPosition op in openPositions.Values)
                        {
                            // Positions with no quantity left are not written, matching the filter
                            // Start applies when loading.
                            if (op == null || op.OpenQty <= 0) continue;
                            open.Add(op.ToState());
                        }
                    }

                    if (processedDirty)
                    {
                        processedDirty = false;
                        // Ids older than the cutoff are left out of the file but stay in memory
                        // until the next Start.
                        var cutoff = DateTime.Now.AddDays(-Math.Max(1, Settings.KeepProcessedIdsDays));
                        processed = processedExecs
                            .Where(kv => kv.Value > cutoff)
                            .Select(kv => new ProcessedExecution { Key = kv.Key, Time = kv.Value })
                            .ToList();
                    }
                }

                // The file writes happen outside sync, so executions keep being handled while the
                // disk is busy.
                JournalStore.SaveTrades(trades);
                if (processed != null) JournalStore.SaveProcessed(processed);
                if (open != null) JournalStore.SaveOpen(open);
            }
        }

        private void FlushSaves(object state)
        {
            // Returns early once stopped, so a timer tick that races Stop does not save alongside
            // its final save.
            if (stopped) return;
            try
            {
                bool dirty;
                // Saves whenever any change is pending: a save request, new execution ids, or
                // open-position changes.
                lock (sync) dirty = pendingSave || processedDirty || openDirty;
                if (dirty) SaveCore();
            }
            catch (Exception ex)
            {
                JournalStore.Log("FlushSaves failed: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Types
        // ------------------------------------------------------------------
        private sealed class ExecutionFacts
        {
            public string Key;
            public string DedupeKey;
            public string AccountName;
            public bool AccountIsLive;
            public string InstrumentFullName;
            public string MasterInstrumentName;
            public double TickSize;
            public double PointValue;
            public bool IsBuy;
            public bool IsClosingFill;
            public int Quantity;
            public double Price;
            public double Commission;
            public DateTime Time;
            public string ExecutionId;
            public string OrderName;

            /// <summary>
            /// Captured once here so the rest of the handling works on plain values.
            /// </summary>
            public static ExecutionFacts Resolve(Execution execution)
            {
                // Everything is read from the execution once, here, so ApplyExecution and MakeLeg
                // work on plain values inside the lock.
                var f = new ExecutionFacts();
                f.AccountName = execution.Account.Name;
                f.AccountIsLive = IsLiveAccount(execution.Account);
                f.InstrumentFullName = execution.Instrument.FullName;
                f.IsBuy = execution.MarketPosition == MarketPosition.Long;
                f.Quantity = execution.Quantity;
                f.Price = execution.Price;
                f.Time = execution.Time;
                f.ExecutionId = execution.ExecutionId;
                f.OrderName = SafeOrderName(execution);
                f.Commission = SafeCommission(execution);

                // Without a usable master instrument, tick size falls back to 0.01 and point value
                // to 1.
                MasterInstrument master = execution.Instrument.MasterInstrument;
                f.MasterInstrumentName = master != null ? master.Name : f.InstrumentFullName;
                f.TickSize = master != null && master.TickSize > 0 ? master.TickSize : 0.01;
                f.PointValue = master != null && master.PointValue > 0 ? master.PointValue : 1.0;

                // Position is the signed position after the fill. Example: a buy leaving -2 or 0
                // closes, and a buy leaving +1 opens or adds.
                int position = execution.Position;
                f.IsClosingFill = position == 0 || (f.IsBuy ? position < 0 : position > 0);

                f.Key = MakeKey(f.AccountName, f.InstrumentFullName);
                // ExecutionId is normally unique, but guard against platforms that leave it blank.
                string uid = f.ExecutionId;
                if (string.IsNullOrEmpty(uid))
                    uid = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}",
                        execution.Name, f.Time.Ticks, f.Price, f.Quantity);
                // The dedupe key includes the account and instrument, so equal execution ids on
                // different accounts do not collide.
                f.DedupeKey = f.Key + "|" + uid;
                return f;
            }

            public Leg MakeLeg(int qty, double commissionPerUnit)
            {
                // The commission is the per-unit rate times this leg's quantity, so a split fill
                // divides its commission between its legs.
                return new Leg
                {
                    Price = Price,
                    Qty = qty,
                    Time = Time,
                    Commission = commissionPerUnit * qty,
                    ExecId = ExecutionId,
                    OrderName = OrderName
                };
            }
        }

        private class DataSubscription
        {
            /// <summary>
            /// The instrument is kept so Detach can remove the handler from the same market data
            /// object it was added to.
            /// </summary>
            public Instrument Instrument;
            public int RefCount;
            public EventHandler<MarketDataEventArgs> Handler;
        }

        private class Leg
        {
            /// <summary>
            /// One fill, or the part of a fill assigned to an entry or exit, with its share of
            /// commission.
            /// </summary>
            public double Price;
            public int Qty;
            public DateTime Time;
            public double Commission;
            public string ExecId;
            public string OrderName;

            public OpenLegState ToState()
            {
                // Copies every field so a saved open position can be rebuilt leg for leg by
                // FromState.
                return new OpenLegState { Price = Price, Qty = Qty, Time = Time, Commission = Commission, ExecId = ExecId, OrderName = OrderName };
            }

            public static Leg FromState(OpenLegState s)
            {
                return new Leg { Price = s.Price, Qty = s.Qty, Time = s.Time, Commission = s.Commission, ExecId = s.ExecId, OrderName = s.OrderName };
            }
        }

        private class OpenPosition
        {
            /// <summary>
            /// Mutable state of one open position, changed only under sync; OpenQty is what remains
            /// after the exits recorded so far.
            /// </summary>
            public string Key;
            public string AccountName;
            public bool AccountIsLive;
            public string InstrumentFullName;
            public string MasterInstrumentName;
            public double TickSize;
            public double PointValue;
            public bool IsLong;
            public int OpenQty;
            public DateTime EntryTime;
            public bool EntryApproximate;
            public double? InitialStop;
            /// <summary>
            /// Set only for positions loaded from disk. ReconcileRestored and any new execution on
            /// the key clear it.
            /// </summary>
            public bool Restored;
            public readonly List<Leg> Entries = new List<Leg>();
            public readonly List<Leg> Exits = new List<Leg>();

            public OpenPositionState ToState()
            {
                var s = new OpenPositionState
                {
                    Key = Key,
                    AccountName = AccountName,
                    AccountIsLive = AccountIsLive,
                    InstrumentFullName = InstrumentFullName,
                    MasterInstrumentName = MasterInstrumentName,
                    TickSize = TickSize,
                    PointValue = PointValue,
                    IsLong = IsLong,
                    OpenQty = OpenQty,
                    EntryTime = EntryTime,
                    EntryApproximate = EntryApproximate,
                    HasInitialStop = InitialStop.HasValue,
                    InitialStop = InitialStop.GetValueOrDefault(),
                    SavedAt = DateTime.Now
                };
                foreach (Leg l in Entries) s.Entries.Add(l.ToState());
                foreach (Leg l in Exits) s.Exits.Add(l.ToState());
                return s;
            }

            public static OpenPosition FromState(OpenPositionState s)
            {
                // Every restored position starts out marked Restored, so it is checked against the
                // account before it is trusted.
                var op = new OpenPosition
                {
                    Key = s.Key,
                    AccountName = s.AccountName,
                    AccountIsLive = s.AccountIsLive,
                    InstrumentFullName = s.InstrumentFullName,
                    MasterInstrumentName = s.MasterInstrumentName,
                    TickSize = s.TickSize,
                    PointValue = s.PointValue,
                    IsLong = s.IsLong,
                    OpenQty = s.OpenQty,
                    EntryTime = s.EntryTime,
                    EntryApproximate = s.EntryApproximate,
                    InitialStop = s.HasInitialStop ? (double?)s.InitialStop : null,
                    Restored = true
                };
                if (s.Entries != null) foreach (OpenLegState l in s.Entries) op.Entries.Add(Leg.FromState(l));
                if (s.Exits != null) foreach (OpenLegState l in s.Exits) op.Exits.Add(Leg.FromState(l));
                return op;
            }
        }

        private class PendingStop
        {
            /// <summary>
            /// Price and side of a stop seen before its position opened; Time is local time, used
            /// for the lookback age check.
            /// </summary>
            public double Price;
            public DateTime Time;
            public bool SellSide;
        }

        private class HistoricalStop
        {
            /// <summary>
            /// Time is the order's time, compared with the entry time; Used stops the same order
            /// from serving two trades in one replay.
            /// </summary>
            public DateTime Time;
            public double Price;
            public bool SellSide;
            public bool Used;
        }

        private sealed class PostExitWatch
        {
            /// <summary>
            /// Tracks the highest and lowest last prices seen after exit; both start at the exit
            /// price and are measured once the timer fires.
            /// </summary>
            public string InstrumentFullName;
            public double HighPrice;
            public double LowPrice;
            public bool HasPriceData;
        }
    }
}
