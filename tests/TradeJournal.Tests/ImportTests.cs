/*
 * Covers the two ways trades are rebuilt from executions the journal did not see live.
 * ImportAllAccounts runs over the connected accounts, and ImportHistory over chosen accounts and a
 * date range. Fills are placed on accounts before the journal watches them, or on accounts it
 * never watches. Accepted stop orders let a rebuilt trade take an initial stop. Tests check
 * counts, skips and duplicates, and that live fills and a concurrent import stay out of a replay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.TradeJournal;
using Xunit;

// Job 3, import from NT, and job 4, load history from NinjaTrader's trade database.
public class ImportTests
{
    [Fact]
    public void ImportAllAccountsRebuildsTradesOnceAndSeedsAnOpenPosition()
    {
        using (var host = new JournalHost())
        {
            var es = new Instrument("ES 12-26", 0.25, 50);
            var sim = new Account("Import1", Provider.Simulator);
            DateTime t = DateTime.Now.AddMinutes(-10);
            sim.ApplyFill(es, OrderAction.Buy, 1, 6000.00, 0, t);
            // This round trip is 1 point on ES, $50.
            sim.ApplyFill(es, OrderAction.Sell, 1, 6001.00, 0, t.AddMinutes(1));
            // A position held from an earlier session: the account no longer lists its execution.
            sim.ApplyFill(es, OrderAction.Buy, 2, 5990.00, 0, t.AddMinutes(2));
            // Removing the third execution leaves a 2-lot long with no execution behind it.
            lock (sim.Executions) sim.Executions.RemoveAt(2);
            host.Watch(sim);

            // The first import rebuilds the one closed trade; running it again adds nothing.
            Assert.Equal(1, host.Core.ImportAllAccounts());
            Assert.Equal(0, host.Core.ImportAllAccounts());
            Assert.Equal(50.00, Assert.Single(host.Trades("Import1")).Pnl, 6);

            // Closing the 2-lot completes the position the import seeded at 5990, with an
            // approximate entry time.
            sim.ApplyFill(es, OrderAction.Sell, 2, 5991.00, 0, DateTime.Now);
            TradeRecord seeded = host.Trades("Import1").Last();
            Assert.Equal(5990.00, seeded.EntryPrice, 6);
            Assert.Equal(2, seeded.Quantity);
            Assert.StartsWith("[Entry time is approximate", seeded.Journal);
        }
    }

    [Fact]
    public void ImportHistoryRebuildsTradesWithTheStopPlacedAtEntryAndSkipsAPositionOpenBeforeTheRange()
    {
        using (var host = new JournalHost())
        {
            var nq = new Instrument("NQ 12-26", 0.25, 20);
            var history = new Account("History1", Provider.Simulator);
            // Midnight three days back. Given as both start and end, it covers the whole day,
            // since fills at 9:00 and 11:00 are in range.
            DateTime day = DateTime.Today.AddDays(-3);
            // Opened an hour before the range, so the 9:00 sell closes a position whose entry lies
            // outside it, and that trade is skipped.
            history.ApplyFill(nq, OrderAction.Buy, 1, 21000.00, 0, day.AddHours(-1));
            history.ApplyFill(nq, OrderAction.Sell, 1, 21005.00, 0, day.AddHours(9));
            history.ApplyFill(nq, OrderAction.Buy, 2, 21010.00, 0, day.AddHours(10));
            Order stop = JournalingTests.StopOrder(nq, OrderAction.Sell, 21000.00);
            // The stop is accepted two seconds after the 10:00 entry and becomes the trade's
            // initial stop.
            stop.Time = day.AddHours(10).AddSeconds(2);
            history.RaiseOrderUpdate(stop, OrderState.Accepted);
            history.ApplyFill(nq, OrderAction.Sell, 2, 21020.00, 0, day.AddHours(11));

            JournalCore.HistoryImportResult result = host.Core.ImportHistory(new List<Account> { history }, day, day);

            Assert.Empty(result.Errors);
            Assert.Equal(1, result.Trades);
            Assert.Equal(1, result.Skipped);
            Assert.Equal(2, result.Executions);
            TradeRecord trade = Assert.Single(host.Trades("History1"));
            Assert.Equal(21010.00, trade.EntryPrice, 6);
            Assert.Equal(21000.00, trade.InitialStop);
            // (21020 - 21010) × 2 contracts × 20 = 400.
            Assert.Equal(400.00, trade.Pnl, 6);
        }
    }

    [Fact]
    public void AnImportKeepsAnOpenPositionWhoseOpeningFillIsOutsideTheRange()
    {
        using (var host = new JournalHost())
        {
            var es = new Instrument("ES 12-26", 0.25, 50);
            Account sim = host.Watched("Open1");
            // The first lot is bought yesterday, outside today's range; the second lot is bought
            // live today.
            sim.ApplyFill(es, OrderAction.Buy, 1, 6000.00, 0, DateTime.Today.AddDays(-1));
            sim.RaiseOrderUpdate(JournalingTests.StopOrder(es, OrderAction.Sell, 5990.00), OrderState.Accepted);
            sim.ApplyFill(es, OrderAction.Buy, 1, 6002.00, 0, DateTime.Now);

            // The import skips the position, yet live tracking keeps it. The later close gives one
            // 2-lot trade averaged at 6001, with the 5990 stop.
            Assert.Equal(1, host.Core.ImportHistory(new List<Account> { sim }, DateTime.Today, DateTime.Today).Skipped);
            sim.ApplyFill(es, OrderAction.Sell, 2, 6010.00, 0, DateTime.Now);

            TradeRecord trade = Assert.Single(host.Trades("Open1"));
            Assert.Equal(6001.00, trade.EntryPrice, 6);
            Assert.Equal(5990.00, trade.InitialStop);
        }
    }

    [Fact]
    public void ALiveFillOrAnAccountImportDuringAHistoryImportDoesNotJoinItsReplay()
    {
        using (var host = new JournalHost())
        {
            var nq = new Instrument("NQ 12-26", 0.25, 20);
            var history = new Account("History3", Provider.Simulator);
            DateTime day = DateTime.Today.AddDays(-2).AddHours(9);
            // Two history round trips, each with a 20990 stop accepted one second after entry.
            for (int i = 0; i < 2; i++)
            {
                history.ApplyFill(nq, OrderAction.Buy, 1, 21000.00, 0, day.AddHours(i));
                Order stop = JournalingTests.StopOrder(nq, OrderAction.Sell, 20990.00);
                stop.Time = day.AddHours(i).AddSeconds(1);
                history.RaiseOrderUpdate(stop, OrderState.Accepted);
                history.ApplyFill(nq, OrderAction.Sell, 1, 21001.00, 0, day.AddHours(i).AddMinutes(5));
            }
            // Other3 is never watched, so only ImportAccount can add its trade.
            var other = new Account("Other3", Provider.Simulator);
            other.ApplyFill(nq, OrderAction.Buy, 1, 21000.00, 0, DateTime.Now);
            other.ApplyFill(nq, OrderAction.Sell, 1, 21002.00, 0, DateTime.Now);
            Account live = host.Watched("Live3");
            Execution entry = live.ApplyFill(nq, OrderAction.Buy, 1, 21000.00, 0, DateTime.Now);

            Thread importer = null;
            // Runs once, on the first History3 record added during the replay.
            Action<TradeRecord> onAdded = r =>
            {
                if (r.Account != "History3" || importer != null) return;
                // A reconnect repeats a live execution, and the import-all button runs, mid-replay.
                live.RaiseExecutionUpdate(entry);
                importer = new Thread(() => host.Core.ImportAccount(other));
                importer.Start();
                // Waits until the importer has finished or is blocked in a wait, so the replay
                // carries on with that import pending or done.
                JournalHost.WaitFor(() => !importer.IsAlive || (importer.ThreadState & ThreadState.WaitSleepJoin) != 0);
            };
            host.Core.RecordAdded += onAdded;
            try
            {
                host.Core.ImportHistory(new List<Account> { history }, day, day.AddHours(2));
                importer.Join();
            }
            finally
            {
                host.Core.RecordAdded -= onAdded;
            }
            live.ApplyFill(nq, OrderAction.Sell, 1, 21004.00, 0, DateTime.Now);

            // Each replayed trade keeps its own stop, so neither the repeated live execution nor
            // the other import reached the replay.
            Assert.Equal(new double?[] { 20990.00, 20990.00 }, host.Trades("History3").Select(t => t.InitialStop));
            // The concurrent import still adds exactly one Other3 trade.
            Assert.Single(host.Trades("Other3"));
            // The repeated entry did not double the live position: the live trade is one contract.
            Assert.Equal(1, Assert.Single(host.Trades("Live3")).Quantity);
        }
    }

    [Fact]
    public void ImportHistoryReportsNoAccountAndAnEndBeforeTheStart()
    {
        using (var host = new JournalHost())
        {
            DateTime day = DateTime.Today;
            // An empty account list and reversed dates each come back as error text.
            Assert.Equal(new[] { "No account selected." },
                host.Core.ImportHistory(new List<Account>(), day, day).Errors);
            Assert.Equal(new[] { "The end date is before the start date." },
                host.Core.ImportHistory(new List<Account> { new Account("History2", Provider.Simulator) }, day, day.AddDays(-1)).Errors);
        }
    }
}
