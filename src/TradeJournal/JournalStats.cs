/*
 * Summarizes a set of closed trade records into performance figures and formats them for display.
 * Compute works on a copied list of the input and fills every numeric property. The Text and Exact
 * properties only format those values. When there are no trades, Compute returns early with every
 * figure left at its default, and the formatted properties show "-" (Text) or null (Exact).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NinjaTrader.TradeJournal
{
    public class JournalStats
    {
        public int Count { get; private set; }
        public int TotalQuantity { get; private set; }
        public double NetPnl { get; private set; }
        public double WinRate { get; private set; }
        public double ProfitFactor { get; private set; }
        public double Expectancy { get; private set; }
        public double MaxDrawdown { get; private set; }
        public double AvgWin { get; private set; }
        public double AvgLoss { get; private set; }
        public TimeSpan AvgHold { get; private set; }
        public double? AvgR { get; private set; }

        public static JournalStats Compute(IEnumerable<TradeRecord> source)
        {
            var s = new JournalStats();
            // A null source is treated as an empty journal, and ToList keeps the queries below
            // from enumerating the input more than once.
            var trades = source == null ? new List<TradeRecord>() : source.ToList();
            s.Count = trades.Count;
            if (s.Count == 0)
                return s;

            s.TotalQuantity = trades.Sum(r => r.Quantity);
            // Trades with Pnl exactly zero fall into neither list, so they still count toward
            // Count and lower WinRate but affect neither average; for example, 10 trades with 4
            // winners gives WinRate 40.
            var wins = trades.Where(r => r.Pnl > 0).ToList();
            var losses = trades.Where(r => r.Pnl < 0).ToList();
            var winSum = wins.Sum(r => r.Pnl);          // >= 0
            var lossAbs = Math.Abs(losses.Sum(r => r.Pnl)); // >= 0

            s.NetPnl = trades.Sum(r => r.Pnl);
            s.WinRate = (double)wins.Count / s.Count * 100.0;
            // Example: 300 won against 150 lost gives 2.0. With no losers the result is infinite
            // if anything was won and 0 if nothing was, which ProfitFactorText shows as "no
            // losers" and "0.00".
            s.ProfitFactor = lossAbs > 0 ? winSum / lossAbs : (winSum > 0 ? double.PositiveInfinity : 0);
            s.Expectancy = s.NetPnl / s.Count;
            s.AvgWin = wins.Count > 0 ? winSum / wins.Count : 0;
            s.AvgLoss = losses.Count > 0 ? -lossAbs / losses.Count : 0; // negative

            // max drawdown on the cumulative curve, in exit-time order
            double cum = 0, peak = 0, maxDd = 0;
            // Peak starts at 0, so losses before any gain count as drawdown from the start.
            // Example: Pnl +100, -50, -80, +200 gives cum 100, 50, -30, 170 and a max drawdown of
            // 130.
            foreach (var r in trades.OrderBy(x => x.ExitTime))
            {
                cum += r.Pnl;
                if (cum > peak) peak = cum;
                var dd = peak - cum;
                if (dd > maxDd) maxDd = dd;
            }
            s.MaxDrawdown = maxDd;

            // Zero or negative hold times are left out of the average, and if none remain
            // DefaultIfEmpty makes the average 0 instead of throwing.
            double avgHoldSec = trades.Where(r => r.HoldTime > TimeSpan.Zero)
                                      .Select(r => r.HoldTime.TotalSeconds)
                                      .DefaultIfEmpty(0).Average();
            s.AvgHold = TimeSpan.FromSeconds(avgHoldSec);

            var withR = trades.Where(r => r.RMultiple.HasValue).ToList();
            if (withR.Count > 0)
                s.AvgR = withR.Average(r => r.RMultiple.Value);

            return s;
        }

        /// <summary>
        /// The sign is added by hand and the absolute value is formatted, so negatives read like
        /// -$12 whatever the culture's negative currency pattern is; C0 rounds to whole units,
        /// while Money2 keeps two decimals.
        /// </summary>
        private static string Money(double v)
        {
            return (v < 0 ? "-" : "") + Math.Abs(v).ToString("C0", CultureInfo.CurrentCulture);
        }
        private static string Money2(double v)
        {
            return (v < 0 ? "-" : "") + Math.Abs(v).ToString("C2", CultureInfo.CurrentCulture);
        }

        public string CountText { get { return Count.ToString(CultureInfo.CurrentCulture); } }
        public string TotalQuantityText { get { return Count == 0 ? "-" : TotalQuantity.ToString("N0", CultureInfo.CurrentCulture); } }
        public string NetPnlText { get { return Count == 0 ? "-" : Money2(NetPnl); } }
        public string WinRateText { get { return Count == 0 ? "-" : WinRate.ToString("0.0", CultureInfo.CurrentCulture) + "%"; } }
        public string ProfitFactorText
        {
            get
            {
                if (Count == 0) return "-";
                if (double.IsInfinity(ProfitFactor)) return "no losers";
                return ProfitFactor.ToString("0.00", CultureInfo.CurrentCulture);
            }
        }
        public string ExpectancyText { get { return Count == 0 ? "-" : Money(Expectancy); } }
        /// <summary>
        /// Drawdown is stored as a positive number and negated here so it displays as a loss.
        /// </summary>
        public string MaxDrawdownText { get { return Count == 0 ? "-" : Money(-MaxDrawdown); } }
        public string AvgWinLossText { get { return Count == 0 ? "-" : Money(AvgWin) + "  /  " + Money(AvgLoss); } }
        public string AvgHoldText { get { return Count == 0 ? "-" : TradeRecord.FormatDuration(AvgHold); } }
        public string AvgRText
        {
            get
            {
                // This checks AvgR rather than Count, because a non-empty journal can still have
                // no trade with an R multiple.
                if (AvgR == null) return "-";
                return AvgR.Value.ToString("0.00", CultureInfo.CurrentCulture) + "R";
            }
        }

        // Exact 2-dp values (null when there are no trades). Negatives use the minus form (-$12.35).
        public string ExpectancyExact { get { return Count == 0 ? null : Money2(Expectancy); } }
        public string MaxDrawdownExact { get { return Count == 0 ? null : Money2(-MaxDrawdown); } }
        public string AvgWinLossExact { get { return Count == 0 ? null : Money2(AvgWin) + "  /  " + Money2(AvgLoss); } }
    }
}
