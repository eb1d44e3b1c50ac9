/*
 * Drives fills and last-price ticks through Sim accounts on a started journal and checks two
 * things it measures: the move after a trade's exit, and the adverse and favourable excursions
 * from ticks recorded between entry and exit. Both are filled in off the test thread, so each test
 * polls with WaitFor before asserting. Trades are read back in exit-time order.
 */
using System;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.TradeJournal;
using Xunit;

// Job 5, after the exit delay, and job 6, MAE/MFE from the tick history.
public class AfterExitTests
{
    [Fact]
    public void PricesAfterTheExitGiveThePostExitMoveAndASimTradeGetsTheLiveOnlyNote()
    {
        // A 5-second exit delay. The post-exit figures are expected from the ticks raised after
        // the exits.
        using (var host = new JournalHost(s => s.DefaultDelaySeconds = 5))
        {
            var es = new Instrument("ES 12-26", 0.25, 50);
            var nq = new Instrument("NQ 12-26", 0.25, 20);
            Account sim = host.Watched("After1");

            sim.ApplyFill(es, OrderAction.Buy, 1, 6000.00, 0, DateTime.Now);
            sim.ApplyFill(es, OrderAction.Sell, 1, 6002.00, 0, DateTime.Now);
            sim.ApplyFill(nq, OrderAction.Sell, 1, 21000.00, 0, DateTime.Now);
            sim.ApplyFill(nq, OrderAction.Buy, 1, 20990.00, 0, DateTime.Now);
            // Ticks come after both exits. The long exited at 6002 and the later 6003 is one
            // point, 4 ticks of 0.25. The short exited at 20990 and the later 20987.50 is 2.5
            // points, 10 ticks.
            es.MarketData.RaiseLast(6003.00, DateTime.Now);
            es.MarketData.RaiseLast(6001.00, DateTime.Now);
            nq.MarketData.RaiseLast(20991.00, DateTime.Now);
            nq.MarketData.RaiseLast(20987.50, DateTime.Now);

            TradeRecord longTrade = host.Trades("After1").Single(t => t.IsLong);
            TradeRecord shortTrade = host.Trades("After1").Single(t => !t.IsLong);
            JournalHost.WaitFor(() => longTrade.PostExitTicks.HasValue && shortTrade.PostExitTicks.HasValue);

            Assert.Equal(4.0, longTrade.PostExitTicks.Value, 6);
            Assert.Equal(10.0, shortTrade.PostExitTicks.Value, 6);
            // 12 ticks is the 3 points from the 6000 entry to the 6003 tick.
            Assert.Equal(12.0, longTrade.MppTicks.Value, 6);
            JournalHost.WaitFor(() => longTrade.ScreenshotNote.Length > 0);
            // A Sim account gets this note in place of a screenshot.
            Assert.StartsWith("No screenshot - screenshots are set to live accounts only.", longTrade.ScreenshotNote);
            Assert.False(longTrade.HasScreenshot);
        }
    }

    [Fact]
    public void MaeAndMfeComeFromTheTicksBetweenEntryAndExit()
    {
        using (var host = new JournalHost())
        {
            var es = new Instrument("ES 03-27", 0.25, 50);
            var cl = new Instrument("CL 02-27", 0.01, 1000);
            Account sim = host.Watched("Excursion1");
            // Every fill and tick carries an explicit time around t, so only those times decide
            // which ticks fall between a trade's entry and exit.
            DateTime t = DateTime.Now.AddSeconds(-50);

            // This 5990 tick precedes the entry, so it must not count. If it did, MAE would be 40
            // ticks.
            es.MarketData.RaiseLast(5990.00, t.AddSeconds(-1));
            sim.ApplyFill(es, OrderAction.Buy, 2, 6000.00, 0, t);
            es.MarketData.RaiseLast(5998.00, t.AddSeconds(1));
            es.MarketData.RaiseLast(6005.00, t.AddSeconds(2));
            sim.ApplyFill(es, OrderAction.Sell, 2, 6004.00, 0, t.AddSeconds(3));
            es.MarketData.RaiseLast(6010.00, t.AddSeconds(4));

            // The short opens at t+5, after the 6010 tick at t+4. That tick would otherwise give
            // 24 ticks of MAE.
            sim.ApplyFill(es, OrderAction.Sell, 1, 6004.00, 0, t.AddSeconds(5));
            es.MarketData.RaiseLast(6006.00, t.AddSeconds(6));
            es.MarketData.RaiseLast(6001.50, t.AddSeconds(7));
            sim.ApplyFill(es, OrderAction.Buy, 1, 6002.00, 0, t.AddSeconds(8));

            // Ticks before its entry and after its exit only.
            cl.MarketData.RaiseLast(70.00, t.AddSeconds(9));
            sim.ApplyFill(cl, OrderAction.Buy, 1, 70.10, 0, t.AddSeconds(10));
            sim.ApplyFill(cl, OrderAction.Sell, 1, 70.20, 0, t.AddSeconds(11));
            cl.MarketData.RaiseLast(71.00, t.AddSeconds(12));

            var trades = host.Trades("Excursion1");
            // Waits until every trade has either an MAE or a note saying why it stays blank.
            JournalHost.WaitFor(() => trades.All(r => r.MaeTicks.HasValue || !string.IsNullOrEmpty(r.ExcursionNote)));

            // The 2-lot long from 6000 saw 5998 and 6005 inside its window. That is 2 points down,
            // 8 ticks, and 5 points up, 20 ticks; the quantity does not scale them.
            Assert.Equal(8.0, trades[0].MaeTicks.Value, 6);
            Assert.Equal(20.0, trades[0].MfeTicks.Value, 6);
            // The short from 6004: 6006 is 2 points against, 8 ticks, and 6001.50 is 2.5 points
            // for, 10 ticks.
            Assert.Equal(8.0, trades[1].MaeTicks.Value, 6);
            Assert.Equal(10.0, trades[1].MfeTicks.Value, 6);
            // With no tick inside the window both figures stay null, and the same note is appended
            // to the MAE tooltip.
            Assert.Null(trades[2].MaeTicks);
            Assert.Null(trades[2].MfeTicks);
            Assert.Equal("No ticks in NinjaTrader's tick history between entry and exit.", trades[2].ExcursionNote);
            Assert.EndsWith("Blank for this trade: " + trades[2].ExcursionNote, trades[2].MaeTip);
        }
    }

    [Fact]
    public void NothingIsMeasuredWhenExcursionsAreOff()
    {
        using (var host = new JournalHost(s => s.MeasureExcursions = false))
        {
            var es = new Instrument("ES 06-27", 0.25, 50);
            Account sim = host.Watched("Excursion2");
            DateTime t = DateTime.Now.AddSeconds(-10);
            sim.ApplyFill(es, OrderAction.Buy, 1, 6000.00, 0, t);
            es.MarketData.RaiseLast(6003.00, t.AddSeconds(1));
            sim.ApplyFill(es, OrderAction.Sell, 1, 6002.00, 0, t.AddSeconds(2));

            TradeRecord trade = Assert.Single(host.Trades("Excursion2"));
            // Enqueuing the trade by hand, through both the single and the missing-trades path,
            // must still leave it unmeasured and without a note.
            host.Core.Excursions.Enqueue(trade);
            host.Core.Excursions.EnqueueMissing(new[] { trade });

            Assert.Null(trade.MaeTicks);
            Assert.Null(trade.ExcursionNote);
        }
    }
}
