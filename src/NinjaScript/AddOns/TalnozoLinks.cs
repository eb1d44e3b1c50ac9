#pragma warning disable 1591

namespace NinjaTrader.NinjaScript.AddOns
{
    using System;
    using NinjaTrader.TradeJournal;

    /// <summary>
    /// Where the buy and re-download links live.
    ///
    /// Everything here goes through Open(), which refuses anything that is not an https
    /// talnozo.com URL.
    /// </summary>
    public static class TalnozoLinks
    {
        public const string Buy = "https://www.talnozo.com/apps/trading-journal-nt8";
        public const string LostKey = "https://www.talnozo.com/lost-key";
        public const string Download = "https://www.talnozo.com/download/trading-journal-nt8";
        public const string ActivatePrefix = "https://www.talnozo.com/activate?k=";
        public const string SitePrefix = "https://www.talnozo.com/";

        /// <summary>
        /// Opens a talnozo.com link in the default browser. Returns false for anything else.
        /// </summary>
        public static bool Open(string url)
        {
            // Ordinal prefix match on scheme and host; the trailing slash in SitePrefix rejects a
            // longer host that merely starts with the same name.
            if (url == null || !url.StartsWith(SitePrefix, StringComparison.Ordinal))
                return false;
            try
            {
                // The URL is handed to the shell, which opens it in the default browser.
                System.Diagnostics.Process.Start(url);
                return true;
            }
            catch (Exception ex)
            {
                // Failure is logged and reported as false instead of escaping into a click
                // handler.
                JournalStore.Log("Could not open " + url + ": " + ex.Message);
                return false;
            }
        }
    }
}
#pragma warning restore 1591
