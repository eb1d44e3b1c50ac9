/*
 * Shows the journal's trades in a window, with summary tiles, a filter row, a trade grid and a
 * notes/fills panel. The UI is parsed from one XAML string and then wired up by element name. The
 * window keeps its own rows collection, which JournalCore keeps current through added, removed and
 * changed events; each event is handed to the window's dispatcher before it touches the UI. The
 * grid reads rows through the default collection view, whose filter reads the filter controls.
 * Each refresh then renumbers the visible trades, recomputes the tiles and schedules a snapshot of
 * position, filters, sort and selection to be sent to the core. When the core announces it is
 * stopping, the window goes read-only and polls for a replacement's acknowledgement. It closes if
 * one arrives before the timeout; otherwise it stays open marked disconnected.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Gui.Tools;
using NinjaTrader.TradeJournal;
#endregion

// The journal UI: a NinjaTrader control-center window with summary tiles, a filters row and a DataGrid of
// every captured trade. Right-click a grid row (or use the buttons) to open the chart screenshot, re-capture it,
// or remove it; the tabs below show the trade's notes and fills.
namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Also serves as its own workspace persistence object, but Restore and Save below are empty:
	/// the window's state travels as WindowSnapshot objects held by JournalCore, not through the
	/// workspace XML.
	/// </summary>
	public class TradeJournalWindow : NTWindow, IWorkspacePersistence
	{
		/// <summary>
		/// These sentinels are the first entry of the account and instrument combos.
		/// FilterPredicate treats them, and an empty selection, as no filter.
		/// </summary>
		private const string AllAccounts    = "All accounts";
		private const string AllInstruments = "All instruments";
		/// <summary>
		/// DefaultRange has to match both a QuickRange ComboBoxItem label and a case in
		/// TryResolveRange, because ClearFilters selects it by text and then resolves it.
		/// </summary>
		private const string DefaultRange   = "Today";

		/// <summary>
		/// The window's own list of the core's records. Every record added here gets
		/// OnRecordPropertyChanged attached, and removal and close detach it again, so a record is
		/// never hooked twice.
		/// </summary>
		private readonly ObservableCollection<TradeRecord> rows = new ObservableCollection<TradeRecord>();
		/// <summary>
		/// The default view over rows, shared with the DataGrid. Its Filter and SortDescriptions
		/// decide what the grid shows, and Renumber, the tiles, the CSV export and the analysis
		/// window all read the same filtered set.
		/// </summary>
		private ICollectionView view;
		private DataGrid grid;
		private TextBox dateFrom;
		private TextBox dateTo;
		private ComboBox quickRange;
		private ComboBox accountFilter;
		private ComboBox instrumentFilter;
		private ComboBox directionFilter;
		private ComboBox resultFilter;
		private TextBox keywordBox;
		private TextBlock noteHeader;
		private TextBlock statusText;
		private TextBlock licenceLine;
		private TextBlock updateMessage;
		private Border updateBanner;
		private TextBlock updateBannerText;
		private Button unitsButton;
		private TradeJournalAnalysisWindow analysisWindow;
		private bool showCash;
		/// <summary>
		/// Tile text blocks keyed by their TileNames entry. A key with no matching element in the
		/// XAML is simply absent, and SetTile ignores it.
		/// </summary>
		private readonly Dictionary<string, TextBlock> tiles = new Dictionary<string, TextBlock>();
		/// <summary>
		/// One checkable menu item per column, keyed by the header string, with the column itself
		/// kept in the item's Tag.
		/// </summary>
		private readonly Dictionary<string, MenuItem> columnItems = new Dictionary<string, MenuItem>();
		/// <summary>
		/// Raised while several filter controls are changed together, so their change handlers do
		/// not each rebuild the view. The code that sets it calls RefreshView once at the end.
		/// </summary>
		private bool suppressFilterRefresh;
		/// <summary>
		/// Set by MarkDisconnected and never cleared in this class. Once set, it stops snapshot
		/// publishing, status-line updates and any new handoff wait.
		/// </summary>
		private bool disconnected;
		/// <summary>
		/// Remembers that a refresh was skipped because a cell or row was being edited, so the
		/// EditEnding handlers know to replay it.
		/// </summary>
		private bool refreshPending;
		/// <summary>
		/// This window's identity in the core's window registry and in handoff acknowledgements: a
		/// replacement acknowledges with the id of the window it replaces.
		/// </summary>
		private readonly Guid windowId = Guid.NewGuid();
		/// <summary>
		/// Coalescing flag for SchedulePublish. While it is set, another publish is already queued
		/// on the dispatcher.
		/// </summary>
		private bool snapshotPublishPending;
		/// <summary>
		/// Loaded can be raised again, for example after the content is re-attached, so this keeps
		/// the restore-and-acknowledge step to the first Loaded only.
		/// </summary>
		private bool firstLoadDone;
		private FrameworkElement uiRoot;
		private TextBox noteEditor;
		private TabItem fillsTab;
		private DataGrid fillsGrid;
		private TextBlock noFillsText;
		/// <summary>
		/// Handoff wait state: the wait is active only between BeginHandoffWait and
		/// StopHandoffWait, and is matched against one handoff id until a UTC deadline.
		/// </summary>
		private bool handoffActive;
		private Guid pendingHandoffId;
		private DateTime handoffDeadlineUtc;
		private DispatcherTimer handoffTimer;

		/// <summary>
		/// Read once, when a wait begins, to set the deadline. With the 250 ms poll below, a 10
		/// second timeout gives about forty checks for an acknowledgement.
		/// </summary>
		internal static TimeSpan HandoffTimeout = TimeSpan.FromSeconds(10);
		private static readonly TimeSpan HandoffPoll = TimeSpan.FromMilliseconds(250);

		// Tile keys: the XAML names the text blocks Tile_<key>.
		private static readonly string[] TileNames = new string[] {
			"Trades", "Qty", "Net", "Win", "Pf", "Exp", "Dd", "WinLoss", "Hold", "R" };

		/// <summary>
		/// A fresh window with nothing to restore. Guid.Empty as the handoff id means no
		/// acknowledgement is written when it loads.
		/// </summary>
		public TradeJournalWindow()
			: this(null, Guid.Empty)
		{
		}

		/// <summary>
		/// The steps run in a fixed order. Placement comes first while the window is hidden, then
		/// the UI is built, then core events are hooked and the window is registered, then records
		/// load, and only then is a saved view applied.
		/// </summary>
		public TradeJournalWindow(WindowSnapshot restoreFrom, Guid handoffId)
		{
			Caption     = "Trade Journal";
			Width       = 1350;
			Height      = 780;
			// Position is restored here in the constructor, while the window is still hidden. Maximized state needs the window
			// visible, so it waits for the first Loaded.
			ApplyPlacement(restoreFrom);

			// One session, one set of window options: a per-session suffix keeps the name from being shared with a previous window.
			WorkspaceOptions = new WorkspaceOptions("TradeJournal-" + Guid.NewGuid().ToString("N"), this);

			// Everything after this reads grid, the filter controls or the view, and these exist
			// only once BuildUi has parsed the XAML.
			BuildUi();

			// The core may raise these from other threads. Each handler only queues its work on
			// this window's dispatcher, and OnWindowClosed unhooks all four.
			JournalCore.Instance.RecordAdded    += OnRecordAdded;
			JournalCore.Instance.RecordRemoved  += OnRecordRemoved;
			JournalCore.Instance.RecordChanged  += OnRecordChanged;
			JournalCore.Instance.Stopping += OnCoreStopping;
			// CaptureSnapshot reads the filter controls and the grid, which is why registration
			// follows BuildUi. The first registered snapshot carries the defaults that
			// ClearFilters set during BuildUi.
			JournalCore.Instance.RegisterWindow(CaptureSnapshot());

			// Loads the core's current records, then builds the account and instrument lists from
			// them and refreshes once.
			LoadRecords();

			// Restoring the view has to follow LoadRecords. SelectComboText only accepts an
			// account or instrument already in the rebuilt combo; anything else falls back to All.
			if (restoreFrom != null)
				ApplySnapshotView(restoreFrom);

			// Maximize after load, on the first Loaded. The replacement acknowledges there, once it is on screen.
			var content = Content as FrameworkElement;
			// Content is the Grid parsed in BuildUi. The lambda keeps restoreFrom and handoffId so
			// the maximize and the acknowledgement can happen once the window is laid out.
			if (content != null)
				content.Loaded += (s, e) => OnFirstLoaded(restoreFrom, handoffId);

			// Any move, resize, state change, selection or sort republishes the window's snapshot to the core.
			Closed += OnWindowClosed;
			// These handlers only ask SchedulePublish for a publish; a burst of moves or resizes
			// still leads to one snapshot being sent to the core.
			LocationChanged += (s, e) => SchedulePublish();
			SizeChanged     += (s, e) => SchedulePublish();
			StateChanged    += (s, e) => SchedulePublish();
			grid.SelectionChanged += (s, e) => SchedulePublish();
			grid.Sorting          += (s, e) => SchedulePublish();

			// A live trial can run out while this window is open, so the licence line is refilled whenever the entitlement changes.
			// Captured into a local so Closed can take it back off.
			FillLicenceLine();
			// Posts the refill to this window's dispatcher instead of touching the TextBlock
			// directly, so it does not matter which thread raises Changed. Any exception from
			// posting is dropped.
			EventHandler onEntitlement = (s, e) => {
				try { Dispatcher.BeginInvoke((Action)FillLicenceLine); } catch { }
			};
			Entitlement.Changed += onEntitlement;
			Closed += (s, e) => Entitlement.Changed -= onEntitlement;

			LockView.Attach(this, uiRoot);
		}

		// The line is assembled once a key exists: trial time left, a renewal message, or nothing at all when paid up.
		private void FillLicenceLine()
		{
			// Skipped before BuildUi has found the element. CheckForUpdates is passed along as an
			// action the line may invoke.
			if (licenceLine != null)
				LicenceLine.Fill(licenceLine, this, CheckForUpdates);
		}

		// Asks talnozo.com whether a newer build exists. Runs on a worker thread and reports back on this window's own dispatcher, the page
		// fetch can take several seconds and must not freeze the UI. A failure is shown as such rather than read as "you are up to date".
		private void CheckForUpdates()
		{
			// Gives immediate feedback on the UI thread. The result later replaces this text or
			// clears it.
			if (updateMessage != null)
				updateMessage.Text = "Checking…";

			System.Threading.ThreadPool.QueueUserWorkItem(delegate {
				// UpdateCheck.Run blocks the pool thread until it produces a result; nothing here
				// touches UI elements.
				UpdateResult result = UpdateCheck.Run(UpdateCheck.ManifestUrl, ProductVersion.Version, 10000);
				// The result is shown on the UI thread. If posting it fails, the outcome is only
				// logged and the message stays at "Checking…".
				try { Dispatcher.BeginInvoke((Action)delegate { ShowUpdateResult(result); }); }
				catch (Exception ex)
                    { JournalStore.Log("Update result lost: " + ex.Message); }
			});
		}

		// What's new / Download links are built into the banner at the moment an update is found.
		private void ShowUpdateResult(UpdateResult result)
		{
			if (updateBanner == null || updateMessage == null)
				return;

			// On an available update, the banner inlines are cleared and rebuilt from this result.
			// Repeated checks therefore show one message, not several stacked ones.
			if (result.Outcome == UpdateOutcome.Available) {
				updateBannerText.Inlines.Clear();
				updateBannerText.Inlines.Add(new Run("Trade Journal " + result.Version + " is available · "));
				updateBannerText.Inlines.Add(LicenceLine.Link("WhatsNewLink", "What's new",
					delegate {
						System.Windows.MessageBox.Show(
							string.IsNullOrEmpty(result.Notes) ? "No notes for this release." : result.Notes,
							"What's new in Trade Journal " + result.Version);
					}));
				updateBannerText.Inlines.Add(new Run(" · "));
				// The download address in the result goes through UpdateCheck.SafeDownloadUrl
				// before it is opened.
				updateBannerText.Inlines.Add(LicenceLine.Link("DownloadLink", "Download",
					delegate { TalnozoLinks.Open(UpdateCheck.SafeDownloadUrl(result.Url)); }));
				updateBanner.Visibility = System.Windows.Visibility.Visible;
				updateMessage.Text = string.Empty;
				return;
			}

			// Every outcome other than Available hides the banner. Only Latest counts as up to
			// date; any other outcome is reported as the site being unreachable.
			updateBanner.Visibility = System.Windows.Visibility.Collapsed;
			updateMessage.Text = result.Outcome == UpdateOutcome.Latest
				? "You have the latest version."
				: "Couldn't reach talnozo.com. Try again later.";
		}

		#region UI construction

		private void BuildUi()
		{
			// Each FindName below depends on an x:Name in BuildXaml. A renamed element gives null
			// here, and the first later use of that field would then fail, so names in both places
			// must be kept in step.
			FrameworkElement root = (FrameworkElement)XamlReader.Parse(BuildXaml());
			Content = root;

			grid           = (DataGrid)root.FindName("TradeGrid");
			dateFrom       = (TextBox)root.FindName("DateFrom");
			dateTo         = (TextBox)root.FindName("DateTo");
			quickRange     = (ComboBox)root.FindName("QuickRange");
			accountFilter  = (ComboBox)root.FindName("AccountFilter");
			instrumentFilter = (ComboBox)root.FindName("InstrumentFilter");
			directionFilter  = (ComboBox)root.FindName("DirectionFilter");
			resultFilter     = (ComboBox)root.FindName("ResultFilter");
			keywordBox       = (TextBox)root.FindName("KeywordBox");
			noteHeader       = (TextBlock)root.FindName("NoteHeader");
			statusText   = (TextBlock)root.FindName("StatusText");
			licenceLine  = (TextBlock)root.FindName("LicenceLine");
			updateMessage = (TextBlock)root.FindName("UpdateMessage");
			updateBanner     = (Border)root.FindName("UpdateBanner");
			updateBannerText = (TextBlock)root.FindName("UpdateBannerText");
			noteEditor   = (TextBox)root.FindName("NoteEditor");
			fillsTab     = (TabItem)root.FindName("FillsTab");
			fillsGrid    = (DataGrid)root.FindName("FillsGrid");
			noFillsText  = (TextBlock)root.FindName("NoFillsText");
			uiRoot = root;

			// Starts the Fills tab in its no-selection state: the header reads "Fills (0)", the
			// fills grid is hidden and the prompt text is shown.
			ShowFills(null);

			// Only keys listed in TileNames are looked up, so a tile added to the XAML must also
			// be added to that array to be filled.
			foreach (string key in TileNames) {
				TextBlock t = root.FindName("Tile_" + key) as TextBlock;
				if (t != null)
					tiles[key] = t;
			}

			// The filter is set once. FilterPredicate reads the controls' current values on every
			// view.Refresh, so changing a control only needs another refresh.
			grid.ItemsSource = rows;
			view = CollectionViewSource.GetDefaultView(rows);
			view.Filter = FilterPredicate;

			// The true argument makes OnGridButtonClick run even when something inside the grid
			// has already marked the Click as handled. The Chart column's buttons carry their
			// record in Tag.
			grid.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnGridButtonClick), true);
			grid.SelectionChanged += OnSelectionChanged;
			grid.CellEditEnding   += OnCellEditEnding;
			grid.RowEditEnding    += OnRowEditEnding;

			dateFrom.TextChanged     += (s, e) => RefreshView();
			dateTo.TextChanged       += (s, e) => RefreshView();
			quickRange.SelectionChanged += OnQuickRangeChanged;
			accountFilter.SelectionChanged   += (s, e) => RefreshView();
			instrumentFilter.SelectionChanged += (s, e) => RefreshView();
			directionFilter.SelectionChanged += (s, e) => RefreshView();
			resultFilter.SelectionChanged    += (s, e) => RefreshView();
			keywordBox.TextChanged           += (s, e) => RefreshView();
			HookButton(root, "ClearFiltersButton", (s, e) => ClearFilters());
			HookButton(root, "ImportButton",   (s, e) => ImportFromNinjaTrader());
			HookButton(root, "HistoryButton",  (s, e) => OpenHistoryImport());
			HookButton(root, "SettingsButton", (s, e) => OpenSettings());
			HookButton(root, "ExportButton",   (s, e) => ExportCsv());
			HookButton(root, "AnalyzeButton",  (s, e) => OpenAnalysis());
			HookButton(root, "OpenShotButton", (s, e) => OpenScreenshot(grid.SelectedItem as TradeRecord));

			// Restored from JournalSettings.ShowCash on construction rather than always-false, so a user who was reading In $ doesn't
			// get flipped back to ticks every time the window opens.
			showCash = JournalCore.Instance.Settings.ShowCash;
			unitsButton = root.FindName("UnitsButton") as Button;
			if (unitsButton != null)
				unitsButton.Click += (s, e) => ToggleUnits();

			// CenterColumns and ApplyUnits both work on the finished column list. ApplyUnits
			// replaces Binding only, so the element styles set by CenterColumns survive it.
			HookContextMenu();
			BuildColumnsMenu(root);
			CenterColumns();
			ApplyUnits();
			// Runs while rows is still empty. Its job here is to select Today and the first entry
			// of each combo; the first refresh that shows data comes from LoadRecords.
			ClearFilters();
		}

		private void HookButton(FrameworkElement root, string name, RoutedEventHandler handler)
		{
			// A missing button name is skipped silently rather than treated as an error.
			Button b = root.FindName(name) as Button;
			if (b != null)
				b.Click += handler;
		}

		// Attaches the docked grid's right-click menu items. The menu lives in the XAML below as a DataGrid.ContextMenu; we just hook its leaf items.
		private void HookContextMenu()
		{
			// Matching is by MenuItem.Name as set in the XAML. The Separator fails the MenuItem
			// cast and is skipped, and any item with another name gets no handler.
			if (grid.ContextMenu == null)
				return;

			foreach (object item in grid.ContextMenu.Items) {
				MenuItem mi = item as MenuItem;
				if (mi == null)
					continue;

				string name = mi.Name;
				if (name == "MenuOpenShot")
					mi.Click += (s, e) => OpenScreenshot(grid.SelectedItem as TradeRecord);
				else if (name == "MenuRecapture")
					mi.Click += (s, e) => RecaptureSelected();
				else if (name == "MenuOpenFolder")
					mi.Click += (s, e) => OpenScreenshotFolder();
				else if (name == "MenuDelete")
					mi.Click += (s, e) => DeleteSelected();
			}
		}

		// DataGridColumn.Header is an object; the XAML sets every header as a plain string.
		private static string ColumnKey(DataGridColumn column)
		{
			// Returns null for a null column. A column whose Header is null gives an empty string,
			// and BuildColumnsMenu then skips it.
			return column == null ? null : Convert.ToString(column.Header);
		}

		// Builds the "Columns" button's drop-down, one checkbox per column. Synced from the stored preference afterwards.
		private void BuildColumnsMenu(FrameworkElement root)
		{
			Button button = root.FindName("ColumnsButton") as Button;
			if (button == null)
				return;

			// A new menu is built rather than one in the XAML, because the items are generated
			// from the grid's columns.
			ContextMenu menu = new ContextMenu();

			// Skips repeats: a header that appears twice gets one checkbox.
			foreach (DataGridColumn column in grid.Columns) {
				string header = ColumnKey(column);
				if (string.IsNullOrEmpty(header) || columnItems.ContainsKey(header))
					continue;

				// IsChecked is set in the initializer before Checked and Unchecked are hooked, so
				// building the menu does not fire OnColumnToggled. StaysOpenOnClick lets several
				// columns be toggled in one visit.
				MenuItem item = new MenuItem { Header = header, IsCheckable = true, IsChecked = true, Tag = column, StaysOpenOnClick = true };
				item.Checked   += OnColumnToggled;
				item.Unchecked += OnColumnToggled;
				columnItems[header] = item;
				menu.Items.Add(item);
			}

			menu.Items.Add(new Separator());
			MenuItem showAll = new MenuItem { Header = "Show all columns" };
			showAll.Click += (s, e) => ShowAllColumns();
			menu.Items.Add(showAll);

			button.ContextMenu = menu;
			// Left-click opens the same menu below the button. Assigning it as the ContextMenu
			// above also lets a right-click open it.
			button.Click += (s, e) => {
				menu.PlacementTarget = button;
				menu.Placement       = System.Windows.Controls.Primitives.PlacementMode.Bottom;
				menu.IsOpen          = true;
			};

			// Applied only after every column has a checkbox, so each stored name can find its
			// item.
			ApplyStoredColumnVisibility();
		}

		private void ApplyStoredColumnVisibility()
		{
			// HiddenColumns is a '|' separated list of headers, compared without case. For example
			// "MAE|mfe" hides MAE and MFE. Names that match no column are ignored, and empty
			// segments are dropped.
			string hidden = JournalCore.Instance.Settings.HiddenColumns ?? string.Empty;

			HashSet<string> hiddenSet = new HashSet<string>(
				hidden.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries),
				StringComparer.OrdinalIgnoreCase);

			// Setting IsChecked raises Checked or Unchecked. The flag stops OnColumnToggled from
			// saving settings halfway through the loop, which is why each column's Visibility is
			// also set directly here.
			suppressColumnSync = true;
			try {
				foreach (KeyValuePair<string, MenuItem> kv in columnItems) {
					bool visible = !hiddenSet.Contains(kv.Key);
					kv.Value.IsChecked = visible;
					((DataGridColumn)kv.Value.Tag).Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
				}
			} finally {
				suppressColumnSync = false;
			}

			// Re-runs the lock on the last visible column after the bulk change.
			GuardLastColumn();
		}

		/// <summary>
		/// True while code, not the user, is changing checkboxes. OnColumnToggled returns early
		/// during that time.
		/// </summary>
		private bool suppressColumnSync;

		/// <summary>
		/// A user toggle applies the visibility, updates which checkbox is locked, and saves the
		/// whole hidden list, in that order.
		/// </summary>
		private void OnColumnToggled(object sender, RoutedEventArgs e)
		{
			if (suppressColumnSync)
				return;

			MenuItem item = sender as MenuItem;
			if (item == null)
				return;

			DataGridColumn column = item.Tag as DataGridColumn;
			if (column == null)
				return;

			column.Visibility = item.IsChecked ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			GuardLastColumn();
			SaveColumnVisibility();
		}

		// A DataGrid with no columns is unusable, so the last visible column can't be hidden, keeps its checkbox greyed out.
		private void GuardLastColumn()
		{
			// All items are re-enabled first so that an item locked earlier is released once a
			// second column is visible again. For example, with Risk and R visible, unchecking R
			// leaves one visible item, and Risk's checkbox is disabled.
			List<MenuItem> visible = new List<MenuItem>();
			foreach (KeyValuePair<string, MenuItem> kv in columnItems) {
				if (kv.Value.IsChecked)
					visible.Add(kv.Value);
			}

			foreach (KeyValuePair<string, MenuItem> kv in columnItems)
				kv.Value.IsEnabled = true;

			if (visible.Count == 1)
				visible[0].IsEnabled = false;
		}

		/// <summary>
		/// Checks every item and shows every column under the same suppression as
		/// ApplyStoredColumnVisibility, then saves once. The stored hidden list becomes empty.
		/// </summary>
		private void ShowAllColumns()
		{
			suppressColumnSync = true;
			try {
				foreach (KeyValuePair<string, MenuItem> kv in columnItems) {
					kv.Value.IsChecked = true;
					((DataGridColumn)kv.Value.Tag).Visibility = System.Windows.Visibility.Visible;
				}
			} finally {
				suppressColumnSync = false;
			}

			GuardLastColumn();
			SaveColumnVisibility();
		}

		private void SaveColumnVisibility()
		{
			// The list is rebuilt from the checkboxes, not edited incrementally. With Risk and R
			// unchecked, the saved value holds those two headers joined by '|'.
			List<string> hidden = new List<string>();
			foreach (KeyValuePair<string, MenuItem> kv in columnItems) {
				if (!kv.Value.IsChecked)
					hidden.Add(kv.Key);
			}

			JournalSettings settings = JournalCore.Instance.Settings;
			settings.HiddenColumns = string.Join("|", hidden.ToArray());
			JournalCore.Instance.UpdateSettings(settings);
		}

		private DataGridColumn ColumnByHeader(string header)
		{
			// Returns the first column with that header, or null. SetColumnUnit returns without
			// doing anything when given null.
			return grid.Columns.FirstOrDefault(c => ColumnKey(c) == header);
		}

		#endregion

		#region Ticks / cash

		// Toggles the P/L-shaped grid columns between ticks and cash, and remembers the choice in the settings.
		private void ToggleUnits()
		{
			// The new choice is applied to the grid before it is stored, so the display changes
			// even if saving the settings is slow.
			showCash = !showCash;
			ApplyUnits();

			JournalSettings settings = JournalCore.Instance.Settings;
			settings.ShowCash = showCash;
			JournalCore.Instance.UpdateSettings(settings);
		}

		// Rebinds Risk, Reward, MPP, MAE and MFE to their tick or cash properties and relabels the units button.
		private void ApplyUnits()
		{
			// In cash mode Reward binds GrossPnl, the before-commission figure, matching the
			// Reward column's tooltip. The other four switch between their Ticks and Cash
			// properties.
			bool cash = showCash;

			SetColumnUnit(ColumnByHeader("Risk"),   cash ? "RiskCurrency" : "RiskTicks",    cash);
			SetColumnUnit(ColumnByHeader("Reward"), cash ? "GrossPnl"     : "RewardTicks",  cash);
			SetColumnUnit(ColumnByHeader("MPP"),    cash ? "MppCash"      : "MppTicks",     cash);
			SetColumnUnit(ColumnByHeader("MAE"),    cash ? "MaeCash"      : "MaeTicks",     cash);
			SetColumnUnit(ColumnByHeader("MFE"),    cash ? "MfeCash"      : "MfeTicks",     cash);

			if (unitsButton != null) {
				unitsButton.Content = cash ? "In $" : "In ticks";
				unitsButton.ToolTip = cash
					? "Risk, Reward, MPP, MAE and MFE are in money on the whole position. Click for ticks per contract."
					: "Risk, Reward, MPP, MAE and MFE are in ticks per contract. Click for money on the whole position.";
			}
		}

		// C2 for cash; 0.# for ticks gives one decimal only when needed. An active sort on the old path moves to the new one.
		private void SetColumnUnit(DataGridColumn column, string path, bool cash)
		{
			// Only text columns can be rebound; a template column, or a null from ColumnByHeader,
			// is left alone.
			DataGridTextColumn text = column as DataGridTextColumn;
			if (text == null)
				return;

			// The old sort path is read before it is overwritten, because it is what an active
			// sort description refers to.
			string oldPath = text.SortMemberPath;
			// C2 is currency with two decimals in the current culture. 0.# prints 12 as "12" and
			// 12.5 as "12.5", rounding anything finer to one decimal.
			text.Binding = new Binding(path) { StringFormat = cash ? "C2" : "0.#" };
			text.SortMemberPath = path;

			// With no view, no previous path, or no change of path, there is no sort to move.
			if (view == null || string.IsNullOrEmpty(oldPath) || oldPath == path)
				return;

			// Each matching sort description is replaced in place, so its position and direction
			// are kept. A descending sort on RiskTicks becomes a descending sort on RiskCurrency
			// when switching to cash.
			for (int i = 0; i < view.SortDescriptions.Count; i++) {
				SortDescription sd = view.SortDescriptions[i];
				if (sd.PropertyName == oldPath)
					view.SortDescriptions[i] = new SortDescription(path, view.SortDescriptions[i].Direction);
			}
		}

	#endregion

		#region Load / add records

		private void CenterColumns()
		{
			// The theme's header style, if one is found, is used as BasedOn, so the added
			// alignment does not lose the theme's look.
			Style baseHeader = grid.TryFindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)) as Style;

			// Every column is centred except Journal, which reads as running text and stays left-aligned.
			foreach (DataGridColumn column in grid.Columns) {
				// Template columns get only the header alignment here; their cell templates set
				// their own HorizontalAlignment in the XAML.
				bool center = ColumnKey(column) != "Journal";

				Style header = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), baseHeader);
				header.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, center ? HorizontalAlignment.Center : HorizontalAlignment.Left));
				column.HeaderStyle = header;

				DataGridTextColumn textColumn = column as DataGridTextColumn;
				if (textColumn == null || !center)
					continue;

				// New styles are based on the column's existing element and editing styles, so
				// cell tooltips added with CellTip and BoundCellTip are kept.
				Style cellStyle = new Style(typeof(TextBlock), textColumn.ElementStyle);
				cellStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
				cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
				textColumn.ElementStyle = cellStyle;

				Style editStyle = new Style(typeof(TextBox), textColumn.EditingElementStyle);
				editStyle.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center));
				textColumn.EditingElementStyle = editStyle;
			}
		}

		/// <summary>
		/// Records come from the core's snapshot. The combos are rebuilt from them before the one
		/// refresh, so the filter lists are complete when the grid first fills.
		/// </summary>
		private void LoadRecords()
		{
			foreach (TradeRecord rec in JournalCore.Instance.GetRecordsSnapshot())
				AddRow(rec);

			RebuildFilterSources();
			RefreshView();
		}

		private void AddRow(TradeRecord r)
		{
			// The handler is attached before the record joins rows, so edits made through the grid
			// are always seen.
			r.PropertyChanged += OnRecordPropertyChanged;
			rows.Add(r);
		}

		private void OnRecordAdded(TradeRecord rec)
		{
			// The event may arrive from any thread, so all work happens in a dispatcher callback.
			// A failure is logged rather than raised on the UI thread.
			Dispatcher.BeginInvoke((Action)(() => {
				try {
					// A record already present is ignored, so it is never listed twice or given a
					// second handler.
					if (rows.Contains(rec))
						return;

					rec.PropertyChanged += OnRecordPropertyChanged;
					// New trades go to the top of rows; with no sort active they show first in the
					// grid.
					rows.Insert(0, rec);
					RebuildFilterSources();
					RefreshView();
				} catch (Exception ex) {
					JournalStore.Log("Journal window could not show a new trade: " + ex.Message);
				}
			}));
		}

		private void OnRecordRemoved(TradeRecord rec)
		{
			// The filter combos are not rebuilt on removal, so an account or instrument may stay
			// listed after its last trade leaves, until the next rebuild.
			Dispatcher.BeginInvoke((Action)(() => {
				if (!rows.Contains(rec))
					return;

				rec.PropertyChanged -= OnRecordPropertyChanged;
				rows.Remove(rec);
				RefreshView();
			}));
		}

		private void OnRecordChanged(TradeRecord rec)
		{
			// The refresh recomputes numbering and tiles with the changed values. The Fills tab is
			// redrawn only when the changed record is the one selected.
			Dispatcher.BeginInvoke((Action)(() => {
				RefreshView();
				if (rec != null && grid != null && ReferenceEquals(grid.SelectedItem, rec))
					ShowFills(rec);
			}));
		}

		private void OnCoreStopping(Guid handoffId)
		{
			// Queued to the dispatcher because BeginHandoffWait creates a DispatcherTimer and
			// changes controls.
			Dispatcher.BeginInvoke((Action)(() => BeginHandoffWait(handoffId)));
		}

		private void MarkDisconnected()
		{
			// Runs once; a second call finds the flag set and leaves the status text as it is.
			if (disconnected)
				return;
			disconnected = true;

			// SetReadOnly commits any open edit before the grid locks. The caption and status line
			// then tell the user to reopen, and UpdateTiles stops overwriting the status from now
			// on.
			SetReadOnly(true);
			Caption = "Trade Journal  -  DISCONNECTED, reopen";

			if (statusText != null) {
				statusText.Text = "DISCONNECTED - the add-on was recompiled or shut down, so this window has stopped receiving trades." +
					"  Close it and open a new one from Control Center > New > Trade Journal." +
					"  Nothing has been lost: the journal itself kept recording.";
				statusText.Foreground = TradeJournalTheme.NegativeBrush;
				statusText.FontWeight = FontWeights.SemiBold;
			}
		}

		/// <summary>
		/// Receives every property change of every listed record, including those made by the Notes
		/// box binding on each keystroke.
		/// </summary>
		private void OnRecordPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// SeqNo / CumulativeNet / CumulativeNetBrush are computed by RefreshView's Renumber pass and never user-edited; skipping
			// them keeps the dirty flag clean so the journal doesn't get re-saved every time the running cumulative moves.
			if (e.PropertyName == "SeqNo" || e.PropertyName == "CumulativeNet" || e.PropertyName == "CumulativeNetBrush")
				return;

			// Editing Journal / Stop etc. is real data, ask for a coalesced save (cheap), but don't recapture.
			JournalCore.Instance.RequestSave();

			// Changes to InitialStop or Journal queue a tile recompute, because the tiles are not
			// otherwise refreshed for an edit.
			if (e.PropertyName == "InitialStop" || e.PropertyName == "Journal")
				Dispatcher.BeginInvoke((Action)UpdateTiles);
		}
		#endregion

		#region Filtering

		/// <summary>
		/// Runs at Background priority, after the edit has been written into the record. The save
		/// request and any deferred refresh then see the committed value.
		/// </summary>
		private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			Dispatcher.BeginInvoke((Action)(() => {
				JournalCore.Instance.RequestSave();
				ReplayDeferredRefresh();
			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		/// <summary>
		/// A row edit ending may be the last edit still open, so a pending refresh is tried again
		/// once it is closed.
		/// </summary>
		private void OnRowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
		{
			Dispatcher.BeginInvoke((Action)ReplayDeferredRefresh, System.Windows.Threading.DispatcherPriority.Background);
		}

		/// <summary>
		/// Called for each record on every view.Refresh and reads the controls at that moment. It
		/// rejects at the first failed test, in the order date, account, instrument, direction,
		/// result, keyword.
		/// </summary>
		private bool FilterPredicate(object item)
		{
			TradeRecord r = item as TradeRecord;
			if (r == null)
				return false;

			// Dates are parsed again on each call. Text that does not parse gives null, and that
			// side then has no bound, so a half-typed date filters nothing.
			DateTime? from = ParseDate(dateFrom.Text);
			DateTime? to   = ParseDate(dateTo.Text);

			// Comparisons use the entry date only and include both ends. From and To on the same
			// day show just that day's entries.
			if (from.HasValue && r.EntryTime.Date < from.Value.Date)
				return false;

			if (to.HasValue && r.EntryTime.Date > to.Value.Date)
				return false;

			string account = accountFilter.SelectedItem as string;
			if (!string.IsNullOrEmpty(account) && account != AllAccounts && r.Account != account)
				return false;

			string instrument = instrumentFilter.SelectedItem as string;
			// An instrument passes if either its Instrument or its MasterInstrument matches, since
			// RebuildFilterSources lists both kinds of name in the combo.
			if (!string.IsNullOrEmpty(instrument) && instrument != AllInstruments && r.Instrument != instrument && r.MasterInstrument != instrument)
				return false;

			// "Long & Short" matches neither test, so both directions pass.
			string direction = SelectedText(directionFilter);
			if (direction == "Long" && !r.IsLong)
				return false;
			if (direction == "Short" && r.IsLong)
				return false;

			string result = SelectedText(resultFilter);
			if (result == "Winners" && !r.IsWinner)
				return false;
			if (result == "Losers" && !r.IsLoser)
				return false;
			// Breakeven means neither IsWinner nor IsLoser, however TradeRecord defines those two
			// flags.
			if (result == "Breakeven" && (r.IsWinner || r.IsLoser))
				return false;

			string keyword = keywordBox.Text;
			// Only the Journal notes are searched: a trimmed, case-insensitive substring test,
			// where a record with no notes is searched as an empty string.
			if (!string.IsNullOrWhiteSpace(keyword)) {
				string haystack = r.Journal ?? string.Empty;

				if (haystack.IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
					return false;
			}

			return true;
		}

		private static DateTime? ParseDate(string text)
		{
			// Blank or whitespace-only text means no bound rather than a parse failure.
			if (string.IsNullOrWhiteSpace(text))
				return null;

			DateTime value;
			// Try the current culture first, then invariant, lets the date boxes accept "20/05/2026" (British) and "2026-05-20" (ISO) alike.
			if (DateTime.TryParse(text.Trim(), CultureInfo.CurrentCulture,   DateTimeStyles.None, out value))
				return value;
			if (DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
				return value;
			return null;
		}

		// Plain date only (YYYY-MM-DD): these filter the grid, not a report, where the time of day would only create edge cases at midnight.
		private static string FormatDate(DateTime date)
		{
			return HandoffRules.FormatDate(date);
		}

		// ComboBoxItem's Content is whatever string was assigned in XAML; SelectedItem can equally be a plain string.
		private static string SelectedText(ComboBox box)
		{
			ComboBoxItem item = box.SelectedItem as ComboBoxItem;
			// An empty selection gives an empty string from Convert.ToString, which matches none
			// of the labels tested in FilterPredicate.
			return item != null ? Convert.ToString(item.Content) : Convert.ToString(box.SelectedItem);
		}

		private void RefreshView()
		{
			// Suppressed while several filter controls change together, and before BuildUi has
			// created the view.
			if (suppressFilterRefresh || view == null)
				return;

			// Never call view.Refresh() while DataGrid is editing a cell / row: the rebuild resets the cell-editor's focus mid-keystroke.
			// Flag and return; the cell/row EditEnding handler calls us again once edit ends.
			if (IsGridEditing()) {
				refreshPending = true;
			} else {
				refreshPending = false;
				view.Refresh();
			}

			Renumber();
			UpdateTiles();
			SchedulePublish();
		}

		// True while the DataGrid has an item or cell editor open (IEditableCollectionView is how WPF exposes that). Used to defer refresh.
		private bool IsGridEditing()
		{
			// A view that does not support editing is never treated as editing.
			IEditableCollectionView ev = view as IEditableCollectionView;
			return ev != null && (ev.IsEditingItem || ev.IsAddingNew);
		}

		private void ReplayDeferredRefresh()
		{
			// The refresh is replayed only if one was skipped, and only once no editor is open any
			// more. Another open edit keeps the flag set for the next EditEnding.
			if (!refreshPending)
				return;
			if (IsGridEditing())
				return;
			RefreshView();
		}

		// Numbers the shown (filtered) trades in execution order, oldest exit first, with a running cumulative net P/L,
		// so # and Cum track whatever the user is looking at.
		private void Renumber()
		{
			if (view == null)
				return;

			// Ties on ExitTime are broken by EntryTime. For example, three shown trades of +50,
			// -20 and +10 in exit order get # 1, 2, 3 and Cum 50, 30, 40.
			List<TradeRecord> displayed = view.Cast<TradeRecord>()
				.OrderBy(r => r.ExitTime).ThenBy(r => r.EntryTime).ToList();

			int n = 0;
			double cum = 0;
			foreach (TradeRecord r in displayed) {
				cum += r.Pnl;
				// Setting SeqNo and CumulativeNet raises PropertyChanged, which
				// OnRecordPropertyChanged ignores for these names. Hidden trades keep the numbers
				// from the last time they were shown.
				r.SeqNo = ++n;
				r.CumulativeNet = cum;
			}
		}

		private void RebuildFilterSources()
		{
			// Replacing a combo's ItemsSource and SelectedItem raises SelectionChanged. The flag
			// stops each of those from refreshing, and the caller refreshes afterwards.
			suppressFilterRefresh = true;
			try {
				RebuildCombo(accountFilter,    AllAccounts,    rows.Select(r => r.Account));

				// Both full and master instrument names go into one list, so the user can filter
				// on either. Duplicates are removed in RebuildCombo.
				List<string> instruments = rows.Select(r => r.Instrument)
					.Concat(rows.Select(r => r.MasterInstrument)).ToList();
				RebuildCombo(instrumentFilter, AllInstruments, instruments);
			} finally {
				suppressFilterRefresh = false;
			}
		}

		private static void RebuildCombo(ComboBox box, string allLabel, IEnumerable<string> values)
		{
			// The previous choice is kept if it is still listed. If account A was selected and a
			// new trade for B arrives, A stays selected; if A is no longer listed, the All label
			// is chosen.
			string prev = box.SelectedItem as string;

			List<string> items = new List<string> { allLabel };
			// Blank values are dropped and the rest are de-duplicated and sorted without case,
			// after the All label.
			items.AddRange(values.Where(v => !string.IsNullOrEmpty(v)).Distinct().OrderBy(v => v, StringComparer.OrdinalIgnoreCase));

			box.ItemsSource   = items;
			box.SelectedItem  = (prev != null && items.Contains(prev)) ? prev : allLabel;
		}

		// Resolves a label from the quick-range dropdown into a from/to filter pair; "All dates" clears both. An unknown label returns false.
		public static bool TryResolveRange(string choice, DateTime today, out DateTime? from, out DateTime? to)
		{
			// To starts as today, so cases that set only From cover a range ending today.
			from = null;
			to   = today;

			switch (choice) {
				case "All dates":
					from = null; to = null; break;                   // clears both date boxes
				case DefaultRange:
					from = today; break;                              // inherits to = today
				case "Yesterday":
					from = today.AddDays(-1); to = from; break;      // one-day window
				case "This week":
					// DayOfWeek is Sunday=0..Saturday=6, so subtracting it lands on the most recent Sunday.
					from = today.AddDays(-(int)today.DayOfWeek); break;
				case "Last 7 days":
					// Six days back plus today gives seven days counted inclusively. The 30 and 90
					// day cases use 29 and 89 for the same reason.
					from = today.AddDays(-6); break;
				case "This month":
					from = new DateTime(today.Year, today.Month, 1); break;
				case "Last 30 days":
					from = today.AddDays(-29); break;
				case "Last 90 days":
					from = today.AddDays(-89); break;
				case "This year":
					from = new DateTime(today.Year, 1, 1); break;
				default:
					to = null; return false;   // unrecognised label
			}
			return true;
		}

		// Picking "Today" / "Yesterday" / "This week" jumps the From/To boxes to the matching day(s). All dates clears them.
		private void OnQuickRangeChanged(object sender, SelectionChangedEventArgs e)
		{
			ApplyQuickRange();
		}

		private void ApplyQuickRange()
		{
			// An unrecognised label, including an empty one, leaves both date boxes as they are.
			DateTime? newFrom, newTo;
			if (!TryResolveRange(SelectedText(quickRange), DateTime.Today, out newFrom, out newTo))
				return;

			// The previous flag value is restored rather than cleared. When called inside
			// ClearFilters or ApplySnapshotView, this does not end the caller's suppression and
			// does not refresh early.
			bool prev = suppressFilterRefresh;
			suppressFilterRefresh = true;
			try {
				// Setting Text fires TextChanged on each box. Under suppression that does not
				// rebuild the view twice.
				dateFrom.Text = newFrom.HasValue ? FormatDate(newFrom.Value) : string.Empty;
				dateTo.Text   = newTo.HasValue   ? FormatDate(newTo.Value)   : string.Empty;
			} finally {
				suppressFilterRefresh = prev;
			}
			if (!prev)
				RefreshView();
		}

		private void SelectRange(string label)
		{
			// The label is matched without case. Setting SelectedIndex raises SelectionChanged,
			// which runs ApplyQuickRange through OnQuickRangeChanged.
			for (int i = 0; i < quickRange.Items.Count; i++) {
				ComboBoxItem item = quickRange.Items[i] as ComboBoxItem;
				if (item != null && string.Equals(Convert.ToString(item.Content), label, StringComparison.OrdinalIgnoreCase)) {
					quickRange.SelectedIndex = i;
					return;
				}
			}
			// Index 0 is "All dates" in the XAML's item order, so an unknown saved label shows
			// everything.
			quickRange.SelectedIndex = 0; // fail-soft fallback to All dates
		}

		private void ClearFilters()
		{
			suppressFilterRefresh = true;
			try {
				SelectRange(DefaultRange);     // today-only default
				// Called explicitly as well, because when Today is already selected SelectRange
				// causes no SelectionChanged, and the date boxes would otherwise keep whatever the
				// user typed.
				ApplyQuickRange();
				directionFilter.SelectedIndex = 0;
				resultFilter.SelectedIndex    = 0;
				keywordBox.Text               = string.Empty;
				// The account and instrument combos are empty until records load, so their index
				// is set only when they have items.
				if (accountFilter.Items.Count > 0)
					accountFilter.SelectedIndex = 0;
				if (instrumentFilter.Items.Count > 0)
					instrumentFilter.SelectedIndex = 0;
			} finally {
				suppressFilterRefresh = false;
			}
			RefreshView();
		}

		#endregion

		#region Summary tiles

		private void UpdateTiles()
		{
			// The tiles describe the filtered set only, so changing a filter changes every figure.
			List<TradeRecord> shown = view == null ? new List<TradeRecord>() : view.Cast<TradeRecord>().ToList();
			JournalStats s = JournalStats.Compute(shown);

			SetTile("Trades", s.CountText);
			SetTile("Qty",    s.TotalQuantityText);
			SetTile("Net",    s.NetPnlText,                    SignBrush(s.NetPnl));
			SetTile("Win",    s.WinRateText);
			// The profit factor is coloured by its distance from 1: above 1 is green, below 1 is
			// red, and exactly 1 or no trades keep the default colour.
			SetTile("Pf",     s.ProfitFactorText,              s.Count == 0 ? null : SignBrush(s.ProfitFactor - 1));
			SetTile("Exp",    s.ExpectancyText,                SignBrush(s.Expectancy),    s.ExpectancyExact);
			// The drawdown is negated so that a non-zero drawdown reads red. The Exact strings
			// become tooltips when they differ from the short tile text.
			SetTile("Dd",     s.MaxDrawdownText,               SignBrush(-s.MaxDrawdown),  s.MaxDrawdownExact);
			SetTile("WinLoss",s.AvgWinLossText,                null,                       s.AvgWinLossExact);
			SetTile("Hold",   s.AvgHoldText);
			SetTile("R",      s.AvgRText,                      s.AvgR.HasValue ? SignBrush(s.AvgR.Value) : null);

			// After a disconnect the status line keeps its warning instead of the count. Otherwise
			// it reads, for example, "12 of 40 trades shown" followed by the journal folder.
			if (statusText != null && !disconnected)
				statusText.Text = string.Format(CultureInfo.CurrentCulture, "{0} of {1} trades shown   |   journal: {2}",
					shown.Count, rows.Count, JournalStore.RootDir);
		}

		private void SetTile(string name, string text, Brush brush = null, string exact = null)
		{
			TextBlock t;
			// Unknown tile names are ignored, matching how BuildUi only keeps tiles it found.
			if (!tiles.TryGetValue(name, out t))
				return;

			t.Text = text;
			if (brush != null)
				t.Foreground = brush;
			else
				t.ClearValue(TextBlock.ForegroundProperty);

			// A tooltip is set only when the exact value adds something beyond the text already
			// shown.
			if (string.IsNullOrEmpty(exact) || exact == text)
				t.ClearValue(ToolTipProperty);
			else
				t.ToolTip = exact;
		}

		// Positives read green, negatives red, zero stays the theme's default tile text colour.
		private static Brush SignBrush(double value)
		{
			if (value > 0)
				return TradeJournalTheme.PositiveBrush;
			if (value < 0)
				return TradeJournalTheme.NegativeBrush;
			return null;
		}
		#endregion

		#region Grid actions

		private void OnGridButtonClick(object sender, RoutedEventArgs e)
		{
			// Only clicks whose original source is a Button with a TradeRecord in Tag are acted
			// on, which in this grid means the Chart column buttons.
			Button button = e.OriginalSource as Button;
			if (button == null)
				return;

			TradeRecord rec = button.Tag as TradeRecord;
			if (rec == null)
				return;

			OpenScreenshot(rec);
			// Marked handled only after a screenshot open was attempted; other clicks pass on
			// untouched.
			e.Handled = true;
		}

		private void OpenScreenshot(TradeRecord rec)
		{
			if (rec == null)
				return;

			// With no screenshot, the record's own ScreenshotNote is shown if it has one, so the
			// user sees why the capture is missing.
			if (!rec.HasScreenshot) {
				System.Windows.MessageBox.Show(this,
					string.IsNullOrEmpty(rec.ScreenshotNote) ? "No screenshot was saved for this trade." : rec.ScreenshotNote,
					"Trade Journal", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			List<string> failed = new List<string>();
			// Each image is opened through the shell with its default program. Disposing the
			// Process object only releases this side's handle.
			foreach (string path in rec.AllScreenshots) {
				if (!File.Exists(path)) {
					failed.Add(path);
					continue;
				}

				try {
					using (System.Diagnostics.Process p = new System.Diagnostics.Process()) {
						p.StartInfo.FileName  = path;
						p.StartInfo.UseShellExecute = true;
						p.Start();
					}
				} catch (Exception ex) {
					failed.Add(path + " (" + ex.Message + ")");
				}
			}

			// A warning appears only when every screenshot failed. Some opening and some failing
			// produces no message.
			if (failed.Count > 0 && failed.Count == rec.ScreenshotCount)
				System.Windows.MessageBox.Show(this, "The chart image could not be opened:" + Environment.NewLine + string.Join(Environment.NewLine, failed.ToArray()),
					"Trade Journal", MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		private void OpenScreenshotFolder()
		{
			try {
				string folder = JournalCore.Instance.Settings.ResolvedScreenshotFolder;
				// The folder is created first so that opening it does not fail on a fresh setup.
				// Any error is shown in a message box.
				Directory.CreateDirectory(folder);

				System.Diagnostics.Process p = new System.Diagnostics.Process();
				p.StartInfo.FileName  = folder;
				p.StartInfo.UseShellExecute = true;
				p.Start();
			} catch (Exception ex) {
				System.Windows.MessageBox.Show(this, ex.Message, "Trade Journal");
			}
		}

		// Redoes the chart capture for the selected trade, replaces any screenshot it already had. Useful when the first pass
		// mis-timed the bring-to-front or the right chart wasn't on screen yet.
		private void RecaptureSelected()
		{
			TradeRecord rec = grid.SelectedItem as TradeRecord;
			if (rec == null)
				return;

			// The capture runs on a pool thread so the UI stays responsive while the chart is
			// captured.
			System.Threading.ThreadPool.QueueUserWorkItem(delegate {
				JournalCore.Instance.CaptureFor(rec, true);
			});
		}

		private void DeleteSelected()
		{
			TradeRecord rec = grid.SelectedItem as TradeRecord;
			if (rec == null)
				return;

			MessageBoxResult answer = System.Windows.MessageBox.Show(this,
				string.Format("Remove the {0} {1} trade from the journal?{2}{2}The chart image on disk is kept.",
					rec.Direction, rec.Instrument, Environment.NewLine),
				"Trade Journal", MessageBoxButton.YesNo, MessageBoxImage.Question);

			if (answer != MessageBoxResult.Yes)
				return;

			// The row is not removed here: the core's RecordRemoved event takes it out of rows
			// through OnRecordRemoved.
			JournalCore.Instance.Remove(rec);
		}

		// Pulls the current session's trades from every connected account.
		private void ImportFromNinjaTrader()
		{
			// Runs synchronously on the UI thread, and the message depends only on the returned
			// count of new trades.
			int added = JournalCore.Instance.ImportAllAccounts();
			System.Windows.MessageBox.Show(this,
				added > 0
					? string.Format("Imported {0} trade(s) from NinjaTrader.", added)
					: "No new trades found. This reads the live account, which only holds the current session's executions" +
						" - use \"Load history\" to go further back.",
				"Trade Journal", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		// Backfill over any date range from NinjaTrader's trade database, the only way to bring in trades placed while the journal wasn't running.
		private void OpenHistoryImport()
		{
			// Modal and owned by this window, so the journal cannot be used until the dialog
			// closes.
			TradeJournalHistoryWindow subWin = new TradeJournalHistoryWindow {
				Owner = this
			};
			subWin.ShowDialog();
		}

		// What's currently shown in the grid, oldest exit first; the Analyze window reuses it instead of re-running the filters.
		internal List<TradeRecord> FilteredTrades()
		{
			// Ordered by ExitTime only, without the EntryTime tiebreak that Renumber uses.
			return view == null ? new List<TradeRecord>() : view.Cast<TradeRecord>().OrderBy(t => t.ExitTime).ToList();
		}

		// The shown trades narrowed to an optional entry-date window; the analysis window's supplier.
		internal List<TradeRecord> TradesBetween(DateTime? from, DateTime? to)
		{
			// Narrows the already-filtered trades again by entry date, both ends inclusive. A null
			// bound is open on that side.
			return FilteredTrades().Where(
				t => (!from.HasValue || t.EntryTime.Date >= from.Value.Date) &&
					(!to.HasValue || t.EntryTime.Date <= to.Value.Date)).ToList();
		}

		// One analysis window per journal window, reloaded with the shown trades each time it is asked for.
		internal TradeJournalAnalysisWindow EnsureAnalysis()
		{
			// The window is created once and reused. Its Closed handler clears the field, so the
			// next request builds a new one.
			if (analysisWindow == null) {
				analysisWindow = new TradeJournalAnalysisWindow {
					Owner = this
				};
				// The analysis window gets this method as its supplier, so any later query it
				// makes reads this window's current filters.
				analysisWindow.Supplier = TradesBetween;
				analysisWindow.Closed += delegate { analysisWindow = null; };
			}

			analysisWindow.Load(FilteredTrades(), DescribeFilters());
			return analysisWindow;
		}

		private void OpenAnalysis()
		{
			TradeJournalAnalysisWindow w = EnsureAnalysis();
			w.Show();
			w.Activate();
		}

		private string DescribeFilters()
		{
			string account = accountFilter.SelectedItem as string;
			string instrument = instrumentFilter.SelectedItem as string;

			// Only account and instrument are described. Date, direction, result and keyword
			// filters are not part of this caption.
			return (string.IsNullOrEmpty(account) ? AllAccounts : account) + " · " +
				(string.IsNullOrEmpty(instrument) ? AllInstruments : instrument);
		}

		private void OpenSettings()
		{
			TradeJournalSettingsWindow dlg = new TradeJournalSettingsWindow { Owner = this };
			dlg.ShowDialog();
		}

		private void ExportCsv()
		{
			try {
				Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
				dlg.Filter   = "CSV file (*.csv)|*.csv";
				// The default name uses local time to the minute, so two exports within the same
				// minute propose the same name.
				dlg.FileName = "TradeJournal_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv";

				if (dlg.ShowDialog(this) != true)
					return;

				// Rows are written in SeqNo order, which is the execution order Renumber gave the
				// shown trades. Encoding.UTF8 writes a byte-order mark at the start of the file.
				File.WriteAllText(dlg.FileName, BuildCsv(view.Cast<TradeRecord>().OrderBy(r => r.SeqNo)), System.Text.Encoding.UTF8);
				System.Windows.MessageBox.Show(this, "Exported to " + dlg.FileName, "Trade Journal", MessageBoxButton.OK, MessageBoxImage.Information);
			} catch (Exception ex) {
				System.Windows.MessageBox.Show(this, "Export failed: " + ex.Message, "Trade Journal");
			}
		}

		// The CSV the grid's "Export CSV" button writes, one line per trade.
		internal static string BuildCsv(IEnumerable<TradeRecord> records)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			// Header and value list each have thirty fields in the same order. A field added to
			// one must be added at the same position in the other, or every later column shifts.
			sb.AppendLine("TradeNo,TradeId,Account,Instrument,Direction,Quantity,EntryTime,ExitTime,HoldTime,EntryPrice,ExitPrice,InitialStop,GrossPnL,Commission,NetPnL,CumulativeNetPnL,Ticks,R,PostExit_Ticks,Screenshot,Journal,Risk_Ticks,Risk_Cash,PostExit_Cash,MPP_Ticks,MPP_Cash,MAE_Ticks,MAE_Cash,MFE_Ticks,MFE_Cash");

			foreach (TradeRecord r in records) {
				sb.AppendLine(string.Join(",", new string[] {
					r.SeqNo.ToString(CultureInfo.InvariantCulture),
					Csv(r.TradeId), Csv(r.Account), Csv(r.Instrument), Csv(r.Direction), Num(r.Quantity),
					Csv(r.EntryTime.ToString("yyyy-MM-dd HH:mm:ss")), Csv(r.ExitTime.ToString("yyyy-MM-dd HH:mm:ss")), Csv(r.HoldTimeText),
					Num(r.EntryPrice), Num(r.ExitPrice), r.InitialStop.HasValue ? Num(r.InitialStop.Value) : string.Empty,
					Num(r.GrossPnl), Num(r.Commission), Num(r.Pnl), Num(r.CumulativeNet), Num(r.PnlTicks),
					r.RMultiple.HasValue ? Num(r.RMultiple.Value) : string.Empty,
					r.PostExitTicks.HasValue ? Num(r.PostExitTicks.Value) : string.Empty,
					Csv(r.ScreenshotPath), Csv(r.Journal),
					r.RiskTicks.HasValue ? Num(r.RiskTicks.Value) : string.Empty,
					r.RiskCurrency.HasValue ? Num(r.RiskCurrency.Value) : string.Empty,
					r.PostExitCash.HasValue ? Num(r.PostExitCash.Value) : string.Empty,
					r.MppTicks.HasValue ? Num(r.MppTicks.Value) : string.Empty,
					r.MppCash.HasValue ? Num(r.MppCash.Value) : string.Empty,
					r.MaeTicks.HasValue ? Num(r.MaeTicks.Value) : string.Empty,
					r.MaeCash.HasValue ? Num(r.MaeCash.Value) : string.Empty,
					r.MfeTicks.HasValue ? Num(r.MfeTicks.Value) : string.Empty,
					r.MfeCash.HasValue ? Num(r.MfeCash.Value) : string.Empty
				}));
			}

			return sb.ToString();
		}

		private static string Csv(string value)
		{
			// Quotes are doubled and line breaks become spaces, so a note always stays inside one
			// field on one line. For example, a note containing "go" in quotes is written with the
			// quotes doubled, and CR LF becomes a single space.
			value = (value ?? string.Empty).Replace("\"", "\"\"").Replace(Environment.NewLine, " ").Replace("\n", " ").Replace("\r", " ");
			return "\"" + value + "\"";
		}

		private static string Num(double value)
		{
			// Invariant culture gives '.' as the decimal point and no thousands separator, with up
			// to eight decimals: 1234.5 becomes "1234.5", and 2 becomes "2".
			return value.ToString("0.########", CultureInfo.InvariantCulture);
		}

		#endregion

		#region Notes and fills

		// The notes box follows the grid selection, editing happens on TradeRecord directly.
		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			TradeRecord rec = grid.SelectedItem as TradeRecord;
			// The fills are updated on every selection change, including to null, so the Fills tab
			// never shows a previous trade's executions.
			ShowFills(rec);

			if (noteHeader == null)
				return;

			if (rec == null) {
				noteHeader.Text = "Select a trade to write your notes";
				return;
			}

			// R is shown to two decimals with the R suffix, for example "1.50R", or the text "no
			// stop recorded" when RMultiple has no value.
			string rDisplay = rec.RMultiple.HasValue ? rec.RMultiple.Value.ToString("0.00", CultureInfo.CurrentCulture) + "R" : "no stop recorded";
			// Formatted with the current culture, so P/L uses the local currency format.
			noteHeader.Text = string.Format(CultureInfo.CurrentCulture, "{0}  {1}  x{2}   {3:yyyy-MM-dd HH:mm:ss} -> {4:HH:mm:ss}   ({5})   P/L {6}   {7}",
                rec.Instrument, rec.Direction, rec.Quantity, rec.EntryTime, rec.ExitTime, rec.HoldTimeText,
                rec.Pnl.ToString("C2", CultureInfo.CurrentCulture), rDisplay);
		}

		// The Fills tab shows the trade's own executions, as stored with the record.
		private void ShowFills(TradeRecord rec)
		{
			// Skipped before BuildUi has found all three elements.
			if (fillsTab == null || fillsGrid == null || noFillsText == null)
				return;

			// A null record counts as zero fills. The tab header then reads "Fills (0)" and the
			// prompt asks for a selection instead of explaining missing fills.
			int n = rec == null ? 0 : rec.FillCount;
			fillsTab.Header = "Fills (" + n.ToString(CultureInfo.InvariantCulture) + ")";
			fillsGrid.ItemsSource = n > 0 ? rec.Fills : null;
			fillsGrid.Visibility  = n > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			noFillsText.Text = rec == null
				? "Select a trade to see its fills."
				: "No fills saved for this trade. Load history over its date fills them in.";
			noFillsText.Visibility = n > 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		}

	#endregion

		#region Workspace and teardown

		// Unhooks from the core and the records, so nothing is left dangling against this window.
		private void OnWindowClosed(object sender, EventArgs e)
		{
			// The handoff timer is stopped first, so a tick cannot call Close or MarkDisconnected
			// on a window that is already closing.
			StopHandoffWait();

			JournalCore core = JournalCore.Instance;
			core.RecordAdded   -= OnRecordAdded;
			core.RecordRemoved -= OnRecordRemoved;
			core.RecordChanged -= OnRecordChanged;
			core.Stopping      -= OnCoreStopping;
			// Records outlive the window in the core, so every handler attached through AddRow or
			// OnRecordAdded is detached here.
			foreach (TradeRecord rec in rows)
				rec.PropertyChanged -= OnRecordPropertyChanged;

			// A stopped core gets no final save and no unregistering.
			if (core.IsStopped)
				return;

			// The window is unregistered before the save, so the core no longer holds its snapshot
			// when it writes. SaveNow then flushes notes edited here without waiting for a
			// coalesced save.
			core.UnregisterWindow(windowId);
			core.SaveNow();
		}

		// The window's position and view, as the core keeps them for a reopen.
		internal WindowSnapshot CaptureSnapshot()
		{
			WindowSnapshot s = new WindowSnapshot();
			s.WindowId   = windowId;
			s.SavedOn    = DateTime.Now;

			// When maximized, the normal bounds from RestoreBounds are saved together with the
			// Maximized flag. A reopen then places the window at its normal size and maximizes it
			// in OnFirstLoaded.
			bool maximized = WindowState == System.Windows.WindowState.Maximized;
			Rect restore   = RestoreBounds;
			if (maximized && !restore.IsEmpty) {
				s.Left   = restore.Left;
				s.Top    = restore.Top;
				s.Width  = restore.Width;
				s.Height = restore.Height;
			} else {
				s.Left   = Left;
				s.Top    = Top;
				s.Width  = Width;
				s.Height = Height;
			}
			s.Maximized  = maximized;

			// The null-coalescing keeps every text field of the snapshot non-null, even when a
			// combo has no selection.
			s.RangeChoice   = SelectedText(quickRange)      ?? string.Empty;
			s.DateFromText  = dateFrom.Text                 ?? string.Empty;
			s.DateToText    = dateTo.Text                   ?? string.Empty;
			s.Account       = accountFilter.SelectedItem    as string ?? string.Empty;
			s.Instrument    = instrumentFilter.SelectedItem as string ?? string.Empty;
			s.Direction     = SelectedText(directionFilter) ?? string.Empty;
			s.Result        = SelectedText(resultFilter)    ?? string.Empty;
			s.Keyword       = keywordBox.Text               ?? string.Empty;

			TradeRecord sel = grid.SelectedItem as TradeRecord;
			s.SelectedTradeId = sel != null && sel.TradeId != null ? sel.TradeId : string.Empty;

			// Only the first column showing a sort arrow is recorded. A sort on several columns
			// keeps just that one.
			foreach (DataGridColumn column in grid.Columns) {
				if (!column.SortDirection.HasValue)
					continue;

				s.SortMemberPath = column.SortMemberPath ?? string.Empty;
				s.SortDirection  = column.SortDirection.Value.ToString();
				break;
			}

			return s;
		}

		// Coalesces a burst of drag and resize events into one core update.
		private void SchedulePublish()
		{
			// A drag can raise dozens of LocationChanged events. Only the first queues a publish,
			// and the rest return here until it runs.
			if (snapshotPublishPending)
				return;

			snapshotPublishPending = true;
			// Background priority lets the pending input and layout work run first, so the
			// snapshot sees the settled position.
			Dispatcher.BeginInvoke((Action)PublishSnapshot, DispatcherPriority.Background);
		}

		private void PublishSnapshot()
		{
			// The flag is cleared before capturing, so an event raised during the capture queues
			// another publish and is not lost.
			snapshotPublishPending = false;
			if (disconnected)
				return;

			try { JournalCore.Instance.UpdateWindow(CaptureSnapshot()); }
			catch (Exception ex)
                { JournalStore.Log("Could not record the journal window's state: " + ex.Message); }
		}

		// Restores position and size from a snapshot, as HandoffRules fits them to the current work areas.
		private void ApplyPlacement(WindowSnapshot s)
		{
			if (s == null)
				return;

			try {
				Rect? saved = HandoffRules.ChooseBounds(s, HandoffRules.CurrentWorkAreas());
				// ChooseBounds may return null, for example when nothing usable fits the current
				// work areas. The default size and startup location then stay in effect.
				if (!saved.HasValue)
					return;

				// Manual startup location is needed for Left and Top to be honoured when the
				// window is first shown.
				WindowStartupLocation = WindowStartupLocation.Manual;
				Left   = saved.Value.Left;
				Top    = saved.Value.Top;
				Width  = saved.Value.Width;
				Height = saved.Value.Height;
			} catch (Exception ex) {
				JournalStore.Log("Could not restore the journal window's position: " + ex.Message);
			}
		}

		// Restores filters, sort and selection from a snapshot; on any failure the default filters apply.
		private void ApplySnapshotView(WindowSnapshot s)
		{
			try {
				// HandoffRules decides whether the saved range label is resolved again against
				// today or the saved box text is kept.
				RestoredRange range = HandoffRules.ResolveRestoredRange(s, DateTime.Today);

				suppressFilterRefresh = true;
				try {
					// Selecting the label already writes the boxes through OnQuickRangeChanged. In
					// the non-apply case, the saved text then overwrites them.
					SelectRange(range.RangeChoice);
					if (range.ApplyChoice)
						ApplyQuickRange();
					else {
						dateFrom.Text = range.FromText;
						dateTo.Text   = range.ToText;
					}

					// The account and instrument combos were filled by LoadRecords, so saved
					// values are checked against the current lists.
					SelectComboText(accountFilter, s.Account, AllAccounts);
					SelectComboText(instrumentFilter, s.Instrument, AllInstruments);
					SelectItemText(directionFilter, s.Direction);
					SelectItemText(resultFilter, s.Result);
					keywordBox.Text = s.Keyword ?? string.Empty;
				} finally {
					suppressFilterRefresh = false;
				}

				// The sort is applied before the one refresh, and the selection after it, so
				// selection searches the view already filtered and sorted.
				ApplySort(s.SortMemberPath, s.SortDirection);
				RefreshView();
				SelectTrade(s.SelectedTradeId);
			} catch (Exception ex) {
				JournalStore.Log("Could not restore the journal window's view, using defaults: " + ex.Message);
				// Any exception falls back to the default Today view, so a bad snapshot cannot
				// leave the filters half restored.
				ClearFilters();
			}
		}

		// An account or instrument that no longer exists falls back to "All" rather than matching nothing.
		private static void SelectComboText(ComboBox box, string value, string allLabel)
		{
			// ItemsSource is the string list built by RebuildCombo; a combo that has not been
			// filled accepts only the All label.
			IEnumerable<string> items = box.ItemsSource as IEnumerable<string>;
			bool known = items != null && !string.IsNullOrEmpty(value) && items.Contains(value);
			box.SelectedItem = known ? value : allLabel;
		}

		private static void SelectItemText(ComboBox box, string text)
		{
			for (int i = 0; i < box.Items.Count; i++) {
				ComboBoxItem item = box.Items[i] as ComboBoxItem;
				// Exact, case-sensitive match. When nothing matches, the selection is left as it
				// was, which after ClearFilters is the no-filter entry.
				if (item != null && string.Equals(Convert.ToString(item.Content), text, StringComparison.Ordinal)) {
					box.SelectedIndex = i;
					return;
				}
			}
		}

		private void ApplySort(string memberPath, string direction)
		{
			if (string.IsNullOrEmpty(memberPath) || view == null)
				return;

			ListSortDirection dir;
			// The direction string is the enum name that CaptureSnapshot wrote. Any other text
			// leaves the sort unchanged.
			if (direction == ListSortDirection.Ascending.ToString())
				dir = ListSortDirection.Ascending;
			else if (direction == ListSortDirection.Descending.ToString())
				dir = ListSortDirection.Descending;
			else
				return;

			// Several columns can share a sort path; Date and In both sort on EntryTime. The first
			// match gets the arrow.
			DataGridColumn column = grid.Columns.FirstOrDefault(c => c.SortMemberPath == memberPath);
			if (column == null)
				return;

			// Clear every column's arrow first, so only the restored sort shows.
			foreach (DataGridColumn c in grid.Columns)
				c.SortDirection = null;

			// The view's sort is replaced, not added to, so the restored sort is the only one in
			// effect.
			view.SortDescriptions.Clear();
			view.SortDescriptions.Add(new SortDescription(memberPath, dir));
			column.SortDirection = dir;
		}

		// A trade that was filtered away is simply not selected; restoring the view never widens a filter to reveal it.
		private void SelectTrade(string tradeId)
		{
			if (string.IsNullOrEmpty(tradeId) || view == null)
				return;

			// Enumerating the view only visits trades that pass the current filters.
			foreach (object item in view) {
				TradeRecord rec = item as TradeRecord;
				if (rec != null && rec.TradeId == tradeId) {
					grid.SelectedItem = rec;
					grid.ScrollIntoView(rec);
					return;
				}
			}
		}

		private void OnFirstLoaded(WindowSnapshot restoredFrom, Guid handoffId)
		{
			if (firstLoadDone)
				return;
			firstLoadDone = true;

			// A fresh window with nothing to restore only marks the first load as done.
			if (restoredFrom == null)
				return;

			// Maximized goes on the window here, when it exists and is visible.
			try {
				if (restoredFrom.Maximized)
					WindowState = System.Windows.WindowState.Maximized;
			} catch (Exception ex) {
				JournalStore.Log("Could not maximize the restored journal window: " + ex.Message);
			}

			// Only after this first layout pass: the ack tells the window being replaced that this one is on screen.
			if (handoffId != Guid.Empty) {
				JournalStore.AppendReopenAck(handoffId, restoredFrom.WindowId);
				JournalStore.Log(string.Format(CultureInfo.InvariantCulture,
					"Handoff {0}: replacement for window {1} is on screen.",
					HandoffRules.ShortId(handoffId), HandoffRules.ShortId(restoredFrom.WindowId)));
			}

			// Publishes the restored state once, now that position, maximize and view are all
			// final.
			SchedulePublish();
		}

		// Waits for a replacement to take over, up to HandoffTimeout, read-only meanwhile. Without an ack in time the window stays open as DISCONNECTED.
		private void BeginHandoffWait(Guid handoffId)
		{
			// Ignored while a wait is already running or after a disconnect, so repeated Stopping
			// events do not start a second timer.
			if (handoffActive || disconnected)
				return;

			handoffActive = true;
			pendingHandoffId = handoffId;
			// The deadline is fixed in UTC at the start, so the wait length does not change with
			// clock shifts in local time.
			handoffDeadlineUtc = DateTime.UtcNow + HandoffTimeout;

			SetReadOnly(true);
			if (statusText != null)
				statusText.Text = "Recompiling - reopening this window...";

			handoffTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
			handoffTimer.Interval = HandoffPoll;
			handoffTimer.Tick += OnHandoffTick;
			handoffTimer.Start();
			// One check runs immediately, so an acknowledgement that is already written is found
			// without waiting for the first 250 ms tick.
			OnHandoffTick(null, EventArgs.Empty);
		}

		private void OnHandoffTick(object sender, EventArgs e)
		{
			if (!handoffActive)
				return;

			// Ack check first, so a replacement that is already up wins over a timeout that happened to elapse in the same tick.
			if (JournalStore.HasReopenAck(pendingHandoffId, windowId)) {
				// The wait is stopped before Close. OnWindowClosed then finds no timer, and
				// pendingHandoffId stays readable for the log line because StopHandoffWait does
				// not clear it.
				StopHandoffWait();
				JournalStore.Log(string.Format(CultureInfo.InvariantCulture,
					"Handoff {0}: window {1} handed over, closing.",
					HandoffRules.ShortId(pendingHandoffId), HandoffRules.ShortId(windowId)));
				Close();
				return;
			}

			// Before the deadline, a tick without an acknowledgement just waits for the next one.
			if (DateTime.UtcNow < handoffDeadlineUtc)
				return;

			StopHandoffWait();
			JournalStore.Log(string.Format(CultureInfo.InvariantCulture,
				"Handoff {0}: no replacement within {1:0}s, staying open as DISCONNECTED.",
				HandoffRules.ShortId(pendingHandoffId), HandoffTimeout.TotalSeconds));
			// Past the deadline the window stays open read-only and marked disconnected, and
			// records nothing new from the core.
			MarkDisconnected();
		}

		private void StopHandoffWait()
		{
			// Can be called repeatedly. After the first call the timer is gone and only the flag
			// is reset.
			handoffActive = false;
			if (handoffTimer == null)
				return;
			handoffTimer.Stop();
			// The Tick handler is removed and the field cleared, so the stopped timer keeps no
			// reference to this window.
			handoffTimer.Tick -= OnHandoffTick;
			handoffTimer = null;
		}

		private void SetReadOnly(bool readOnly)
		{
			if (grid != null) {
				// Commit an edit already open before the state goes read-only, else an in-flight cell is silently abandoned.
				try { grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
				// CommitEdit runs first, inside a catch that drops failures. The grid and the
				// Notes box then lock.
				grid.IsReadOnly = readOnly;
			}
			if (noteEditor != null)
				noteEditor.IsReadOnly = readOnly;

			if (uiRoot != null) {
				// Only these four buttons are disabled. Export, Analyze, Clear, the unit toggle
				// and opening a chart image stay usable in read-only mode.
				string[] toolbar = new string[] { "ImportButton", "HistoryButton", "SettingsButton", "ColumnsButton" };
				for (int i = 0; i < toolbar.Length; i++) {
					Button b = uiRoot.FindName(toolbar[i]) as Button;
					if (b != null)
						b.IsEnabled = !readOnly;
				}
			}

			if (grid != null && grid.ContextMenu != null) {
				foreach (object item in grid.ContextMenu.Items) {
					MenuItem mi = item as MenuItem;
					// Opening a screenshot or its folder stays enabled; re-capturing and removing
					// a trade are turned off.
					if (mi != null && (mi.Name == "MenuRecapture" || mi.Name == "MenuDelete"))
						mi.IsEnabled = !readOnly;
				}
			}
		}

		/// <summary>
		/// Set in the constructor with a name suffix that is new for each window instance.
		/// </summary>
		public WorkspaceOptions WorkspaceOptions { get; set; }

		// Nothing is persisted through the workspace; the core keeps the window's state.
		public void Restore(XDocument document, XElement element)
		{
		}

		/// <summary>
		/// Intentionally empty, like Restore above: the workspace file receives nothing from this
		/// window.
		/// </summary>
		public void Save(XDocument document, XElement element)
		{
		}
		#endregion

		#region XAML

		// Fixed tooltip text on every cell of a text column.
		private static string CellTip(string text)
		{
			// The text goes straight into a single-quoted XAML attribute, so it must not contain
			// an apostrophe, '<' or an unescaped '&'. The tooltips passed in are worded to avoid
			// apostrophes.
			return "<DataGridTextColumn.ElementStyle><Style TargetType='TextBlock'><Setter Property='ToolTip' Value='" + text + "'/></Style></DataGridTextColumn.ElementStyle>";
		}

		// Tooltip bound to a TradeRecord property, so it follows the record live.
		private static string BoundCellTip(string path)
		{
			// The binding path is inserted as written, so it must name a property of TradeRecord
			// for the tooltip to show anything.
			return "<DataGridTextColumn.ElementStyle><Style TargetType='TextBlock'><Setter Property='ToolTip' Value='{Binding " + path + "}'/></Style></DataGridTextColumn.ElementStyle>";
		}

		// Stats tile: a label over a number filled in code via Tile_<key>.
		private static string Tile(string key, string label)
		{
			// The inner TextBlock is named Tile_ plus the key, which BuildUi looks up. It shows
			// "-" until UpdateTiles first fills it.
			return "<Border Background='#FF24282E' BorderBrush='#FF3A4149' BorderThickness='1' CornerRadius='3' Margin='0,0,6,0' Padding='9,5' MinWidth='96'><StackPanel><TextBlock Text='" + label + "' FontSize='10' Foreground='#FF9AA3AD'/><TextBlock x:Name='Tile_" + key + "' Text='-' FontSize='16' FontWeight='SemiBold' Margin='0,1,0,0' Foreground='#FFE8EAED'/></StackPanel></Border>";
		}

		// The whole window in one XAML string: tiles, filter row, trade grid, notes/fills tabs and the status line.
		private static string BuildXaml()
		{
			// The parsed Grid becomes the window's Content, and every x:Name in it is resolved
			// through that root in BuildUi.
			System.Text.StringBuilder x = new System.Text.StringBuilder();

			// Six rows: banner and tiles, filters, the trade grid taking the remaining height, a
			// splitter, the notes and fills panel starting at 150 pixels, and the status line. The
			// theme resources are inserted first so the styles used below, such as TjCellButton,
			// can be found.
			x.Append("<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:prim='clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework' Background='#FF1B1E23' TextElement.Foreground='#FFE8EAED'>" +
					 TradeJournalTheme.Resources("Grid") +
					 "<Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='Auto'/><RowDefinition Height='150'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>");

			// The update banner sits above the tiles and stays collapsed until ShowUpdateResult
			// finds a newer build.
			x.Append("<StackPanel Grid.Row='0'>");
			x.Append("<Border x:Name='UpdateBanner' Visibility='Collapsed' Margin='8,8,8,0' Padding='10,6' CornerRadius='3' Background='#FF2E2A1E' BorderBrush='#FFFFC94D' BorderThickness='1'><TextBlock x:Name='UpdateBannerText' Foreground='#FFFFC94D'/></Border>");
			x.Append("<WrapPanel Margin='8,8,8,4'>");
			x.Append(Tile("Trades", "TRADES"));
			x.Append(Tile("Qty", "TOTAL QTY"));
			x.Append(Tile("Net", "NET P/L"));
			x.Append(Tile("Win", "WIN RATE"));
			x.Append(Tile("Pf", "PROFIT FACTOR"));
			x.Append(Tile("Exp", "AVG / TRADE"));
			x.Append(Tile("Dd", "MAX DRAWDOWN"));
			x.Append(Tile("WinLoss", "AVG WIN / AVG LOSS"));
			x.Append(Tile("Hold", "AVG HOLD"));
			x.Append(Tile("R", "AVG R"));
			x.Append("</WrapPanel>");
			x.Append("</StackPanel>");

			// Filter row and toolbar buttons.
			x.Append("<WrapPanel Grid.Row='1' Margin='8,4,8,6'><TextBlock Text='Range' VerticalAlignment='Center' Margin='0,0,4,0' Foreground='#FF9AA3AD'/><ComboBox x:Name='QuickRange' Width='115' Margin='0,0,8,4' SelectedIndex='0'><ComboBoxItem Content='All dates'/><ComboBoxItem Content='Today'/><ComboBoxItem Content='Yesterday'/><ComboBoxItem Content='This week'/><ComboBoxItem Content='Last 7 days'/><ComboBoxItem Content='This month'/><ComboBoxItem Content='Last 30 days'/><ComboBoxItem Content='Last 90 days'/><ComboBoxItem Content='This year'/></ComboBox><TextBlock Text='From' VerticalAlignment='Center' Margin='0,0,4,0' Foreground='#FF9AA3AD'/><TextBox x:Name='DateFrom' Width='96' Margin='0,0,8,4' ToolTip='Start date. Type a date, or use the Range list.'/><TextBlock Text='To' VerticalAlignment='Center' Margin='0,0,4,0' Foreground='#FF9AA3AD'/><TextBox x:Name='DateTo' Width='96' Margin='0,0,12,4' ToolTip='End date. Type a date, or use the Range list.'/><ComboBox x:Name='AccountFilter' Width='140' Margin='0,0,8,4'/><ComboBox x:Name='InstrumentFilter' Width='130' Margin='0,0,8,4'/><ComboBox x:Name='DirectionFilter' Width='86' Margin='0,0,8,4' SelectedIndex='0'><ComboBoxItem Content='Long &amp; Short'/><ComboBoxItem Content='Long'/><ComboBoxItem Content='Short'/></ComboBox><ComboBox x:Name='ResultFilter' Width='100' Margin='0,0,8,4' SelectedIndex='0'><ComboBoxItem Content='All results'/><ComboBoxItem Content='Winners'/><ComboBoxItem Content='Losers'/><ComboBoxItem Content='Breakeven'/></ComboBox><Grid Margin='0,0,8,4'><TextBox x:Name='KeywordBox' Width='170' ToolTip='Search the text of your journal notes'/><TextBlock Text='Search Journal Notes' IsHitTestVisible='False' VerticalAlignment='Center' Margin='6,0,0,0' Foreground='#FF7C858F'><TextBlock.Style><Style TargetType='TextBlock'><Setter Property='Visibility' Value='Collapsed'/><Style.Triggers><DataTrigger Binding='{Binding Text, ElementName=KeywordBox}' Value=''><Setter Property='Visibility' Value='Visible'/></DataTrigger></Style.Triggers></Style></TextBlock.Style></TextBlock></Grid><StackPanel Orientation='Horizontal'><Button x:Name='ClearFiltersButton' Content='Clear' Padding='10,2' Margin='0,0,6,4'/><Button x:Name='ColumnsButton' Content='Columns' Padding='10,2' Margin='0,0,6,4' ToolTip='Choose which columns the grid shows'/><Button x:Name='UnitsButton' Content='In ticks' Padding='10,2' Margin='0,0,14,4' MinWidth='64'/><Button x:Name='ImportButton' Content='Import from NT' Padding='10,2' Margin='0,0,6,4' ToolTip='Pull the current session trades from your connected accounts'/><Button x:Name='HistoryButton' Content='Load history' Padding='10,2' Margin='0,0,6,4' ToolTip='Backfill the journal from NinjaTrader&#39;s trade database over any date range'/><Button x:Name='ExportButton' Content='Export CSV' Padding='10,2' Margin='0,0,6,4'/><Button x:Name='AnalyzeButton' Content='Analyze' Padding='10,2' Margin='0,0,6,4'/><Button x:Name='SettingsButton' Content='Settings' Padding='10,2' Margin='0,0,0,4'/></StackPanel></WrapPanel>");

			// Trade grid.
			x.Append("<DataGrid x:Name='TradeGrid' Grid.Row='2' Margin='8,0,8,0' AutoGenerateColumns='False' CanUserAddRows='False' CanUserDeleteRows='False' SelectionMode='Single' HeadersVisibility='Column' RowHeaderWidth='0' GridLinesVisibility='Horizontal' EnableRowVirtualization='True' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Auto' Background='#FF1F2329' Foreground='#FFE8EAED' RowBackground='#FF1F2329' AlternatingRowBackground='#FF23282F' BorderBrush='#FF3A4149' BorderThickness='1' HorizontalGridLinesBrush='#FF2E353D' VerticalGridLinesBrush='#FF2E353D'>" +
					 "<DataGrid.ContextMenu><ContextMenu><MenuItem x:Name='MenuOpenShot' Header='Open screenshot'/><MenuItem x:Name='MenuRecapture' Header='Re-capture chart now'/><MenuItem x:Name='MenuOpenFolder' Header='Open screenshot folder'/><Separator/><MenuItem x:Name='MenuDelete' Header='Remove trade from journal'/></ContextMenu></DataGrid.ContextMenu>" +
					 "<DataGrid.Columns><DataGridTextColumn Header='#' Width='44' IsReadOnly='True' SortMemberPath='SeqNo' Binding='{Binding SeqNo}'>" + CellTip("Trade number within the dates you have selected, oldest first. Sorting on it puts the trades back in the order they were executed.") + "</DataGridTextColumn>" +
					 "<DataGridTextColumn Header='Date' Width='92' IsReadOnly='True' SortMemberPath='EntryTime' Binding='{Binding EntryTime, StringFormat=ddd dd MMM}'/>" +
					 "<DataGridTextColumn Header='In' Width='66' IsReadOnly='True' SortMemberPath='EntryTime' Binding='{Binding EntryTime, StringFormat=HH:mm:ss}'/>" +
					 "<DataGridTextColumn Header='Out' Width='66' IsReadOnly='True' SortMemberPath='ExitTime' Binding='{Binding ExitTime, StringFormat=HH:mm:ss}'/>" +
					 "<DataGridTextColumn Header='Hold' Width='62' IsReadOnly='True' SortMemberPath='HoldTime' Binding='{Binding HoldTimeText}'/>" +
					 "<DataGridTextColumn Header='Account' Width='100' IsReadOnly='True' Binding='{Binding Account}'/>" +
					 "<DataGridTextColumn Header='Instrument' Width='92' IsReadOnly='True' Binding='{Binding Instrument}'/>" +
					 "<DataGridTemplateColumn Header='Side' Width='52' SortMemberPath='Direction'><DataGridTemplateColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding Direction}' Foreground='{Binding DirectionBrush}' FontWeight='SemiBold' HorizontalAlignment='Center'/></DataTemplate></DataGridTemplateColumn.CellTemplate></DataGridTemplateColumn>" +
					 "<DataGridTextColumn Header='Qty' Width='44' IsReadOnly='True' Binding='{Binding Quantity}'/>" +
					 "<DataGridTextColumn Header='Entry' Width='86' IsReadOnly='True' SortMemberPath='EntryPrice' Binding='{Binding EntryPriceShown, StringFormat=0.########}'/>" +
					 "<DataGridTextColumn Header='Exit' Width='86' IsReadOnly='True' SortMemberPath='ExitPrice' Binding='{Binding ExitPriceShown, StringFormat=0.########}'/>" +
					 "<DataGridTextColumn Header='Stop' Width='78' Binding='{Binding InitialStopText, Mode=TwoWay, UpdateSourceTrigger=LostFocus}'>" + CellTip("Initial stop-loss. Captured automatically from your protective stop order - edit it if you sized the risk differently.") + "</DataGridTextColumn>" +
					 "<DataGridTemplateColumn Header='Net P/L' Width='96' SortMemberPath='Pnl'><DataGridTemplateColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding Pnl, StringFormat=C2}' Foreground='{Binding PnlBrush}' FontWeight='SemiBold' HorizontalAlignment='Center'/></DataTemplate></DataGridTemplateColumn.CellTemplate></DataGridTemplateColumn>" +
					 "<DataGridTemplateColumn Header='Cum P/L' Width='96' SortMemberPath='CumulativeNet'><DataGridTemplateColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding CumulativeNet, StringFormat=C2}' Foreground='{Binding CumulativeNetBrush}' HorizontalAlignment='Center' ToolTip='Running net P/L through this trade, in # order. The last trade equals the NET P/L tile.'/></DataTemplate></DataGridTemplateColumn.CellTemplate></DataGridTemplateColumn>" +
					 "<DataGridTextColumn Header='Risk' Width='84' IsReadOnly='True' SortMemberPath='RiskTicks' Binding='{Binding RiskTicks, StringFormat=0.#}'>" + CellTip("Initial risk: entry to your Stop. In ticks it is per contract; in $ it is the whole position. Blank until a stop is recorded - type one into Stop.") + "</DataGridTextColumn>" +
					 "<DataGridTextColumn Header='Reward' Width='96' IsReadOnly='True' SortMemberPath='RewardTicks' Binding='{Binding RewardTicks, StringFormat=0.#}'>" + CellTip("What the closed trade actually made, entry to exit: negative for a loss. In ticks it is per contract; in $ it is the whole position, before commission - the same basis as Risk, so Reward divided by Risk is the R column. Net P/L is this less commission.") + "</DataGridTextColumn>" +
					 "<DataGridTextColumn Header='R' Width='52' IsReadOnly='True' Binding='{Binding RMultiple, StringFormat=0.00}'/>" +
					 "<DataGridTextColumn Header='MPP' Width='88' IsReadOnly='True' SortMemberPath='MppTicks' Binding='{Binding MppTicks, StringFormat=0.#}'>" + CellTip("Maximum Potential Profit during the delay window: from your average entry to the best price between your exit and the end of the screenshot delay (long = high - entry, short = entry - low). Ticks per contract, or $ on the whole position before commission. Compare it with Net P/L to see how much of the move you kept.") + "</DataGridTextColumn>" +
					 "<DataGridTextColumn Header='MAE' Width='86' IsReadOnly='True' SortMemberPath='MaeTicks' Binding='{Binding MaeTicks, StringFormat=0.#}'>" + BoundCellTip("MaeTip") + "</DataGridTextColumn>" +
					 "<DataGridTextColumn Header='MFE' Width='86' IsReadOnly='True' SortMemberPath='MfeTicks' Binding='{Binding MfeTicks, StringFormat=0.#}'>" + BoundCellTip("MfeTip") + "</DataGridTextColumn>" +
					 "<DataGridTemplateColumn Header='Chart' Width='66' SortMemberPath='HasScreenshot'><DataGridTemplateColumn.CellTemplate><DataTemplate><Button Content='{Binding ChartButtonText}' Tag='{Binding}' IsEnabled='{Binding HasScreenshot}' Margin='3,2' HorizontalAlignment='Center' MinWidth='52' Style='{StaticResource TjCellButton}'><Button.ToolTip><ToolTip><Image Source='{Binding ScreenshotPath}' MaxWidth='720' MaxHeight='450' Stretch='Uniform'/></ToolTip></Button.ToolTip></Button></DataTemplate></DataGridTemplateColumn.CellTemplate></DataGridTemplateColumn>" +
					 "<DataGridTemplateColumn Header='Journal' Width='*' MinWidth='180' SortMemberPath='Journal'><DataGridTemplateColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding Journal}' TextTrimming='CharacterEllipsis' HorizontalAlignment='Left' Margin='4,0'/></DataTemplate></DataGridTemplateColumn.CellTemplate><DataGridTemplateColumn.CellEditingTemplate><DataTemplate><TextBox Text='{Binding Journal, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' AcceptsReturn='True' TextWrapping='Wrap'/></DataTemplate></DataGridTemplateColumn.CellEditingTemplate></DataGridTemplateColumn>" +
					 "</DataGrid.Columns></DataGrid>");

			// The Notes box binds two-way to the selected record's Journal and updates on every
			// keystroke. Each change raises PropertyChanged on the record, which requests a save
			// and a tile update. The fills grid and NoFillsText share one cell, and ShowFills
			// shows one or the other.
			x.Append("<GridSplitter Grid.Row='3' Height='4' HorizontalAlignment='Stretch' VerticalAlignment='Center'/><Grid Grid.Row='4' Margin='8,0,8,6'><Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/></Grid.RowDefinitions><DockPanel Grid.Row='0' Margin='0,0,0,4'><Button x:Name='OpenShotButton' DockPanel.Dock='Right' Content='Open chart image' Padding='10,2'/><TextBlock x:Name='NoteHeader' Text='Select a trade to write your notes' Foreground='#FF9AA3AD' VerticalAlignment='Center'/></DockPanel><TabControl x:Name='NoteTabs' Grid.Row='1' Padding='0' Background='Transparent' BorderThickness='0'><TabItem x:Name='NotesTab' Header='Notes'><TextBox x:Name='NoteEditor' AcceptsReturn='True' TextWrapping='Wrap' VerticalScrollBarVisibility='Auto' SpellCheck.IsEnabled='True' Text='{Binding SelectedItem.Journal, ElementName=TradeGrid, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}'/></TabItem><TabItem x:Name='FillsTab' Header='Fills (0)'><Grid><DataGrid x:Name='FillsGrid' Background='#FF1F2329' Foreground='#FFE8EAED' RowBackground='#FF1F2329' AlternatingRowBackground='#FF23282F' BorderBrush='#FF3A4149' BorderThickness='1' HorizontalGridLinesBrush='#FF2E353D' VerticalGridLinesBrush='#FF2E353D' AutoGenerateColumns='False' IsReadOnly='True' CanUserAddRows='False' HeadersVisibility='Column' VerticalScrollBarVisibility='Auto'><DataGrid.Columns><DataGridTextColumn Header='Time' Width='90' Binding='{Binding Time, StringFormat=HH:mm:ss.f}'/><DataGridTextColumn Header='Action' Width='60' Binding='{Binding Action}'/><DataGridTextColumn Header='Qty' Width='50' Binding='{Binding Qty}'/><DataGridTextColumn Header='Price' Width='90' Binding='{Binding Price, StringFormat=0.########}'/><DataGridTextColumn Header='Position' Width='70' Binding='{Binding PositionAfter}'/><DataGridTextColumn Header='Order' Width='*' Binding='{Binding OrderName}'/></DataGrid.Columns></DataGrid><TextBlock x:Name='NoFillsText' Visibility='Collapsed' TextWrapping='Wrap' Margin='4' Foreground='#FF9AA3AD' Text='No fills saved for this trade. Load history over its date fills them in.'/></Grid></TabItem></TabControl></Grid>");

			// LicenceLine and UpdateMessage dock to the right. StatusText takes the remaining
			// width and trims with an ellipsis when the journal path is long.
			x.Append("<DockPanel Grid.Row='5' Margin='8,0,8,6'>");
			x.Append("<TextBlock x:Name='LicenceLine' DockPanel.Dock='Right' Margin='16,0,0,0' FontSize='10' Foreground='#FF7C858F'/>");
			x.Append("<TextBlock x:Name='UpdateMessage' DockPanel.Dock='Right' Margin='16,0,0,0' FontSize='10' Foreground='#FF9AA3AD'/>");
			x.Append("<TextBlock x:Name='StatusText' FontSize='10' Foreground='#FF7C858F' TextTrimming='CharacterEllipsis'/>");
			x.Append("</DockPanel>");

			// Closes the root Grid opened with the namespaces. Every element appended above must
			// be properly nested for XamlReader.Parse to accept the string.
			x.Append("</Grid>");
			return x.ToString();
		}
	#endregion
	}
}
