using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace NinjaTrader.TradeJournal
{
    // Result of an update check. Failed = could not reach the server or read its
    // answer, which is not the same as reaching it and being up to date.
    public sealed class UpdateResult
    {
        /// <summary>
        /// Version, Url and Notes are only filled when Outcome is not Failed. Url and Notes may
        /// still be null when the manifest lacks them or holds non-strings.
        /// </summary>
        public UpdateOutcome Outcome { get; set; }
        public string Version { get; set; }
        public string Url { get; set; }
        public string Notes { get; set; }
    }

    // Asks the release manifest whether a newer version exists, and NOTHING else.
    public static class UpdateCheck
    {
        // Where the release manifest is published.
        public const string ManifestUrl =
            "https://www.talnozo.com/download/trading-journal-nt8/latest.json";

        // The known download page, used when a manifest URL cannot be trusted.
        public const string DownloadPage =
            "https://www.talnozo.com/download/trading-journal-nt8";

        // What gets opened from the manifest is forced back to this host, so a bad
        // or compromised manifest can never redirect the user elsewhere.
        private const string Site = "https://www.talnozo.com/";

        // Counts requests actually made.
        private static int requests = 0;
        public static int RequestsMade
        {
            get { return requests; }
        }

        public static UpdateResult Run(string manifestUrl, string currentVersion, int timeoutMs)
        {
            // The increment sits before the try, so every call is counted, including ones that
            // time out or throw.
            Interlocked.Increment(ref requests);
            try
            {
                // Older frameworks do not negotiate TLS 1.2 unless it is switched on.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(manifestUrl);
                request.Method = "GET";
                // Timeout bounds GetResponse, and ReadWriteTimeout bounds reading the body. Both
                // are in milliseconds.
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return Interpret(reader.ReadToEnd(), currentVersion);
                }
            }
            catch (Exception e)
            {
                // Logged, because "check for updates does not work" is otherwise
                // impossible to diagnose from a window that simply shows nothing.
                JournalStore.Log("Check for updates failed: " + e.Message);
                // Any exception ends here, including timeouts and non-success HTTP statuses, which
                // GetResponse raises as WebException.
                return new UpdateResult { Outcome = UpdateOutcome.Failed };
            }
        }

        // Separate from the network so the comparison can be tested without one.
        public static UpdateResult Interpret(string json, string currentVersion)
        {
            try
            {
                // System.Web.Extensions, already referenced, rather than adding a
                // NuGet package for one flat object.
                Dictionary<string, object> manifest =
                    new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object version;
                // The manifest must be a JSON object with a string "version". A numeric value such
                // as 2 yields Failed.
                if (manifest == null || !manifest.TryGetValue("version", out version)
                    || !(version is string))
                {
                    return new UpdateResult { Outcome = UpdateOutcome.Failed };
                }
                object url;
                manifest.TryGetValue("url", out url);
                object notes;
                manifest.TryGetValue("notes", out notes);

                string v = (string)version;
                // Compare throws on a non-numeric segment such as "2.1-beta", in either argument.
                // The catch below turns that into Failed.
                return new UpdateResult
                {
                    Outcome = Compare(v, currentVersion) > 0
                        ? UpdateOutcome.Available
                        : UpdateOutcome.Latest,
                    Version = v,
                    Url = url as string,
                    Notes = notes as string
                };
            }
            catch
            {
                return new UpdateResult { Outcome = UpdateOutcome.Failed };
            }
        }

        // Numeric per-segment so 2.0.10 ranks above 2.0.9.
        public static int Compare(string a, string b)
        {
            // Missing trailing segments count as 0, so "2.0" equals "2.0.0". For "2.0.10" against
            // "2.0.9", the third segments give 10 > 9, so the result is 1. A null argument throws.
            string[] x = a.Split('.');
            string[] y = b.Split('.');
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                int xi = i < x.Length ? int.Parse(x[i]) : 0;
                int yi = i < y.Length ? int.Parse(y[i]) : 0;
                if (xi != yi)
                {
                    return xi.CompareTo(yi);
                }
            }
            return 0;
        }

        // A manifest URL pointing anywhere other than our own site falls back to
        // the known download page rather than being opened.
        public static string SafeDownloadUrl(string url)
        {
            if (url == null || !url.StartsWith(Site, StringComparison.Ordinal))
            {
                return DownloadPage;
            }
            return url;
        }
    }
}
