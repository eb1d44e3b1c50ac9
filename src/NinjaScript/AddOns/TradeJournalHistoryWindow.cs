/*
 * A window that backfills the journal from NinjaTrader's stored trade history over a chosen date
 * range and set of accounts. The constructor parses the layout from XAML and finds the controls by
 * name. It wires the buttons, sets the range to the current week and lists the accounts, all
 * ticked. Last, it hands the content to LockView. Import reads the dates and ticked accounts on
 * the UI thread and runs JournalCore.ImportHistory on a thread-pool thread. It then marshals the
 * outcome back to ShowResult on the dispatcher, which fills the status line and shows a message
 * box.
 */
#pragma warning disable 1591

namespace NinjaTrader.NinjaScript.AddOns
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using NinjaTrader.Gui.Tools;
    using NinjaTrader.TradeJournal;

    /// <summary>
    /// Backfills the journal from NinjaTrader's own history.
    /// </summary>
    public class TradeJournalHistoryWindow : NTWindow
    {
        /// <summary>
        /// One box per listed account, in display order; each box's Tag holds its Account, which
        /// RunImport reads back.
        /// </summary>
        private readonly List<CheckBox> accountBoxes = new List<CheckBox>();
        private TextBox fromBox;
        private TextBox toBox;
        private TextBlock statusText;
        private Button importButton;
        private StackPanel accountPanel;

        public TradeJournalHistoryWindow()
        {
            Caption   = "Trade Journal - Load history";
            Width     = 560;
            Height    = 520;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // FindName below works because the named elements share the parsed root's name scope.
            FrameworkElement content = (FrameworkElement)XamlReader.Parse(Xaml);
            Content = content;

            fromBox      = (TextBox)content.FindName("FromBox");
            toBox        = (TextBox)content.FindName("ToBox");
            statusText   = (TextBlock)content.FindName("StatusText");
            importButton = (Button)content.FindName("ImportButton");
            accountPanel = (StackPanel)content.FindName("AccountPanel");

            // Hook skips names it cannot find, so a button missing from the XAML just does
            // nothing.
            Hook(content, "ImportButton", (s, e) => RunImport());
            Hook(content, "CloseButton",  (s, e) => Close());
            // DayOfWeek counts from Sunday as 0, so this week starts on Sunday: on a Wednesday (3)
            // the range runs from three days back to today.
            Hook(content, "WeekButton",   (s, e) => SetRange(DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek), DateTime.Today));
            // Both ends count as whole days, so -6 covers seven days, -29 thirty and -89 ninety.
            Hook(content, "Days7Button",  (s, e) => SetRange(DateTime.Today.AddDays(-6), DateTime.Today));
            Hook(content, "Days30Button", (s, e) => SetRange(DateTime.Today.AddDays(-29), DateTime.Today));
            Hook(content, "Days90Button", (s, e) => SetRange(DateTime.Today.AddDays(-89), DateTime.Today));
            Hook(content, "YearButton",   (s, e) => SetRange(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));

            // The window opens on the same range as the This week button.
            SetRange(DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek), DateTime.Today);
            BuildAccountList();
            // Attach comes after the controls are found and wired, and may swap the content for
            // the lock panel at once.
            LockView.Attach(this, content);
        }

        private void Hook(FrameworkElement root, string name, RoutedEventHandler handler)
        {
            Button button = root.FindName(name) as Button;
            if (button != null)
                button.Click += handler;
        }

        /// <summary>
        /// Dates are written in the current culture's short format, which ParseDate tries first
        /// when reading them back.
        /// </summary>
        private void SetRange(DateTime from, DateTime to)
        {
            fromBox.Text = from.ToString("d", CultureInfo.CurrentCulture);
            toBox.Text   = to.ToString("d", CultureInfo.CurrentCulture);
        }

        private void BuildAccountList()
        {
            List<NinjaTrader.Cbi.Account> accounts = new List<NinjaTrader.Cbi.Account>();
            try
            {
                // The shared account collection is locked while it is copied, and null entries are
                // dropped. A failure is logged and leaves the list empty.
                lock (NinjaTrader.Cbi.Account.All)
                    accounts.AddRange(NinjaTrader.Cbi.Account.All.Where(a => a != null));
            }
            catch (Exception ex)
            {
                JournalStore.Log("History window could not list accounts: " + ex.Message);
            }

            // With no accounts the panel shows a note and no boxes, so Import then stops at
            // "Select at least one account."
            if (accounts.Count == 0)
            {
                accountPanel.Children.Add(new TextBlock
                {
                    Text = "No accounts available.",
                    Foreground = TradeJournalTheme.NeutralBrush
                });
                return;
            }

            // Accounts are sorted by name ignoring case.
            foreach (NinjaTrader.Cbi.Account account in accounts.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
            {
                CheckBox box = new CheckBox
                {
                    Content = account.Name,
                    IsChecked = true,
                    Tag = account,
                    Margin = new Thickness(0, 0, 0, 3)
                };
                accountBoxes.Add(box);
                accountPanel.Children.Add(box);
            }
        }

        private void RunImport()
        {
            DateTime? from = ParseDate(fromBox.Text);
            DateTime? to   = ParseDate(toBox.Text);
            // If either box is blank or unreadable, the import stops here before anything is
            // queued.
            if (from == null || to == null) { statusText.Text = "Enter a start and end date."; return; }

            // The selection is built here, on the UI thread, because the check boxes can't be read
            // from the worker thread.
            List<NinjaTrader.Cbi.Account> selected =
                accountBoxes.Where(b => b.IsChecked == true)
                            .Select(b => b.Tag as NinjaTrader.Cbi.Account)
                            .Where(a => a != null)
                            .ToList();
            if (selected.Count == 0) { statusText.Text = "Select at least one account."; return; }

            // The button stays disabled until ShowResult runs, so a second click can't start
            // another import meanwhile.
            importButton.IsEnabled = false;
            statusText.Text = "Reading NinjaTrader's trade database...";
            // Plain copies of the dates are captured for the worker closure.
            DateTime fromDate = from.Value, toDate = to.Value;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                JournalCore.HistoryImportResult result = null;
                string failure = null;
                // Exceptions become a message, and ShowResult is queued back to the dispatcher
                // either way, so the button is re-enabled after success or failure.
                try { result = JournalCore.Instance.ImportHistory(selected, fromDate, toDate); }
                catch (Exception ex) { failure = ex.Message; JournalStore.Log("History import failed: " + ex); }

                Dispatcher.BeginInvoke(new Action(() => ShowResult(result, failure, fromDate, toDate)));
            });
        }

        private void ShowResult(JournalCore.HistoryImportResult result, string failure, DateTime from, DateTime to)
        {
            importButton.IsEnabled = true;

            // On failure, result is null, so this return must come before anything reads it.
            if (failure != null) { statusText.Text = "Import failed: " + failure; return; }

            // Zero trades gives the date-range message. Otherwise, for example, 3 trades from 6
            // executions reads "Added 3 trade(s) from 6 executions."
            string summary = result.Trades == 0
                ? "No new trades found between " + from.ToString("d", CultureInfo.CurrentCulture) +
                  " and " + to.ToString("d", CultureInfo.CurrentCulture) + "."
                : string.Format(CultureInfo.CurrentCulture,
                    "Added {0} trade(s) from {1} executions.", result.Trades, result.Executions);
            statusText.Text = summary;

            List<string> lines = new List<string> { summary };
            if (result.Trades > 0)
                lines.Add("Imported trades have no chart screenshot - the moment after the exit is long gone. Right-click a row and pick \"Re-capture chart now\" to grab the chart as it looks today.");
            // At most the first eight notes are shown, but every error is listed, and any error
            // switches the icon to a warning.
            lines.AddRange(result.Notes.Take(8));
            foreach (string error in result.Errors) lines.Add("Error: " + error);

            MessageBox.Show(this, string.Join(Environment.NewLine + Environment.NewLine, lines.ToArray()),
                "Trade Journal", MessageBoxButton.OK,
                result.Errors.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private static DateTime? ParseDate(string text)
        {
            // Blank text gives null. Otherwise the current culture is tried first and the
            // invariant culture second, so text in either format is accepted.
            if (string.IsNullOrWhiteSpace(text)) return null;
            DateTime value;
            if (DateTime.TryParse(text.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out value)) return value;
            if (DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out value)) return value;
            return null;
        }

        /// <summary>
        /// Layout for the window. Its x:Name values are the names the constructor and Hook look up,
        /// so renaming one here means renaming it there too.
        /// </summary>
        private static string Xaml
        {
            get
            {
                return
                    "<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
                    "xmlns:prim='clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework' " +
                    "Background='#FF1B1E23' TextElement.Foreground='#FFE8EAED' Margin='12'>" +
                    TradeJournalTheme.Resources("Grid") +
                    "<Grid.RowDefinitions>" +
                        "<RowDefinition Height='Auto'/><RowDefinition Height='Auto'/>" +
                        "<RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='Auto'/>" +
                    "</Grid.RowDefinitions>" +
                    "<StackPanel Grid.Row='0' Margin='0,0,0,10'>" +
                        "<TextBlock Text='Load past trades' FontWeight='Bold' Margin='0,0,0,4'/>" +
                        "<TextBlock TextWrapping='Wrap' Foreground='#FF9AA3AD' Text='Reads the trade database NinjaTrader keeps on disk - the same one the Trade Performance tab uses. Import from NT only sees the current session, so use this to backfill a week or a year. Trades already in the journal are left alone.'/>" +
                    "</StackPanel>" +
                    "<StackPanel Grid.Row='1' Margin='0,0,0,8'>" +
                        "<StackPanel Orientation='Horizontal' Margin='0,0,0,6'>" +
                            "<TextBlock Text='From' Width='42' VerticalAlignment='Center'/>" +
                            "<TextBox x:Name='FromBox' Width='110'/>" +
                            "<TextBlock Text='To' Width='28' VerticalAlignment='Center' Margin='14,0,0,0'/>" +
                            "<TextBox x:Name='ToBox' Width='110'/>" +
                        "</StackPanel>" +
                        "<WrapPanel>" +
                            "<Button x:Name='WeekButton' Content='This week' Padding='9,2' Margin='0,0,6,4'/>" +
                            "<Button x:Name='Days7Button' Content='Last 7 days' Padding='9,2' Margin='0,0,6,4'/>" +
                            "<Button x:Name='Days30Button' Content='Last 30 days' Padding='9,2' Margin='0,0,6,4'/>" +
                            "<Button x:Name='Days90Button' Content='Last 90 days' Padding='9,2' Margin='0,0,6,4'/>" +
                            "<Button x:Name='YearButton' Content='This year' Padding='9,2' Margin='0,0,0,4'/>" +
                        "</WrapPanel>" +
                    "</StackPanel>" +
                    "<TextBlock Grid.Row='2' Text='Accounts' FontWeight='Bold' Margin='0,6,0,4'/>" +
                    "<Border Grid.Row='3' Background='#FF1F2329' BorderBrush='#FF3A4149' BorderThickness='1' CornerRadius='2' Padding='8'>" +
                        "<ScrollViewer VerticalScrollBarVisibility='Auto'><StackPanel x:Name='AccountPanel'/></ScrollViewer>" +
                    "</Border>" +
                    "<StackPanel Grid.Row='4' Margin='0,10,0,0'>" +
                        "<TextBlock x:Name='StatusText' TextWrapping='Wrap' Margin='0,0,0,8' Foreground='#FF9AA3AD'/>" +
                        "<StackPanel Orientation='Horizontal' HorizontalAlignment='Right'>" +
                            "<Button x:Name='ImportButton' Content='Import' Padding='18,4' Margin='0,0,8,0' IsDefault='True'/>" +
                            "<Button x:Name='CloseButton' Content='Close' Padding='14,4' IsCancel='True'/>" +
                        "</StackPanel>" +
                    "</StackPanel>" +
                    "</Grid>";
            }
        }
    }
}
#pragma warning restore 1591
