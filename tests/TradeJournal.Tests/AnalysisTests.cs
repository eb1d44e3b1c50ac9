/*
 * Checks AnalysisReport.Compute and JournalStats.Compute on hand-built TradeRecords, with no
 * journal running, so every expected figure can be traced from the inputs. The Trade helper fixes
 * a contract with tick 0.25, point value 50 and entry price 100, and sets net P&L equal to gross.
 * Tests then add stops, excursions and commission only where they matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.TradeJournal;
using Xunit;

// Job 9, the analysis over the shown trades, and job 8's summary tiles.
public class AnalysisTests
{
    // Monday 7 December 2026.
    private static readonly DateTime Monday = new DateTime(2026, 12, 7);

    /// <summary>
    /// PnlTicks divides by 12.5, the dollar value of one tick: 0.25 times 50.
    /// </summary>
    private static TradeRecord Trade(string instrument, DateTime entry, double minutes, double pnl, bool isLong = true)
    {
        return new TradeRecord
        {
            Instrument = instrument, Direction = isLong ? "Long" : "Short", Quantity = 1,
            EntryTime = entry, ExitTime = entry.AddMinutes(minutes),
            EntryPrice = 100, TickSize = 0.25, PointValue = 50, GrossPnl = pnl, Pnl = pnl, PnlTicks = pnl / 12.5,
        };
    }

    [Fact]
    public void TheReportGroupsTheTradesInOrderAndTracesEquityToItsDeepestDrawdown()
    {
        var report = AnalysisReport.Compute(new[]
        {
            Trade("ES 12-26", Monday.AddHours(9), 5, 100),
            Trade("NQ 12-26", Monday.AddDays(2).AddHours(10), 5, -300),
            Trade("ES 12-26", Monday.AddDays(2).AddHours(14), 5, 50),
            Trade("CL 01-27", Monday.AddDays(-1).AddHours(23), 5, -20),
        });

        Assert.Equal(4, report.Trades);
        Assert.Equal(-170, report.NetPnl, 6);
        // The expected instrument order matches net P&L falling: ES 150, CL -20, NQ -300. Weekdays
        // run in calendar order from Sunday, which is Monday minus one day.
        Assert.Equal(new[] { "ES 12-26", "CL 01-27", "NQ 12-26" }, report.ByInstrument.Select(b => b.Label));
        Assert.Equal(new[] { "09:00", "10:00", "14:00", "23:00" }, report.ByHour.Select(b => b.Label));
        Assert.Equal(new[] { "Sunday", "Monday", "Wednesday" }, report.ByWeekday.Select(b => b.Label));
        // ES expectancy is its net of 150 over 2 trades.
        Assert.Equal(75, report.ByInstrument[0].Expectancy, 6);

        // Equity follows the trades in time, not input order: CL -20, ES +100 to 80, NQ -300 to
        // -220, ES +50 to -170.
        Assert.Equal(new[] { -20.0, 80, -220, -170 }, report.Equity.Select(p => p.Cumulative));
        // The deepest drawdown runs from the 80 peak at equity index 1 to the -220 trough at index
        // 2, 300 deep.
        Assert.Equal(300, report.MaxDrawdown, 6);
        Assert.Equal(1, report.DrawdownFrom);
        Assert.Equal(2, report.DrawdownTo);
    }

    [Fact]
    public void TheLadderCountsHitsAndCarriesAnAmbiguousTradeBothWays()
    {
        // Risk 1 point = 4 ticks = $50 a contract.
        TradeRecord clean = Trade("ES 12-26", Monday.AddHours(9), 5, 50);
        // At 1.5R the target is 6 ticks: $75 gross, or $71 after the $4 commission. This trade
        // reached 8 ticks and its worst was 2, short of the 4-tick stop, so it is a clean hit.
        clean.InitialStop = 99; clean.MaeTicks = 2; clean.MfeTicks = 8; clean.Commission = 4; clean.Pnl = 46;
        TradeRecord both = Trade("ES 12-26", Monday.AddHours(10), 5, -50);
        // This trade reached both the target and the 4-tick stop, so the excursions cannot tell
        // which came first. It counts as a hit and as ambiguous.
        both.InitialStop = 99; both.MaeTicks = 4; both.MfeTicks = 8; both.Commission = 4; both.Pnl = -54;
        // With no stop and no excursions this trade is left off the ladder, so LadderTrades is 2.
        TradeRecord unjudged = Trade("ES 12-26", Monday.AddHours(11), 5, 25);

        var report = AnalysisReport.Compute(new[] { clean, both, unjudged });

        Assert.Equal(2, report.LadderTrades);
        LadderRung oneAndAHalf = report.Ladder.Single(r => r.TargetR == 1.5);
        Assert.Equal(2, oneAndAHalf.Hits);
        Assert.Equal(1, oneAndAHalf.Ambiguous);
        // The best case takes both trades at the target. The worst case keeps the clean $71 and
        // gives the ambiguous trade its actual -54. Actual is 46 - 54.
        Assert.Equal(71 + 71, oneAndAHalf.BestCase, 6);
        Assert.Equal(71 - 54, oneAndAHalf.WorstCase, 6);
        Assert.Equal(-8, oneAndAHalf.Actual, 6);
        Assert.False(oneAndAHalf.Reliable);

        LadderRung three = report.Ladder.Single(r => r.TargetR == 3.0);
        Assert.Equal(0, three.Hits);
        // At 3R the target is 12 ticks, beyond either trade's 8-tick MFE, so the best case is just
        // the actual net.
        Assert.Equal(46 - 54, three.BestCase, 6);
    }

    [Fact]
    public void FindingsNameWhereTheMoneyLeaksLargestFirst()
    {
        var trades = new List<TradeRecord>();
        for (int i = 0; i < 5; i++)
        {
            // Five 1-minute ES winners of 40 against five 10-minute NQ short losers of 60.
            trades.Add(Trade("ES 12-26", Monday.AddDays(i).AddHours(9), 1, 40));
            trades.Add(Trade("NQ 12-26", Monday.AddDays(i).AddHours(9).AddMinutes(30), 10, -60, isLong: false));
        }

        var report = AnalysisReport.Compute(trades);

        Assert.Equal(new[] { "Your worst instrument: NQ 12-26", "You hold losers far longer than winners", "Short trades are where your losses are" },
            report.Findings.Select(f => f.Headline));
        // Every finding puts the same 300 at stake: the five NQ losses of 60.
        Assert.All(report.Findings, f => Assert.Equal(300, f.DollarsAtStake, 6));
        Assert.Equal("Losers average 10 minutes against 1 for winners, over 5 losses and 5 wins.", report.Findings[1].Detail);
    }

    [Fact]
    public void JournalStatsSumUpTheShownTrades()
    {
        TradeRecord risked = Trade("ES 12-26", Monday.AddHours(9), 2, 100);
        risked.InitialStop = 99;
        // Net is 100 - 50 + 30 = 80 and profit factor is 130 / 50 = 2.6. Equity of 100, 50 and 80
        // gives a 50 drawdown. Holds of 2, 4 and 6 minutes average 4.
        var stats = JournalStats.Compute(new[] { risked, Trade("ES 12-26", Monday.AddHours(10), 4, -50), Trade("ES 12-26", Monday.AddHours(11), 6, 30) });

        Assert.Equal(80, stats.NetPnl, 6);
        Assert.Equal(200.0 / 3, stats.WinRate, 6);
        Assert.Equal(2.6, stats.ProfitFactor, 6);
        Assert.Equal(65, stats.AvgWin, 6);
        Assert.Equal(-50, stats.AvgLoss, 6);
        Assert.Equal(50, stats.MaxDrawdown, 6);
        Assert.Equal(TimeSpan.FromMinutes(4), stats.AvgHold);
        // Only the trade with a stop has an R. A 1-point risk is $50, so its 100 is 2R.
        Assert.Equal(2.0, stats.AvgR.Value, 6);

        // Text forms for a profit factor with no losses and for a net P&L over no trades.
        Assert.Equal("no losers", JournalStats.Compute(new[] { risked }).ProfitFactorText);
        Assert.Equal("-", JournalStats.Compute(new TradeRecord[0]).NetPnlText);
    }
}
