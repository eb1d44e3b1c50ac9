/*
 * Shows an editing form for the journal's screenshot and collector settings, built at run time
 * from a XAML string, and writes the edits back through JournalCore. The constructor parses the
 * markup, looks up each named control, wires the buttons and then calls Load. Load copies
 * JournalCore.Instance.Settings into the controls and into a separate delays collection bound to
 * the grid. Apply works the other way: it clones the current settings, overwrites the fields this
 * form owns, clamps the numbers and passes the copy to UpdateSettings. Save runs Apply before
 * closing, Cancel closes without it, and the risk button applies first and reloads after its
 * dialog closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using NinjaTrader.TradeJournal;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Settings this form does not show, such as the risk limits, pass through Apply unchanged
    /// because Apply starts from a clone of the stored settings.
    /// </summary>
    public class TradeJournalSettingsWindow : NinjaTrader.Gui.Tools.NTWindow
    {
        /// <summary>
        /// Each control is looked up once by name in the constructor. Its name must match an x:Name
        /// in Xaml; otherwise the cast yields null and Load fails on first use.
        /// </summary>
        private CheckBox enabledBox;
        private CheckBox matchRootBox;
        private CheckBox captureAllChartsBox;
        private CheckBox trackPostExitBox;
        private CheckBox measureExcursionsBox;
        private CheckBox autoImportBox;
        private TextBox defaultDelayBox;
        private TextBox folderBox;
        private TextBox stopLookbackBox;
        private ComboBox modeBox;
        private ComboBox accountFilterBox;

        /// <summary>
        /// Working copy of the per-instrument delays that the grid edits. It holds new
        /// InstrumentDelay objects, so grid edits stay off the stored settings until Apply copies
        /// them back.
        /// </summary>
        private readonly ObservableCollection<InstrumentDelay> delays = new ObservableCollection<InstrumentDelay>();

        public TradeJournalSettingsWindow()
        {
            Caption = "Trade Journal - Settings";
            Width = 620;
            Height = 670;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // XamlReader.Parse needs the xmlns declarations inside the string and throws on
            // malformed markup, so a typo in Xaml makes the window fail to construct.
            FrameworkElement view = (FrameworkElement)XamlReader.Parse(Xaml);
            Content = view;

            enabledBox            = (CheckBox)view.FindName("EnabledBox");
            matchRootBox          = (CheckBox)view.FindName("MatchRootBox");
            captureAllChartsBox   = (CheckBox)view.FindName("CaptureAllChartsBox");
            trackPostExitBox      = (CheckBox)view.FindName("TrackPostExitBox");
            measureExcursionsBox  = (CheckBox)view.FindName("MeasureExcursionsBox");
            autoImportBox         = (CheckBox)view.FindName("AutoImportBox");
            defaultDelayBox       = (TextBox)view.FindName("DefaultDelayBox");
            folderBox             = (TextBox)view.FindName("FolderBox");
            stopLookbackBox       = (TextBox)view.FindName("StopLookbackBox");
            modeBox               = (ComboBox)view.FindName("ModeBox");
            accountFilterBox      = (ComboBox)view.FindName("AccountFilterBox");

            // The grid binds directly to delays, so rows the user adds or deletes change that
            // collection and nothing else.
            DataGrid grid = (DataGrid)view.FindName("DelayGrid");
            grid.ItemsSource = delays;

            // Save applies and then closes. Cancel only closes, so edits are discarded unless the
            // risk button has already applied them.
            Hook(view, "OkButton",              delegate { Apply(); Close(); });
            Hook(view, "CancelButton",          delegate { Close(); });
            Hook(view, "OpenFolderButton",      delegate { OpenFolder(); });
            // A new row takes the stored default delay, not the text currently typed in the
            // default-delay box. For example, a saved 60 with 90 typed gives a row of 60.
            Hook(view, "AddRowButton",          delegate { delays.Add(new InstrumentDelay { Instrument = string.Empty, Seconds = JournalCore.Instance.Settings.DefaultDelaySeconds }); });

            Hook(view, "RiskButton", delegate { OpenRiskWindow(); });
            // Load must run after the controls are found and the grid is bound, and before
            // LockView.Attach, so the controls already show the stored values when the view is
            // attached.
            Load();
            LockView.Attach(this, view);
        }

        /// <summary>
        /// Uses an as-cast, so a name that is missing or is not a Button is skipped silently. The
        /// control lookups in the constructor throw or leave nulls instead.
        /// </summary>
        private void Hook(FrameworkElement root, string name, RoutedEventHandler handler)
        {
            Button b = root.FindName(name) as Button;
            if (b != null) b.Click += handler;
        }

        private void Load()
        {
            JournalSettings s = JournalCore.Instance.Settings;
            enabledBox.IsChecked           = s.ScreenshotsEnabled;
            matchRootBox.IsChecked         = s.MatchByMasterInstrument;
            captureAllChartsBox.IsChecked  = s.CaptureAllMatchingCharts;
            trackPostExitBox.IsChecked     = s.TrackPostExit;
            measureExcursionsBox.IsChecked = s.MeasureExcursions;
            autoImportBox.IsChecked        = s.AutoImportOnStart;
            // Numbers are formatted with the current culture, the same culture ParseInt uses when
            // reading them back.
            defaultDelayBox.Text           = s.DefaultDelaySeconds.ToString(CultureInfo.CurrentCulture);
            stopLookbackBox.Text           = s.StopLookbackSeconds.ToString(CultureInfo.CurrentCulture);
            folderBox.Text                 = s.ResolvedScreenshotFolder;
            // ChartAreaOnly maps to index 1 and any other mode to index 0, matching the item order
            // in ModeBox. The account filter likewise maps AllTrades to 0 and everything else to
            // 1.
            modeBox.SelectedIndex          = s.Mode == SnapshotMode.ChartAreaOnly ? 1 : 0;
            accountFilterBox.SelectedIndex = s.ScreenshotAccounts == ScreenshotAccountFilter.AllTrades ? 0 : 1;

            delays.Clear();
            // Rows are shown sorted by symbol, ignoring case, and each is copied, so the stored
            // list keeps its own order and objects.
            foreach (InstrumentDelay d in s.InstrumentDelays.OrderBy(entry => entry.Instrument, StringComparer.OrdinalIgnoreCase))
                delays.Add(new InstrumentDelay { Instrument = d.Instrument, Seconds = d.Seconds });
        }

        private void Apply()
        {
            // Working on a clone means an exception before UpdateSettings leaves the stored
            // settings untouched. It also keeps every field this form does not show.
            JournalSettings s = JournalCore.Instance.Settings.Clone();
            // IsChecked is a nullable bool; comparing with true turns the indeterminate state
            // (null) into false.
            s.ScreenshotsEnabled      = enabledBox.IsChecked == true;
            s.MatchByMasterInstrument = matchRootBox.IsChecked == true;
            s.CaptureAllMatchingCharts = captureAllChartsBox.IsChecked == true;
            s.TrackPostExit           = trackPostExitBox.IsChecked == true;
            s.MeasureExcursions       = measureExcursionsBox.IsChecked == true;
            s.AutoImportOnStart       = autoImportBox.IsChecked == true;
            // The fallback is the clone's value, which is the current saved one. Text "90.5" fails
            // integer parsing and keeps 60, "5000" clamps to 3600, and a stop lookback of "2"
            // rises to the minimum of 5.
            s.DefaultDelaySeconds     = ParseInt(defaultDelayBox.Text, s.DefaultDelaySeconds, 0, 3600);
            s.StopLookbackSeconds     = ParseInt(stopLookbackBox.Text, s.StopLookbackSeconds, 5, 3600);
            // Any selection other than index 1, including -1 for no selection, saves WholeWindow.
            // For accounts, anything but index 0 saves LiveOnly.
            s.Mode                    = modeBox.SelectedIndex == 1 ? SnapshotMode.ChartAreaOnly : SnapshotMode.WholeWindow;
            s.ScreenshotAccounts      = accountFilterBox.SelectedIndex == 0 ? ScreenshotAccountFilter.AllTrades : ScreenshotAccountFilter.LiveOnly;

            // Leave the folder empty when it is the default subfolder, so moving the journal folder still works.
            string folder = (folderBox.Text ?? string.Empty).Trim();
            string defaultFolder = Path.Combine(JournalStore.RootDir, "Screenshots");
            // The comparison trims the text and ignores case, so a typed path that differs from
            // the default only in letter case still saves as empty. ResolvedScreenshotFolder then
            // rebuilds the path from JournalStore.RootDir.
            s.ScreenshotFolder = string.Equals(folder, defaultFolder, StringComparison.OrdinalIgnoreCase) ? string.Empty : folder;

            // The stored list is rebuilt from the grid. Rows with a null or blank symbol,
            // including a new row left empty, are dropped. Duplicates are kept, and
            // GetDelaySeconds then uses the first match.
            s.InstrumentDelays.Clear();
            foreach (InstrumentDelay d in delays)
            {
                if (d == null || string.IsNullOrWhiteSpace(d.Instrument)) continue;
                s.InstrumentDelays.Add(new InstrumentDelay { Instrument = d.Instrument, Seconds = d.Seconds });
            }

            // This is the only place the edited copy is handed back; every earlier step changes
            // the clone alone.
            JournalCore.Instance.UpdateSettings(s);
        }

        /// <summary>
        /// Returns fallback when text is null, empty or not an integer in the current culture, and
        /// otherwise clamps into min..max. NumberStyles.Integer allows surrounding whitespace and a
        /// leading sign, so "-10" with a min of 0 becomes 0.
        /// </summary>
        private static int ParseInt(string text, int fallback, int min, int max)
        {
            int value;
            if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        ///   Applies the screenshot settings first so that what is shown here can never
        ///   disagree with what the collector is doing, then opens the risk window over
        ///   this one and reloads afterwards.
        /// </summary>
        private void OpenRiskWindow()
        {
            // Because Apply runs here, pressing Cancel later in this window does not undo these
            // edits. The Load after the dialog shows the stored values again, which makes any
            // clamping or dropped blank rows visible.
            Apply();
            TradeJournalRiskWindow risk = new TradeJournalRiskWindow();
            risk.Owner = this;
            risk.ShowDialog();
            Load();
        }

        private void OpenFolder()
        {
            try
            {
                string folder = (folderBox.Text ?? string.Empty).Trim();
                // An empty box falls back to the saved folder, or to the default screenshots
                // folder when none is saved.
                if (string.IsNullOrEmpty(folder))
                    folder = JournalCore.Instance.Settings.ResolvedScreenshotFolder;

                // CreateDirectory does nothing if the folder already exists, so the Open button
                // works before any screenshot has been taken. Process.Start on a directory path
                // opens it in the shell.
                Directory.CreateDirectory(folder);
                Process.Start(folder);
            }
            catch (Exception ex)
            {
                // Bad paths, permission errors and start failures end here as a message box
                // instead of escaping from the click handler.
                MessageBox.Show(this, ex.Message, "Trade Journal");
            }
        }

        /// <summary>
        /// The string is rebuilt on each access. Every x:Name in it must match a FindName or Hook
        /// string in the constructor, and Load overwrites the SelectedIndex defaults. Row 2 has
        /// star height, so the delay grid takes the leftover space. Cell bindings commit on
        /// LostFocus, so an edit reaches the delays collection only when the cell loses focus.
        /// </summary>
        private static string Xaml
        {
            get
            {
                return "<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                       "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
                       "xmlns:prim='clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework' " +
                       "Background='#FF1B1E23' TextElement.Foreground='#FFE8EAED' Margin='12'>" +
                       TradeJournalTheme.Resources("Grid") +
                       "<Grid.RowDefinitions>" +
                       "<RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='Auto'/>" +
                       "</Grid.RowDefinitions>" +

                       "<StackPanel Grid.Row='0'>" +
                       "<TextBlock Text='Chart screenshot' FontWeight='Bold' Margin='0,0,0,6'/>" +
                       "<CheckBox x:Name='EnabledBox' Content='Capture a chart screenshot after every closed trade' Margin='0,0,0,6'/>" +
                       "<StackPanel Orientation='Horizontal' Margin='0,0,0,8'>" +
                       "<TextBlock Text='Take screenshots for' Width='190' VerticalAlignment='Center'/>" +
                       "<ComboBox x:Name='AccountFilterBox' Width='210' SelectedIndex='1' ToolTip='Live means a brokerage connection in Live mode that is not a demo. Sim, Playback, Backtest and broker demo accounts all count as not live.'>" +
                       "<ComboBoxItem Content='All trades'/>" +
                       "<ComboBoxItem Content='Live account trades only'/>" +
                       "</ComboBox></StackPanel>" +
                       "<StackPanel Orientation='Horizontal' Margin='0,0,0,6'>" +
                       "<TextBlock Text='Default delay after exit' Width='190' VerticalAlignment='Center'/>" +
                       "<TextBox x:Name='DefaultDelayBox' Width='70'/>" +
                       "<TextBlock Text='seconds' VerticalAlignment='Center' Margin='6,0,0,0' Foreground='#FF9AA3AD'/></StackPanel>" +
                       "<StackPanel Orientation='Horizontal' Margin='0,0,0,6'>" +
                       "<TextBlock Text='Capture' Width='190' VerticalAlignment='Center'/>" +
                       "<ComboBox x:Name='ModeBox' Width='210' SelectedIndex='0'>" +
                       "<ComboBoxItem Content='Whole chart window'/>" +
                       "<ComboBoxItem Content='Price panel only'/>" +
                       "</ComboBox></StackPanel>" +
                       "<StackPanel Orientation='Horizontal' Margin='0,0,0,6'>" +
                       "<TextBlock Text='Image folder' Width='190' VerticalAlignment='Center'/>" +
                       "<TextBox x:Name='FolderBox' Width='280'/>" +
                       "<Button x:Name='OpenFolderButton' Content='Open' Padding='10,2' Margin='6,0,0,0'/></StackPanel>" +
                       "<CheckBox x:Name='MatchRootBox' Content='Match any contract of the same symbol (ES 09-25 trade -&gt; any ES chart)' Margin='0,4,0,4'/>" +
                       "<CheckBox x:Name='CaptureAllChartsBox' Content='Capture every matching chart, not just one (all timeframes)' Margin='0,0,0,10'/>" +
                       "</StackPanel>" +

                       "<StackPanel Grid.Row='1'>" +
                       "<TextBlock Text='Per-instrument delay' FontWeight='Bold' Margin='0,6,0,2'/>" +
                       "<TextBlock Text='Volatile symbols need longer to show what price did after your exit. Use the root symbol, e.g. NQ, CL, MES.' TextWrapping='Wrap' Foreground='#FF9AA3AD' Margin='0,0,0,6'/>" +
                       "</StackPanel>" +

                       "<DataGrid x:Name='DelayGrid' Grid.Row='2' AutoGenerateColumns='False' CanUserAddRows='True' CanUserDeleteRows='True' " +
                       "HeadersVisibility='Column' RowHeaderWidth='0' MinHeight='120' Background='#FF1F2329' Foreground='#FFE8EAED' RowBackground='#FF1F2329' AlternatingRowBackground='#FF23282F' BorderBrush='#FF3A4149' BorderThickness='1' HorizontalGridLinesBrush='#FF2E353D' VerticalGridLinesBrush='#FF2E353D'>" +
                       "<DataGrid.Columns>" +
                       "<DataGridTextColumn Header='Symbol' Width='140' Binding='{Binding Instrument, Mode=TwoWay, UpdateSourceTrigger=LostFocus}'/>" +
                       "<DataGridTextColumn Header='Delay (seconds)' Width='140' Binding='{Binding Seconds, Mode=TwoWay, UpdateSourceTrigger=LostFocus}'/>" +
                       "<DataGridTemplateColumn Header='' Width='*'><DataGridTemplateColumn.CellTemplate><DataTemplate><TextBlock/></DataTemplate></DataGridTemplateColumn.CellTemplate></DataGridTemplateColumn>" +
                       "</DataGrid.Columns></DataGrid>" +

                       "<StackPanel Grid.Row='3' Margin='0,10,0,0'>" +
                       "<StackPanel Orientation='Horizontal' Margin='0,0,0,8'>" +
                       "<Button x:Name='AddRowButton' Content='Add symbol' Padding='10,3'/>" +
                       "<TextBlock Text='(select a row and press Delete to remove)' VerticalAlignment='Center' Margin='8,0,0,0' Foreground='#FF7C858F' FontSize='10'/>" +
                       "</StackPanel>" +
                       "<TextBlock Text='Collector' FontWeight='Bold' Margin='0,4,0,4'/>" +
                       "<CheckBox x:Name='TrackPostExitBox' Content='Measure MPP - the best price after the exit (needs a live data connection)' Margin='0,0,0,4'/>" +
                       "<CheckBox x:Name='MeasureExcursionsBox' Content='Measure MAE/MFE - the worst and best price between entry and exit (needs tick history from your data feed)' Margin='0,0,0,4'/>" +
                       "<CheckBox x:Name='AutoImportBox' Content='Import existing account trades when NinjaTrader starts' Margin='0,0,0,6'/>" +
                       "<StackPanel Orientation='Horizontal' Margin='0,0,0,10'>" +
                       "<TextBlock Text='Stop-order lookback' Width='190' VerticalAlignment='Center'/>" +
                       "<TextBox x:Name='StopLookbackBox' Width='70' ToolTip='How far back to look for a protective stop submitted just before the entry filled (ATM strategies).'/>" +
                       "<TextBlock Text='seconds' VerticalAlignment='Center' Margin='6,0,0,0' Foreground='#FF9AA3AD'/></StackPanel>" +

                       "<TextBlock x:Name='RiskHeading' FontWeight='Bold' Margin='0,4,0,4'>" +
                       "<Run Text='Risk and discipline'/><Run Text=' '/>" +
                       "<Run Text='(Beta)' Foreground='#FFFFC94D'/>" +
                       "</TextBlock>" +
                       "<StackPanel Orientation='Horizontal' Margin='0,0,0,6'>" +
                       "<Button x:Name='RiskButton' Content='Risk controls...' Padding='14,3' ToolTip='Daily profit and loss limits, give-back protection, and the consecutive-loss circuit breaker.'/>" +
                       "<TextBlock Text='daily P/L limits, give-back guard, losing-streak breaker' VerticalAlignment='Center' Margin='8,0,0,0' Foreground='#FF7C858F' FontSize='10'/>" +
                       "</StackPanel>" +
                       "<TextBlock x:Name='BetaNote' Text='Beta - still being tested and may not behave as described. It can close positions and cancel orders. You use it entirely at your own risk and accept all liability; the author accepts no liability for any loss it causes or fails to prevent.' TextWrapping='Wrap' FontSize='11' Margin='0,0,0,10' Foreground='#FFFFC94D'/>" +

                       "<StackPanel Orientation='Horizontal' HorizontalAlignment='Right'>" +
                       "<Button x:Name='OkButton' Content='Save' Padding='18,4' Margin='0,0,8,0' IsDefault='True'/>" +
                       "<Button x:Name='CancelButton' Content='Cancel' Padding='14,4' IsCancel='True'/>" +
                       "</StackPanel>" +
                       "</StackPanel>" +
                       "</Grid>";
            }
        }
    }
}
