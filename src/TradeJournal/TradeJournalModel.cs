/*
 * Defines delegate shapes for supplying trades and fetching excursions, snapshot and screenshot
 * choices, and version constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using NinjaTrader.Cbi;

namespace NinjaTrader.TradeJournal {
    public delegate System.Collections.Generic.IEnumerable<TradeRecord> TradeSupplier(DateTime? from, DateTime? to);
    /// <summary>
    /// Hands back its two numbers and text through the callback, not a return value.
    /// </summary>
    public delegate void ExcursionFetch(TradeRecord rec, Action<double, double, string> done);

    public enum SnapshotMode { WholeWindow, ChartAreaOnly }
    public enum ScreenshotAccountFilter { AllTrades, LiveOnly }

    /// <summary>
    /// Major repeats the first part of Version, so change both together.
    /// </summary>
    public static class ProductVersion { public const string Version = "1.0.0"; public const int Major = 1; }
}
