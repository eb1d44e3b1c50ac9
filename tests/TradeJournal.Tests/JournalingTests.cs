/*
 * Drives simulated accounts through JournalHost and checks the TradeRecords the journal builds
 * from their fills. A position's opening fill starts a trade, and the fill that takes it back to
 * flat closes it. A fill that crosses through flat closes one trade and opens the next. Each test
 * owns a JournalHost in a using block, and Restart stops and starts the journal so a test can
 * check what was saved and read back. Accepted stop orders set a trade's initial stop, and Core's
 * Remove and record events are checked against the saved list.
 */
using System;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.TradeJournal;
using Xunit;

// Job 2: fills on watched accounts become round-trip trades, saved as they happen.
public class JournalingTests
{
    [Fact]
    public void ABuyAndASellOnAWatchedAccountBecomeOneTradeWithItsPnl()
    {
        using (var host = new JournalHost())
        {
            var es = new Instrument("ES 12-26", 0.25, 50);
            Account sim = host.Watched("Sim101");

            sim.ApplyFill(es, OrderAction.Buy, 1, 6000.00, 2.10, DateTime.Now);
            sim.ApplyFill(es, OrderAction.Sell, 1, 6002.50, 2.10, DateTime.Now);

            TradeRecord trade = Assert.Single(host.Trades("Sim101"));
            Assert.Equal("Long", trade.Direction);
            Assert.Equal(1, trade.Quantity);
            // Gross is 2.50 points times the point value of 50, which is 125.00. Net takes off
            // both 2.10 commissions: 125.00 − 4.20 = 120.80.
            Assert.Equal(125.00, trade.GrossPnl, 6);
            Assert.Equal(120.80, trade.Pnl, 6);
        }
    }

    [Fact]
    public void ScalingInAndOutThenReversingGivesTwoTradesWithTheirAveragesAndFills()
    {
        using (var host = new JournalHost())
        {
            var nq = new Instrument("NQ 12-26", 0.25, 20);
            Account sim = host.Watched("Scale1");
            DateTime t = DateTime.Now.AddSeconds(-30);

            sim.ApplyFill(nq, OrderAction.Buy, 1, 100.00, 1.0, t);
            sim.ApplyFill(nq, OrderAction.Buy, 1, 102.00, 1.0, t.AddSeconds(1));
            sim.ApplyFill(nq, OrderAction.Sell, 1, 103.00, 1.0, t.AddSeconds(2));
            // Closes the last contract and opens a short of two; the commission is split by quantity.
            sim.ApplyFill(nq, OrderAction.Sell, 3, 104.00, 3.0, t.AddSeconds(3));
            sim.ApplyFill(nq, OrderAction.Buy, 2, 100.00, 2.0, t.AddSeconds(4));

            var trades = host.Trades("Scale1");
            Assert.Equal(2, trades.Count);

            TradeRecord scaled = trades[0];
            Assert.Equal("Long", scaled.Direction);
            Assert.Equal(2, scaled.Quantity);
            // Entry averages the two buys, (100 + 102) / 2 = 101. Exit averages 103 with the 104
            // of the reversing fill's one closing contract, giving 103.50.
            Assert.Equal(101.00, scaled.EntryPrice, 6);
            Assert.Equal(103.50, scaled.ExitPrice, 6);
            // 2.50 points times 2 contracts times the point value of 20 gives 100.00. Commission
            // is 1 + 1 + 1 from the first three fills plus one third of the reversing fill's 3.0,
            // so 4.00, leaving a net of 96.00.
            Assert.Equal(100.00, scaled.GrossPnl, 6);
            Assert.Equal(4.00, scaled.Commission, 6);
            Assert.Equal(96.00, scaled.Pnl, 6);
            // PnlTicks is the per-contract gain over the 0.25 tick: 2.50 / 0.25 = 10.
            Assert.Equal(10.0, scaled.PnlTicks, 6);
            // The reversing fill is listed in both trades. Here it ends at 0, and in the short
            // trade it is the opening fill at −2.
            Assert.Equal(new[] { 1, 2, 1, 0 }, scaled.Fills.Select(f => f.PositionAfter));
            Assert.Equal(new[] { true, true, false, false }, scaled.Fills.Select(f => f.IsBuy));

            TradeRecord reversed = trades[1];
            Assert.Equal("Short", reversed.Direction);
            Assert.Equal(2, reversed.Quantity);
            Assert.Equal(104.00, reversed.EntryPrice, 6);
            // Short 2 from 104 and covered at 100 is 4 points times 2 times 20, which is 160.00.
            // Less the reversing fill's remaining 2.0 and the cover's 2.0, that gives 156.00.
            Assert.Equal(160.00, reversed.GrossPnl, 6);
            Assert.Equal(156.00, reversed.Pnl, 6);
            Assert.Equal(new[] { -2, 0 }, reversed.Fills.Select(f => f.PositionAfter));
        }
    }

    [Fact]
    public void ARepeatedExecutionAndAClosingFillWithNoOpenPositionAreIgnored()
    {
        using (var host = new JournalHost())
        {
            var cl = new Instrument("CL 01-27", 0.01, 1000);
            // The account is built directly rather than through Watched, so a fill can land before
            // the journal watches it.
            var sim = new Account("Repeat1", Provider.Simulator);
            // Bought before the journal watched the account: the sale closes a position it never saw opened.
            sim.ApplyFill(cl, OrderAction.Buy, 1, 70.00, 0, DateTime.Now);
            host.Watch(sim);
            sim.ApplyFill(cl, OrderAction.Sell, 1, 70.50, 0, DateTime.Now);
            // No open position was known for the sale, so it is dropped rather than opening a
            // short.
            Assert.Empty(host.Trades("Repeat1"));

            Execution entry = sim.ApplyFill(cl, OrderAction.Buy, 1, 71.00, 0, DateTime.Now);
            // Each execution is raised once more after ApplyFill, and the entry is raised again
            // after the exit. The single trade of quantity 1 shows that an execution already seen
            // adds no fill.
            sim.RaiseExecutionUpdate(entry);
            Execution exit = sim.ApplyFill(cl, OrderAction.Sell, 1, 71.20, 0, DateTime.Now);
            sim.RaiseExecutionUpdate(exit);
            sim.RaiseExecutionUpdate(entry);

            TradeRecord trade = Assert.Single(host.Trades("Repeat1"));
            Assert.Equal(1, trade.Quantity);
            // 0.20 points times the point value of 1000, with no commission, is 200.00.
            Assert.Equal(200.00, trade.Pnl, 6);
        }
    }

    [Fact]
    public void TheFirstProtectiveStopBecomesTheInitialStopAndAProfitSideOrderDoesNot()
    {
        using (var host = new JournalHost())
        {
            var es = new Instrument("ES 03-27", 0.25, 50);
            Account sim = host.Watched("Stops1");
            sim.ApplyFill(es, OrderAction.Buy, 1, 6000.00, 0, DateTime.Now);

            // A sell stop at 6010 is above the 6000 long entry, on the profit side, so it is not
            // taken as the protective stop.
            sim.RaiseOrderUpdate(StopOrder(es, OrderAction.Sell, 6010.00), OrderState.Accepted);
            sim.RaiseOrderUpdate(StopOrder(es, OrderAction.Sell, 5996.00), OrderState.Accepted);
            // A later stop, here tightened to 5998, does not replace the first protective one.
            sim.RaiseOrderUpdate(StopOrder(es, OrderAction.Sell, 5998.00), OrderState.Accepted);
            sim.ApplyFill(es, OrderAction.Sell, 1, 6004.00, 0, DateTime.Now);

            TradeRecord trade = Assert.Single(host.Trades("Stops1"));
            Assert.Equal(5996.00, trade.InitialStop);
            // R is the gain over the initial risk: (6004 − 6000) / (6000 − 5996) = 4 / 4 = 1.0.
            Assert.Equal(1.0, trade.RMultiple.Value, 6);
        }
    }

    [Fact]
    public void AnOpenPositionIsCheckpointedRestoredOnTheNextStartAndCompletes()
    {
        using (var host = new JournalHost())
        {
            var es = new Instrument("ES 06-27", 0.25, 50);
            Account sim = host.Watched("Restart1");
            sim.ApplyFill(es, OrderAction.Buy, 2, 6000.00, 0, DateTime.Now);
            sim.RaiseOrderUpdate(StopOrder(es, OrderAction.Sell, 5990.00), OrderState.Accepted);

            // The journal restarts while still long 2 with the stop accepted. The entry price and
            // initial stop asserted below must come back from what was saved.
            host.Restart();
            host.Watch(sim);
            sim.ApplyFill(es, OrderAction.Sell, 2, 6001.00, 0, DateTime.Now);

            TradeRecord trade = Assert.Single(host.Trades("Restart1"));
            Assert.Equal(6000.00, trade.EntryPrice, 6);
            Assert.Equal(5990.00, trade.InitialStop);
            // 1 point times 2 contracts times 50 is 100.00.
            Assert.Equal(100.00, trade.Pnl, 6);

            // The closed trade survives the next stop and start, read back from trades.xml.
            host.Restart();
            Assert.True(File.Exists(JournalStore.TradesFile));
            TradeRecord reloaded = Assert.Single(host.Trades("Restart1"));
            Assert.Equal(trade.Id, reloaded.Id);
            Assert.Equal(5990.00, reloaded.InitialStop);
            // FillCount still counts the entry and the exit after the trade is read back.
            Assert.Equal(2, reloaded.FillCount);
        }
    }

    // Job 8: the window's delete goes through Remove; the record events keep every window in step.
    [Fact]
    public void RemoveTakesATradeOutForGoodAndTheRecordEventsFire()
    {
        using (var host = new JournalHost())
        {
            TradeRecord added = null;
            TradeRecord removed = null;
            Action<TradeRecord> onAdded = r => added = r;
            Action<TradeRecord> onRemoved = r => removed = r;
            host.Core.RecordAdded += onAdded;
            host.Core.RecordRemoved += onRemoved;
            // The try/finally detaches both handlers even when an assertion throws.
            try
            {
                var es = new Instrument("ES 09-27", 0.25, 50);
                Account sim = host.Watched("Remove1");
                sim.ApplyFill(es, OrderAction.Sell, 1, 6000.00, 0, DateTime.Now);
                // A short from 6000 covered at 6001 is a losing trade, and it still fires
                // RecordAdded.
                sim.ApplyFill(es, OrderAction.Buy, 1, 6001.00, 0, DateTime.Now);

                TradeRecord trade = Assert.Single(host.Trades("Remove1"));
                Assert.Same(trade, added);

                host.Core.Remove(trade);
                Assert.Same(trade, removed);
                // Restarting after Remove shows the trade is gone from what is saved, not only
                // from memory.
                host.Restart();
                Assert.Empty(host.Trades("Remove1"));
            }
            finally
            {
                host.Core.RecordAdded -= onAdded;
                host.Core.RecordRemoved -= onRemoved;
            }
        }
    }

    /// <summary>
    /// Builds a one-contract stop-market order. Tests vary only its side and stop price.
    /// </summary>
    internal static Order StopOrder(Instrument instrument, OrderAction action, double stopPrice)
    {
        return new Order { Instrument = instrument, Name = "Stop loss", OrderAction = action, OrderType = OrderType.StopMarket, Quantity = 1, StopPrice = stopPrice, Time = DateTime.Now };
    }
}
