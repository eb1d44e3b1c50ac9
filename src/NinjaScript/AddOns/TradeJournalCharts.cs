/*
 * Builds the charts for an analysis view: category bars, an equity curve, a simulated take-profit
 * ladder and a heat-against-result scatter. Each public method hands a ChartPanel a drawing
 * callback plus a height figure, and wraps it in a titled, bordered card through Card. Inside the
 * callback the panel's ActualWidth and ActualHeight are read, then shapes and labels are added to
 * its Children in absolute coordinates. The padding constants and the frozen brushes are shared by
 * every chart. Money, Money2, SignedR and the tooltip builders turn figures into text, and Tip
 * attaches that text to a bar and its labels.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using NinjaTrader.TradeJournal;

#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The charts on the Analysis page.
    ///
    /// Every chart measures the space it is given and draws into it.
    /// </summary>
    public static class TradeJournalCharts
    {
        private const double AxisPad = 34;   // bottom space for tick labels, so they never sit on the bars
        private const double TopPad = 14;    // top space for the value above the tallest bar
        private const double Gap    = 6;     // space between two bars

        /// <summary>
        /// Static brushes are built once, the first time the class is used, so a theme string that
        /// cannot be parsed fails the type's initialisation rather than one chart.
        /// </summary>
        private static readonly Brush AxisBrush        = Solid(TradeJournalTheme.GridLine, 255);
        private static readonly Brush LabelBrush       = Solid(TradeJournalTheme.TextMuted, 255);
        /// <summary>
        /// Alpha 40 of 255 keeps these fills faint, so the curve, bars and dots drawn over them
        /// stay readable.
        /// </summary>
        private static readonly Brush ShadeBrush       = Faint(TradeJournalTheme.Negative);
        private static readonly Brush EquityFillBrush  = Faint(TradeJournalTheme.Positive);

        private static Brush Faint(string hex)
        {
            return Solid(hex, 40);
        }

        private static Brush Solid(string hex, byte alpha)
        {
            // The theme value is parsed as a colour string, and only its RGB channels are kept
            // below.
            Color c = (Color)ColorConverter.ConvertFromString(hex);

            // The requested alpha replaces whatever alpha the theme colour carried.
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
            // Freezing makes the brush read-only, which lets one static instance be shared by
            // every chart that uses it.
            brush.Freeze();

            return brush;
        }

        // Wraps a chart in the same card the rest of the page uses
        private static FrameworkElement Card(string title, ChartPanel panel)
        {
            // The bottom margin reuses TopPad so that stacked cards keep a gap between them.
            StackPanel column = new StackPanel { Margin = new Thickness(0, 0, 0, TopPad) };

            column.Children.Add(new TextBlock
            {
                Text        = title,
                Foreground  = TradeJournalTheme.PrimaryBrush,
                FontWeight  = FontWeights.SemiBold,
                Margin      = new Thickness(0, 0, 0, 4)
            });

            // These two brushes are created for each card and are not frozen, unlike the static
            // ones above.
            Border border = new Border
            {
                Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TradeJournalTheme.PanelBg)),
                BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TradeJournalTheme.Border)),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(8),
                Child           = panel
            };

            column.Children.Add(border);
            // The panel is kept in Tag, so a caller holding only the returned column can still
            // reach the chart inside it.
            column.Tag = panel;

            return column;
        }

        // A text label positioned by its own coordinates
        private static TextBlock Label(string text, double x, double y, double size = 11.0)
        {
            TextBlock block = new TextBlock
            {
                Text        = text,
                Foreground  = LabelBrush,
                FontSize    = size
            };

            // These are Canvas attached properties, read by the parent for placement. The text is
            // not measured, so a long label can run past its neighbours.
            Canvas.SetLeft(block, x);
            Canvas.SetTop(block, y);

            return block;
        }

        /// <summary>
        /// Only the sign matters here. The Ladder chart also passes a difference, so there the
        /// colour means above or below the actual figure rather than profit or loss.
        /// </summary>
        private static Brush Paint(double value)
        {
            return value > 0 ? TradeJournalTheme.PositiveBrush
                 : value < 0 ? TradeJournalTheme.NegativeBrush
                 : TradeJournalTheme.NeutralBrush;
        }

        // Writes the minus sign itself, so a loss never takes the
        // current culture's negative currency pattern
        private static string Money(double v)  { return (v < 0 ? "-" : "") + Math.Abs(v).ToString("C0", CultureInfo.CurrentCulture); }
        /// <summary>
        /// Money rounds to whole currency units and Money2 keeps cents. Under en-US, -1234.56 gives
        /// "-$1,235" and "-$1,234.56".
        /// </summary>
        private static string Money2(double v) { return (v < 0 ? "-" : "") + Math.Abs(v).ToString("C2", CultureInfo.CurrentCulture); }

        // Attaches a hint on a series the eye cannot read off a chart
        private static void Tip(string text, params FrameworkElement[] targets)
        {
            // Each target gets the same text, so hovering over a bar or over either of its labels
            // shows one hint.
            foreach (FrameworkElement target in targets)
                target.ToolTip = text;
        }

        private static string SignedR(double r)
        {
            // The format has three sections, for positive, negative and zero, so the sign is
            // always written. For example 1.234 gives "+1.23R", -0.5 gives "-0.50R" and 0 gives
            // "0.00R".
            return r.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "R";
        }

        /// <summary>
        /// HitRate is appended with a "%" and no scaling, so it is taken to be a percentage
        /// already. The Reliable branch reports WorstCase as a single floor, and the other branch
        /// reports a range from WorstCase to BestCase.
        /// </summary>
        private static string RungTip(LadderRung r)
        {
            string head = r.TargetR.ToString("0.##", CultureInfo.InvariantCulture) + "R target (simulated, net of commission)\n"
                + r.Trades + " trades judged, " + r.Hits + " reached it (" + r.HitRate.ToString("0", CultureInfo.InvariantCulture) + "%)\n"
                + "Ambiguous: " + r.Ambiguous + " of " + r.Trades + " touched both the target and the stop";

            // Only write what the bar spans when there are two bounds.
            if (r.Reliable)
                return head + "\nWould have made " + Money2(r.WorstCase) + " against the " + Money2(r.Actual) + " you actually made"
                       + "\n(a floor: every ambiguous trade counted as a stop-out)";

            // Only reached when the rung is not Reliable, the same condition under which Ladder
            // draws a hollow band instead of a solid bar.
            return head + "\nBetween " + Money2(r.WorstCase) + " and " + Money2(r.BestCase) + ", against the " + Money2(r.Actual) + " you actually made"
                   + "\nToo many trades touched both, and MAE/MFE do not record which came first - so this is a band, and the order cannot be known.";
        }

        private static string BucketTip(AnalysisBucket b)
        {
            // The win rate uses the current culture's decimal separator, while the R figures
            // elsewhere use the invariant culture.
            return b.Label + (b.Thin ? "  (thin - too few trades to conclude anything)" : "") + "\n"
                   + b.Trades + " trades\n"
                   + "Win rate " + b.WinRate.ToString("0.0", CultureInfo.CurrentCulture) + "%\n"
                   + "Expectancy " + Money2(b.Expectancy) + " a trade\n"
                   + "Net " + Money2(b.NetPnl);
        }

        // ------------------------------------------------------------
        // Buckets: one bar per category.
        // ------------------------------------------------------------

        public static FrameworkElement Buckets(string title, IList<AnalysisBucket> buckets, bool horizontal)
        {
            // Horizontal charts get 28 units per row plus TopPad, with at least 120: 5 buckets
            // give 154, and 3 buckets give 98, which becomes 120. Max(1, …) still leaves room for
            // the empty-range message.
            double wanted = horizontal
                ? Math.Max(120, 28 * Math.Max(1, buckets.Count) + TopPad)
                : 220;

            return Card(title, new ChartPanel(panel =>
            {
                // This test has to come before the Max calls below, because Enumerable.Max throws
                // on an empty sequence.
                if (buckets.Count == 0)
                {
                    panel.Children.Add(Label("No trades in this range", 8, 8));
                    return;
                }

                double w = panel.ActualWidth;
                double h = panel.ActualHeight;
                // Only the vertical branch uses this. The floor of 1 avoids dividing by zero when
                // every bucket nets exactly zero.
                double max = Math.Max(buckets.Max(b => Math.Abs(b.NetPnl)), 1);

                if (horizontal)
                {
                    // Every bucket gets an equal slice of the height below TopPad, however many
                    // trades it holds.
                    double rowH = (h - TopPad) / buckets.Count;
                    double labelW = 110;
                    // 110 units are kept on the left for names and 70 on the right for the value
                    // text, and the bar area never drops below 20.
                    double barSpace = Math.Max(20, w - labelW - 70);
                    // The zero line sits as far right of the labels as the largest loss needs.
                    double loss = Math.Max(0, -buckets.Min(b => b.NetPnl));
                    // The span is the largest gain plus the largest loss. With nets of 300 and
                    // -100 and a bar area of 200: loss is 100, span is 400, and zeroX is 110 +
                    // 100/400·200 = 160. The 300 bar then runs from 160 to 310, and the -100 bar
                    // from 110 to 160.
                    double span = Math.Max(Math.Max(0, buckets.Max(b => b.NetPnl)) + loss, 1);
                    double zeroX = labelW + loss / span * barSpace;

                    for (int i = 0; i < buckets.Count; i++)
                    {
                        AnalysisBucket b = buckets[i];
                        double barW = Math.Abs(b.NetPnl) / span * barSpace;
                        double top  = TopPad + i * rowH;

                        // The width floor of 1 leaves a visible sliver for a zero bucket.
                        // Subtracting 6 from the row height separates adjacent rows.
                        Rectangle rect = new Rectangle
                        {
                            Width   = Math.Max(1, barW),
                            Height  = Math.Max(4, rowH - 6),
                            Fill    = Paint(b.NetPnl)
                        };

                        // A winner bar grows to the right, a loser bar to the
                        // left, so the sign reads without reading the figure.
                        Canvas.SetLeft(rect, b.NetPnl >= 0 ? zeroX : zeroX - barW);
                        Canvas.SetTop(rect, top);

                        panel.Children.Add(rect);

                        // The name column starts at x = 2, inside the 110 units kept for labels.
                        TextBlock name = Label(b.Label + (b.Thin ? "  (thin)" : ""), 2, top + 1);
                        // A winner's value sits 6 past the end of its bar. A loser's bar lies left
                        // of zero, so its value starts just right of the zero line.
                        TextBlock value = Label(Money(b.NetPnl) + "   " + b.Trades + " trades",
                                                zeroX + (b.NetPnl >= 0 ? barW + 6 : 6), top + 1);

                        panel.Children.Add(name);
                        panel.Children.Add(value);

                        Tip(BucketTip(b), rect, name, value);
                    }

                    // A faint zero line, so a flat bar still reads as zero
                    panel.Children.Add(new Line
                    {
                        X1 = zeroX, X2 = zeroX, Y1 = 10, Y2 = h,
                        Stroke = AxisBrush, StrokeThickness = 1
                    });
                }
                else
                {
                    // Gains and losses share the plot height equally, with the zero line at its
                    // middle, whatever the actual mix of signs.
                    double colW = w / buckets.Count;
                    double zero = TopPad + (h - TopPad - AxisPad) / 2;
                    double barSpace = (h - TopPad - AxisPad) / 2;

                    panel.Children.Add(new Line
                    {
                        X1 = 0, X2 = w, Y1 = zero, Y2 = zero,
                        Stroke = AxisBrush, StrokeThickness = 1
                    });

                    for (int i = 0; i < buckets.Count; i++)
                    {
                        AnalysisBucket b = buckets[i];
                        // Bars scale to the largest absolute net, minus 6 so the tallest one stops
                        // short of the edge. With barSpace 80, max 500 and a net of -250, barH =
                        // 250/500·74 = 37, drawn downward from zero.
                        double barH = Math.Abs(b.NetPnl) / max * (barSpace - 6);
                        double left = i * colW + 6;

                        Rectangle rect = new Rectangle
                        {
                            Width   = Math.Max(4, colW - 12),
                            Height  = Math.Max(1, barH),
                            Fill    = Paint(b.NetPnl)
                        };

                        Canvas.SetLeft(rect, left);
                        // A positive bar's top is barH above zero; a negative bar starts at zero
                        // and hangs down.
                        Canvas.SetTop(rect, b.NetPnl >= 0 ? zero - barH : zero);

                        panel.Children.Add(rect);

                        // The name and the trade count sit in the AxisPad band, 4 and 18 units
                        // below its top edge.
                        TextBlock name = Label(b.Label, left, h - AxisPad + 4, 10);
                        TextBlock count = Label(b.Trades.ToString(CultureInfo.InvariantCulture), left, h - AxisPad + 18, 10);

                        panel.Children.Add(name);
                        panel.Children.Add(count);

                        Tip(BucketTip(b), rect, name, count);
                    }
                }
            }, wanted));
        }

        // ------------------------------------------------------------
        // Equity curve: cumulative P&L, with the largest drawdown
        // shaded behind it.
        // ------------------------------------------------------------

        public static FrameworkElement Equity(AnalysisReport report)
        {
            return Card("Equity curve", new ChartPanel(panel =>
            {
                // With no points the card is left empty and no message is drawn.
                List<EquityPoint> points = report.Equity;

                if (points.Count == 0)
                    return;

                double w = panel.ActualWidth;
                double h = panel.ActualHeight;

                // Drawn from zero, so a flat account is a flat line on the
                // zero axis instead of a bar that looks like a result.
                double max = Math.Max(0, points.Max(p => p.Cumulative));
                // Including zero in both bounds keeps the zero axis inside the plot even when
                // every cumulative value has one sign.
                double min = Math.Min(0, points.Min(p => p.Cumulative));
                // The floor of 1 keeps a flat account from dividing by zero.
                double span = Math.Max(1, max - min);
                // Points spread across the width minus 60 (50 on the left, 10 on the right). With
                // w = 460 and 5 points, stepX is 100, giving x from 50 to 450. A single point gets
                // stepX 0.
                double stepX = points.Count > 1 ? Math.Max(0, (w - 60) / (points.Count - 1)) : 0;

                // Horizontal position follows EquityPoint.Index, not the point's place in the
                // list, while stepX comes from the list count.
                Func<int, double> xOf = i => 50 + i * stepX;
                // Maps max to TopPad and min to h − 20. With max 500, min -100 and h = 240, the
                // plot is 206 tall, so 0 lands at 14 + 500/600·206 ≈ 185.7.
                Func<double, double> yOf = v => TopPad + (max - v) / span * (h - TopPad - 20);

                // The fill under the curve, so the sign reads at a glance
                PointCollection curve = new PointCollection();

                foreach (EquityPoint p in points)
                    curve.Add(new Point(xOf(p.Index), yOf(p.Cumulative)));

                // The polygon repeats the curve, then closes along the zero axis beneath the last
                // and first points, so the fill sits between the curve and zero.
                Polygon area = new Polygon { Fill = EquityFillBrush };

                foreach (Point pt in curve)
                    area.Points.Add(pt);

                area.Points.Add(new Point(xOf(points[points.Count - 1].Index), yOf(0)));
                area.Points.Add(new Point(xOf(points[0].Index), yOf(0)));
                panel.Children.Add(area);

                // Drawdown behind the curve
                bool atStart = report.DrawdownFrom < 0;
                // A negative DrawdownFrom means the drawdown starts from the opening balance,
                // before the first point. A negative DrawdownTo means there is no drawdown to
                // draw.
                bool hasDrawdown = report.DrawdownTo >= 0;

                // Computed before the check because both the shade and the peak label use this
                // left edge.
                double shadeLeft = xOf(atStart ? points[0].Index : report.DrawdownFrom);

                if (hasDrawdown)
                {
                    // The shade covers the full plot height, marking a span of trades rather than
                    // a range of values.
                    Rectangle shade = new Rectangle
                    {
                        Width  = Math.Max(1, xOf(report.DrawdownTo) - shadeLeft),
                        Height = Math.Max(1, h - TopPad - 20),
                        Fill   = ShadeBrush
                    };

                    Canvas.SetLeft(shade, shadeLeft);
                    Canvas.SetTop(shade, TopPad);

                    panel.Children.Add(shade);
                }

                // The curve in the result colour
                Polyline line = new Polyline
                {
                    Stroke          = report.NetPnl >= 0 ? TradeJournalTheme.PositiveBrush : TradeJournalTheme.NegativeBrush,
                    StrokeThickness = 1.6
                };

                foreach (Point pt in curve)
                    line.Points.Add(pt);

                // Added after the fill and the shade, so the curve draws over both.
                panel.Children.Add(line);

                // Zero axis
                panel.Children.Add(new Line
                {
                    X1 = 50, X2 = w - 10, Y1 = yOf(0), Y2 = yOf(0),
                    Stroke = AxisBrush, StrokeThickness = 1
                });

                // Labels the peak and the trough of the drawdown
                if (hasDrawdown)
                {
                    // A drawdown from the start is measured from zero. Otherwise both indices are
                    // used directly as positions in the points list.
                    double peak = atStart ? 0 : points[report.DrawdownFrom].Cumulative;
                    double trough = points[report.DrawdownTo].Cumulative;
                    // Clamping to w − 60 keeps a trough near the right edge from pushing its label
                    // off the panel.
                    double troughX = Math.Min(xOf(report.DrawdownTo), w - 60);
                    double troughY = yOf(trough) + 4;

                    // If the trough label would land in the bottom-left corner, where the max
                    // drawdown label sits at (50, h − 16), it moves 16 units above the trough
                    // instead.
                    if (troughY > h - 28 && troughX < 170)
                        troughY = Math.Max(0, yOf(trough) - 16);

                    panel.Children.Add(Label(Money(peak), Math.Min(shadeLeft, w - 60), Math.Max(0, yOf(peak) - 16)));
                    panel.Children.Add(Label(Money(trough), troughX, troughY));
                }

                // MaxDrawdown is negated, so a positive drawdown figure prints with a minus sign
                // as a loss.
                panel.Children.Add(Label("max drawdown " + Money(-report.MaxDrawdown), 50, h - 16));
                panel.Children.Add(Label(report.Trades + " trades", 8, 2, 10));
            }, 240));
        }

        // ------------------------------------------------------------
        // Take profit at a fixed R. Each bar shows what the range would
        // have made had every trade been taken off there, against the
        // dashed line at the actual figure. A rung that cannot be
        // judged reliably is drawn as a band.
        // ------------------------------------------------------------

        public static FrameworkElement Ladder(AnalysisReport report)
        {
            return Card("Take profit at a fixed target (simulated)", new ChartPanel(panel =>
            {
                List<LadderRung> rungs = report.Ladder;

                // This checks LadderTrades, not the rung count. The code below reads rungs[0], so
                // a non-zero LadderTrades must come with at least one rung.
                if (report.LadderTrades == 0)
                {
                    panel.Children.Add(Label("No trades in this range have both a stop and MAE/MFE data yet.", 8, 8));
                    return;
                }

                double w = panel.ActualWidth;
                double h = panel.ActualHeight;
                // The actual figure is read from the first rung and drawn as one line across every
                // column.
                double actual = rungs[0].Actual;

                // The scale covers the best case, the worst case and the actual figure of every
                // rung, so bars, bands and the dashed line all fit. The floor of 1 below prevents
                // division by zero.
                double max = Math.Max(rungs.Max(r => Math.Max(Math.Abs(r.BestCase), Math.Abs(r.WorstCase))), Math.Abs(actual));
                max = Math.Max(max, 1);

                double zeroY = TopPad + (h - TopPad - AxisPad) / 2;
                // Six units are held back, so the largest value stops short of the top and bottom
                // padding.
                double halfH = (h - TopPad - AxisPad) / 2 - 6;
                double colW = w / rungs.Count;

                // Positive values rise above zero. With max 2000, halfH 80 and zeroY 100, a value
                // of 1000 maps to 60 and -500 maps to 120.
                Func<double, double> yOf = v => zeroY - v / max * halfH;

                panel.Children.Add(new Line
                {
                    X1 = 0, X2 = w, Y1 = zeroY, Y2 = zeroY,
                    Stroke = AxisBrush, StrokeThickness = 1
                });

                // The dashed line at the figure you actually made
                panel.Children.Add(new Line
                {
                    X1 = 0, X2 = w, Y1 = yOf(actual), Y2 = yOf(actual),
                    Stroke = TradeJournalTheme.PrimaryBrush, StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 3 }
                });

                // The label sits TopPad above the dashed line, so the text does not strike through
                // it.
                panel.Children.Add(Label("actual " + Money(actual), 4, yOf(actual) - TopPad));
                panel.Children.Add(Label(report.LadderTrades + " trades judged (stop + MAE/MFE)", 8, 2, 10));

                for (int i = 0; i < rungs.Count; i++)
                {
                    LadderRung r = rungs[i];

                    double lo;
                    double hi;

                    // A reliable rung is drawn as a solid bar from zero to its worst case.
                    if (r.Reliable)
                    {
                        // One bar from the worst case to zero, coloured by
                        // which side of the actual figure it lands.
                        lo = Math.Min(yOf(r.WorstCase), zeroY);
                        // Taking the min and max orders the two edges whichever side of zero the
                        // worst case falls.
                        hi = Math.Max(yOf(r.WorstCase), zeroY);
                    }
                    else
                    {
                        // A band between the best and the worst case.
                        lo = yOf(r.BestCase);
                        // A best case above the worst case gives lo above hi on screen. The top
                        // edge below still uses Min, so either order draws.
                        hi = yOf(r.WorstCase);
                    }

                    Rectangle bar = new Rectangle
                    {
                        Width   = Math.Max(4, colW - 18),
                        Height  = Math.Max(2, Math.Abs(hi - lo)),
                        Fill    = r.Reliable ? Paint(r.WorstCase - actual) : ShadeBrush,
                        Stroke  = r.Reliable ? null : LabelBrush,
                        StrokeThickness = r.Reliable ? 0 : 1
                    };

                    // Offsetting by 9 and narrowing by 18 centres each bar in its column.
                    Canvas.SetLeft(bar, i * colW + 9);
                    Canvas.SetTop(bar, Math.Min(lo, hi));

                    panel.Children.Add(bar);

                    TextBlock caption = Label(r.TargetR.ToString("0.##", CultureInfo.InvariantCulture) + "R", i * colW + 9, h - AxisPad + 4, 10);
                    // A band has no single figure, so only the word is shown; its bounds are in
                    // the tooltip.
                    TextBlock value = Label(r.Reliable ? Money(r.WorstCase) : "band", i * colW + 9, h - AxisPad + 18, 10);

                    panel.Children.Add(caption);
                    panel.Children.Add(value);

                    Tip(RungTip(r), bar, caption, value);
                }
            }, 260));
        }

        // ------------------------------------------------------------
        // Heat taken against result, with the stop drawn at 1R.
        // ------------------------------------------------------------

        public static FrameworkElement Scatter(AnalysisReport report)
        {
            return Card("Heat taken (MAE) against result", new ChartPanel(panel =>
            {
                List<ScatterPoint> points = report.Scatter;

                if (points.Count == 0)
                {
                    panel.Children.Add(Label("No trades in this range have both a stop and MAE/MFE data yet.", 8, 8));
                    return;
                }

                double w = panel.ActualWidth;
                double h = panel.ActualHeight;

                // The floor of 1.2 keeps the 1R stop line inside the plot with margin. If every
                // MAE is at most 0.8, the stop sits at 44 + (1/1.2)·(w − 70).
                double maxX = Math.Max(points.Max(p => p.MaeR), 1.2);
                // The vertical scale is symmetric about zero, so equal wins and losses sit at
                // equal distances from the zero line.
                double maxY = Math.Max(points.Max(p => Math.Abs(p.ResultR)), 1);

                Func<double, double> xOf = v => 44 + v / maxX * (w - 70);
                // +maxY maps to TopPad, −maxY to h − AxisPad, and 0 to the middle.
                Func<double, double> yOf = v => TopPad + (maxY - v) / (maxY * 2) * (h - TopPad - AxisPad);

                // The zero line
                panel.Children.Add(new Line
                {
                    X1 = 44, X2 = w - 10, Y1 = yOf(0), Y2 = yOf(0),
                    Stroke = AxisBrush, StrokeThickness = 1
                });

                // The stop, at 1R of heat
                panel.Children.Add(new Line
                {
                    X1 = xOf(1), X2 = xOf(1), Y1 = TopPad, Y2 = h - AxisPad,
                    Stroke = LabelBrush, StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 3, 3 }
                });

                panel.Children.Add(Label("stop (1R)", xOf(1) + 4, TopPad));

                foreach (ScatterPoint p in points)
                {
                    Ellipse dot = new Ellipse
                    {
                        Width   = 7,
                        Height  = 7,
                        Fill    = p.Winner ? TradeJournalTheme.PositiveBrush : TradeJournalTheme.NegativeBrush,
                        Opacity = 0.85
                    };

                    Canvas.SetLeft(dot, xOf(p.MaeR) - 3.5);
                    // Subtracting 3.5 centres the 7-unit dot on its point.
                    Canvas.SetTop(dot, yOf(Math.Max(-maxY, Math.Min(maxY, p.ResultR))) - 3.5);

                    // Height is the result before commission, while the colour comes from Winner,
                    // which is net of commission. So a dot slightly above zero can still be
                    // negative-coloured, and the tooltip states which applies.
                    string tip = "Heat taken " + p.MaeR.ToString("0.00", CultureInfo.InvariantCulture) + "R against you\n"
                               + "Result " + SignedR(p.ResultR) + " before commission\n"
                               + "Net of commission: " + (p.Winner ? "a winner" : "not a winner");

                    dot.ToolTip = tip;

                    panel.Children.Add(dot);
                }

                panel.Children.Add(Label("result (R)", 2, 2, 10));
                // The heat label sits in the axis band at the right end, where MAE grows.
                panel.Children.Add(Label("heat (R) →", w - 70, h - AxisPad + 6, 10));
                // The count is placed 110 units in from the right edge, across from the result
                // label at the top left.
                panel.Children.Add(Label(points.Count + " trades plotted", w - 110, 2, 10));
            }, 260));
        }
    }
}
