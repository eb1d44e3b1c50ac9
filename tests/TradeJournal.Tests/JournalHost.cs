using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.TradeJournal;
using Xunit;

// The journal, NinjaTrader's globals and the licensing are process-wide, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays NinjaTrader's part for one test: a data folder of its own, licensing with its own trial
/// stores and clock (inside the trial unless the test moves the clock), no other account connected,
/// and the journal started as the add-on's Configure state starts it. Dispose stops it as the
/// Terminated state does.
/// </summary>
internal sealed class JournalHost : IDisposable
{
    public readonly string Folder;
    public readonly List<ITrialStore> Stores;
    public DateTime ClockUtc = DateTime.UtcNow;

    /// <summary>Settings are the program's defaults, except that connecting an account does not
    /// import it, so that a test's fills cannot race that import; <paramref name="configure"/> changes more.</summary>
    public JournalHost(Action<JournalSettings> configure = null, bool start = true)
    {
        // Account.All is process-wide, so accounts from an earlier test would otherwise still be
        // seen.
        lock (Account.All) Account.All.Clear();
        // A fresh folder per test keeps journal files, the log, the trial stores and the licence
        // apart.
        Folder = Path.Combine(Path.GetTempPath(), "trade-journal-tests", Guid.NewGuid().ToString("N"));
        Globals.UserDataDir = Folder;
        Stores = new List<ITrialStore>
        {
            new FileTrialStore(Path.Combine(Folder, "registry", "trial")),
            new FileTrialStore(Path.Combine(Folder, "machine", "trial.dat")),
        };
        Entitlement.Configure(new LicensingEnvironment
        {
            UtcNow = () => ClockUtc,
            Stores = Stores,
            ReadMachineId = () => UserEntitlement.MachineId,
            PublicKeyDer = Licence.ProductionPublicKeyDer,
            LicencePath = Path.Combine(Folder, "licence.txt"),
            NoticesPath = Path.Combine(Folder, "notices.txt"),
            WriteNotice = (text, warning) => { },
        });

        var settings = new JournalSettings { AutoImportOnStart = false };
        if (configure != null) configure(settings);
        // The settings are saved before Start so that the start reads them, including
        // AutoImportOnStart = false.
        JournalStore.SaveSettings(settings);
        if (start) Core.Start();
    }

    public JournalCore Core { get { return JournalCore.Instance; } }

    /// <summary>Connects a Sim account and waits until the journal watches it.</summary>
    public Account Watched(string name)
    {
        return Watch(new Account(name, Provider.Simulator));
    }

    /// <summary>Connects an account the test has already traded on and waits until the journal watches it.</summary>
    public Account Watch(Account account)
    {
        // Only a new log line counts, since an earlier start or a Restart may already have written
        // this one.
        int seen = Count("Watching account " + account.Name);
        // The account is marked connected before it joins Account.All, so it is already connected
        // whenever it is found there.
        account.ConnectionStatus = ConnectionStatus.Connected;
        lock (Account.All) Account.All.Add(account);
        WaitFor(() => Count("Watching account " + account.Name) > seen);
        return account;
    }

    /// <summary>Stops the journal and starts it again on the same folder, as a NinjaTrader restart does.</summary>
    public void Restart()
    {
        Core.Stop();
        Core.Start();
    }

    public List<TradeRecord> Trades(string account)
    {
        // Ordered by exit time, which the tests rely on when they index trades.
        return Core.GetRecordsSnapshot().Where(r => r.Account == account).OrderBy(r => r.ExitTime).ToList();
    }

    /// <summary>How often a line of the journal's log contains the text.</summary>
    public int Count(string text)
    {
        try
        {
            // FileShare.ReadWrite | Delete lets this read while the journal still holds the log
            // open.
            using (var stream = new FileStream(JournalStore.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd().Split('\n').Count(line => line.Contains(text));
        }
        catch (IOException)
        {
            // A log that does not exist yet counts as no lines; FileNotFoundException is an
            // IOException.
            return 0;
        }
    }

    public static void WaitFor(Func<bool> condition, int seconds = 60)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Polls every 50 ms and fails the test once the deadline passes.
            Assert.True(DateTime.UtcNow < deadline, "The condition did not come true within " + seconds + "s.");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        Core.Stop();
    }
}
