/*
 * Edits a clone of the live settings and saves it through UpdateSettings. After a restart, it
 * checks that the loaded copy applies the delays and the screenshot filter.
 */
using NinjaTrader.TradeJournal;
using Xunit;

// Job 10: settings saved through the journal are loaded on the next start and used.
public class SettingsTests
{
    [Fact]
    public void SettingsSavedThroughTheJournalAreLoadedOnTheNextStartAndUsed()
    {
        using (var host = new JournalHost())
        {
            // Cloning keeps edits off the live settings until UpdateSettings applies them.
            JournalSettings s = host.Core.Settings.Clone();
            s.DefaultDelaySeconds = 30;
            s.InstrumentDelays.Add(new InstrumentDelay { Instrument = " mes ", Seconds = 5 });
            s.ScreenshotAccounts = ScreenshotAccountFilter.AllTrades;
            host.Core.UpdateSettings(s);

            host.Restart();

            JournalSettings loaded = host.Core.Settings;
            Assert.NotSame(s, loaded);
            // The " mes " entry matches "MES", so names are trimmed and compared ignoring case.
            // The unlisted "ES" falls back to the 30-second default.
            Assert.Equal(5, loaded.GetDelaySeconds("MES"));
            Assert.Equal(30, loaded.GetDelaySeconds("ES"));
            // AllTrades captures for the false case, and LiveOnly captures only when the argument
            // is true.
            Assert.True(loaded.ShouldCaptureFor(false));
            loaded.ScreenshotAccounts = ScreenshotAccountFilter.LiveOnly;
            Assert.False(loaded.ShouldCaptureFor(false));
            Assert.True(loaded.ShouldCaptureFor(true));
        }
    }
}
