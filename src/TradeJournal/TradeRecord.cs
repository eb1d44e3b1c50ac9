/*
 * Holds one finished trade as stored data plus read-only figures computed from it for display:
 * risk, reward and R multiple, post-exit and best possible profit, excursions in cash, hold time
 * and rounded prices. Stored properties round-trip through XML serialization, while everything
 * marked XmlIgnore is either derived on each read or assigned from outside and not saved. Setters
 * on the editable fields raise PropertyChanged for themselves and for the derived properties that
 * depend on them, so bound views update. The plain auto-properties raise nothing until
 * NotifyRefreshed is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using System.Xml.Serialization;

namespace NinjaTrader.TradeJournal
{
    // One completed round-trip (flat -> position -> flat).
    [Serializable]
    public class TradeRecord : INotifyPropertyChanged
    {
        /// <summary>
        /// Price level of the planned stop; null means none recorded, which makes every risk figure
        /// and RMultiple null.
        /// </summary>
        private double? initialStop;

        private int seqNo;

        private double cumulativeNet;

        private List<TradeFill> fills;

        /// <summary>
        /// These text and list fields stay non-null because each setter replaces null with an empty
        /// string or list.
        /// </summary>
        private string journal = string.Empty;

        private string screenshotPath = string.Empty;

        private string screenshotNote = string.Empty;

        private List<string> extraScreenshots = new List<string>();

        public TradeRecord()
        {
            // Each new instance gets a fresh 32-digit hex Id; when loading from XML the serializer
            // runs this constructor and then overwrites Id with the stored value.
            Id = Guid.NewGuid().ToString("N");
        }

        public string Id { get; set; }

        public string TradeId { get; set; }

        public string Account { get; set; }

        public bool AccountIsLive { get; set; }

        public string Instrument { get; set; }

        public string MasterInstrument { get; set; }

        public DateTime EntryTime { get; set; }

        public DateTime ExitTime { get; set; }

        public string Direction { get; set; } // "Long" or "Short"

        public int Quantity { get; set; }

        public double EntryPrice { get; set; }

        public double ExitPrice { get; set; }

        public double GrossPnl { get; set; }

        public double Commission { get; set; }

        public double Pnl { get; set; }

        public double PnlTicks { get; set; }

        public double TickSize { get; set; }

        public double PointValue { get; set; }

        public double? PostExitTicks { get; set; }

        // Intraperiod extremes measured from NinjaTrader's own tick stream:
        // the most price moved against you (MAE) and with you (MFE) between
        // entry and exit. Both null when a trade has not been measured yet
        // (or could not be).
        public double? MaeTicks { get; set; }

        public double? MfeTicks { get; set; }

        // Why the excursions are blank for this trade, when they are.
        public string ExcursionNote { get; set; }

        public string EntryOrderName { get; set; }

        public string ExitOrderName { get; set; }

        public double? InitialStop
        {
            get
            {
                return this.initialStop;
            }
            set
            {
                // A difference below double.Epsilon only happens for equal values, so an unchanged
                // stop, like null to null, raises nothing.
                if (this.initialStop.HasValue && value.HasValue
                    && Math.Abs(this.initialStop.Value - value.Value) < double.Epsilon)
                {
                    return;
                }
                if (!this.initialStop.HasValue && !value.HasValue)
                {
                    return;
                }

                // A change notifies the text form and the risk figures derived from the stop.
                this.initialStop = value;
                OnPropertyChanged("InitialStop");
                OnPropertyChanged("InitialStopText");
                OnPropertyChanged("RMultiple");
                OnPropertyChanged("RiskCurrency");
                OnPropertyChanged("RiskTicks");
            }
        }

        [XmlIgnore]
        public string InitialStopText
        {
            get
            {
                if (!this.initialStop.HasValue)
                {
                    return string.Empty;
                }
                // Up to eight decimals in the user's culture with trailing zeros dropped, so
                // 4512.50 shows as 4512.5.
                return this.initialStop.Value.ToString("0.########", CultureInfo.CurrentCulture);
            }
            set
            {
                // Blank text clears the stop; unparseable text leaves it unchanged, and the
                // notification below still fires so a bound text box shows the stored value again.
                if (string.IsNullOrWhiteSpace(value))
                {
                    this.InitialStop = null;
                }
                else
                {
                    double parsed;
                    // NumberStyles.Any with the current culture accepts group separators and
                    // currency symbols, so "4,512.25" in an English culture becomes 4512.25.
                    if (double.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
                    {
                        this.InitialStop = parsed;
                    }
                }

                OnPropertyChanged("InitialStopText");
            }
        }

        public string Journal
        {
            get
            {
                return this.journal;
            }
            set
            {
                // Compared before null is replaced, so setting null on an empty journal still
                // stores empty and raises a change.
                if (this.journal == value)
                {
                    return;
                }
                this.journal = value ?? string.Empty;
                OnPropertyChanged("Journal");
            }
        }

        public List<TradeFill> Fills
        {
            get
            {
                return this.fills;
            }
            set
            {
                // No equality check: assigning any list, even the same one, raises both
                // notifications.
                this.fills = value;
                OnPropertyChanged("Fills");
                OnPropertyChanged("FillCount");
            }
        }

        [XmlIgnore]
        public int FillCount
        {
            get
            {
                return this.fills == null ? 0 : this.fills.Count;
            }
        }

        public string ScreenshotPath
        {
            get
            {
                return this.screenshotPath;
            }
            set
            {
                if (this.screenshotPath == value)
                {
                    return;
                }
                // The primary path feeds HasScreenshot, the count and the button label, so all of
                // them are raised again.
                this.screenshotPath = value ?? string.Empty;
                OnPropertyChanged("ScreenshotPath");
                OnPropertyChanged("HasScreenshot");
                OnPropertyChanged("ScreenshotCount");
                OnPropertyChanged("ChartButtonText");
            }
        }

        public List<string> ExtraScreenshots
        {
            get
            {
                return this.extraScreenshots;
            }
            set
            {
                this.extraScreenshots = value ?? new List<string>();
                OnPropertyChanged("ExtraScreenshots");
                OnPropertyChanged("ScreenshotCount");
                OnPropertyChanged("ChartButtonText");
            }
        }

        public string ScreenshotNote
        {
            get
            {
                return this.screenshotNote;
            }
            set
            {
                if (this.screenshotNote == value)
                {
                    return;
                }
                this.screenshotNote = value ?? string.Empty;
                OnPropertyChanged("ScreenshotNote");
            }
        }

        [XmlIgnore]
        public int SeqNo
        {
            get
            {
                return this.seqNo;
            }
            set
            {
                if (this.seqNo == value)
                {
                    return;
                }
                this.seqNo = value;
                OnPropertyChanged("SeqNo");
            }
        }

        [XmlIgnore]
        public double CumulativeNet
        {
            get
            {
                return this.cumulativeNet;
            }
            set
            {
                // double.Equals, unlike ==, treats NaN as equal to NaN, so repeated NaN
                // assignments don't notify again.
                if (this.cumulativeNet.Equals(value))
                {
                    return;
                }
                this.cumulativeNet = value;
                OnPropertyChanged("CumulativeNet");
                OnPropertyChanged("CumulativeNetBrush");
            }
        }

        [XmlIgnore]
        public Brush CumulativeNetBrush
        {
            get
            {
                // Zero maps to the neutral brush, the same three-way split PnlBrush uses for Pnl.
                if (this.cumulativeNet > 0)
                {
                    return TradeJournalTheme.PositiveBrush;
                }

                if (this.cumulativeNet < 0)
                {
                    return TradeJournalTheme.NegativeBrush;
                }

                return TradeJournalTheme.NeutralBrush;
            }
        }

        [XmlIgnore]
        public bool HasScreenshot
        {
            get
            {
                return !string.IsNullOrEmpty(this.screenshotPath);
            }
        }

        [XmlIgnore]
        public List<string> AllScreenshots
        {
            get
            {
                // Built fresh on each read: the primary path first, then the extras in order,
                // skipping blanks and repeats; primary "a" with extras "a", "" and "b" gives a and
                // b.
                List<string> shots = new List<string>();
                if (!string.IsNullOrEmpty(this.screenshotPath))
                {
                    shots.Add(this.screenshotPath);
                }
                if (this.extraScreenshots != null)
                {
                    foreach (string path in this.extraScreenshots)
                    {
                        if (!string.IsNullOrEmpty(path) && !shots.Contains(path))
                        {
                            shots.Add(path);
                        }
                    }
                }
                return shots;
            }
        }

        [XmlIgnore]
        public int ScreenshotCount
        {
            get
            {
                return this.AllScreenshots.Count;
            }
        }

        [XmlIgnore]
        public string ChartButtonText
        {
            get
            {
                int count = this.ScreenshotCount;
                // Zero or one screenshot shows "View"; two or more add the count, for example
                // "View 2".
                return count <= 1 ? "View" : "View " + count;
            }
        }

        [XmlIgnore]
        public bool IsLong
        {
            // Exact, case-sensitive match; any other Direction value counts as short for MppTicks
            // and DirectionBrush.
            get { return this.Direction == "Long"; }
        }

        [XmlIgnore]
        public TimeSpan HoldTime
        {
            get
            {
                // Missing or inverted times give zero, which FormatDuration renders as "-".
                if (this.ExitTime <= this.EntryTime)
                {
                    return TimeSpan.Zero;
                }

                return this.ExitTime - this.EntryTime;
            }
        }

        [XmlIgnore]
        public string HoldTimeText
        {
            get
            {
                return FormatDuration(this.HoldTime);
            }
        }

        // Per-contract risk in points: distance from entry to the initial/planned stop,
        // independent of the trade's stored GrossPnl sign (so shorts stay positive).
        [XmlIgnore]
        public double? RiskPoints
        {
            get
            {
                if (!this.initialStop.HasValue)
                {
                    return null;
                }

                var risk = Math.Abs(this.EntryPrice - this.initialStop.Value);
                // A stop at the entry price gives null rather than zero, so RMultiple never
                // divides by zero risk.
                return risk > 0 ? (double?)risk : null;
            }
        }

        [XmlIgnore]
        public double? RiskCurrency
        {
            get
            {
                var points = this.RiskPoints;
                if (!points.HasValue || this.PointValue <= 0)
                {
                    return null;
                }

                // Entry 4500, stop 4496, point value 50 and quantity 2 give 4 points x 50 x 2 =
                // 400.
                return points.Value * this.PointValue * this.Quantity;
            }
        }

        [XmlIgnore]
        public double? RiskTicks
        {
            get
            {
                var points = this.RiskPoints;
                if (!points.HasValue || this.TickSize <= 0)
                {
                    return null;
                }

                // The same 4 points at tick size 0.25 give 16 ticks, per contract rather than per
                // position.
                return points.Value / this.TickSize;
            }
        }

        [XmlIgnore]
        public double? RewardTicks
        {
            get
            {
                if (this.TickSize <= 0 || this.PointValue <= 0 || this.Quantity <= 0)
                {
                    return null;
                }

                // Per-contract ticks from the gross result, signed like GrossPnl: 500 gross on 2
                // contracts at tick 0.25 and point value 50 is 500 / 25 = 20 ticks.
                return this.GrossPnl / (this.TickSize * this.PointValue * this.Quantity);
            }
        }

        // The entry and exit prices as presented: rounded to the instrument's
        // tick precision plus two representation digits. Those two keep every
        // exact tick visible while hiding the binary noise a stored double
        // carries.
        [XmlIgnore]
        public double EntryPriceShown
        {
            get { return this.ShownPrice(this.EntryPrice); }
        }

        [XmlIgnore]
        public double ExitPriceShown
        {
            get { return this.ShownPrice(this.ExitPrice); }
        }

        private double ShownPrice(double price)
        {
            if (this.TickSize <= 0)
            {
                return price;
            }

            // Decimal scale of the tick size, read from bits 16 to 23 of the flags word: 0.25 has
            // scale 2, so prices round to 4 decimals, and 15 is the most Math.Round accepts.
            int decimals = (decimal.GetBits((decimal)this.TickSize)[3] >> 16) & 0xFF;
            return Math.Round(price, Math.Min(15, decimals + 2));
        }

        // The move after the exit, in cash on the whole position.
        [XmlIgnore]
        public double? PostExitCash
        {
            get
            {
                if (!this.PostExitTicks.HasValue || this.TickSize <= 0 || this.PointValue <= 0)
                {
                    return null;
                }

                // PostExitTicks is per contract; tick size times point value turns it into cash
                // per contract, and quantity scales that to the position.
                return this.PostExitTicks.Value * this.TickSize * this.PointValue * this.Quantity;
            }
        }

        // Maximum Potential Profit: what the exit could have taken at best.
        [XmlIgnore]
        public double? MppTicks
        {
            get
            {
                if (!this.PostExitTicks.HasValue || this.TickSize <= 0)
                {
                    return null;
                }

                // Realized ticks in the trade's favour plus the post-exit move: long from 4500 to
                // 4505 at tick 0.25 is 20 ticks, plus 8 post-exit ticks gives 28, while a short at
                // the same prices gives -20 + 8 = -12.
                var direction = this.IsLong ? 1.0 : -1.0;
                return (this.ExitPrice - this.EntryPrice) * direction / this.TickSize + this.PostExitTicks.Value;
            }
        }

        [XmlIgnore]
        public double? MppCash
        {
            get
            {
                var ticks = this.MppTicks;
                // TickSize is already known to be positive here, because MppTicks is null
                // otherwise.
                return !ticks.HasValue || this.PointValue <= 0
                    ? (double?)null
                    : ticks.Value * this.TickSize * this.PointValue * this.Quantity;
            }
        }

        [XmlIgnore]
        public double? MaeCash
        {
            get { return this.TicksToCash(this.MaeTicks); }
        }

        [XmlIgnore]
        public double? MfeCash
        {
            get { return this.TicksToCash(this.MfeTicks); }
        }

        private double? TicksToCash(double? ticks)
        {
            // Null when the ticks are missing or the instrument figures aren't positive; a zero
            // quantity gives 0, not null.
            return !ticks.HasValue || this.TickSize <= 0 || this.PointValue <= 0
                ? (double?)null
                : ticks.Value * this.TickSize * this.PointValue * this.Quantity;
        }

        [XmlIgnore]
        public string MaeTip
        {
            get
            {
                return this.ExcursionTip(
                    "Maximum Adverse Excursion: how far price went against you between entry and exit, from your average entry (long = entry - low, short = high - entry).");
            }
        }

        [XmlIgnore]
        public string MfeTip
        {
            get
            {
                return this.ExcursionTip(
                    "Maximum Favourable Excursion: how far price went in your favour between entry and exit, from your average entry (long = high - entry, short = entry - low).");
            }
        }

        private string ExcursionTip(string meaning)
        {
            // Always says what the ticks and the dollars mean: the same excursion
            // on nine contracts is nine times the money, and nobody should have to
            // find that out from the multiplication. When the ticks are missing,
            // the explanation says why instead of a bare dash.
            if (this.MaeTicks.HasValue || string.IsNullOrEmpty(this.ExcursionNote))
            {
                return meaning + " Ticks per contract, or $ on the whole position. "
                    + "Measured from NinjaTrader's tick history after the trade closes.";
            }

            return meaning + " Ticks per contract, or $ on the whole position. "
                + "Measured from NinjaTrader's tick history after the trade closes."
                + Environment.NewLine + Environment.NewLine
                + "Blank for this trade: " + this.ExcursionNote;
        }

        [XmlIgnore]
        public double? RMultiple
        {
            get
            {
                var risk = this.RiskCurrency;
                // Gross result over currency risk, so commission doesn't count: 600 gross against
                // 400 risk is 1.5, and a 200 loss is -0.5.
                return !risk.HasValue || risk.Value <= 0 ? (double?)null : this.GrossPnl / risk.Value;
            }
        }

        [XmlIgnore]
        public bool IsWinner
        {
            // A trade with Pnl exactly zero is neither a winner nor a loser.
            get { return this.Pnl > 0; }
        }

        [XmlIgnore]
        public bool IsLoser
        {
            get { return this.Pnl < 0; }
        }

        [XmlIgnore]
        public Brush PnlBrush
        {
            get
            {
                if (this.Pnl > 0)
                {
                    return TradeJournalTheme.PositiveBrush;
                }

                if (this.Pnl < 0)
                {
                    return TradeJournalTheme.NegativeBrush;
                }

                return TradeJournalTheme.NeutralBrush;
            }
        }

        [XmlIgnore]
        public Brush DirectionBrush
        {
            get
            {
                return this.IsLong ? TradeJournalTheme.PositiveBrush : TradeJournalTheme.NegativeBrush;
            }
        }

        // A hold time as the trader reads it: "4s", "4m 12s", "3h 05m", "2d 03h".
        public static string FormatDuration(TimeSpan ts)
        {
            // Zero or negative spans show "-".
            if (ts <= TimeSpan.Zero)
            {
                return "-";
            }

            if (ts.TotalMinutes < 1)
            {
                // Under a minute the seconds are rounded, so 59.6 seconds shows as "60s".
                return string.Format(CultureInfo.InvariantCulture, "{0:0}s", ts.TotalSeconds);
            }

            if (ts.TotalHours < 1)
            {
                // The leading unit is floored because {0:0} would round: 4 minutes 40 seconds is
                // "4m 40s", not "5m 40s".
                return string.Format(CultureInfo.InvariantCulture, "{0:0}m {1:00}s", Math.Floor(ts.TotalMinutes), ts.Seconds);
            }

            if (ts.TotalDays < 1)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:0}h {1:00}m", Math.Floor(ts.TotalHours), ts.Minutes);
            }

            // Days have no larger unit above them, so 50 hours is "2d 02h".
            return string.Format(CultureInfo.InvariantCulture, "{0:0}d {1:00}h", Math.Floor(ts.TotalDays), ts.Hours);
        }

        public void NotifyRefreshed()
        {
            // The post-exit and excursion values are plain auto-properties that raise nothing when
            // set, so code that fills them calls this afterwards to update bound views; the
            // screenshot figures are raised again too.
            OnPropertyChanged("PostExitTicks");
            OnPropertyChanged("PostExitCash");
            OnPropertyChanged("MppTicks");
            OnPropertyChanged("MppCash");
            OnPropertyChanged("MaeTicks");
            OnPropertyChanged("MfeTicks");
            OnPropertyChanged("MaeCash");
            OnPropertyChanged("MfeCash");
            OnPropertyChanged("MaeTip");
            OnPropertyChanged("MfeTip");
            OnPropertyChanged("HasScreenshot");
            OnPropertyChanged("ScreenshotPath");
            OnPropertyChanged("ScreenshotCount");
            OnPropertyChanged("ChartButtonText");
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copied to a local so a handler removed on another thread between the check and the
            // call can't lead to calling null.
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
