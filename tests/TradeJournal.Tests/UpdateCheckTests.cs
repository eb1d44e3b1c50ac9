/*
 * Serves canned responses over HttpListener on a free loopback port from a background thread. It
 * checks UpdateCheck.Run's outcome for a newer version, the same version, a body that is not a
 * manifest, and a port with nothing listening. Also checks numeric version comparison, and that
 * SafeDownloadUrl keeps only links on the project's own download path.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.TradeJournal;
using Xunit;

// Job 12: check for updates against a release manifest served here on 127.0.0.1.
public class UpdateCheckTests
{
    [Fact]
    public void RunReadsTheManifestAndReportsWhatItFound()
    {
        int port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // IsBackground stops a thread still blocked in Serve from keeping the test process alive.
        var server = new Thread(() => Serve(listener)) { IsBackground = true };
        server.Start();
        try
        {
            string site = "http://127.0.0.1:" + port + "/";
            // Each call passes 1.0.0 as the running version, so 1.0.10 is newer.
            UpdateResult newer = UpdateCheck.Run(site + "newer.json", "1.0.0", 10000);
            Assert.Equal(UpdateOutcome.Available, newer.Outcome);
            Assert.Equal("1.0.10", newer.Version);
            Assert.Equal("https://www.talnozo.com/download/trading-journal-nt8/1.0.10", newer.Url);
            Assert.Equal("Faster loading.", newer.Notes);

            Assert.Equal(UpdateOutcome.Latest, UpdateCheck.Run(site + "latest.json", "1.0.0", 10000).Outcome);
            // broken.json gets the HTML fallback, which is not a manifest, so Run reports Failed.
            Assert.Equal(UpdateOutcome.Failed, UpdateCheck.Run(site + "broken.json", "1.0.0", 10000).Outcome);
        }
        finally
        {
            listener.Stop();
        }
        // The listener is stopped and a fresh free port has nothing on it, so the connection fails
        // and Run reports Failed.
        Assert.Equal(UpdateOutcome.Failed, UpdateCheck.Run("http://127.0.0.1:" + FreePort() + "/latest.json", "1.0.0", 10000).Outcome);
    }

    [Fact]
    public void VersionsCompareByNumberAndOnlyOurOwnSiteIsOpened()
    {
        // Parts compare as numbers, so 10 beats 9, and a missing part counts as 0.
        Assert.True(UpdateCheck.Compare("2.0.10", "2.0.9") > 0);
        Assert.Equal(0, UpdateCheck.Compare("2.0", "2.0.0"));

        string ours = "https://www.talnozo.com/download/trading-journal-nt8/1.0.10";
        Assert.Equal(ours, UpdateCheck.SafeDownloadUrl(ours));
        // A host that only begins with the site's name is a different host, so the fixed
        // DownloadPage is returned. Null falls back the same way.
        Assert.Equal(UpdateCheck.DownloadPage, UpdateCheck.SafeDownloadUrl("https://www.talnozo.com.evil.example/download"));
        Assert.Equal(UpdateCheck.DownloadPage, UpdateCheck.SafeDownloadUrl(null));
        // The page falls back to is one TalnozoLinks.Open opens.
        Assert.StartsWith(TalnozoLinks.SitePrefix, UpdateCheck.DownloadPage);
    }

    private static void Serve(HttpListener listener)
    {
        // GetContext throws once Stop is called, which ends the loop and the thread.
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }

            string path = context.Request.Url.AbsolutePath;
            // Any path other than the two manifests gets an HTML page.
            string body = path == "/newer.json"
                ? "{\"version\":\"1.0.10\",\"url\":\"https://www.talnozo.com/download/trading-journal-nt8/1.0.10\",\"notes\":\"Faster loading.\"}"
                : path == "/latest.json" ? "{\"version\":\"1.0.0\"}" : "<html>not a manifest</html>";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // The length is set before writing, so the client reads exactly the body.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, and stopping the probe frees it for the caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
