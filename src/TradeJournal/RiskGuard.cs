using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// Behavioural risk controls:
    ///
    ///   Risk = new RiskGuard(this);
    ///   Risk.Start();
    ///   Risk.Stop();
    ///   Risk.OnTradeClosed(rec);      // on every closed trade
    ///   Risk.InspectOrder(order, st); // from the Account.OrderUpdate handler
    ///
    /// What it does, per account, for the trading session:
    ///   1. Daily profit target - reached, lock the account.
    ///   2. Daily loss limit    - hit, lock the account.
    ///   3. Loss streak         - N losses in a row, warn; more, lock the account.
    ///   4. Give-back guard     - banked at least $X today but the open trade is giving too much back.
    ///
    /// HOW IT BLOCKS
    /// Once an account trips, every new order on it that would add exposure is cancelled as soon as
    /// it goes live. With FlattenOnLock set, open positions are flattened and resting orders pulled.
    /// A timer re-checks every account once a second.
    /// </summary>
    public sealed class RiskGuard
    {
        private readonly JournalCore core;
        private readonly object riskLock = new object();
        /// <summary>
        /// Keys are case-insensitive, so account names match whatever case they arrive in.
        /// </summary>
        private readonly Dictionary<string, AccountLock> locks =
            new Dictionary<string, AccountLock>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, int> warnedStreak =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> lastNotice =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Order keys already cancelled, so one order is cancelled and reported only once.
        /// </summary>
        private readonly HashSet<string> cancelled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private Timer tickTimer;
        private volatile bool stopped;

        public RiskGuard(JournalCore core) { this.core = core; }

        /// <summary>
        /// Stopping either this guard or the journal core counts as stopped.
        /// </summary>
        private bool IsStopped { get { return stopped || core.IsStopped; } }

        /// <summary>Fired when the lock list changes - the dashboard uses it to repaint.</summary>
        public event Action LocksChanged;

        private JournalSettings Settings { get { return core.Settings; } }

        // ------------------------------------------------------------------ lifecycle

        public void Start()
        {
            stopped = false;
            lock (riskLock)
            {
                locks.Clear();
                foreach (var l in JournalStore.LoadLocks())
                    if (l != null && !string.IsNullOrEmpty(l.AccountName) && l.ExpiresAt > DateTime.Now)
                        locks[l.AccountName] = l;   // survived a restart - still in force
            }
            int held;
            // The count is read in a second, short lock hold just for the log message.
            lock (riskLock) { held = locks.Count; }
            if (held > 0)
                JournalStore.Log("Risk guard: " + held + " account lock(s) still in force from the previous run.");

            // Evaluate even an account already over the line at start-up.
            tickTimer = new Timer(OnTick, null, 3000, 1000);
        }

        public void Stop()
        {
            // A tick already running can finish after Dispose. The stopped flag makes PersistLocks
            // skip its save in that case.
            stopped = true;
            if (tickTimer != null) { tickTimer.Dispose(); tickTimer = null; }
        }

        // ------------------------------------------------------------------ session window

        /// <summary>
        /// The start of the trading session containing <paramref name="now"/>. Sessions begin at the
        /// reset time, so a trade after midnight can still belong to the session that opened the
        /// previous evening. Comparing DateTime.Today instead would roll the tally at midnight.
        /// </summary>
        public static DateTime SessionStart(DateTime now, int hour, int minute)
        {
            DateTime today = now.Date.AddHours(hour).AddMinutes(minute);
            // Example with a 17:00 reset: at 01:30 the candidate is 17:00 today, which lies ahead,
            // so the session began at 17:00 yesterday. At 18:00 it began at 17:00 today. A time
            // exactly at the reset opens a new session.
            return now >= today ? today : today.AddDays(-1);
        }

        public static DateTime SessionEnd(DateTime now, int hour, int minute)
        {
            // Lock expiry uses this, so a lock tripped at any point in a session lasts until the
            // next reset.
            return SessionStart(now, hour, minute).AddDays(1);
        }

        private DateTime CurrentSessionStart()
        {
            JournalSettings s = Settings;
            return SessionStart(DateTime.Now, s.SessionResetHour, s.SessionResetMinute);
        }

        private DateTime CurrentSessionEnd()
        {
            JournalSettings s = Settings;
            return SessionEnd(DateTime.Now, s.SessionResetHour, s.SessionResetMinute);
        }

        // ------------------------------------------------------------------ which accounts

        public bool InScope(Account account)
        {
            if (account == null) return false;
            JournalSettings s = Settings;
            if (s.RiskAccounts == RiskAccountScope.All) return true;
            if (s.RiskAccounts == RiskAccountScope.LiveOnly) return JournalCore.IsLiveAccount(account);
            // Any scope other than All or LiveOnly falls back to the chosen-accounts list.
            return IsChosen(s.RiskChosenAccounts, account.Name);
        }

        /// <summary>'Sim101, Test' style comma/semicolon list -> case-insensitive membership.</summary>
        public static bool IsChosen(string chosenList, string accountName)
        {
            // An empty list chooses no account, so nothing is in scope under that setting.
            if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(chosenList)) return false;
            // "Sim101; Test" splits into "Sim101" and " Test". Each part is trimmed before
            // comparing.
            foreach (string part in chosenList.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(part.Trim(), accountName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // ------------------------------------------------------------------ lock state

        public bool IsLocked(string accountName) { return GetLock(accountName) != null; }

        /// <summary>The active lock for an account, or null. An expired lock is discarded and reported gone.</summary>
        public AccountLock GetLock(string accountName)
        {
            if (string.IsNullOrEmpty(accountName)) return null;
            bool expired = false;
            AccountLock result = null;
            AccountLock l;
            lock (riskLock)
            {
                if (locks.TryGetValue(accountName, out l) && l != null)
                {
                    // Clearing the warned streak with the lock means the new session's first
                    // streak is warned about from zero.
                    if (l.ExpiresAt <= DateTime.Now) { locks.Remove(accountName); warnedStreak.Remove(accountName); expired = true; }
                    else result = l;
                }
            }
            if (expired)
            {
                JournalStore.Log("Risk guard: lock on " + accountName + " expired - a new session has started.");
                PersistLocks();
                RaiseLocksChanged();
            }
            return result;
        }

        public List<AccountLock> GetLocks()
        {
            // Expired entries are filtered here but not removed. Only GetLock removes them.
            lock (riskLock) { return locks.Values.Where(l => l != null && l.ExpiresAt > DateTime.Now).ToList(); }
        }

        /// <summary>Clears a lock by hand and lets trading resume.</summary>
        public bool Unlock(string accountName)
        {
            if (IsStopped)
            {
                JournalStore.Log("Ignored Unlock on " + accountName + ": this journal was stopped by a recompile.");
                return false;
            }
            bool removed;
            lock (riskLock) { removed = locks.Remove(accountName); warnedStreak.Remove(accountName); }
            if (removed)
            {
                JournalStore.Log("Risk guard: lock on " + accountName + " lifted by hand.");
                PersistLocks();
                RaiseLocksChanged();
            }
            return removed;
        }

        private void PersistLocks()
        {
            // A stopped instance never writes the lock file, so it cannot overwrite what a newer
            // instance saved.
            if (IsStopped) return;
            List<AccountLock> copy;
            lock (riskLock) { copy = locks.Values.ToList(); }
            JournalStore.SaveLocks(copy);
        }

        private void RaiseLocksChanged()
        {
            Action a = LocksChanged;
            // A throwing subscriber is ignored so it cannot abort Trip, Unlock or the timer tick.
            if (a != null) { try { a(); } catch { } }
        }

        // ------------------------------------------------------------------ evaluation

        /// <summary>Once a second. Catches accounts whose unrealised move carried through a limit.</summary>
        private void OnTick(object state)
        {
            try
            {
                if (!Settings.RiskEnabled) return;
                List<Account> accounts = new List<Account>();
                // Account.All is copied under its lock and evaluated outside it, so evaluation and
                // flattening do not hold that lock.
                lock (Account.All) { accounts.AddRange(Account.All); }
                foreach (Account a in accounts) EvaluateAccount(a);
            }
            catch (Exception ex) { JournalStore.Log("Risk guard tick failed: " + ex.Message); }
        }

        /// <summary>
        /// Re-checks one account. Called on the timer and after each closed trade - a closed trade is
        /// when the realised P&amp;L that usually decides the verdict last changes.
        /// </summary>
        public void EvaluateAccount(Account account)
        {
            if (!Entitlement.Current.AllowsJournaling) return;
            if (account == null) return;
            JournalSettings s = Settings;
            if (!s.RiskEnabled || !InScope(account)) return;
            // IsLocked also discards an expired lock, so the account is evaluated afresh once a
            // new session starts.
            if (IsLocked(account.Name)) return;                              // already locked for this session
            // A lock needs a connected account. Otherwise the timer keeps retrying once a second.
            if (account.ConnectionStatus != ConnectionStatus.Connected) return; // never act on a poor feed

            // The tally counts only trades closed since the current session's reset.
            SessionTally tally = core.TallyFor(account.Name, CurrentSessionStart());
            RiskDecision d = Evaluate(s, tally, Unrealized(account), account.Name);
            if (d != null) Trip(account, d.Reason, d.Detail);
        }

        /// <summary>
        /// The pure decision, isolated from NinjaTrader so the session logic can be reasoned about and
        /// tested on its own. <paramref name="tally"/> is the session's closed trades; <paramref name="unrealized"/>
        /// is the account's open P&amp;L right now, which matters for every limit here because a position
        /// that is up $500 has banked nothing yet.
        /// </summary>
        public static RiskDecision Evaluate(JournalSettings s, SessionTally tally, double unrealized, string accountName)
        {
            if (s == null || tally == null) return null;

            // Every limit below judges realised plus open P&L. Example: banked 300 with an open
            // trade at -450 gives -150.
            double equity = tally.Realized + unrealized;

            // Profit first: hitting the target should stop you, not be reported as a loss.
            if (s.DailyProfitTargetEnabled && s.DailyProfitTarget > 0 && equity >= s.DailyProfitTarget)
            {
                return new RiskDecision(RiskReason.DailyProfit, string.Format(CultureInfo.CurrentCulture,
                    "Daily profit target reached: {0:C2} (target {1:C2}).", equity, s.DailyProfitTarget));
            }

            // DailyLossLimit is stored as a positive amount. A limit of 500 trips at equity -500
            // or lower.
            if (s.DailyLossLimitEnabled && s.DailyLossLimit > 0 && equity <= -s.DailyLossLimit)
            {
                return new RiskDecision(RiskReason.DailyLoss, string.Format(CultureInfo.CurrentCulture,
                    "Daily loss limit hit: {0:C2} (limit {1:C2}).", equity, -s.DailyLossLimit));
            }

            // Give-back: you had a decent day, the open trade is now eating it.
            if (s.GiveBackEnabled && s.GiveBackMinRealized > 0 && tally.Realized >= s.GiveBackMinRealized
                && unrealized < 0)
            {
                // Example: 400 banked at 25% allows 100, so an open loss of 120 trips the lock and
                // one of 100 does not.
                double allowed = tally.Realized * s.GiveBackPercent / 100.0;
                if (-unrealized > allowed)
                {
                    return new RiskDecision(RiskReason.GiveBack, string.Format(CultureInfo.CurrentCulture,
                        "Giving back too much: open loss {0:C2} is more than {1:0.#}% of the {2:C2} you had banked ({3:C2}).",
                        -unrealized, s.GiveBackPercent, tally.Realized, allowed));
                }
            }

            // This check comes after the money checks, so when both apply the lock reports the
            // money reason.
            if (s.LossStreakLockEnabled && s.LossStreakLockCount > 0 && tally.ConsecutiveLosses >= s.LossStreakLockCount)
            {
                return new RiskDecision(RiskReason.ConsecutiveLosses, string.Format(CultureInfo.CurrentCulture,
                    "{0} losing trades in a row on {1}.", tally.ConsecutiveLosses, accountName));
            }

            return null;
        }

        /// <summary>Called once per closed trade, after the journal has written it.</summary>
        public void OnTradeClosed(TradeRecord rec)
        {
            if (!Entitlement.Current.AllowsJournaling) return;
            if (rec == null) return;
            JournalSettings s = Settings;
            if (!s.RiskEnabled) return;

            // Matched case-insensitively against Account.All. A trade whose account is not listed
            // there is ignored.
            Account account = FindAccount(rec.Account);
            if (account == null || !InScope(account)) return;

            // The streak rule runs on the session tally, so it has to be read here rather than lifted off
            // the record - the record only says whether this one trade was a loss.
            SessionTally tally = core.TallyFor(rec.Account, CurrentSessionStart());
            // Counts consecutive losses in the current session only, so a new session starts the
            // streak at zero.
            int streak = tally.ConsecutiveLosses;

            // The lock takes precedence - hitting it is reported by Trip, and warning about the same
            // streak in the same breath would just read as one alert the wrong number of times.
            bool lockInstead = s.LossStreakLockEnabled && s.LossStreakLockCount > 0
                               && streak >= s.LossStreakLockCount;

            // A shorter streak than the one last warned about means a win, a scratch or a new session broke it:
            // the next streak is warned about afresh.
            lock (riskLock)
            {
                int warnedAt;
                // Example: last warned at 4, and a win resets the streak to 0. The entry is
                // dropped, so reaching 4 again warns again.
                if (warnedStreak.TryGetValue(rec.Account, out warnedAt) && streak < warnedAt) warnedStreak.Remove(rec.Account);
            }

            if (!lockInstead && s.LossStreakWarnEnabled && s.LossStreakWarnCount > 0 && streak >= s.LossStreakWarnCount)
            {
                bool warn;
                lock (riskLock)
                {
                    int prior;
                    warnedStreak.TryGetValue(rec.Account, out prior);
                    // A missing entry leaves prior at 0, so the first streak that meets the warn
                    // count always warns. The same streak is never warned twice.
                    warn = streak > prior;
                    if (warn) warnedStreak[rec.Account] = streak;
                }

                if (warn)
                {
                    // Only warn when the streak has grown past the last warning shown for this account.
                    ShowWarning(rec.Account, streak, s);
                }
            }

            // Re-run the account verdict on the fresh tally: this loss may have just tipped it.
            EvaluateAccount(account);
        }

        /// <summary>
        /// The warning dialog. It names the remaining headroom before the lock so the number is in
        /// front of you.
        /// </summary>
        private void ShowWarning(string accountName, int streak, JournalSettings s)
        {
            string message = string.IsNullOrWhiteSpace(s.LossStreakMessage)
                ? JournalSettings.DefaultLossStreakMessage
                : s.LossStreakMessage;

            int remaining = RemainingBeforeLock(s, streak);

            JournalStore.Log(string.Format(CultureInfo.InvariantCulture,
                "Risk guard: {0} consecutive losses on {1} - warning shown, {2} to go before the lock.",
                streak, accountName, remaining < 0 ? "no limit" : remaining.ToString(CultureInfo.InvariantCulture)));

            RiskAlertWindow.Show(
                streak + " losing trades in a row",
                message,
                BuildCounter(s, streak, accountName),
                accountName + "  -  trading is still allowed; this is a nudge, not a block. A win or a scratch resets the count.",
                false,
                s.AlertSoundPath);
        }

        /// <summary>Losses remaining before the lock trips, or -1 when there is no lock configured.</summary>
        public static int RemainingBeforeLock(JournalSettings s, int streak)
        {
            if (s == null || !s.LossStreakLockEnabled || s.LossStreakLockCount <= 0) return -1;
            // Clamped so a streak beyond the lock count reads as 0, not negative. Example: lock 5,
            // streak 3 leaves 2.
            return Math.Max(0, s.LossStreakLockCount - streak);
        }

        /// <summary>'After N more consecutive losing trades, <account> will be locked for the session.'</summary>
        public static string BuildCounter(JournalSettings s, int streak, string accountName)
        {
            int remaining = RemainingBeforeLock(s, streak);
            // Null means no counter line, because no streak lock is configured.
            if (remaining < 0) return null;
            if (remaining == 0)
                return string.Format(CultureInfo.CurrentCulture,
                    "{0} is now locked for the session.", accountName);
            if (remaining == 1)
                return string.Format(CultureInfo.CurrentCulture,
                    "After 1 more consecutive losing trade, {0} will be locked for the session.", accountName);
            return string.Format(CultureInfo.CurrentCulture,
                "After {0} more consecutive losing trades, {1} will be locked for the session.", remaining, accountName);
        }

        // ------------------------------------------------------------------ tripping

        private void Trip(Account account, string reason, string detail)
        {
            string name = account.Name;
            lock (riskLock)
            {
                // The timer and OnTradeClosed can both reach Trip for one account. The check and
                // the insert share one lock hold, so only the first creates the lock and shows the
                // dialog.
                if (locks.ContainsKey(name)) return;   // already locked - do not re-fire the dialog
                locks[name] = new AccountLock
                {
                    AccountName = name,
                    Reason = reason,
                    Detail = detail,
                    LockedAt = DateTime.Now,
                    ExpiresAt = CurrentSessionEnd(),
                };
            }

            DateTime until = CurrentSessionEnd();
            JournalStore.Log(string.Format(CultureInfo.InvariantCulture,
                "Risk guard TRIPPED on {0} [{1}]: {2} Locked until {3:yyyy-MM-dd HH:mm}.", name, reason, detail, until));
            // Saving and raising run after riskLock is released, so neither the file write nor the
            // dashboard handlers hold it. PersistLocks takes the lock again for its own copy.
            PersistLocks();
            RaiseLocksChanged();

            // The lock is already recorded at this point. The closing orders Flatten sends reduce
            // exposure, so InspectOrder lets them through.
            if (Settings.FlattenOnLock) FlattenAccount(account);

            RiskAlertWindow.Show(
                "Trading locked - " + name,
                detail,
                string.Format(CultureInfo.CurrentCulture,
                    "{0} is locked until {1:HH:mm} on {1:ddd d MMM}. New orders on this account will be cancelled.",
                    name, until),
                true,
                Settings.AlertSoundPath);
        }

        /// <summary>
        /// Closes open positions and pulls resting orders, through the account's own API.
        /// </summary>
        private void FlattenAccount(Account account)
        {
            try
            {
                // Instruments with an open position.
                List<Instrument> open = new List<Instrument>();
                try
                {
                    // Positions and orders are copied under their collection locks. Flatten and
                    // Cancel then run on the copies outside those locks.
                    lock (account.Positions)
                        foreach (Position p in account.Positions)
                            if (p != null && p.Instrument != null && p.MarketPosition != MarketPosition.Flat)
                                open.Add(p.Instrument);
                }
                catch (Exception ex) { JournalStore.Log("Risk guard: position read failed: " + ex.Message); }

                // This list keeps only orders on instruments with no open position.
                List<Order> resting = new List<Order>();
                try
                {
                    lock (account.Orders)
                        foreach (Order o in account.Orders)
                        {
                            if (o == null || o.Instrument == null) continue;
                            if (!IsLiveOrder(o.OrderState)) continue;
                            // Orders for an instrument we are about to flatten go with it.
                            if (!open.Any(i => i != null && i.FullName == o.Instrument.FullName)) resting.Add(o);
                        }
                }
                catch (Exception ex) { JournalStore.Log("Risk guard: order read failed: " + ex.Message); }

                if (open.Count > 0)
                {
                    try
                    {
                        // Flatten and Cancel each have their own try, so a failure in one still
                        // lets the other run.
                        account.Flatten(open);
                        JournalStore.Log("Risk guard: flattened " + open.Count + " position(s) on " + account.Name + ".");
                    }
                    catch (Exception ex) { JournalStore.Log("Risk guard: Flatten failed on " + account.Name + ": " + ex.Message); }
                }

                if (resting.Count > 0)
                {
                    try
                    {
                        account.Cancel(resting);
                        JournalStore.Log("Risk guard: cancelled " + resting.Count + " resting order(s) on " + account.Name + ".");
                    }
                    catch (Exception ex) { JournalStore.Log("Risk guard: Cancel failed on " + account.Name + ": " + ex.Message); }
                }
            }
            catch (Exception ex) { JournalStore.Log("Risk guard: FlattenAccount failed: " + ex.Message); }
        }

        // ------------------------------------------------------------------ blocking new orders

        /// <summary>
        /// Called from the Account.OrderUpdate handler. Cancels an order the moment it becomes
        /// live on a locked account.
        /// </summary>
        public void InspectOrder(Order order, OrderState state)
        {
            try
            {
                if (order == null || order.Account == null || order.Instrument == null) return;
                if (!Settings.RiskEnabled) return;
                // Early states such as Initialized and Submitted count as live, so an order can be
                // cancelled on its first update.
                if (!IsLiveOrder(state)) return;

                Account account = order.Account;
                AccountLock lck = GetLock(account.Name);
                if (lck == null) return;

                // A locked account is closed to NEW exposure but still has to flatten, so orders that
                // only reduce what the account holds are let through. Cancelling a target that just
                // flattened you out would leave you exposed and locked.
                if (!WouldIncreaseExposure(account, order)) return;

                string key = OrderKey(order);
                // OrderUpdate reports several live states for one order. Only the first one for a
                // given key leads to a cancel and a notice.
                lock (riskLock) { if (!cancelled.Add(key)) return; }

                JournalStore.Log(string.Format(CultureInfo.InvariantCulture,
                    "Risk guard: cancelling {0} {1} x{2} on {3} - account is locked until {4:yyyy-MM-dd HH:mm}.",
                    order.OrderAction, order.Instrument.FullName, order.Quantity, account.Name, lck.ExpiresAt));
                try
                {
                    account.Cancel(new[] { order });
                }
                catch (Exception ex) { JournalStore.Log("Risk guard: cancel failed: " + ex.Message); }

                Notify(account.Name, lck);
            }
            catch (Exception ex) { JournalStore.Log("Risk guard: InspectOrder failed: " + ex.Message); }
        }

        /// <summary>True when an order adds to the account's existing exposure in that instrument.</summary>
        public static bool WouldIncreaseExposure(Account account, Order order)
        {
            // Read under the Positions collection lock, like every other read of account state here.
            MarketPosition current = MarketPosition.Flat;
            try
            {
                lock (account.Positions)
                    foreach (Position p in account.Positions)
                        if (p != null && p.Instrument != null && p.Instrument.FullName == order.Instrument.FullName)
                        { current = p.MarketPosition; break; }
            }
            catch { }

            return WouldIncreaseExposure(current, order.OrderAction);
        }

        /// <summary>
        /// The pure rule: when flat any order adds exposure; with a long held only Buy/BuyToCover adds
        /// to it; with a short held only Sell/SellShort does. Orders on the way out are never refused.
        /// </summary>
        public static bool WouldIncreaseExposure(MarketPosition current, OrderAction action)
        {
            bool buySide = action == OrderAction.Buy || action == OrderAction.BuyToCover;
            if (current == MarketPosition.Flat) return true;          // any order opens new exposure
            if (current == MarketPosition.Long) return buySide;
            // Reached for any held position that is not Long. A BuyToCover counts as buy side, so
            // it is refused only while long.
            return !buySide;                                          // short: only a sell adds to it
        }

        private static bool IsLiveOrder(OrderState state)
        {
            return state == OrderState.Accepted || state == OrderState.Working
                || state == OrderState.PartFilled || state == OrderState.Submitted
                || state == OrderState.Initialized || state == OrderState.TriggerPending
                || state == OrderState.ChangePending || state == OrderState.ChangeSubmitted;
        }

        private static string OrderKey(Order order)
        {
            try { if (!string.IsNullOrEmpty(order.OrderId)) return order.OrderId; } catch { }
            // Fallback key when there is no OrderId. It matches across updates only for the same
            // Order instance.
            return order.GetHashCode().ToString(CultureInfo.InvariantCulture);
        }

        private void Notify(string accountName, AccountLock lck)
        {
            // OrderUpdate fires for every state of every order, so without this a locked account
            // would pop a dialog per cancelled order.
            lock (riskLock)
            {
                DateTime last;
                // At most one dialog per account every 5 seconds. A second cancel 3 s after the
                // first is logged but shows nothing.
                if (lastNotice.TryGetValue(accountName, out last) && (DateTime.Now - last).TotalSeconds < 5) return;
                lastNotice[accountName] = DateTime.Now;
            }
            RiskAlertWindow.Show(
                "Order cancelled - " + accountName + " is locked",
                lck.Detail,
                string.Format(CultureInfo.CurrentCulture, "No new trades on this account until {0:HH:mm} on {0:ddd d MMM}. Closing orders still go through.", lck.ExpiresAt),
                true,
                Settings.AlertSoundPath);
        }

        // ------------------------------------------------------------------ money in hand

        private static Account FindAccount(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                lock (Account.All)
                    foreach (Account a in Account.All)
                        if (a != null && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) return a;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Open P&amp;L on an account. Uses the account's own AccountItem so it matches what the platform
        /// shows; when that reports zero, the open positions are priced at the last traded price (or the
        /// mid) instead. Sign convention is NT8's: profit positive, loss negative.
        /// </summary>
        public static double Unrealized(Account account)
        {
            try
            {
                double v = account.Get(AccountItem.UnrealizedProfitLoss, account.Denomination);
                // A value within 1e-7 of zero counts as "no figure" and falls through to pricing
                // the positions. A truly flat account also ends up returning 0 below.
                if (Math.Abs(v) > 1e-7) return v;
            }
            catch { }

            double unrealized = 0;
            bool any = false;
            List<Position> positions = new List<Position>();
            // If the positions cannot be copied, the open P&L is reported as 0.
            try { lock (account.Positions) positions.AddRange(account.Positions); }
            catch { return 0; }

            foreach (Position p in positions)
            {
                if (p == null || p.Instrument == null || p.MarketPosition == MarketPosition.Flat) continue;
                double last = LastPrice(p.Instrument);
                // A position with no usable price is left out of the sum rather than valued at 0.
                if (last <= 0) continue;
                try
                {
                    unrealized += p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, last);
                    any = true;
                }
                catch { }
            }
            // When no position could be priced, this returns 0 rather than a partial figure.
            return any ? unrealized : 0;
        }

        private static double LastPrice(Instrument instrument)
        {
            try
            {
                MarketData md = instrument.MarketData;
                if (md == null) return 0;
                // Last trade first, otherwise the bid/ask midpoint. Example: bid 100.00 and ask
                // 100.50 give 100.25. With neither available, 0 is returned and the caller skips
                // the position.
                if (md.Last != null && md.Last.Price > 0) return md.Last.Price;
                if (md.Bid != null && md.Ask != null && md.Bid.Price > 0 && md.Ask.Price > 0)
                    return (md.Bid.Price + md.Ask.Price) / 2.0;
            }
            catch { }
            return 0;
        }
    }
}
