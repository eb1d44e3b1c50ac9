/*
 * Holds a compile-time constant that marks this build as commercial.
 */
using System.Security.Cryptography;
using NinjaTrader.Gui;

namespace NinjaTrader.TradeJournal {
    public static class Edition { public const bool Commercial = true; }
}
