using System.IO;

namespace NinjaTrader.TradeJournal
{
    /// <summary>Result of writing a chart screenshot.</summary>
    public class SnapshotResult
    {
        public string Path { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Success depends only on Path being non-empty. Error is not consulted.
        /// </summary>
        public bool Success { get { return !string.IsNullOrEmpty(Path); } }
    }
}
