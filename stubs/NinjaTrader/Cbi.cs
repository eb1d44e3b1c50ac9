// STAND-IN for NinjaTrader 8's NinjaTrader.Cbi: accounts, orders, executions, positions and
// instruments. NinjaTrader is the host and cannot be had here; this holds only the members
// Trade Journal calls, plus what the example and the tests need to play the host: connect an
// account, apply a fill, raise an order update. It is not NinjaTrader's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
    public enum ConnectionStatus { Disconnected, Connected }
    public enum Provider { Playback, Simulator }
    public enum Mode { Live }
    public enum OrderState { Initialized, Submitted, Accepted, TriggerPending, Working, ChangePending, ChangeSubmitted, PartFilled, Filled, Cancelled }
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    public enum OrderType { Limit, StopMarket, StopLimit }
    public enum MarketPosition { Flat, Long, Short }
    public enum AccountItem { UnrealizedProfitLoss }
    public enum Currency { UsDollar }
    public enum PerformanceUnit { Currency }
    public enum LogLevel { Information, Warning }
    public enum ErrorCode { NoError }

    public class ConnectOptions
    {
        public Mode Mode { get; set; }
        public bool IsDemo { get; set; }
        public Provider Provider { get; set; }
    }

    public class Connection
    {
        public ConnectOptions Options { get; set; }
    }

    public class Account
    {
        /// <summary>The connected accounts. Callers lock it while they copy it.</summary>
        public static readonly List<Account> All = new List<Account>();

        private static long nextExecution;

        public Account(string name, Provider provider)
        {
            Name = name;
            Provider = provider;
            Denomination = Currency.UsDollar;
            Positions = new List<Position>();
            Orders = new List<Order>();
            Executions = new List<Execution>();
        }

        public string Name { get; private set; }
        public Provider Provider { get; private set; }
        public ConnectionStatus ConnectionStatus { get; set; }
        public Connection Connection { get; set; }
        public Currency Denomination { get; private set; }
        public List<Position> Positions { get; private set; }
        public List<Order> Orders { get; private set; }
        public List<Execution> Executions { get; private set; }

        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
        public event EventHandler<OrderEventArgs> OrderUpdate;

        /// <summary>Host side: the account connects and joins Account.All.</summary>
        public static Account Connect(string name, Provider provider)
        {
            var account = new Account(name, provider) { ConnectionStatus = ConnectionStatus.Connected };
            lock (All) All.Add(account);
            return account;
        }

        /// <summary>
        /// Host side: a fill, as a broker reports it. The position moves (averaging in, reducing,
        /// reversing), the execution is recorded with the signed position after it, and
        /// ExecutionUpdate is raised.
        /// </summary>
        public Execution ApplyFill(Instrument instrument, OrderAction action, int quantity, double price, double commission, DateTime time)
        {
            bool buy = action == OrderAction.Buy || action == OrderAction.BuyToCover;
            int after;
            lock (Positions)
            {
                Position position = Positions.FirstOrDefault(p => p.Instrument == instrument);
                if (position == null)
                {
                    position = new Position { Instrument = instrument };
                    Positions.Add(position);
                }
                position.Apply(buy ? quantity : -quantity, price);
                after = position.Signed;
                if (after == 0) Positions.Remove(position);
            }

            var execution = new Execution
            {
                Id = Interlocked.Increment(ref nextExecution),
                ExecutionId = Guid.NewGuid().ToString("N"),
                Account = this,
                Instrument = instrument,
                Name = action.ToString(),
                MarketPosition = buy ? MarketPosition.Long : MarketPosition.Short,
                Position = after,
                Quantity = quantity,
                Price = price,
                Commission = commission,
                Time = time
            };
            lock (Executions) Executions.Add(execution);
            RaiseExecutionUpdate(execution);
            return execution;
        }

        /// <summary>Host side: ExecutionUpdate for an execution, as a fill or a reconnect that repeats it.</summary>
        public void RaiseExecutionUpdate(Execution execution)
        {
            EventHandler<ExecutionEventArgs> handler = ExecutionUpdate;
            if (handler != null) handler(this, new ExecutionEventArgs { Execution = execution });
        }

        /// <summary>Host side: an order changes state; it is kept with its updates and OrderUpdate is raised.</summary>
        public void RaiseOrderUpdate(Order order, OrderState state)
        {
            var update = new OrderEventArgs { Order = order, OrderState = state, StopPrice = order.StopPrice };
            lock (Orders)
            {
                order.Account = this;
                order.OrderState = state;
                order.OrderUpdates.Add(update);
                if (!Orders.Contains(order)) Orders.Add(order);
            }
            EventHandler<OrderEventArgs> handler = OrderUpdate;
            if (handler != null) handler(this, update);
        }

        /// <summary>Cancels the instruments' working orders and closes their positions at the last price.</summary>
        public void Flatten(ICollection<Instrument> instruments)
        {
            // Here the close fills at once with no commission; in NinjaTrader, Flatten submits
            // orders and their fills arrive later through ExecutionUpdate.
            foreach (Instrument instrument in instruments)
            {
                List<Order> working;
                lock (Orders) working = Orders.Where(o => o.Instrument == instrument).ToList();
                Cancel(working);

                Position position;
                lock (Positions) position = Positions.FirstOrDefault(p => p.Instrument == instrument);
                if (position == null || position.Signed == 0) continue;
                double price = instrument.MarketData.Last != null ? instrument.MarketData.Last.Price : position.AveragePrice;
                ApplyFill(instrument, position.Signed > 0 ? OrderAction.Sell : OrderAction.BuyToCover,
                    Math.Abs(position.Signed), price, 0, DateTime.Now);
            }
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
                if (order.OrderState != OrderState.Filled && order.OrderState != OrderState.Cancelled)
                    RaiseOrderUpdate(order, OrderState.Cancelled);
        }

        /// <summary>Only the open P/L: the positions priced at their instruments' last price.</summary>
        public double Get(AccountItem item, Currency currency)
        {
            // The item and currency arguments are ignored and open P/L is always returned;
            // NinjaTrader's Account.Get returns whichever account item is asked for.
            double total = 0;
            lock (Positions)
                foreach (Position p in Positions)
                    if (p.Instrument.MarketData.Last != null)
                        total += p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, p.Instrument.MarketData.Last.Price);
            return total;
        }
    }

    public class MasterInstrument
    {
        public string Name { get; set; }
        public double TickSize { get; set; }
        public double PointValue { get; set; }
    }

    public class Instrument
    {
        private static readonly Dictionary<string, Instrument> known = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Host side: an instrument such as "ES 12-26"; its master is the name before the space.</summary>
        public Instrument(string fullName, double tickSize, double pointValue)
        {
            FullName = fullName;
            MasterInstrument = new MasterInstrument { Name = fullName.Split(' ')[0], TickSize = tickSize, PointValue = pointValue };
            MarketData = new MarketData();
            lock (known) known[fullName] = this;
        }

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }
        public MarketData MarketData { get; private set; }

        public static Instrument GetInstrument(string name)
        {
            Instrument found;
            lock (known) return name != null && known.TryGetValue(name, out found) ? found : null;
        }
    }

    public class Position
    {
        internal int Signed;

        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get { return Signed > 0 ? MarketPosition.Long : Signed < 0 ? MarketPosition.Short : MarketPosition.Flat; } }
        public int Quantity { get { return Math.Abs(Signed); } }
        public double AveragePrice { get; private set; }

        public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
        {
            // The unit is ignored and the result is always currency; NinjaTrader honours the
            // PerformanceUnit passed, such as points or ticks.
            return (price - AveragePrice) * Signed * Instrument.MasterInstrument.PointValue;
        }

        // Adding averages the price in; reducing keeps it; a reversal opens at the fill price.
        internal void Apply(int delta, double price)
        {
            if (Signed == 0 || Math.Sign(Signed) == Math.Sign(delta))
                AveragePrice = (AveragePrice * Math.Abs(Signed) + price * Math.Abs(delta)) / (Math.Abs(Signed) + Math.Abs(delta));
            else if (Math.Abs(delta) > Math.Abs(Signed))
                AveragePrice = price;
            Signed += delta;
            if (Signed == 0) AveragePrice = 0;
        }
    }

    public class Order
    {
        public Order()
        {
            OrderId = Guid.NewGuid().ToString("N");
            OrderUpdates = new List<OrderEventArgs>();
        }

        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public string Name { get; set; }
        public string OrderId { get; private set; }
        public OrderAction OrderAction { get; set; }
        public OrderState OrderState { get; set; }
        public OrderType OrderType { get; set; }
        public int Quantity { get; set; }
        public double StopPrice { get; set; }
        public DateTime Time { get; set; }
        public IList<OrderEventArgs> OrderUpdates { get; private set; }

        /// <summary>The trade database: the account's orders placed inside the range.</summary>
        public static ICollection<Order> DbGet(Account account, DateTime from, DateTime to)
        {
            lock (account.Orders) return account.Orders.Where(o => o.Time >= from && o.Time <= to).ToList();
        }
    }

    public class OrderEventArgs : EventArgs
    {
        public Order Order { get; set; }
        public OrderState OrderState { get; set; }
        public double StopPrice { get; set; }
    }

    public class Execution
    {
        public long Id { get; set; }
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public Order Order { get; set; }
        public string Name { get; set; }
        public string ExecutionId { get; set; }
        public MarketPosition MarketPosition { get; set; }
        /// <summary>The account's signed position in the instrument after this fill.</summary>
        public int Position { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
        public double Commission { get; set; }
        public DateTime Time { get; set; }

        /// <summary>The trade database: the account's executions inside the range.</summary>
        public static ICollection<Execution> DbGet(Account account, DateTime from, DateTime to)
        {
            lock (account.Executions) return account.Executions.Where(x => x.Time >= from && x.Time <= to).ToList();
        }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
    }

    public static class UserEntitlement
    {
        /// <summary>32 hex characters derived from this machine's name.</summary>
        public static string MachineId
        {
            get
            {
                using (MD5 md5 = MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)).Select(b => b.ToString("X2")));
            }
        }
    }

    public static class License
    {
        public static string MachineId { get { return UserEntitlement.MachineId; } }
    }
}
