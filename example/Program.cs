// Trade Journal's example. It plays NinjaTrader's part for the add-on, through the stand-in in
// stubs/NinjaTrader: it starts the journal as the add-on's Configure state does, replays a session
// file line by line (each line stamped with the time it is replayed), stops the journal as the
// Terminated state does, and prints the trades the journal computed.
//
//   instrument,<full name>,<tick size>,<point value>
//   fill,<account>,<instrument>,<Buy|Sell>,<qty>,<price>[,<commission>]
//   stop,<account>,<instrument>,<Buy|Sell>,<qty>,<stop price>     a stop order placed
//   price,<instrument>,<last price>                               a tick
//   wait,<seconds>
//
// Accounts connect as Sim accounts before the journal starts, in the order the file names them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.TradeJournal;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: example <session.csv> [data folder]");
            return 2;
        }
        // Blank lines and lines starting with "#" are dropped, and every field is trimmed, so
        // "fill, A" parses the same as "fill,A".
        List<string[]> lines = File.ReadAllLines(args[0])
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#"))
            .Select(l => l.Split(',').Select(f => f.Trim()).ToArray())
            .ToList();

        Globals.UserDataDir = Path.GetFullPath(args.Length > 1 ? args[1] : "journal-data");
        var accounts = new Dictionary<string, Account>();
        // A first pass connects each account named by a fill or stop line before Start, in order
        // of first mention, so every later fill or stop finds its account in the dictionary.
        foreach (string[] f in lines)
            if ((f[0] == "fill" || f[0] == "stop") && !accounts.ContainsKey(f[1]))
                accounts[f[1]] = Account.Connect(f[1], Provider.Simulator);

        // Start comes only after every account is connected, as it would inside the platform.
        JournalCore.Instance.Start();

        var instruments = new Dictionary<string, Instrument>();
        foreach (string[] f in lines)
        {
            switch (f[0])
            {
                // An instrument line has to come before any fill, stop or price line naming it;
                // otherwise the dictionary lookup throws KeyNotFoundException.
                case "instrument":
                    instruments[f[1]] = new Instrument(f[1], Number(f[2]), Number(f[3]));
                    break;
                case "fill":
                    // The commission is the optional seventh field and defaults to 0. Every event
                    // is stamped with DateTime.Now, so only wait lines put time between events.
                    accounts[f[1]].ApplyFill(instruments[f[2]], Side(f[3]), int.Parse(f[4], CultureInfo.InvariantCulture),
                        Number(f[5]), f.Length > 6 ? Number(f[6]) : 0, DateTime.Now);
                    break;
                case "stop":
                    accounts[f[1]].RaiseOrderUpdate(new Order
                    {
                        Instrument = instruments[f[2]],
                        Name = "Stop loss",
                        OrderAction = Side(f[3]),
                        OrderType = OrderType.StopMarket,
                        Quantity = int.Parse(f[4], CultureInfo.InvariantCulture),
                        StopPrice = Number(f[5]),
                        Time = DateTime.Now
                    }, OrderState.Accepted);
                    break;
                case "price":
                    instruments[f[1]].MarketData.RaiseLast(Number(f[2]), DateTime.Now);
                    break;
                case "wait":
                    // This sleeps the real thread, so the journal sees real elapsed time between
                    // stamps; a fraction such as 0.5 is allowed because the field parses as a
                    // double.
                    Thread.Sleep(TimeSpan.FromSeconds(Number(f[1])));
                    break;
                default:
                    Console.Error.WriteLine("Skipped an unknown line: " + string.Join(",", f));
                    break;
            }
        }

        // The records are read only after Stop, so the printout is what the journal holds once the
        // Terminated state has run.
        JournalCore.Instance.Stop();

        // Trades print in exit order, whatever order they were recorded in.
        foreach (TradeRecord r in JournalCore.Instance.GetRecordsSnapshot().OrderBy(r => r.ExitTime))
        {
            string notes = string.Join("; ", new[] { r.ScreenshotNote, r.ExcursionNote }.Where(n => !string.IsNullOrEmpty(n)));
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0} {1} {2} x{3} entry {4} exit {5} net {6:0.00} stop {7} MAE/MFE {8}/{9} post-exit {10} {11}",
                r.Account, r.Instrument, r.Direction, r.Quantity, r.EntryPriceShown, r.ExitPriceShown, r.Pnl,
                r.InitialStop.HasValue ? r.InitialStop.Value.ToString(CultureInfo.InvariantCulture) : "-",
                Ticks(r.MaeTicks), Ticks(r.MfeTicks), Ticks(r.PostExitTicks), notes));
        }
        Console.WriteLine("Journal: " + JournalStore.TradesFile);
        return 0;
    }

    private static double Number(string text)
    {
        // Invariant culture, so "1.25" means the same on a machine whose decimal separator is a
        // comma.
        return double.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Anything other than "Buy" in any casing is taken as a Sell, including a mistyped side.
    /// </summary>
    private static OrderAction Side(string text)
    {
        return text.Equals("Buy", StringComparison.OrdinalIgnoreCase) ? OrderAction.Buy : OrderAction.Sell;
    }

    /// <summary>
    /// A missing value prints "-"; 3.5 prints "3.5t" and 2.0 prints "2t".
    /// </summary>
    private static string Ticks(double? ticks)
    {
        return ticks.HasValue ? ticks.Value.ToString("0.##", CultureInfo.InvariantCulture) + "t" : "-";
    }
}
