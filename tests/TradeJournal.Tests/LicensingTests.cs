/*
 * Checks entitlement. A first start begins a trial that is written to every ITrialStore, and the
 * tests move JournalHost's ClockUtc to age it. Once the trial runs out it stops recording and
 * importing, and tampering with the stored record locks it. Also checks licence key shape, the
 * machine code form, and refusal to install text that is not a licence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NinjaTrader.Cbi;
using NinjaTrader.TradeJournal;
using Xunit;

// Job 11: the seven-day trial, the licence key and machine code checks, and installing a licence.
public class LicensingTests
{
    [Fact]
    public void AFirstStartBeginsTheTrialInEveryStoreAndPastSevenDaysTheJournalStopsWorking()
    {
        using (var host = new JournalHost())
        {
            EntitlementStatus first = Entitlement.Current;
            Assert.Equal(AccessState.Trial, first.State);
            Assert.Equal(7, first.DaysLeft);
            // Both stores hold the same trial record.
            Assert.NotNull(host.Stores[0].Read());
            Assert.Equal(host.Stores[0].Read(), host.Stores[1].Read());

            var es = new Instrument("ES 12-26", 0.25, 50);
            Account sim = host.Watched("Trial1");
            // Seven days and one minute after the start is just past the trial's end.
            host.ClockUtc = host.ClockUtc.AddDays(7).AddMinutes(1);
            Assert.Equal(AccessState.Locked, Entitlement.Refresh().State);
            Assert.False(host.Core.IsRecording);

            // While locked, fills on a watched account make no trade, ImportAllAccounts imports
            // nothing, and ImportHistory reports one error.
            sim.ApplyFill(es, OrderAction.Buy, 1, 6000.00, 0, DateTime.Now);
            sim.ApplyFill(es, OrderAction.Sell, 1, 6001.00, 0, DateTime.Now);
            Assert.Empty(host.Trades("Trial1"));
            Assert.Equal(0, host.Core.ImportAllAccounts());
            Assert.Single(host.Core.ImportHistory(new List<Account> { sim }, DateTime.Today, DateTime.Today).Errors);
            Assert.Empty(host.Trades("Trial1"));
        }
    }

    [Fact]
    public void AnEditedRecordEndsTheTrialAndAClockSetBackIsNotBelieved()
    {
        // start: false lets the test drive Entitlement.Refresh itself from the starting clock.
        using (var host = new JournalHost(start: false))
        {
            DateTime started = host.ClockUtc;
            Assert.Equal(7, Entitlement.Refresh().DaysLeft);
            host.ClockUtc = started.AddDays(5);
            // Five days in, 7 − 5 = 2 days are left.
            Assert.Equal(2, Entitlement.Refresh().DaysLeft);

            host.ClockUtc = started.AddDays(1);
            // Moving the clock back to day one still leaves 2 days, not 6, so time already counted
            // is kept.
            Assert.Equal(2, Entitlement.Refresh().DaysLeft);

            foreach (ITrialStore store in host.Stores)
                store.Write(store.Read().Replace("\"v\":1", "\"v\":2"));
            EntitlementStatus edited = Entitlement.Refresh();
            Assert.Equal(AccessState.Locked, edited.State);
            Assert.False(edited.AllowsJournaling);
        }
    }

    [Fact]
    public void LicenceKeyCheckGivesABuyerAnAnswerTheyCanActOn()
    {
        string body = Base64Url("tj:4711");
        // The outer spaces, the newline and the trailing dot are removed, and Key holds the tidied
        // text.
        KeyCheck good = LicenceKey.Check(" MLG1." + body + "\n.ABCDEFGHIJ_-1234. ");
        Assert.True(good.Ok);
        Assert.Equal("MLG1." + body + ".ABCDEFGHIJ_-1234", good.Key);

        // A last part shorter than expected gives BadShape, and so does null.
        Assert.Equal(LicenceKey.BadShape, LicenceKey.Check("MLG1." + body + ".SHORT").Message);
        Assert.Equal(LicenceKey.BadShape, LicenceKey.Check(null).Message);
        // The same shape with a different encoded middle part gives OtherApp.
        Assert.Equal(LicenceKey.OtherApp, LicenceKey.Check("MLG1." + Base64Url("xx:4711") + ".ABCDEFGHIJ_-1234").Message);
    }

    [Fact]
    public void MachineCodeIsSixteenCheckedCharactersForAnyWritingOfTheSameId()
    {
        string code = MachineCode.FromNinjaId("0123456789abcdef0123456789ABCDEF");
        Assert.Equal(16, code.Length);
        Assert.Equal(MachineCode.CheckCharacter(code.Substring(0, 15)), code[15]);
        // Hyphens and letter case in the id do not change the code.
        Assert.Equal(code, MachineCode.FromNinjaId("01234567-89AB-CDEF-0123-456789ABCDEF"));
        Assert.NotEqual(code, MachineCode.FromNinjaId("1123456789ABCDEF0123456789ABCDEF"));
        // 'G' is not a hex digit, so the id is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => MachineCode.FromNinjaId("0123456789ABCDEF0123456789ABCDEG"));
        // A 16-digit id does not normalise, so Normalise returns null.
        Assert.Null(MachineCode.Normalise("0123456789ABCDEF"));
    }

    [Fact]
    public void InstallingTextThatIsNotALicenceIsRefusedAndTheTrialGoesOn()
    {
        using (var host = new JournalHost(start: false))
        {
            LicenceResult result = Entitlement.Install("my licence key, I think");
            Assert.False(result.Ok);
            Assert.Equal(Licence.Invalid, result.Message);
            // A refused key is not written to licence.txt in the host folder.
            Assert.False(File.Exists(Path.Combine(host.Folder, "licence.txt")));
            Assert.Equal(AccessState.Trial, Entitlement.Current.State);
        }
    }

    /// <summary>
    /// Encodes in URL-safe Base64 with padding removed, the form the key's middle part takes.
    /// </summary>
    private static string Base64Url(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
