using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NinjaTrader.TradeJournal
{
	/// <summary>
	/// The analysis half of the report: buckets, equity and drawdown, and the
	/// MAE/MFE path figures for trades that carry both a stop and an excursion.
	///
	/// A trade needs both its risk (stop distance * size) and its excursion
	/// (MAE/MFE) before it can be judged at any different target or stop. Every
	/// such figure states how many trades went in.
	///
	/// Build with <see cref="Compute"/>; a host view renders it unchanged.
	/// </summary>
	public class AnalysisReport
	{
		/// <summary>Below this a comparison is noise, and the finding is not made.</summary>
		public const int MinTrades = 5;

		public const double MaxAmbiguousShare = 0.25;

		/// <summary>
		/// Entries this soon after a losing exit count as taken straight after a loss.
		/// </summary>
		public const int RevengeMinutes = 5;

		/// <summary>Findings beyond this are noise, not insight.</summary>
		public const int MaxFindings = 6;

		/// <summary>Reward-to-risk targets the ladder is built for.</summary>
		public static readonly double[] Targets = { 0.5, 0.75, 1.0, 1.5, 2.0, 3.0 };

		public int Trades { get; private set; }
		public int WithStop { get; private set; }
		public int WithExcursion { get; private set; }
		public int WithBoth { get; private set; }
		public double NetPnl { get; private set; }

		public List<AnalysisBucket> ByInstrument { get; private set; }
		public List<AnalysisBucket> ByHour { get; private set; }
		public List<AnalysisBucket> ByWeekday { get; private set; }

		public List<EquityPoint> Equity { get; private set; }
		public double MaxDrawdown { get; private set; }
		/// <summary>Index of the equity peak the drawdown started from, -1 when none.</summary>
		public int DrawdownFrom { get; private set; }
		/// <summary>Index of the trough, -1 when none.</summary>
		public int DrawdownTo { get; private set; }

		public List<LadderRung> Ladder { get; private set; }
		public List<ScatterPoint> Scatter { get; private set; }
		/// <summary>Trades with both a stop and an excursion -- the ladder's whole base.</summary>
		public int LadderTrades { get; private set; }

		/// <summary>Share of a winner's best excursion that it kept, averaged; winners without favourable excursion excluded.</summary>
		public double? AvgCaptureWinners { get; private set; }
		/// <summary>
		/// Average amount given back off a winner's best excursion, measured in
		/// the winner's own initial-risk multiples.
		/// </summary>
		public double? AvgGivebackR { get; private set; }

		public List<Finding> Findings { get; private set; }

		public AnalysisReport()
		{
			ByInstrument = new List<AnalysisBucket>();
			ByHour = new List<AnalysisBucket>();
			ByWeekday = new List<AnalysisBucket>();
			Equity = new List<EquityPoint>();
			DrawdownFrom = -1;
			DrawdownTo = -1;
			Ladder = new List<LadderRung>();
			Scatter = new List<ScatterPoint>();
			Findings = new List<Finding>();
		}

		public static AnalysisReport Compute(IEnumerable<TradeRecord> trades)
		{
			var report = new AnalysisReport();
			// A null sequence gives an empty report, and null entries are dropped so that no later
			// sum or lookup ever reaches a null record.
			var all = trades == null ? new List<TradeRecord>() : trades.Where(t => t != null).ToList();

			report.Trades = all.Count;
			// With no trades, every list stays empty and both drawdown indices stay -1. Returning
			// here also keeps SizeFinding from indexing into an empty list.
			if (report.Trades == 0) return report;

			report.NetPnl = all.Sum(t => t.Pnl);
			report.WithStop = all.Count(HasRisk);
			report.WithExcursion = all.Count(HasExcursion);
			report.WithBoth = all.Count(t => HasRisk(t) && HasExcursion(t));

			report.ByInstrument = Group(all, t => t.Instrument, 0);
			report.ByHour = Group(all, t => t.EntryTime.Hour.ToString("00", CultureInfo.InvariantCulture) + ":00", 1);
			report.ByWeekday = Group(all, t => t.EntryTime.DayOfWeek.ToString(), 2);

			report.BuildEquity(all);

			// Every later step that takes judged calls .Value on RiskTicks, RiskCurrency, MaeTicks
			// and MfeTicks and divides by RiskTicks. That needs both HasRisk and HasExcursion,
			// which also rule out a zero stop.
			var judged = all.Where(t => HasRisk(t) && HasExcursion(t)).ToList();
			report.LadderTrades = judged.Count;
			report.BuildLadder(judged);

			report.BuildCapture(judged);
			report.BuildScatter(judged);

			report.BuildFindings(all, judged);

			return report;
		}

		/// <summary>Risk is kept in two figures, so coverage means both being there.</summary>
		internal static bool HasRisk(TradeRecord t)
		{
			return t.RiskTicks != null && t.RiskTicks.Value > 0.0
			    && t.RiskCurrency != null && t.RiskCurrency.Value > 0.0;
		}

		/// <summary>MAE and MFE travel together; either without the other proves nothing about the path.</summary>
		internal static bool HasExcursion(TradeRecord t)
		{
			return t.MaeTicks != null && t.MfeTicks != null;
		}

		// ---- Buckets ------------------------------------------------------

		/// <summary>kind: 0 = ranked by net, 1 = alphabetical, 2 = chronological (weekdays).</summary>
		static List<AnalysisBucket> Group(List<TradeRecord> list, Func<TradeRecord, string> key, int kind)
		{
			var buckets = new List<AnalysisBucket>();
			foreach (var g in list.GroupBy(key))
			{
				var members = g.ToList();
				buckets.Add(new AnalysisBucket
				{
					Label = g.Key,
					Trades = members.Count,
					NetPnl = members.Sum(t => t.Pnl),
					WinRate = (double)members.Count(t => t.Pnl > 0.0) / members.Count * 100.0,
					Expectancy = members.Sum(t => t.Pnl) / members.Count,
					Order = kind == 2 ? (int)members[0].EntryTime.DayOfWeek : 0,
				});
			}

			if (kind == 0) return buckets.OrderByDescending(b => b.NetPnl).ToList();
			if (kind == 1) return buckets.OrderBy(b => b.Label, StringComparer.Ordinal).ToList();
			return buckets.OrderBy(b => b.Order).ToList();
		}

		// ---- Equity -------------------------------------------------------

		void BuildEquity(List<TradeRecord> list)
		{
			double cum = 0.0;
			// The peak starts at the zero starting balance, not at the first trade. A run that
			// opens with losses therefore measures its drawdown from the start, with DrawdownFrom
			// left at -1. For example, P&L of -100, +50, -200 gives a drawdown of 250, from -1 to
			// index 2.
			double peak = 0.0;
			double maxDraw = 0.0;
			int peakIndex = -1;

			int i = 0;
			// Equity moves when a trade closes, so points follow exit time. OrderBy is stable, so
			// equal exit times keep their input order.
			foreach (var t in list.OrderBy(x => x.ExitTime))
			{
				cum += t.Pnl;
				if (cum > peak)
				{
					peak = cum;
					peakIndex = i;
				}
				double draw = peak - cum;
				// The comparison is strict, so of two equal drawdowns the earlier one is kept.
				if (draw > maxDraw)
				{
					maxDraw = draw;
					DrawdownFrom = peakIndex;
					DrawdownTo = i;
				}
				Equity.Add(new EquityPoint { Index = i, Time = t.ExitTime, Cumulative = cum });
				i++;
			}

			MaxDrawdown = maxDraw;
		}

		// ---- Target ladder ------------------------------------------------

		void BuildLadder(List<TradeRecord> judged)
		{
			foreach (double target in Targets)
			{
				var rung = new LadderRung { TargetR = target, Trades = judged.Count };

				foreach (var t in judged)
				{
					double risk = t.RiskCurrency.Value;
					double commission = t.Commission;
					// Excursions are measured in stop multiples. With an 8-tick stop, 12 ticks of
					// MFE is 1.5R and reaches every target up to 1.5.
					double mfeR = t.MfeTicks.Value / t.RiskTicks.Value;
					double maeR = t.MaeTicks.Value / t.RiskTicks.Value;

					bool hit = mfeR >= target;
					bool stopHit = maeR >= 1.0;

					// Both outcomes are priced in currency risk less commission. With $100 risk, a
					// 2R target and $4 commission, the target pays $196 and the stop pays -$104.
					double targetPnl = target * risk - commission;
					double stopPnl = -risk - commission;

					// Actual is the same sum of recorded P&L on every rung; rungs differ only in
					// BestCase and WorstCase.
					rung.Actual += t.Pnl;

					if (hit) rung.Hits += 1;

					// BestCase assumes the target came first and WorstCase assumes the stop did.
					if (hit && stopHit)
					{
						// Both levels inside the path and their order unknown:
						// carry both figures rather than a guess.
						rung.Ambiguous += 1;
						rung.BestCase += targetPnl;
						rung.WorstCase += stopPnl;
					}
					else if (hit)
					{
						rung.BestCase += targetPnl;
						rung.WorstCase += targetPnl;
					}
					else if (stopHit)
					{
						rung.BestCase += stopPnl;
						rung.WorstCase += stopPnl;
					}
					else
					{
						// Neither level inside the path: the recorded figure stands.
						rung.BestCase += t.Pnl;
						rung.WorstCase += t.Pnl;
					}
				}

				Ladder.Add(rung);
			}
		}

		void BuildCapture(List<TradeRecord> judged)
		{
			// Winners with zero MFE are left out because capture divides by MfeTicks.
			var winners = judged.Where(t => t.Pnl > 0.0 && t.MfeTicks.Value > 0).ToList();
			if (winners.Count == 0) return;

			// Capture as a percentage. A winner that kept 6 of 10 ticks reached scores 60.
			AvgCaptureWinners = winners.Average(t => t.PnlTicks / t.MfeTicks.Value * 100.0);
			// Giveback in stop multiples. Reaching 10 ticks, keeping 6, with an 8-tick stop gives
			// 0.5R.
			AvgGivebackR = winners.Average(t => (t.MfeTicks.Value - t.PnlTicks) / t.RiskTicks.Value);
		}

		void BuildScatter(List<TradeRecord> judged)
		{
			foreach (var t in judged)
			{
				// ResultR divides GrossPnl, not Pnl, by the currency risk, while Winner is still
				// judged on Pnl.
				Scatter.Add(new ScatterPoint
				{
					MaeR = t.MaeTicks.Value / t.RiskTicks.Value,
					ResultR = t.GrossPnl / t.RiskCurrency.Value,
					Winner = t.Pnl > 0.0,
				});
			}
		}

		static string Money(double v)
		{
			// The sign is written separately and the amount formatted as absolute, so a negative
			// always shows a leading minus whatever pattern the culture uses for negative
			// currency.
			return (v < 0.0 ? "-" : string.Empty) + Math.Abs(v).ToString("C2", CultureInfo.CurrentCulture);
		}

		void Add(string headline, string detail, string suggestion, double stake, int trades)
		{
			Findings.Add(new Finding
			{
				Headline = headline,
				Detail = detail,
				Suggestion = suggestion,
				DollarsAtStake = Math.Abs(stake),
				Trades = trades,
			});
		}

		void BuildFindings(List<TradeRecord> list, List<TradeRecord> judged)
		{
			// ---- Where: worst bucket against the rest ----------------------
			// Hour, weekday and instrument against the mean of the others, but
			// only where another bucket of the same kind exists to compare with.
			WorstBucket(ByHour, "hour", "trading that hour");
			WorstBucket(ByWeekday, "weekday", "trading that day");
			WorstBucket(ByInstrument, "instrument", "trading that instrument");

			// ---- The level at which the same trades pay more ---------------
			LadderFinding();

			// ---- Winners handed back ----------------------------------------
			CaptureFinding(judged);

			// ---- Stop room: in R, because 8 ticks of stop is not an absolute
			//      width -- it is a wide stop on a 0.25 tick and a thin one on
			//      a 2 tick. So look at how little of the risk winners consume.
			StopFinding(judged);

			// ---- Hold time ---------------------------------------------------
			HoldTimeFinding(list);

			// ---- Entries straight after a loss ---------------------------------
			AfterLossFinding(list);

			// ---- Sizing ---------------------------------------------------------
			SizeFinding(list);

			// ---- Direction ------------------------------------------------------
			DirectionFinding(list);

			// The largest stakes come first and the rest are cut. The sort is stable, so equal
			// stakes keep the order in which the findings were built.
			Findings = Findings.OrderByDescending(f => f.DollarsAtStake).Take(MaxFindings).ToList();
		}

		void WorstBucket(List<AnalysisBucket> series, string kind, string action)
		{
			var real = series.Where(b => !b.Thin).ToList();
			if (real.Count < 2) return;

			var worst = real.OrderBy(b => b.NetPnl).First();
			if (worst.NetPnl >= 0.0) return;

			var rest = real.Where(b => !ReferenceEquals(b, worst)).ToList();
			// This is a pooled per-trade mean over the other buckets, weighted by their trade
			// counts. It is not an average of their expectancies. Buckets of +300 over 10 trades
			// and -50 over 2 give 250 / 12, about 20.83.
			double restAvg = rest.Sum(b => b.NetPnl) / rest.Sum(b => b.Trades);
			if (worst.Expectancy >= restAvg) return;

			Add(
				"Your worst " + kind + ": " + worst.Label,
				worst.Label + " cost you " + Money(worst.NetPnl) + " over " + worst.Trades
				+ " trades, an expectancy of " + Money(worst.Expectancy)
				+ " a trade, against " + Money(restAvg) + " a trade across your other " + kind + "s.",
				"Consider skipping " + action + " for a fortnight and compare the result.",
				worst.NetPnl, worst.Trades);
		}

		void LadderFinding()
		{
			// The rung that wins by the largest margin even in its worst case,
			// over a rung that is reliable at all.
			var best = Ladder.Where(r => r.Reliable && r.Trades >= MinTrades && r.BestDelta > 0.0 && r.WorstDelta > 0.0)
				.OrderByDescending(r => r.WorstDelta)
				.FirstOrDefault();
			if (best == null) return;

			Add(
				"A " + best.TargetR.ToString("0.##", CultureInfo.InvariantCulture) + "R target would have paid more",
				"Over " + best.Trades + " trades with a stop and excursion data, taking "
				+ best.TargetR.ToString("0.##", CultureInfo.InvariantCulture) + "R returns " + Money(best.WorstCase)
				+ " against your actual " + Money(best.Actual) + ". Hit rate "
				+ best.HitRate.ToString("0", CultureInfo.InvariantCulture) + "%, " + best.Ambiguous + " ambiguous.",
				"Try that target on a small sample and watch what it does to your biggest winners - a fixed target caps them.",
				best.WorstDelta, best.Trades);
		}

		void CaptureFinding(List<TradeRecord> judged)
		{
			if (AvgCaptureWinners == null) return;

			var winners = judged.Where(t => t.Pnl > 0.0 && t.MfeTicks.Value > 0).ToList();
			// This fires only with at least MinTrades winners whose average capture is below 60%.
			if (winners.Count < MinTrades || AvgCaptureWinners.Value >= 60.0) return;

			// Dollars the winners left on the table: everything reached beyond
			// what they kept, at each trade's own value per tick.
			double forgone = winners.Sum(t => (t.MfeTicks.Value - t.PnlTicks) * t.TickSize * t.PointValue * t.Quantity);

			Add(
				"Your winners kept " + AvgCaptureWinners.Value.ToString("0", CultureInfo.InvariantCulture) + "% of what they offered",
				"Across " + winners.Count + " winners the average giveback was "
				+ AvgGivebackR.Value.ToString("0.0", CultureInfo.InvariantCulture) + "R, "
				+ Money(forgone) + " in total.",
				"Compare this with the target ladder above before moving your exits - the same trades pay for both.",
				forgone, winners.Count);
		}

		void StopFinding(List<TradeRecord> judged)
		{
			// Initial-risk multiples: the figure says how much of the original
			// stop a trade actually consumed.
			var consumed = judged.Where(t => t.Pnl > 0.0)
				.Select(t => t.MaeTicks.Value / t.RiskTicks.Value)
				.OrderBy(x => x)
				.ToList();
			if (consumed.Count < MinTrades) return;

			// 80% of winners had Mae at or below this multiple of the stop.
			double p80 = consumed[(int)Math.Min(consumed.Count - 1, Math.Floor(consumed.Count * 0.8))];
			if (p80 >= 0.6) return;

			// The stake is the mean winner risk × the unused share of the stop × the winner count.
			// A $100 average risk, a p80 of 0.4 and 10 winners give $600.
			double stake = judged.Where(t => t.Pnl > 0.0).Average(t => t.RiskCurrency.Value) * (1 - p80) * consumed.Count;

			Add(
				"Your winners take far less heat than your stop allows",
				"8 in 10 winners went no more than " + p80.ToString("0.00", CultureInfo.InvariantCulture)
				+ "R against you, but your stop sits at 1R - " + consumed.Count + " winners measured.",
				"A tighter stop would free risk, but test it on paper first: it also turns some of today's winners into losers.",
				stake, consumed.Count);
		}

		void HoldTimeFinding(List<TradeRecord> list)
		{
			var wins = list.Where(t => t.Pnl > 0.0).ToList();
			var losses = list.Where(t => t.Pnl < 0.0).ToList();
			if (wins.Count < MinTrades || losses.Count < MinTrades) return;

			double winMinutes = wins.Average(t => (t.ExitTime - t.EntryTime).TotalMinutes);
			double lossMinutes = losses.Average(t => (t.ExitTime - t.EntryTime).TotalMinutes);
			// The zero check keeps zero-length winners from satisfying the doubling test. Losers
			// must average at least twice the winners' minutes, for example 20 against 10.
			if (winMinutes <= 0.0 || lossMinutes < winMinutes * 2.0) return;

			Add(
				"You hold losers far longer than winners",
				"Losers average " + lossMinutes.ToString("0", CultureInfo.InvariantCulture) + " minutes against "
				+ winMinutes.ToString("0", CultureInfo.InvariantCulture) + " for winners, over " + losses.Count + " losses and " + wins.Count + " wins.",
				"A time stop - out if it has not worked within the winners' average - is the cheapest way to test this.",
				losses.Sum(t => t.Pnl), losses.Count);
		}

		void AfterLossFinding(List<TradeRecord> list)
		{
			var ordered = list.OrderBy(t => t.ExitTime).ToList();
			var after = new List<TradeRecord>();

			foreach (var t in list)
			{
				// Was there a losing exit within RevengeMinutes before this entry?
				foreach (var prior in ordered)
				{
					if (ReferenceEquals(prior, t) || prior.Pnl >= 0.0) continue;
					// Losing exits after this entry are skipped. An exit at exactly the entry time
					// has a gap of zero and counts.
					if (prior.ExitTime > t.EntryTime) continue;
					if ((t.EntryTime - prior.ExitTime).TotalMinutes <= RevengeMinutes)
					{
						after.Add(t);
						// Each trade is counted once, at the first qualifying losing exit.
						break;
					}
				}
			}

			if (after.Count < MinTrades) return;

			double pnl = after.Sum(t => t.Pnl);
			if (pnl >= 0.0) return;

			Add(
				"Trades taken straight after a loss lose money",
				after.Count + " trades entered within " + RevengeMinutes + " minutes of a losing exit: "
				+ Money(pnl) + ", an expectancy of " + Money(pnl / after.Count) + ".",
				"Try a short cooling-off period after a loss and compare the next month.",
				pnl, after.Count);
		}

		void SizeFinding(List<TradeRecord> list)
		{
			// This is the upper median. Quantities 1, 1, 2, 3 give index 2, so the median is 2 and
			// only the 3-lot counts as bigger. The list is never empty here because Compute
			// returns early with no trades.
			int median = list.Select(t => t.Quantity).OrderBy(q => q).ToList()[list.Count / 2];
			var bigger = list.Where(t => t.Quantity > median).ToList();
			if (bigger.Count < MinTrades) return;

			double pnl = bigger.Sum(t => t.Pnl);
			if (pnl >= 0.0) return;

			Add(
				"Your bigger trades are your worse trades",
				bigger.Count + " trades above your usual " + median + " lot: " + Money(pnl)
				+ ", against " + Money(list.Where(t => t.Quantity <= median).Sum(t => t.Pnl)) + " on the rest.",
				"Consider keeping size flat for a month and comparing that month's expectancy with this range, before deciding the bigger trades earn their extra risk.",
				pnl, bigger.Count);
		}

		void DirectionFinding(List<TradeRecord> list)
		{
			var longs = list.Where(t => t.IsLong).ToList();
			var shorts = list.Where(t => !t.IsLong).ToList();
			if (longs.Count < MinTrades || shorts.Count < MinTrades) return;

			// On equal totals, shorts are taken as the worse side.
			bool longsWorse = longs.Sum(t => t.Pnl) < shorts.Sum(t => t.Pnl);
			var worse = longsWorse ? longs : shorts;
			double pnl = worse.Sum(t => t.Pnl);
			if (pnl >= 0.0) return;

			Add(
				(longsWorse ? "Long" : "Short") + " trades are where your losses are",
				worse.Count + " " + (longsWorse ? "long" : "short") + " trades: " + Money(pnl)
				+ ", against " + Money((longsWorse ? shorts : longs).Sum(t => t.Pnl)) + " the other way.",
				"Check whether those trades share a time of day or an instrument before changing anything.",
				pnl, worse.Count);
		}
	}
}
