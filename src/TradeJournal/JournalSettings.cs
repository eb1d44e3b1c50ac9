/*
 * Holds every journal setting with its default value, plus helpers that turn stored values into
 * what the screenshot code asks for. The constructor sets the defaults. Clone builds a new
 * instance, so the constructor runs first and the object initializer then overwrites each copied
 * property. The delay list is rebuilt entry by entry, so the copy and the original share no
 * InstrumentDelay objects. ResolvedScreenshotFolder, ShouldCaptureFor and GetDelaySeconds are
 * derived read-only views; the first is marked XmlIgnore, so XML serialization stores only
 * ScreenshotFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// Any new property also needs a line in Clone; otherwise copies carry the constructor default
    /// for it instead of the current value.
    /// </summary>
    [Serializable]
    public class JournalSettings
    {
        /// <summary>
        /// These defaults apply to fresh instances and to any property that deserialization or
        /// Clone does not set.
        /// </summary>
        public JournalSettings()
        {
            ScreenshotsEnabled    = true;
            ScreenshotAccounts    = ScreenshotAccountFilter.LiveOnly;
            // The delay and stop-lookback defaults sit inside the ranges the settings window
            // clamps to: 0 to 3600 for the delay and 5 to 3600 for the stop lookback.
            DefaultDelaySeconds   = 60;
            InstrumentDelays      = new List<InstrumentDelay>();
            ScreenshotFolder      = string.Empty;
            Mode                  = SnapshotMode.WholeWindow;
            MatchByMasterInstrument = true;
            CaptureAllMatchingCharts = false;
            StopLookbackSeconds   = 180;
            TrackPostExit         = true;
            MeasureExcursions     = true;
            AutoImportOnStart     = true;
            KeepProcessedIdsDays  = 45;
            HiddenColumns         = string.Empty;

            ShowCash              = false;
            //   Risk controls off by default, so installing the add-on never decides for the
            //   trader when they should stop trading.
            RiskEnabled            = false;
            RiskAccounts           = RiskAccountScope.LiveOnly;
            RiskChosenAccounts     = string.Empty;
            FlattenOnLock          = true;
            SessionResetHour       = 17; // 5 PM - start of the futures trading day
            SessionResetMinute     = 0;
            AlertSoundPath         = string.Empty;
            DailyProfitTargetEnabled = false;
            DailyProfitTarget        = 500.0;
            DailyLossLimitEnabled    = false;
            DailyLossLimit           = 300.0;
            GiveBackEnabled          = true;
            GiveBackMinRealized      = 100.0;
            GiveBackPercent          = 48.0;
            LossStreakWarnEnabled    = true;
            LossStreakWarnCount      = 2;
            LossStreakMessage        = DefaultLossStreakMessage;
            LossStreakLockEnabled    = true;
            LossStreakLockCount      = 5;
        }

        public bool ScreenshotsEnabled { get; set; }
        public ScreenshotAccountFilter ScreenshotAccounts { get; set; }
        public int DefaultDelaySeconds { get; set; }
        /// <summary>
        /// Callers or deserialization can set this list to null; GetDelaySeconds and Clone both
        /// check for that.
        /// </summary>
        public List<InstrumentDelay> InstrumentDelays { get; set; }
        /// <summary>
        /// An empty or whitespace value means the default folder is used; see
        /// ResolvedScreenshotFolder.
        /// </summary>
        public string ScreenshotFolder { get; set; }
        public SnapshotMode Mode { get; set; }
        public bool MatchByMasterInstrument { get; set; }
        public bool CaptureAllMatchingCharts { get; set; }
        public int StopLookbackSeconds { get; set; }
        public bool TrackPostExit { get; set; }
        public bool MeasureExcursions { get; set; }
        public bool AutoImportOnStart { get; set; }
        public int KeepProcessedIdsDays { get; set; }
        public string HiddenColumns { get; set; }

        public bool ShowCash { get; set; }
        public bool RiskEnabled { get; set; }
        public RiskAccountScope RiskAccounts { get; set; }
        public string RiskChosenAccounts { get; set; }
        public bool FlattenOnLock { get; set; }
        public int SessionResetHour { get; set; }
        public int SessionResetMinute { get; set; }
        public string AlertSoundPath { get; set; }
        public bool DailyProfitTargetEnabled { get; set; }
        public double DailyProfitTarget { get; set; }
        public bool DailyLossLimitEnabled { get; set; }
        public double DailyLossLimit { get; set; }
        public bool GiveBackEnabled { get; set; }
        public double GiveBackMinRealized { get; set; }
        public double GiveBackPercent { get; set; }
        public bool LossStreakWarnEnabled { get; set; }
        public int LossStreakWarnCount { get; set; }
        public string LossStreakMessage { get; set; }
        public bool LossStreakLockEnabled { get; set; }
        public int LossStreakLockCount { get; set; }
        //   The message behind the 'You're now more likely to revenge trade' wording. It is
        //   also the default, kept here so that wording lives in exactly one place.
        public const string DefaultLossStreakMessage =
            "You're now more likely to revenge trade. Please step away or tighten entry criteria.";

        /// <summary>Resolved folder - falls back to the journal folder so screenshots sit alongside the data.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public string ResolvedScreenshotFolder
        {
            get
            {
                // Whitespace-only counts as unset, so " " resolves to JournalStore.RootDir plus
                // "Screenshots". The result is recomputed on each call, so it follows RootDir if
                // that changes.
                if (!string.IsNullOrWhiteSpace(ScreenshotFolder))
                    return ScreenshotFolder;
                return Path.Combine(JournalStore.RootDir, "Screenshots");
            }
        }

        /// <summary>Whether a trade on this account should get a screenshot at all.</summary>
        public bool ShouldCaptureFor(bool isLiveAccount)
        {
            // Only AllTrades captures every trade. LiveOnly and any other enum value fall back to
            // the live flag, so LiveOnly with a sim account gives false.
            if (ScreenshotAccounts != ScreenshotAccountFilter.AllTrades)
                return isLiveAccount;
            return true;
        }

        /// <summary>Seconds to wait after exit for a root symbol, falling back to the default.</summary>
        public int GetDelaySeconds(string masterInstrument)
        {
            // Trims the argument and compares case-insensitively. When symbols repeat, the first
            // matching entry wins, and negative seconds become 0. For example, "nq " with entries
            // nq=90 and NQ=30 returns 90.
            if (!string.IsNullOrEmpty(masterInstrument) && InstrumentDelays != null)
            {
                string key = masterInstrument.Trim().ToUpperInvariant();
                foreach (InstrumentDelay d in InstrumentDelays)
                {
                    if (d != null && string.Equals(d.Instrument, key, StringComparison.OrdinalIgnoreCase))
                        return Math.Max(0, d.Seconds);
                }
            }
            // A null or empty symbol, a null list or no match all end here. For example, with the
            // default of 60, an unknown symbol gets 60, and a negative default is floored at 0.
            return Math.Max(0, DefaultDelaySeconds);
        }

        public JournalSettings Clone()
        {
            JournalSettings copy = new JournalSettings
            {
                ScreenshotsEnabled = ScreenshotsEnabled,
                ScreenshotAccounts = ScreenshotAccounts,
                DefaultDelaySeconds = DefaultDelaySeconds,
                ScreenshotFolder = ScreenshotFolder,
                Mode = Mode,
                MatchByMasterInstrument = MatchByMasterInstrument,
                CaptureAllMatchingCharts = CaptureAllMatchingCharts,
                StopLookbackSeconds = StopLookbackSeconds,
                TrackPostExit = TrackPostExit,
                MeasureExcursions = MeasureExcursions,
                AutoImportOnStart = AutoImportOnStart,
                KeepProcessedIdsDays = KeepProcessedIdsDays,
                HiddenColumns = HiddenColumns,
                ShowCash = ShowCash,
                RiskEnabled = RiskEnabled,
                RiskAccounts = RiskAccounts,
                RiskChosenAccounts = RiskChosenAccounts,
                FlattenOnLock = FlattenOnLock,
                SessionResetHour = SessionResetHour,
                SessionResetMinute = SessionResetMinute,
                AlertSoundPath = AlertSoundPath,
                DailyProfitTargetEnabled = DailyProfitTargetEnabled,
                DailyProfitTarget = DailyProfitTarget,
                DailyLossLimitEnabled = DailyLossLimitEnabled,
                DailyLossLimit = DailyLossLimit,
                GiveBackEnabled = GiveBackEnabled,
                GiveBackMinRealized = GiveBackMinRealized,
                GiveBackPercent = GiveBackPercent,
                LossStreakWarnEnabled = LossStreakWarnEnabled,
                LossStreakWarnCount = LossStreakWarnCount,
                LossStreakMessage = LossStreakMessage,
                LossStreakLockEnabled = LossStreakLockEnabled,
                LossStreakLockCount = LossStreakLockCount,
                InstrumentDelays = new List<InstrumentDelay>()
            };
            // A null source list gives the copy an empty list rather than null; string properties
            // can be shared because strings are immutable.
            if (InstrumentDelays != null)
                foreach (InstrumentDelay d in InstrumentDelays)
                    copy.InstrumentDelays.Add(new InstrumentDelay { Instrument = d.Instrument, Seconds = d.Seconds });
            return copy;
        }
    }
}
