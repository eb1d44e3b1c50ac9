// STAND-IN for NinjaTrader 8's NinjaTrader.Data: live market data and the historical tick
// request. NinjaTrader is the host and cannot be had here; the tick history is what the host
// recorded through MarketData.RaiseLast. It is not NinjaTrader's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum MarketDataType { Last }

    public class MarketDataEventArgs : EventArgs
    {
        public MarketDataType MarketDataType { get; set; }
        public double Price { get; set; }
        public DateTime Time { get; set; }
    }

    public class MarketData
    {
        internal readonly List<MarketDataEventArgs> History = new List<MarketDataEventArgs>();

        public MarketDataEventArgs Last { get; private set; }
        public MarketDataEventArgs Bid { get; private set; }
        public MarketDataEventArgs Ask { get; private set; }

        public event EventHandler<MarketDataEventArgs> Update;

        /// <summary>Host side: a trade at this price. It becomes Last, joins the tick history and Update is raised.</summary>
        public void RaiseLast(double price, DateTime time)
        {
            var tick = new MarketDataEventArgs { MarketDataType = MarketDataType.Last, Price = price, Time = time };
            lock (History)
            {
                History.Add(tick);
                Last = tick;
            }
            EventHandler<MarketDataEventArgs> handler = Update;
            if (handler != null) handler(this, tick);
        }
    }

    public enum BarsPeriodType { Tick }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class Bars
    {
        private readonly List<double> prices;

        internal Bars(List<double> prices) { this.prices = prices; }

        public int Count { get { return prices.Count; } }
        public double GetHigh(int index) { return prices[index]; }
        public double GetLow(int index) { return prices[index]; }
    }

    /// <summary>Historical data between two times, answered later on another thread as NinjaTrader does.
    /// This stand-in serves 1-tick bars only.</summary>
    public class BarsRequest
    {
        private readonly Instrument instrument;
        private readonly DateTime from;
        private readonly DateTime to;

        public BarsRequest(Instrument instrument, DateTime from, DateTime to)
        {
            this.instrument = instrument;
            this.from = from;
            this.to = to;
        }

        public BarsPeriod BarsPeriod { get; set; }
        public Bars Bars { get; private set; }

        public void Request(Action<BarsRequest, ErrorCode, string> callback)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<MarketDataEventArgs> history = instrument.MarketData.History;
                lock (history)
                    Bars = new Bars(history.Where(t => t.Time >= from && t.Time <= to).Select(t => t.Price).ToList());
                callback(this, ErrorCode.NoError, string.Empty);
            });
        }
    }
}
