/*
 * Builds a settings dialog for the risk rules from a XAML string, loads the shared journal
 * settings into its controls and, on Save, writes an edited copy back through
 * JournalCore.Instance.UpdateSettings. The constructor parses Xaml, looks up each named control,
 * wires the buttons and then calls Load, so every field is filled before any button handler can
 * run. Apply works on a clone of the settings. For any box that does not parse it keeps the saved
 * value, and it clamps the rest to fixed ranges. The lock list is read and lifted through
 * JournalCore.Instance.Risk, and the Test button previews the alert using the values currently
 * typed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Win32;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
using NinjaTrader.TradeJournal;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Discipline settings: daily PnL caps, session reset and "do not give back the day",
    /// the consecutive-losing-trade warning / lock, and the active lock list + manual unlock.
    /// </summary>
    public class TradeJournalRiskWindow : NTWindow
    {
        /// <summary>
        /// Shown verbatim inside a single-quoted XAML attribute in Xaml, so it must contain no
        /// apostrophe, ampersand or angle bracket or XamlReader.Parse will fail.
        /// </summary>
        public const string BetaWarning =
            "Beta - still being tested and may not behave as described. It can close positions and cancel "
          + "orders. You use it entirely at your own risk and accept all liability; the author accepts no "
          + "liability for any loss it causes or fails to prevent.";

        /// <summary>
        /// One check box per listed account, with the account name in Tag. BuildAccountList refills
        /// it and Apply reads it back. It is empty when no account could be listed, and Apply then
        /// keeps the saved choice.
        /// </summary>
        private readonly List<CheckBox> accountBoxes = new List<CheckBox>();

        private CheckBox    enabledBox;
        private CheckBox    flattenBox;
        private ComboBox    scopeBox;
        private StackPanel  accountPanel;
        private TextBox     sessionResetBox;
        private TextBox     soundPathBox;

        private CheckBox    profitTargetBox;
        private TextBox     profitTargetAmount;
        private CheckBox    lossLimitBox;
        private TextBox     lossLimitAmount;

        private CheckBox    giveBackBox;
        private TextBox     giveBackMinBox;
        private TextBox     giveBackPercentBox;

        private CheckBox    warnBox;
        private TextBox     warnCountBox;
        private TextBox     streakMessageBox;

        private CheckBox    streakLockBox;
        private TextBox     streakLockCountBox;

        /// <summary>
        /// Holds either the one-line "nothing locked" text or one line per lock, and its colour is
        /// switched between the neutral and negative brushes to match.
        /// </summary>
        private TextBlock   locksText;

        public TradeJournalRiskWindow()
        {
            Caption = "Trade Journal - Risk and discipline (Beta)";
            Width = 660; Height = 760;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The XAML text builds the whole visual tree. Every FindName below depends on the
            // x:Name values in Xaml matching these strings exactly. A missing name leaves the
            // field null, and Load would then fail on it.
            FrameworkElement root = (FrameworkElement)XamlReader.Parse(Xaml);
            Content = root;

            enabledBox         = (CheckBox)root.FindName("EnabledBox");
            flattenBox         = (CheckBox)root.FindName("FlattenBox");
            scopeBox           = (ComboBox)root.FindName("ScopeBox");
            accountPanel       = (StackPanel)root.FindName("AccountPanel");
            sessionResetBox    = (TextBox)root.FindName("SessionResetBox");
            soundPathBox       = (TextBox)root.FindName("SoundPathBox");

            profitTargetBox    = (CheckBox)root.FindName("ProfitTargetBox");
            profitTargetAmount = (TextBox)root.FindName("ProfitTargetAmount");
            lossLimitBox       = (CheckBox)root.FindName("LossLimitBox");
            lossLimitAmount    = (TextBox)root.FindName("LossLimitAmount");

            giveBackBox        = (CheckBox)root.FindName("GiveBackBox");
            giveBackMinBox     = (TextBox)root.FindName("GiveBackMinBox");
            giveBackPercentBox = (TextBox)root.FindName("GiveBackPercentBox");

            warnBox            = (CheckBox)root.FindName("WarnBox");
            warnCountBox       = (TextBox)root.FindName("WarnCountBox");
            streakMessageBox   = (TextBox)root.FindName("MessageBox");

            streakLockBox      = (CheckBox)root.FindName("StreakLockBox");
            streakLockCountBox = (TextBox)root.FindName("StreakLockCountBox");

            locksText          = (TextBlock)root.FindName("LocksText");

            // Save applies before closing, and Cancel closes without touching the settings. The
            // XAML also marks these buttons IsDefault and IsCancel, so Enter and Escape act the
            // same way.
            Hook(root, "OkButton",     (s, e) => { Apply(); Close(); });
            Hook(root, "CancelButton", (s, e) => { Close(); });
            Hook(root, "BrowseSoundButton", (s, e) => BrowseSound());
            Hook(root, "TestSoundButton",   (s, e) => TestAlert());
            Hook(root, "UnlockButton",      (s, e) => UnlockAll());
            Hook(root, "RefreshLocksButton", (s, e) => RefreshLocks());

            // Load must run after every field above has been looked up, because it writes into all
            // of them.
            Load();

            // Called last, once the controls already hold the loaded values.
            LockView.Attach(this, root);
        }

        private void Hook(FrameworkElement root, string name, RoutedEventHandler handler)
        {
            // If the named element is missing or is not a Button, the handler is quietly left
            // unattached rather than throwing.
            Button b = root.FindName(name) as Button;
            if (b != null) b.Click += handler;
        }

        // ------------------------------------------------------------------ load / apply

        private void Load()
        {
            // Only reads the live settings object. Nothing is written back until Apply hands a
            // modified clone to UpdateSettings.
            JournalSettings s = JournalCore.Instance.Settings;
            enabledBox.IsChecked = s.RiskEnabled;
            flattenBox.IsChecked = s.FlattenOnLock;
            // The index order All=0, LiveOnly=1, anything else=2 must match both the ComboBoxItem
            // order in Xaml and the reverse mapping in Apply. This value replaces the
            // SelectedIndex='1' set in the XAML.
            scopeBox.SelectedIndex = s.RiskAccounts == RiskAccountScope.All ? 0
                                   : s.RiskAccounts == RiskAccountScope.LiveOnly ? 1 : 2;
            // Always written as two-digit hour and minute in the invariant culture, for example 9
            // and 5 become "09:05", which TryParseTimeOfDay reads straight back.
            sessionResetBox.Text = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}",
                                                 s.SessionResetHour, s.SessionResetMinute);
            soundPathBox.Text = s.AlertSoundPath ?? string.Empty;

            profitTargetBox.IsChecked    = s.DailyProfitTargetEnabled;
            // "0.##" drops trailing zeros and uses no thousands separator, so 1500.50 shows as
            // "1500.5" in the current culture and parses back through ParseDouble's first attempt.
            profitTargetAmount.Text      = s.DailyProfitTarget.ToString("0.##", CultureInfo.CurrentCulture);
            lossLimitBox.IsChecked       = s.DailyLossLimitEnabled;
            lossLimitAmount.Text         = s.DailyLossLimit.ToString("0.##", CultureInfo.CurrentCulture);

            giveBackBox.IsChecked        = s.GiveBackEnabled;
            giveBackMinBox.Text          = s.GiveBackMinRealized.ToString("0.##", CultureInfo.CurrentCulture);
            giveBackPercentBox.Text      = s.GiveBackPercent.ToString("0.##", CultureInfo.CurrentCulture);

            warnBox.IsChecked            = s.LossStreakWarnEnabled;
            warnCountBox.Text            = s.LossStreakWarnCount.ToString(CultureInfo.CurrentCulture);
            // A null message shows the default text, so the box is never blank on opening unless
            // an empty string was saved.
            streakMessageBox.Text        = s.LossStreakMessage ?? JournalSettings.DefaultLossStreakMessage;

            streakLockBox.IsChecked      = s.LossStreakLockEnabled;
            streakLockCountBox.Text      = s.LossStreakLockCount.ToString(CultureInfo.CurrentCulture);

            // The saved choice is a comma-separated name list, which Apply builds.
            // RiskGuard.IsChosen decides which boxes start ticked.
            BuildAccountList(s.RiskChosenAccounts);
            RefreshLocks();
        }

        private void BuildAccountList(string chosen)
        {
            accountBoxes.Clear();
            accountPanel.Children.Clear();

            List<Account> accounts = new List<Account>();
            try
            {
                // Copies the collection under its own lock so enumeration below does not race with
                // accounts being added or removed.
                lock (Account.All) accounts.AddRange(Account.All);
            }
            catch
            {
            }

            // An empty list comes either from no accounts or from an exception swallowed above. In
            // both cases no check boxes exist, and accountBoxes stays empty.
            if (accounts.Count == 0)
            {
                accountPanel.Children.Add(new TextBlock { Text = "No accounts are connected right now.",
                                                          Foreground = TradeJournalTheme.NeutralBrush });
                return;
            }

            // Sorted case-insensitively by name so the list order is stable between openings.
            foreach (Account a in accounts.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (a == null) continue;
                // Tag keeps the bare name because Content has the live or sim suffix appended, and
                // Apply must save names only.
                CheckBox cb = new CheckBox
                {
                    Content = a.Name + (JournalCore.IsLiveAccount(a) ? "   (live)" : "   (sim / demo)"),
                    Tag = a.Name,
                    IsChecked = RiskGuard.IsChosen(chosen, a.Name),
                    Margin = new Thickness(0, 1, 0, 1)
                };
                accountBoxes.Add(cb);
                accountPanel.Children.Add(cb);
            }
        }

        private void Apply()
        {
            // Edits go into a clone so that a half-parsed form never touches the settings in use.
            // UpdateSettings at the end replaces them in one call.
            JournalSettings s = JournalCore.Instance.Settings.Clone();

            s.RiskEnabled   = enabledBox.IsChecked == true;
            s.FlattenOnLock = flattenBox.IsChecked == true;
            // Inverse of the mapping in Load. Any index other than 0 or 1 is treated as the
            // ticked-accounts scope.
            s.RiskAccounts  = scopeBox.SelectedIndex == 0 ? RiskAccountScope.All
                            : scopeBox.SelectedIndex == 1 ? RiskAccountScope.LiveOnly
                                                          : RiskAccountScope.Chosen;
            // With no accounts connected there are no boxes to read, so the earlier choice stands.
            if (accountBoxes.Count > 0)
                s.RiskChosenAccounts = string.Join(", ", accountBoxes.Where(cb => cb.IsChecked == true)
                                                                     .Select(cb => Convert.ToString(cb.Tag))
                                                                     .ToArray());

            // If the text does not parse, the clone keeps its previous hour and minute, so a typo
            // leaves the session reset time unchanged.
            int h, m;
            if (TryParseTimeOfDay(sessionResetBox.Text, out h, out m))
            {
                s.SessionResetHour = h;
                s.SessionResetMinute = m;
            }
            s.AlertSoundPath = (soundPathBox.Text ?? string.Empty).Trim();

            s.DailyProfitTargetEnabled = profitTargetBox.IsChecked == true;
            // Each fallback is the value already in the clone, so an unreadable box keeps the
            // saved number. Readable values are clamped, for example "-200" becomes 0.
            s.DailyProfitTarget        = ParseDouble(profitTargetAmount.Text, s.DailyProfitTarget, 0, 1000000);
            s.DailyLossLimitEnabled    = lossLimitBox.IsChecked == true;
            s.DailyLossLimit           = ParseDouble(lossLimitAmount.Text, s.DailyLossLimit, 0, 1000000);

            s.GiveBackEnabled          = giveBackBox.IsChecked == true;
            s.GiveBackMinRealized      = ParseDouble(giveBackMinBox.Text, s.GiveBackMinRealized, 0, 1000000);
            // The percent is kept between 1 and 100. "150%" has its percent sign stripped, parses
            // as 150 and is stored as 100.
            s.GiveBackPercent          = ParseDouble(giveBackPercentBox.Text, s.GiveBackPercent, 1, 100);

            s.LossStreakWarnEnabled    = warnBox.IsChecked == true;
            // Counts are whole numbers from 1 to 50. "0" is stored as 1, "80" as 50, and "three"
            // keeps the saved count.
            s.LossStreakWarnCount      = ParseInt(warnCountBox.Text, s.LossStreakWarnCount, 1, 50);
            s.LossStreakMessage        = (streakMessageBox.Text ?? string.Empty).Trim();

            s.LossStreakLockEnabled    = streakLockBox.IsChecked == true;
            s.LossStreakLockCount      = ParseInt(streakLockCountBox.Text, s.LossStreakLockCount, 1, 50);

            // Checked after trimming, so a message of only spaces is also replaced by the default.
            if (string.IsNullOrEmpty(s.LossStreakMessage))
                s.LossStreakMessage = JournalSettings.DefaultLossStreakMessage;

            JournalCore.Instance.UpdateSettings(s);
        }

        // ------------------------------------------------------------------ locks

        private void RefreshLocks()
        {
            // Read fresh on each call, so the Refresh button shows locks that tripped while the
            // window was open.
            List<AccountLock> locks = JournalCore.Instance.Risk.GetLocks();
            if (locks.Count == 0)
            {
                locksText.Text = "No account is locked.";
                locksText.Foreground = TradeJournalTheme.NeutralBrush;
                return;
            }

            List<string> lines = new List<string>();
            // Each line reads like "Sim101 - locked until 17:00 Mon 3 Mar.  detail", with the
            // expiry in the user's culture.
            foreach (AccountLock l in locks.OrderBy(l => l.AccountName, StringComparer.OrdinalIgnoreCase))
                lines.Add(string.Format(CultureInfo.CurrentCulture, "{0} - locked until {1:HH:mm ddd d MMM}.  {2}",
                                        l.AccountName, l.ExpiresAt, l.Detail));

            locksText.Text = string.Join(Environment.NewLine, lines.ToArray());
            locksText.Foreground = TradeJournalTheme.NegativeBrush;
        }

        private void UnlockAll()
        {
            List<AccountLock> locks = JournalCore.Instance.Risk.GetLocks();
            // Refreshing even when nothing is locked clears any stale list left from an earlier
            // read.
            if (locks.Count == 0) { RefreshLocks(); return; }

            // The names in the question come from the same snapshot that is unlocked below, so the
            // user confirms exactly the accounts that will be lifted.
            MessageBoxResult confirm = MessageBox.Show(this,
                "Lift the lock on " + string.Join(", ", locks.Select(l => l.AccountName).ToArray()) + "?"
                + Environment.NewLine + Environment.NewLine
                + "The rule that tripped will trip again if the condition still holds.",
                "Trade Journal", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Unlocks by account name, one at a time, from the snapshot. Any lock added after the
            // snapshot stays.
            foreach (AccountLock l in locks)
                JournalCore.Instance.Risk.Unlock(l.AccountName);

            RefreshLocks();
        }

        // ------------------------------------------------------------------ sound

        private void BrowseSound()
        {
            try
            {
                // The .wav filter is listed first because Note in Xaml says other formats depend
                // on installed codecs. "All files" is still offered.
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = "Choose an alert sound",
                    Filter = "Wave files (*.wav)|*.wav|All files (*.*)|*.*"
                };
                if (dlg.ShowDialog(this) == true) soundPathBox.Text = dlg.FileName;
            }
            catch (Exception ex)
            {
                // Any failure opening the dialog is shown to the user instead of escaping the
                // click handler.
                MessageBox.Show(this, ex.Message, "Trade Journal");
            }
        }

        private void TestAlert()
        {
            // Mirrors Apply's rule that an empty or blank message falls back to the default text.
            string message = (streakMessageBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(message))
                message = JournalSettings.DefaultLossStreakMessage;

            // Preview with the values as they currently stand in the boxes, not the saved ones.
            JournalSettings s = JournalCore.Instance.Settings.Clone();
            s.LossStreakLockEnabled = streakLockBox.IsChecked == true;
            // Only the lock settings are overridden in the clone. The warn count is passed
            // separately, and all other fields stay at their saved values.
            s.LossStreakLockCount   = ParseInt(streakLockCountBox.Text, s.LossStreakLockCount, 1, 50);

            // Falls back to the saved warn count if the box does not parse, and clamps to 1-50
            // like Apply.
            int warn = ParseInt(warnCountBox.Text, s.LossStreakWarnCount, 1, 50);

            // The title shows the count, for example "3 losing trades in a row". The sound path is
            // taken from the box untrimmed-then-trimmed, so a path that is typed but not saved can
            // be tested.
            RiskAlertWindow.Show(string.Format(CultureInfo.CurrentCulture, "{0} losing trades in a row", warn), message,
                                 RiskGuard.BuildCounter(s, warn, "(this account)"),
                                 "Test alert - this is what you will see after a losing streak. It has no close button; use the one below.",
                                 false, (soundPathBox.Text ?? string.Empty).Trim());
        }

        // ------------------------------------------------------------------ parsing helpers

        /// <summary>
        /// Accepts 17:00, 17, 17.00, 1700 and 930. Anything else returns false and the caller
        /// keeps the previous value rather than writing garbage into the settings file.
        /// </summary>
        public static bool TryParseTimeOfDay(string text, out int hour, out int minute)
        {
            // Outputs are set first because out parameters must be assigned on every return path,
            // including the early false returns.
            hour = 0; minute = 0;
            // Dots become colons so that "17.00" is handled as "17:00".
            string t = (text ?? string.Empty).Trim().Replace('.', ':');
            if (t.Length == 0) return false;

            if (t.IndexOf(':') < 0)
            {
                // Without a colon, four characters split 2+2 ("1700" becomes "17:00"), three split
                // 1+2 ("930" becomes "9:30"), and any other length is read as whole hours ("17"
                // becomes "17:00"). "12345" becomes "12345:00" and then fails the hour range.
                if (t.Length == 4) t = t.Substring(0, 2) + ":" + t.Substring(2);
                else if (t.Length == 3) t = t.Substring(0, 1) + ":" + t.Substring(1);
                else t = t + ":00";
            }

            // Only the first two parts are checked, so "9:30:15" is accepted as 9:30.
            string[] parts = t.Split(new[] { ':' });
            if (parts.Length < 2) return false;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out hour)) return false;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minute)) return false;
            // Both parts parse as integers, but "24:00" or "9:75" are still rejected here by the
            // range check.
            return hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59;
        }

        private static int ParseInt(string text, int fallback, int min, int max)
        {
            int v;
            // Parsed in the current culture, matching how Load formats the counts. Any failure
            // returns the caller's fallback rather than a clamp.
            if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out v))
                return fallback;
            // Clamping happens only after a successful parse, for example 0 with min 1 becomes 1.
            return Math.Max(min, Math.Min(max, v));
        }

        private static double ParseDouble(string text, double fallback, double min, double max)
        {
            // Dollar and percent signs are stripped so that "$250" and "40%" both parse.
            string t = (text ?? string.Empty).Trim().Replace("$", string.Empty).Replace("%", string.Empty);
            double v;
            // The boxes show the user's culture, where the comma may be the decimal point; only
            // the invariant reading drops it as a thousands separator.
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v)
                && !double.TryParse(t.Replace(",", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return fallback;
            // NumberStyles.Float allows no thousands separator, so "1,250.50" fails the
            // current-culture attempt and the invariant retry reads it as 1250.5. In a culture
            // using a comma decimal, "12,5" succeeds first as 12.5.
            return Math.Max(min, Math.Min(max, v));
        }

        // ------------------------------------------------------------------ xaml

        internal static string Xaml
        {
            // Built from plain concatenation. Every label and note passed to Row, Note and Heading
            // goes unescaped into a single-quoted attribute and must avoid apostrophes, ampersands
            // and angle brackets.
            get
            {
                // Row 0 is a star-sized scrolling area holding all settings, and row 1 is an
                // auto-sized strip that keeps Save and Cancel visible while the content scrolls.
                // The x:Name values here are the strings the constructor looks up.
                return "<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:prim='clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework' Background='#FF1B1E23' TextElement.Foreground='#FFE8EAED' Margin='12'>" + TradeJournalTheme.Resources("Grid")
                  + "<Grid.RowDefinitions><RowDefinition Height='*'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>"

                  + "<ScrollViewer Grid.Row='0' VerticalScrollBarVisibility='Auto'><StackPanel Margin='0,0,24,0'>"

                  + "<Border x:Name='BetaPanel' BorderBrush='#FFFFC94D' Background='#FF2E2A1E' BorderThickness='1' CornerRadius='3' Padding='10,8' Margin='0,0,0,12'>"
                  + "<TextBlock Text='" + BetaWarning + "' TextWrapping='Wrap' Foreground='#FFFFC94D'/></Border>"

                  + "<CheckBox x:Name='EnabledBox' Content='Enforce the risk guardrails below' FontWeight='Bold' Margin='0,0,0,4'/>"
                  + Note("Off by default. These rules close live positions and cancel orders, so nothing here runs until you tick that box.")

                  + Row("Apply to", "<ComboBox x:Name='ScopeBox' Width='230' SelectedIndex='1'><ComboBoxItem Content='All accounts'/><ComboBoxItem Content='Live accounts only'/><ComboBoxItem Content='The accounts ticked below'/></ComboBox>")
                  + "<Border Margin='22,0,0,8' Padding='8' BorderThickness='1' BorderBrush='#FF3A4149' Background='#FF24282E' CornerRadius='3'><StackPanel x:Name='AccountPanel'/></Border>"

                  + Row("A new trading session starts at", "<TextBox x:Name='SessionResetBox' Width='70' ToolTip='Local clock. Locks lift at this time. Futures roll at 17:00 by convention.'/><TextBlock Text='(local time - locks lift here)' VerticalAlignment='Center' Margin='8,0,0,0' Foreground='#FF9AA3AD'/>")
                  + "<CheckBox x:Name='FlattenBox' Content='Close open positions and cancel resting orders when a rule trips' Margin='22,2,0,4'/>"
                  + Note("Strongly recommended. New orders are cancelled as they arrive, but NinjaTrader gives add-ons no way to veto an order before it reaches the broker - flattening is what actually takes the risk off.")

                  + Row("Alert sound", "<TextBox x:Name='SoundPathBox' Width='230'/><Button x:Name='BrowseSoundButton' Content='Browse' Padding='10,2' Margin='6,0,0,0'/><Button x:Name='TestSoundButton' Content='Test' Padding='10,2' Margin='6,0,0,0'/>")
                  + Note("Leave empty for the Windows exclamation sound. A .wav file works everywhere; other formats depend on the codecs installed.")

                  + Heading("1.  Profit and loss monitor")
                  + Note("Measured over the session on realized plus open P/L, so a runaway open trade cannot sail past the limit unnoticed. Tripping either one locks the account until the next session.")
                  + Row("Stop when the session reaches", "<CheckBox x:Name='ProfitTargetBox' VerticalAlignment='Center' Margin='0,0,8,0'/><TextBlock Text='+' VerticalAlignment='Center' Margin='0,0,4,0'/><TextBox x:Name='ProfitTargetAmount' Width='90'/>")
                  + Row("Stop when the session falls to", "<CheckBox x:Name='LossLimitBox' VerticalAlignment='Center' Margin='0,0,8,0'/><TextBlock Text='-' VerticalAlignment='Center' Margin='0,0,4,0'/><TextBox x:Name='LossLimitAmount' Width='90'/>")

                  + Heading("2.  Do not give back the day")
                  + "<CheckBox x:Name='GiveBackBox' Content='Liquidate when an open loss eats too much of what is already banked' Margin='22,0,0,6'/>"
                  + Row("Only once realized gains reach", "<TextBox x:Name='GiveBackMinBox' Width='90'/>")
                  + Row("Liquidate when the open loss exceeds", "<TextBox x:Name='GiveBackPercentBox' Width='60'/><TextBlock Text='% of those gains' VerticalAlignment='Center' Margin='6,0,0,0'/>")
                  + Note("Example at the defaults: 200 banked, and an open loss deeper than 96 flattens the position and locks the account.")

                  + Heading("3.  Consecutive losing trades")
                  + "<StackPanel Orientation='Horizontal' Margin='22,0,0,6'><CheckBox x:Name='WarnBox' VerticalAlignment='Center' Content='Show a message after' Margin='0,0,6,0'/><TextBox x:Name='WarnCountBox' Width='50'/><TextBlock Text='losses in a row' VerticalAlignment='Center' Margin='6,0,0,0'/></StackPanel>"
                  + "<TextBox x:Name='MessageBox' Margin='22,0,0,4' Height='58' AcceptsReturn='True' TextWrapping='Wrap' VerticalScrollBarVisibility='Auto'/>"
                  + Note("Shown on top of every window with no close button, so it has to be dismissed on purpose. It does not freeze NinjaTrader - a dialog that blocked the platform with a position open would be a trap, not a guardrail.")
                  + "<StackPanel Orientation='Horizontal' Margin='22,0,0,6'><CheckBox x:Name='StreakLockBox' VerticalAlignment='Center' Content='Lock the account after' Margin='0,0,6,0'/><TextBox x:Name='StreakLockCountBox' Width='50'/><TextBlock Text='losses in a row' VerticalAlignment='Center' Margin='6,0,0,0'/></StackPanel>"
                  + Note("The streak is counted from the journal, so restarting NinjaTrader does not reset it. A win or a scratch does.")

                  + Heading("Currently locked")
                  + "<Border Margin='22,0,0,6' Padding='8' BorderThickness='1' BorderBrush='#FF3A4149' Background='#FF24282E' CornerRadius='3'><TextBlock x:Name='LocksText' TextWrapping='Wrap'/></Border>"
                  + "<StackPanel Orientation='Horizontal' Margin='22,0,0,6'><Button x:Name='RefreshLocksButton' Content='Refresh' Padding='10,2' Margin='0,0,8,0'/><Button x:Name='UnlockButton' Content='Unlock now' Padding='10,2'/></StackPanel>"

                  + "</StackPanel></ScrollViewer>"

                  + "<StackPanel Grid.Row='1' Orientation='Horizontal' HorizontalAlignment='Right' Margin='0,10,0,0'>"
                  + "<Button x:Name='OkButton' Content='Save' Padding='18,4' Margin='0,0,8,0' IsDefault='True'/>"
                  + "<Button x:Name='CancelButton' Content='Cancel' Padding='14,4' IsCancel='True'/></StackPanel>"
                  + "</Grid>";
            }
        }

        /// <summary>
        /// Gives every labelled row the same 22-pixel indent and a fixed 250-pixel label column, so
        /// the controls line up whatever the label length.
        /// </summary>
        private static string Row(string label, string body)
        {
            return "<StackPanel Orientation='Horizontal' Margin='22,0,0,6'><TextBlock Text='" + label
                 + "' Width='250' VerticalAlignment='Center'/>" + body + "</StackPanel>";
        }

        /// <summary>
        /// Smaller, dimmer, wrapped help text at the same indent as Row.
        /// </summary>
        private static string Note(string text)
        {
            return "<TextBlock Text='" + text + "' TextWrapping='Wrap' FontSize='11' Margin='22,0,0,10' Foreground='#FF7C858F'/>";
        }

        /// <summary>
        /// Top margin larger than bottom, so a heading sits closer to the section it introduces.
        /// </summary>
        private static string Heading(string text)
        {
            return "<TextBlock Text='" + text + "' FontWeight='Bold' Margin='0,14,0,6'/>";
        }
    }
}
