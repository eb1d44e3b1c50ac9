using System;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace NinjaTrader.TradeJournal
{
    /// <summary>One bar of a grouped breakdown: everything in it shares a day, a session,
    /// a Kelly band, ...</summary>
    public class AnalysisBucket
    {
        public string Label { get; set; }
        public int Trades { get; set; }

        /// <summary>Gross minus fees, the same definition the trade table and the
        /// equity curve use. A breakdown that quoted a different number would not
        /// reconcile with anything on the Journal tab.</summary>
        public double NetPnl { get; set; }

        public double WinRate { get; set; }
        public double Expectancy { get; set; }

        /// <summary>Sort key, because alphabetical order puts "8" before "9" and
        /// files Monday under "M" regardless of where it falls in the week.</summary>
        public int Order { get; set; }

        /// <summary>A bucket with very few trades is not really a sample. Flagged so
        /// the UI can grey it out instead of presenting four trades with the same
        /// weight as four hundred.</summary>
        public bool Thin { get { return Trades < AnalysisReport.MinTrades; } }
    }

    /// <summary>One point of the cumulative equity curve.</summary>
    public class EquityPoint
    {
        public int Index { get; set; }
        public DateTime Time { get; set; }
        public double Cumulative { get; set; }
    }

    /// <summary>One rung of the profit ladder: how the batch would have fared with a
    /// target at TargetR of unrealized profit.</summary>
    public class LadderRung
    {
        public double TargetR { get; set; }
        public int Trades { get; set; }

        /// <summary>Trades whose best unrealized profit reached at least TargetR.</summary>
        public int Hits { get; set; }

        public int Ambiguous { get; set; }

        /// <summary>P/L the batch would have had if every ambiguous trade counted.</summary>
        public double BestCase { get; set; }

        /// <summary>P/L with ambiguous trades left where they happened.</summary>
        public double WorstCase { get; set; }

        /// <summary>What the batch actually made. Drawn flat so an improvement or a
        /// giveback is visible without mental arithmetic.</summary>
        public double Actual { get; set; }

        public double HitRate
        {
            // A percentage on a 0 to 100 scale, not a fraction: 3 hits of 12 trades gives 25.0. A
            // rung with no trades reports 0 rather than dividing by zero.
            get { return Trades > 0 ? (double)Hits / Trades * 100.0 : 0.0; }
        }

        /// <summary>
        /// Positive means taking the target would have beaten the actual result. With BestCase 1200
        /// and Actual 900, BestDelta is 300.
        /// </summary>
        public double BestDelta { get { return BestCase - Actual; } }
        /// <summary>
        /// Negative means the target would have given back money compared with the actual result.
        /// With WorstCase 700 and Actual 900, WorstDelta is -200.
        /// </summary>
        public double WorstDelta { get { return WorstCase - Actual; } }

        /// <summary>True when at most a quarter of the trades are ambiguous.</summary>
        public bool Reliable
        {
            // Zero trades counts as not reliable, which also avoids dividing by zero. The share is
            // a fraction, so 3 ambiguous of 12 trades gives 0.25, checked against
            // MaxAmbiguousShare.
            get { return Trades > 0 && (double)Ambiguous / Trades <= AnalysisReport.MaxAmbiguousShare; }
        }
    }

    /// <summary>One dot on the edge chart - one trade. Positive MAE is excursion against
    /// the position (a loss while it was open); the X axis is kept positive so every
    /// dot is a pain-versus-gain plot rather than a mirrored one.</summary>
    public class ScatterPoint
    {
        public double MaeR { get; set; }
        public double ResultR { get; set; }
        public bool Winner { get; set; }
    }

    /// <summary>One row of the "leaks" table - a question, the answer, what the answer is
    /// worth in dollars over the batch, and what to do about it.</summary>
    public class Finding
    {
        public string Headline { get; set; }

        /// <summary>The evidence, stated so a number can be checked by hand: "5 of 8
        /// stop-outs recovered within 20 bars; 14 of 18 losers showed a profit first."</summary>
        public string Detail { get; set; }

        public string Suggestion { get; set; }

        /// <summary>What the finding is worth, as a positive dollar figure. Zero for a
        /// finding that is really a data-quality note.</summary>
        public double DollarsAtStake { get; set; }
        public int Trades { get; set; }
    }
}
