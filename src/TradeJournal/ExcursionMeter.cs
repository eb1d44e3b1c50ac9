using System;
using System.Collections.Generic;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// Measures each closed trade's MAE and MFE from NinjaTrader's tick history. Trades are measured
    /// one at a time, in the background: whichever caller finds the queue idle works it down while
    /// the others only add to it.
    /// </summary>
    public sealed class ExcursionMeter
    {
        // How long one trade's history may take to arrive before the next trade is measured.
        private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The queue's lock also guards draining.
        /// </summary>
        private readonly JournalCore core;
        private readonly ExcursionFetch fetch;
        private readonly Queue<TradeRecord> queue = new Queue<TradeRecord>();
        /// <summary>
        /// True while one caller is working the queue down. It is only read or changed under the
        /// queue lock.
        /// </summary>
        private bool draining;
        private volatile bool stopped;

        private ExcursionMeter(JournalCore core, ExcursionFetch fetch)
        {
            this.core = core;
            this.fetch = fetch;
        }

        /// <summary>
        /// The journal's meter, reading NinjaTrader's tick history. Called from JournalCore's own
        /// constructor, so it keeps the core it is given.
        /// </summary>
        public static ExcursionMeter ForJournal(JournalCore core)
        {
            // The fetch is a delegate, so a different source of highs and lows can be given to the
            // private constructor.
            return new ExcursionMeter(core, FetchFromTickHistory);
        }

        public void EnqueueMissing(IEnumerable<TradeRecord> records)
        {
            // Trades are filtered on the way in and again when dequeued, because Stop or the
            // settings can change while they wait.
            lock (queue)
                foreach (TradeRecord rec in records)
                    if (Wanted(rec)) queue.Enqueue(rec);
            // Drain runs on the calling thread. If another caller is already draining, it returns
            // at once.
            Drain();
        }

        public void Enqueue(TradeRecord rec)
        {
            if (!Wanted(rec)) return;
            lock (queue) queue.Enqueue(rec);
            Drain();
        }

        /// <summary>Nothing queued is measured after this.</summary>
        public void Stop()
        {
            stopped = true;
            // stopped is set first, so a Drain in progress exits at its next dequeue and a Record
            // that arrives late does nothing.
            lock (queue) queue.Clear();
        }

        private bool Wanted(TradeRecord rec)
        {
            return rec != null && !stopped && core.Settings.MeasureExcursions && rec.MaeTicks == null;
        }

        private void Drain()
        {
            lock (queue)
            {
                // The check and the set happen under one lock, so only one thread ever drains.
                if (draining) return;
                draining = true;
            }

            while (true)
            {
                TradeRecord rec;
                lock (queue)
                {
                    // draining is cleared under the same lock as the empty check. An item added
                    // after this point is drained by its own enqueuer's Drain call, so none is
                    // left stranded.
                    if (stopped || queue.Count == 0)
                    {
                        draining = false;
                        return;
                    }
                    rec = queue.Dequeue();
                }
                // Measured outside the lock, so callers adding to the queue are not held up for
                // the length of a fetch.
                if (Wanted(rec)) Measure(rec);
            }
        }

        private void Measure(TradeRecord rec)
        {
            // After a timeout the callback can still arrive later. Record then runs on whatever
            // thread answers, while the next trade is already being measured.
            var answered = new ManualResetEvent(false);
            try
            {
                fetch(rec, delegate(double high, double low, string note)
                {
                    Record(rec, high, low, note);
                    answered.Set();
                });
                // A timeout leaves MaeTicks null, so the trade is queued again the next time
                // recording starts and the backfill runs.
                if (!answered.WaitOne(FetchTimeout))
                    JournalStore.Log("MAE/MFE: no tick history arrived for " + rec.Instrument + " within " + FetchTimeout.TotalSeconds + "s.");
            }
            catch (Exception ex)
            {
                JournalStore.Log("MAE/MFE measurement failed for " + rec.Instrument + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Ticks per contract from the average entry, never negative: a long's MAE is entry - low
        /// and its MFE high - entry; a short's MAE is high - entry and its MFE entry - low.
        /// </summary>
        private void Record(TradeRecord rec, double high, double low, string note)
        {
            // A callback that arrives after Stop changes nothing.
            if (stopped) return;

            // A note leaves MaeTicks null, so Wanted still accepts the trade and a later backfill
            // tries it again.
            if (note != null)
            {
                rec.MaeTicks = null;
                rec.MfeTicks = null;
                rec.ExcursionNote = note;
            }
            else
            {
                // Example: a long from 100.00 with a low of 99.50, a high of 101.00 and a tick of
                // 0.25 gives MAE 2 and MFE 4. Math.Max turns a range that never went against the
                // entry into 0 rather than a negative number.
                double against = rec.IsLong ? rec.EntryPrice - low : high - rec.EntryPrice;
                double favour = rec.IsLong ? high - rec.EntryPrice : rec.EntryPrice - low;
                rec.MaeTicks = Math.Max(0, against / rec.TickSize);
                rec.MfeTicks = Math.Max(0, favour / rec.TickSize);
                rec.ExcursionNote = null;
            }

            rec.NotifyRefreshed();
            core.NotifyChanged(rec);
            core.RequestSave();
        }

        /// <summary>
        /// The highest and lowest traded price between entry and exit, from 1-tick bars, or a note
        /// saying why there is none.
        /// </summary>
        private static void FetchFromTickHistory(TradeRecord rec, Action<double, double, string> done)
        {
            Instrument instrument = Instrument.GetInstrument(rec.Instrument);
            if (instrument == null)
            {
                done(0, 0, "NinjaTrader does not know the instrument " + rec.Instrument + ".");
                return;
            }

            // Covers only entry time to exit time, so price moves before entry or after exit never
            // count.
            var request = new BarsRequest(instrument, rec.EntryTime, rec.ExitTime)
            {
                BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Tick, Value = 1 }
            };
            request.Request((answer, error, message) =>
            {
                if (error != ErrorCode.NoError)
                {
                    done(0, 0, "NinjaTrader's tick history could not be loaded: " + message);
                    return;
                }

                Bars bars = answer.Bars;
                if (bars == null || bars.Count == 0)
                {
                    done(0, 0, "No ticks in NinjaTrader's tick history between entry and exit.");
                    return;
                }

                // Both start at the opposite extreme, so the first bar sets them. There is always
                // at least one bar here.
                double high = double.MinValue;
                double low = double.MaxValue;
                for (int i = 0; i < bars.Count; i++)
                {
                    high = Math.Max(high, bars.GetHigh(i));
                    low = Math.Min(low, bars.GetLow(i));
                }
                done(high, low, null);
            });
        }
    }
}
