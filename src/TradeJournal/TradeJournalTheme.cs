/*
 * Supplies the journal's dark theme in two forms: XAML text built from color constants, and frozen
 * brushes built from those same constants for code-behind. DataGridAttributes is a run of
 * attributes, each with a leading space, to place inside a DataGrid start tag. Resources wraps a
 * series of Style elements in a "<root>.Resources" tag and emits each Setter through Set. The
 * styles use the x: and prim: prefixes, so the XAML that receives them must declare both; Xmlns
 * supplies the prim declaration. The brushes are created once, when the class is first used.
 */
using System.Windows.Media;

namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// Static and stateless apart from the four brushes, so any window can splice in the same
    /// strings and share the same brush instances.
    /// </summary>
    public static class TradeJournalTheme
    {
        // Palette.
        public const string WindowBg = "#FF1B1E23";
        public const string PanelBg = "#FF24282E";
        public const string GridBg = "#FF1F2329";
        public const string AltRowBg = "#FF23282F";
        /// <summary>
        /// Used as the fill for the column headers, the header strip behind them and the inline
        /// cell button.
        /// </summary>
        public const string HeaderBg = "#FF2C323A";
        public const string InputBg = "#FF2A2F36";
        public const string Border = "#FF3A4149";
        /// <summary>
        /// Shared by the horizontal and vertical grid lines and the GridSplitter background.
        /// </summary>
        public const string GridLine = "#FF2E353D";
        /// <summary>
        /// Drives both the TextBox text-selection brush and the background of a selected
        /// DataGridCell, so the two selections look alike.
        /// </summary>
        public const string SelectionBg = "#FF2A5A8C";
        public const string TextPrimary = "#FFE8EAED";
        public const string TextSecondary = "#FF9AA3AD";
        public const string TextMuted = "#FF7C858F";
        public const string TextHeader = "#FFD7DCE2";
        public const string Positive = "#FF3FD69A";
        public const string Negative = "#FFFF6B6B";
        /// <summary>
        /// Holds the same value as TextSecondary but is a separate constant, so changing one does
        /// not change the other.
        /// </summary>
        public const string Neutral = "#FF9AA3AD";
        public const string Link = "#FF6CB4E4";
        // Explicit "needs action" color (e.g. a destructive or unsaved change).
        public const string Caution = "#FFFFC94D";
        public const string CautionBg = "#FF2E2A1E";

        // XML namespace declaration for the `prim` alias, so XAML templates can
        // reference System.Windows.Controls.Primitives (DataGridColumnHeader...)
        // to target the grid's own header parts rather than plain Buttons.
        public const string Xmlns =
            " xmlns:prim='clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework'";

        // Attributes to apply to a DataGrid element for consistent theming
        // (keeps each call site's own tag, e.g. ItemsSource/binding attributes).
        public const string DataGridAttributes =
            " Background='" + GridBg + "'" +
            " Foreground='" + TextPrimary + "'" +
            " RowBackground='" + GridBg + "'" +
            " AlternatingRowBackground='" + AltRowBg + "'" +
            " BorderBrush='" + Border + "'" +
            " BorderThickness='1'" +
            " HorizontalGridLinesBrush='" + GridLine + "'" +
            " VerticalGridLinesBrush='" + GridLine + "'";

        // Resources block for a root element (Window/UserControl), covering the
        // TextBox / DataGridCell / DataGridRow / column-header defaults.
        public static string Resources(string rootElement)
        {
            // Builds the whole block by plain concatenation, with rootElement used in both the
            // opening and closing tags. Passing "Window" gives
            // "<Window.Resources>...</Window.Resources>". The button template's hover and disabled
            // colors are literals equal to SelectionBg and GridLine, so editing those constants
            // leaves the button unchanged. In the header template the arrow's default geometry
            // "M0,0 L7,0 L3.5,4 Z" has its flat edge at the top and its tip at y=4. The Ascending
            // trigger swaps it to "M0,4 L7,4 L3.5,0 Z", which puts the tip on top. The Descending
            // trigger only makes the arrow visible, keeping the default shape.
            return "<" + rootElement + ".Resources>" +
                "<Style TargetType='TextBox'>" +
                    Set("Background", InputBg) + Set("Foreground", TextPrimary) +
                    Set("CaretBrush", TextPrimary) + Set("SelectionBrush", SelectionBg) +
                    Set("BorderBrush", Border) + Set("BorderThickness", "1") +
                    Set("Padding", "3,2") +
                "</Style>" +
                // Compact ghost button for per-trade inline actions (complete,
                // screenshot, ...): flat until hover so a column of buttons does
                // not visually compete with the row's value cells.
                "<Style x:Key='TjCellButton' TargetType='Button'>" +
                    Set("Background", HeaderBg) + Set("Foreground", TextPrimary) +
                    Set("BorderBrush", Border) + Set("BorderThickness", "1") +
                    Set("FontSize", "10") + Set("Padding", "6,1") +
                    "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>" +
                        "<Border x:Name='Chrome' Background='{TemplateBinding Background}' " +
                        "BorderBrush='{TemplateBinding BorderBrush}' " +
                        "BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='2'>" +
                            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' " +
                            "Margin='{TemplateBinding Padding}'/>" +
                        "</Border><ControlTemplate.Triggers>" +
                            "<Trigger Property='IsMouseOver' Value='True'>" +
                                "<Setter TargetName='Chrome' Property='Background' Value='#FF2A5A8C'/></Trigger>" +
                            "<Trigger Property='IsEnabled' Value='False'>" +
                                "<Setter TargetName='Chrome' Property='Background' Value='Transparent'/>" +
                                "<Setter TargetName='Chrome' Property='BorderBrush' Value='#FF2E353D'/>" +
                                Set("Foreground", TextMuted) +
                            "</Trigger>" +
                        "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>" +
                "</Style>" +
                "<Style TargetType='DataGridCell'>" +
                    Set("Background", "Transparent") + Set("Foreground", TextPrimary) +
                    Set("BorderThickness", "0") + Set("Padding", "2,0") +
                    "<Style.Triggers>" +
                        "<Trigger Property='IsSelected' Value='True'>" +
                            Set("Background", SelectionBg) + Set("Foreground", "#FFFFFFFF") +
                        "</Trigger>" +
                    "</Style.Triggers>" +
                "</Style>" +
                "<Style TargetType='DataGridRow'>" +
                    Set("Foreground", TextPrimary) +
                "</Style>" +
                // The grid's OWN column-header button (DataGridColumnHeader), not
                // a plain Button -- a Button style does not reach these. Sort
                // direction shows as an up/down arrow.
                "<Style TargetType='{x:Type prim:DataGridColumnHeader}'>" +
                    Set("Background", HeaderBg) + Set("Foreground", TextHeader) +
                    Set("BorderBrush", Border) +
                    Set("FontWeight", "SemiBold") + Set("Padding", "6,4") + Set("MinHeight", "26") +
                    Set("HorizontalContentAlignment", "Left") +
                    "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type prim:DataGridColumnHeader}'>" +
                        "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='0,0,1,1'>" +
                            "<DockPanel>" +
                                // Ascending sort shows an up arrow, descending a
                                // down arrow; shown whenever THIS column is sorted
                                // (the grid sets SortDirection on its header).
                                "<Path x:Name='SortArrow' DockPanel.Dock='Right' Visibility='Collapsed' " +
                                "Fill='" + TextSecondary + "' VerticalAlignment='Center' Margin='4,0,6,0' " +
                                "Data='M0,0 L7,0 L3.5,4 Z'/>" +
                                "<ContentPresenter Margin='{TemplateBinding Padding}' VerticalAlignment='Center' " +
                                    "HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}'/>" +
                            "</DockPanel>" +
                        "</Border><ControlTemplate.Triggers>" +
                            "<Trigger Property='SortDirection' Value='Ascending'>" +
                                "<Setter TargetName='SortArrow' Property='Visibility' Value='Visible'/>" +
                                "<Setter TargetName='SortArrow' Property='Data' Value='M0,4 L7,4 L3.5,0 Z'/></Trigger>" +
                            "<Trigger Property='SortDirection' Value='Descending'>" +
                                "<Setter TargetName='SortArrow' Property='Visibility' Value='Visible'/></Trigger>" +
                        "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>" +
                "</Style>" +
                "<Style TargetType='{x:Type prim:DataGridColumnHeadersPresenter}'>" +
                    Set("Background", HeaderBg) + "</Style>" +
                "<Style TargetType='GridSplitter'>" + Set("Background", GridLine) + "</Style>" +
            "</" + rootElement + ".Resources>";
        }

        /// <summary>
        /// Builds one Setter element with single-quoted attributes. Both arguments are inserted
        /// verbatim, so a value must already be valid text for a quoted XAML attribute.
        /// </summary>
        private static string Set(string property, string value)
        {
            return "<Setter Property='" + property + "' Value='" + value + "'/>";
        }

        // Frozen brushes for code-behind use (e.g. coloring gains/losses),
        // consistent with the XAML palette above.
        private static Brush Frozen(string hex)
        {
            // ColorConverter parses the same hex text that XAML accepts and returns an object,
            // which is cast to Color. A malformed string throws here, and because this runs during
            // static field initialization, the class itself would fail to initialize.
            SolidColorBrush brush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush read-only, which lets one instance be shared across every
            // use and across threads.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Initialized once in the static initializer, so code-behind should reuse these brushes
        /// instead of building new ones. PositiveBrush and NegativeBrush carry the same colors as
        /// the Positive and Negative strings used in XAML.
        /// </summary>
        public static readonly Brush PositiveBrush = Frozen(Positive);
        public static readonly Brush NegativeBrush = Frozen(Negative);
        public static readonly Brush NeutralBrush = Frozen(Neutral);
        /// <summary>
        /// Matches the TextPrimary foreground that the TextBox, cell and row styles apply. Text
        /// colored from code therefore looks the same as the styled default.
        /// </summary>
        public static readonly Brush PrimaryBrush = Frozen(TextPrimary);
    }
}
