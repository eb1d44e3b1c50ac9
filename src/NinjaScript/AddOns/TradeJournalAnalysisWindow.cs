/*
 * Takes a set of trade records, computes an AnalysisReport from them, and shows a header, a
 * coverage line, a list of findings and six chart cards. Load is the one rebuild path: it replaces
 * the trade list, recomputes Report, then renders the header, findings and charts, each of which
 * reads Report. RefreshRange reads the two date boxes and calls Load again through Supplier,
 * keeping the stored description. ResizeCards sets the card widths whenever the chart host's width
 * changes, and each ChartPanel clears itself and calls its draw callback again on every size
 * change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui.Tools;
using NinjaTrader.TradeJournal;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The review half of the add-on. Whoever wants to study their trades
    /// pulls this window up over a filtered set from the journal: a short
    /// list of findings first, then the charts behind them.
    /// </summary>
    public class TradeJournalAnalysisWindow : NTWindow
    {
        /// <summary>
        /// Host width at or above which the cards are laid out two per row.
        /// </summary>
        private const double ChartWideWidth = 900;
        /// <summary>
        /// Total gap between two cards in a row; each card takes half of it as its right margin.
        /// </summary>
        private const double ChartGutter = 14;

        /// <summary>
        /// Owned by the window, cleared and refilled by every Load, and never holds null entries.
        /// </summary>
        private readonly List<TradeRecord> trades = new List<TradeRecord>();
        /// <summary>
        /// Kept so that RefreshRange can hand the same label back to Load.
        /// </summary>
        private string description = string.Empty;

        private TextBlock headerText;
        private TextBlock coverageText;
        private StackPanel findingsPanel;
        private WrapPanel chartHost;
        private TextBox fromBox;
        private TextBox toBox;

        /// <summary>What the current set came to.</summary>
        public AnalysisReport Report { get; private set; }

        /// <summary>How the window gets the trades for a range.</summary>
        public TradeSupplier Supplier { get; set; }

        public TradeJournalAnalysisWindow()
        {
            Caption = "Trade Journal - Analysis";
            Width = 1120;
            Height = 840;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The named elements below are found with FindName, and each cast throws if a name is
            // missing or refers to a different element type.
            FrameworkElement root = (FrameworkElement)System.Windows.Markup.XamlReader.Parse(Xaml);
            Content = root;

            headerText = (TextBlock)root.FindName("HeaderText");
            coverageText = (TextBlock)root.FindName("CoverageText");
            findingsPanel = (StackPanel)root.FindName("FindingsPanel");
            chartHost = (WrapPanel)root.FindName("ChartHost");
            fromBox = (TextBox)root.FindName("FromBox");
            toBox = (TextBox)root.FindName("ToBox");

            // ResizeCards reads the host's ActualWidth, so the cards are resized whenever that
            // width changes.
            chartHost.SizeChanged += (s, e) => ResizeCards();

            // The pattern match means a button that is not found simply gets no handler.
            if (root.FindName("CloseButton") is Button close)
                close.Click += (s, e) => Close();
            if (root.FindName("RefreshButton") is Button refresh)
                refresh.Click += (s, e) => RefreshRange();

            LockView.Attach(this, root);
        }

        /// <summary>Rebuilds everything from the trades it is handed.</summary>
        public void Load(IEnumerable<TradeRecord> source, string setDescription)
        {
            // A null source leaves the list empty, which the renderers show as the "No trades"
            // message.
            trades.Clear();
            if (source != null)
                trades.AddRange(source.Where(t => t != null));
            description = setDescription ?? string.Empty;

            // Report has to be set before the three render calls, because all of them read it.
            Report = AnalysisReport.Compute(trades);

            RenderHeader();
            RenderFindings();
            RenderCharts();

            // With an empty set the boxes keep their previous text, so the range can be widened
            // and refreshed. Both boxes take EntryTime, so To shows the latest entry date and not
            // the latest exit that the header uses.
            if (trades.Count > 0)
            {
                fromBox.Text = trades.Min(t => t.EntryTime).ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);
                toBox.Text = trades.Max(t => t.EntryTime).ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);
            }
        }

        public void RefreshRange()
        {
            // Without a supplier, Refresh does nothing.
            if (Supplier == null)
                return;
            DateTime d;
            // Empty or unparseable text becomes null and is passed to Supplier as an open end of
            // the range.
            DateTime? from = DateTime.TryParse(fromBox.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out d) ? (DateTime?)d : null;
            DateTime? to = DateTime.TryParse(toBox.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out d) ? (DateTime?)d : null;
            Load(Supplier(from, to), description);
        }

        // -------------------------------------------------------- rendering --

        private void RenderHeader()
        {
            // Returning here also keeps Min and Max away from an empty sequence, where they would
            // throw InvalidOperationException.
            if (Report.Trades == 0)
            {
                headerText.Text = "No trades in this range";
                coverageText.Text = "Clear a filter or widen the dates in the journal window, then press Analyze again.";
                return;
            }

            DateTime first = trades.Min(t => t.EntryTime);
            // The header span runs from the earliest entry to the latest exit.
            DateTime last = trades.Max(t => t.ExitTime);
            headerText.Text = string.Format(CultureInfo.CurrentCulture,
                "{0} trades  ·  {1:d MMM} – {2:d MMM}  ·  {3}  ·  net {4}",
                Report.Trades, first, last, description, Money(Report.NetPnl));
            // A trade missing its stop or its excursion is not wrong, it is
            // outside what those particular questions can be asked of. Say so,
            // rather than letting the charts stand on an undisclosed subset.
            int neither = Report.Trades - (Report.WithStop + Report.WithExcursion - Report.WithBoth);
            coverageText.Text = string.Format(CultureInfo.CurrentCulture,
                "{0} of {1} trades have a recorded stop · {2} have MAE/MFE · {3} have neither · the take-profit ladder can judge {4}",
                Report.WithStop, Report.Trades, Report.WithExcursion, neither, Report.LadderTrades);
        }

        private void RenderFindings()
        {
            // Clearing first stops repeated Loads from stacking old findings.
            findingsPanel.Children.Clear();
            if (Report.Trades == 0)
                return;

            if (Report.Findings.Count == 0)
            {
                // An empty suggestion makes Line leave out the third, italic block.
                findingsPanel.Children.Add(Line(
                    "Nothing stands out in this range.",
                    "No hour, day, instrument or exit pattern has enough trades behind it to call out.",
                    string.Empty));
                return;
            }

            foreach (Finding f in Report.Findings)
                findingsPanel.Children.Add(Line(f.Headline, f.Detail, f.Suggestion));
        }

        private void RenderCharts()
        {
            // Cleared on every Load, so the cards are rebuilt and not appended.
            chartHost.Children.Clear();
            if (Report.Trades == 0)
                return;

            chartHost.Children.Add(TradeJournalCharts.Buckets("P/L by instrument", Report.ByInstrument, horizontal: true));
            chartHost.Children.Add(TradeJournalCharts.Equity(Report));
            chartHost.Children.Add(TradeJournalCharts.Buckets("P/L by hour of day", Report.ByHour, horizontal: false));
            chartHost.Children.Add(TradeJournalCharts.Buckets("P/L by weekday", Report.ByWeekday, horizontal: false));
            chartHost.Children.Add(TradeJournalCharts.Ladder(Report));
            chartHost.Children.Add(TradeJournalCharts.Scatter(Report));
            // Sizes the new cards at once. If the host has not been laid out yet, ResizeCards
            // returns early and the SizeChanged handler sizes them later.
            ResizeCards();
        }

        /// <summary>
        /// Sizes the cards to the width actually available: two per row against
        /// the window edge when there is room, one across it when there is not.
        /// </summary>
        private void ResizeCards()
        {
            double available = chartHost.ActualWidth;
            if (available <= 0)
                return;

            // At a width of 1000 the cards go two across, each (1000 − 14) / 2 = 493 wide with a
            // right margin of 7. At 800 there is one card across, 800 wide with no right margin.
            bool twoAcross = available >= ChartWideWidth;
            double width = twoAcross ? (available - ChartGutter) / 2 : available;

            foreach (UIElement child in chartHost.Children)
            {
                if (child is FrameworkElement fe)
                {
                    fe.Width = width;
                    // The card's existing bottom margin is kept, and only the right margin
                    // changes.
                    fe.Margin = new Thickness(0, 0, twoAcross ? ChartGutter / 2 : 0, fe.Margin.Bottom);
                }
            }
        }

        /// <summary>
        /// The sign is added by hand and the absolute value formatted as currency, so −12.5 shows
        /// as "-" before the currency amount 12.50 and not in the culture's own negative currency
        /// pattern.
        /// </summary>
        private static string Money(double v) =>
            (v < 0 ? "-" : string.Empty) + Math.Abs(v).ToString("C2", CultureInfo.CurrentCulture);

        /// <summary>
        /// Builds one finding block: a bold headline, a detail line and an optional italic
        /// suggestion, followed by a 10-unit gap.
        /// </summary>
        private static FrameworkElement Line(string headline, string detail, string suggestion)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(new TextBlock
            {
                Text = headline,
                Foreground = TradeJournalTheme.PrimaryBrush,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(new TextBlock
            {
                Text = detail,
                Foreground = TradeJournalTheme.NeutralBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
            // A null or empty suggestion adds no third block.
            if (!string.IsNullOrEmpty(suggestion))
                panel.Children.Add(new TextBlock
                {
                    Text = suggestion,
                    Foreground = TradeJournalTheme.NeutralBrush,
                    FontStyle = FontStyles.Italic,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            return panel;
        }

        /// <summary>
        /// Row 0 holds the header texts and the range controls in the same cell, with the controls
        /// pinned top-right. Row 1 holds the findings, and row 2 is a scrolling chart host that
        /// takes the remaining height. The x:Name values must match the FindName lookups in the
        /// constructor.
        /// </summary>
        private static string Xaml => @"<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:prim='clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework' Background='#FF1B1E23'>"
                  + TradeJournalTheme.Resources("Grid")
                  + @"<Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='*'/></Grid.RowDefinitions>
                      <StackPanel Grid.Row='0' Margin='14,12,14,6'>
                        <TextBlock x:Name='HeaderText' FontSize='15' FontWeight='SemiBold' Foreground='#FFE8EAED'/>
                        <TextBlock x:Name='CoverageText' Margin='0,3,0,0' Foreground='#FF7C858F' TextWrapping='Wrap'/>
                      </StackPanel>
                      <StackPanel Grid.Row='0' Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Top' Margin='0,8,14,0'>
                        <TextBlock Text='From' VerticalAlignment='Center' Margin='0,0,4,0' Foreground='#FF7C858F'/>
                        <TextBox x:Name='FromBox' Width='94' Margin='0,0,8,0'/>
                        <TextBlock Text='To' VerticalAlignment='Center' Margin='0,0,4,0' Foreground='#FF7C858F'/>
                        <TextBox x:Name='ToBox' Width='94' Margin='0,0,8,0'/>
                        <Button x:Name='RefreshButton' Content='Refresh' Padding='10,2' Margin='0,0,6,0'/>
                        <Button x:Name='CloseButton' Content='Close' Padding='10,2'/>
                      </StackPanel>
                      <StackPanel x:Name='FindingsPanel' Grid.Row='1' Margin='14,6,14,6'/>
                      <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto' Margin='14,0,14,12'>
                        <WrapPanel x:Name='ChartHost'/>
                      </ScrollViewer>
                    </Grid>";
    }

    /// <summary>
    /// A chart surface that redraws itself to fit.
    /// </summary>
    public class ChartPanel : Canvas
    {
        /// <summary>
        /// Called with the panel itself on every redraw that passes the size check.
        /// </summary>
        private readonly Action<ChartPanel> draw;

        public ChartPanel(Action<ChartPanel> draw, double height)
        {
            this.draw = draw;
            Height = height;
            // Redrawing on each size change lets a chart refit when ResizeCards sets a new Width.
            SizeChanged += (s, e) => Redraw();
        }

        public void Redraw()
        {
            // Each draw starts from an empty canvas, and a panel under 40 in either dimension
            // stays empty.
            Children.Clear();
            if (ActualWidth < 40 || ActualHeight < 40)
                return;
            draw(this);
        }
    }
}
