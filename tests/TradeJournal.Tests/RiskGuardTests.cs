/*
 * Tests RiskGuard's pure rules: Evaluate's order of daily profit, daily loss, give-back and
 * loss-streak checks, WouldIncreaseExposure, and SessionStart's reset time. Then it tests the lock
 * path through a JournalHost. Start loads locks saved with JournalStore.SaveLocks that have not
 * yet expired. On a locked account, orders that add exposure are cancelled while closing orders
 * pass, and Unlock lifts the lock and drops it from the saved list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.TradeJournal;
using Xunit;

// Job 7: the risk guard's rules, and a lock that holds across a restart until it is lifted.
public class RiskGuardTests
{
    [Fact]
    public void EvaluateAppliesEachRuleInItsOrder()
    {
        var s = new JournalSettings
        {
            DailyProfitTargetEnabled = true, DailyProfitTarget = 500,
            DailyLossLimitEnabled = true, DailyLossLimit = 300,
            GiveBackEnabled = true, GiveBackMinRealized = 100, GiveBackPercent = 50,
            LossStreakLockEnabled = true, LossStreakLockCount = 3,
        };

        // Profit first, even on a losing streak.
        Assert.Equal(RiskReason.DailyProfit, RiskGuard.Evaluate(s, new SessionTally { Realized = 450, ConsecutiveLosses = 3 }, 60, "A").Reason);
        // Realized −250 with −50 reaches the 300 loss limit. Loss is checked before give-back and
        // the streak.
        Assert.Equal(RiskReason.DailyLoss, RiskGuard.Evaluate(s, new SessionTally { Realized = -250, ConsecutiveLosses = 3 }, -50, "A").Reason);
        // From 200 realized, −101 gives back more than 50% of 200 = 100, so GiveBack applies.
        Assert.Equal(RiskReason.GiveBack, RiskGuard.Evaluate(s, new SessionTally { Realized = 200, ConsecutiveLosses = 3 }, -101, "A").Reason);
        // −100 is exactly half, not more, so give-back stays quiet and the streak of 3 locks
        // instead.
        Assert.Equal(RiskReason.ConsecutiveLosses, RiskGuard.Evaluate(s, new SessionTally { Realized = 200, ConsecutiveLosses = 3 }, -100, "A").Reason);
        // A streak of 2 is under the count of 3 and no other rule fires, so Evaluate returns null.
        Assert.Null(RiskGuard.Evaluate(s, new SessionTally { Realized = 200, ConsecutiveLosses = 2 }, -100, "A"));
        // Default settings have every rule off, so even a deep loss and a four-loss streak give
        // null.
        Assert.Null(RiskGuard.Evaluate(new JournalSettings(), new SessionTally { Realized = -10000, ConsecutiveLosses = 4 }, 0, "A"));
    }

    [Fact]
    public void OnlyOrdersThatAddExposureCountAsNewRisk()
    {
        // From flat, any order opens exposure. In a position, an order on the same side adds and
        // one on the other side reduces.
        Assert.True(RiskGuard.WouldIncreaseExposure(MarketPosition.Flat, OrderAction.Sell));
        Assert.True(RiskGuard.WouldIncreaseExposure(MarketPosition.Long, OrderAction.Buy));
        Assert.False(RiskGuard.WouldIncreaseExposure(MarketPosition.Long, OrderAction.Sell));
        Assert.True(RiskGuard.WouldIncreaseExposure(MarketPosition.Short, OrderAction.SellShort));
        Assert.False(RiskGuard.WouldIncreaseExposure(MarketPosition.Short, OrderAction.BuyToCover));
    }

    [Fact]
    public void TheSessionStartsAtTheResetTimeNotAtMidnight()
    {
        // 02:30 is before the 17:00 reset, so the session began at 17:00 the day before.
        Assert.Equal(new DateTime(2026, 12, 9, 17, 0, 0), RiskGuard.SessionStart(new DateTime(2026, 12, 10, 2, 30, 0), 17, 0));
        // At exactly 17:00 the new session starts that instant.
        Assert.Equal(new DateTime(2026, 12, 10, 17, 0, 0), RiskGuard.SessionStart(new DateTime(2026, 12, 10, 17, 0, 0), 17, 0));
    }

    [Fact]
    public void ALockSurvivesARestartCancelsNewExposureLetsClosingOrdersThroughAndUnlockLiftsIt()
    {
        // start: false lets the locks be saved before Start reads them.
        using (var host = new JournalHost(s => { s.RiskEnabled = true; s.RiskAccounts = RiskAccountScope.All; }, start: false))
        {
            JournalStore.SaveLocks(new List<AccountLock>
            {
                new AccountLock { AccountName = "Risk1", Reason = RiskReason.DailyLoss, Detail = "Daily loss limit hit", LockedAt = DateTime.Now, ExpiresAt = DateTime.Now.AddHours(12) },
                new AccountLock { AccountName = "Risk2", Reason = RiskReason.DailyLoss, Detail = "Yesterday", LockedAt = DateTime.Now.AddDays(-1), ExpiresAt = DateTime.Now.AddMinutes(-1) },
            });
            host.Core.Start();
            Assert.True(host.Core.Risk.IsLocked("Risk1"));
            // Risk2's lock expired a minute ago, so Start does not restore it.
            Assert.False(host.Core.Risk.IsLocked("Risk2"));

            var es = new Instrument("ES 12-26", 0.25, 50);
            Account sim = host.Watched("Risk1");
            sim.ApplyFill(es, OrderAction.Buy, 1, 6000.00, 0, DateTime.Now);

            // The account is long 1, so a buy adds exposure and a sell closes it.
            Order adding = new Order { Instrument = es, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 1, Time = DateTime.Now };
            Order closing = new Order { Instrument = es, OrderAction = OrderAction.Sell, OrderType = OrderType.Limit, Quantity = 1, Time = DateTime.Now };
            sim.RaiseOrderUpdate(adding, OrderState.Submitted);
            sim.RaiseOrderUpdate(closing, OrderState.Submitted);
            // The adding order is cancelled, and the closing order keeps its Submitted state.
            Assert.Equal(OrderState.Cancelled, adding.OrderState);
            Assert.Equal(OrderState.Submitted, closing.OrderState);

            Assert.True(host.Core.Risk.Unlock("Risk1"));
            // Unlock also removes the lock from the saved list, so it does not come back on the
            // next start.
            Assert.DoesNotContain(JournalStore.LoadLocks(), l => l.AccountName == "Risk1");
            Order after = new Order { Instrument = es, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 1, Time = DateTime.Now };
            sim.RaiseOrderUpdate(after, OrderState.Submitted);
            Assert.Equal(OrderState.Submitted, after.OrderState);
        }
    }
}
