/*
 * Builds and shows a topmost, borderless alert window whose layout comes from a XAML string parsed
 * during construction. Callers use the static Show methods. These queue building, display and
 * sound onto Globals.RandomDispatcher and return at once. The constructor fills the named elements
 * in the parsed tree and hides the counter row when it is empty. It wires events so that a close
 * only goes through after the button sets the acknowledged flag. Failures in queuing, building,
 * showing and playing sound are logged through JournalStore.Log rather than thrown to the caller.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Core;

namespace NinjaTrader.TradeJournal
{
    // Blocking alert shown when a journal trade raises a risk flag. The
    // window stays on top, takes focus and must be dismissed with the button.
    // It plays the given sound file, or the system exclamation sound when
    // there is none.
    public class RiskAlertWindow : Window
    {
        /// <summary>
        /// Set only by the button's Click handler, and while it is false the Closing handler
        /// cancels every close.
        /// </summary>
        private bool acknowledged;

        /// <summary>
        /// Passes a null counter, so the counter row ends up collapsed.
        /// </summary>
        public static void Show(string heading, string message, string footer, bool severe, string soundPath)
        {
            Show(heading, message, null, footer, severe, soundPath);
        }

        // counter is an optional line between the message and the footer,
        // shown only when there is one to show
        public static void Show(string heading, string message, string counter, string footer, bool severe, string soundPath)
        {
            // This catch covers failures to queue the work. The inner catch covers failures while
            // building or showing the window, which happen later inside the dispatcher callback.
            try
            {
                // Window creation runs inside the callback because a WPF window must be built and
                // shown on the thread whose dispatcher owns it.
                Globals.RandomDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        RiskAlertWindow w = new RiskAlertWindow(heading, message, counter, footer, severe);
                        // Show is non-modal, so the callback finishes straight away, and Activate
                        // then brings the alert forward with focus.
                        w.Show();
                        w.Activate();
                        // The sound plays only after the window is shown, and PlaySound logs its
                        // own failures, so a bad sound never stops the alert from appearing.
                        PlaySound(soundPath);
                    }
                    catch (Exception ex) { JournalStore.Log("Risk alert failed to show: " + ex.Message); }
                }));
            }
            catch (Exception ex) { JournalStore.Log("Risk alert dispatch failed: " + ex.Message); }
        }

        private static void PlaySound(string soundPath)
        {
            try
            {
                // A path that is null, blank or names no existing file falls back to the system
                // exclamation sound.
                if (!String.IsNullOrWhiteSpace(soundPath) && System.IO.File.Exists(soundPath))
                    Globals.PlaySound(soundPath);
                else
                    System.Media.SystemSounds.Exclamation.Play();
            }
            catch (Exception ex) { JournalStore.Log("Risk alert sound failed: " + ex.Message); }
        }

        private RiskAlertWindow(string heading, string message, string counter, string footer, bool severe)
        {
            Title = "Trade Journal";
            Width = 600;
            // The width stays fixed while the height follows the content, so longer text wraps and
            // makes the window taller.
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            // visible in the taskbar so the alert can still be found
            ShowInTaskbar = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.Transparent;
            // Transparency needs WindowStyle None, which is set above. With it, the rounded
            // corners of the parsed Border show without a square frame behind them.
            AllowsTransparency = true;

            // FindName on the parsed root locates the x:Name elements declared in BuildXaml. The
            // casts below must match the element types declared there.
            FrameworkElement root = (FrameworkElement)XamlReader.Parse(BuildXaml(severe));
            Content = root;

            ((System.Windows.Controls.TextBlock)root.FindName("Heading")).Text = heading ?? String.Empty;
            ((System.Windows.Controls.TextBlock)root.FindName("Message")).Text = message ?? String.Empty;
            ((System.Windows.Controls.TextBlock)root.FindName("Footer")).Text = footer ?? String.Empty;
            System.Windows.Controls.Border counterBox = (System.Windows.Controls.Border)root.FindName("CounterBox");
            // Collapsed removes the box from layout, so with an empty counter its Auto-height row
            // takes no space and the footer sits directly under the message.
            if (String.IsNullOrEmpty(counter))
                counterBox.Visibility = System.Windows.Visibility.Collapsed;
            else
                ((System.Windows.Controls.TextBlock)root.FindName("Counter")).Text = counter;

            System.Windows.Controls.Button ok = (System.Windows.Controls.Button)root.FindName("AckButton");
            // The flag is set before Close so that the Closing handler lets this close through.
            ok.Click += (s, e) => { acknowledged = true; Close(); };
            // drag by the body so position can be set before confirming
            root.MouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    // Only a pressed left button starts DragMove, and any exception it raises is
                    // discarded.
                    if (e.ButtonState == MouseButtonState.Pressed)
                        DragMove();
                }
                catch { }
            };
            // only the button dismisses: an acknowledgement is a deliberate act
            Closing += (s, e) =>
            {
                if (!acknowledged)
                    e.Cancel = true;
            };
            // pull the window back to the front if it loses focus while still up
            Deactivated += (s, e) =>
            {
                // Switching Topmost off and back on puts the window at the top of the topmost
                // z-order again.
                try { Topmost = false; Topmost = true; }
                catch { }
            };
            // Focus is given once the tree is loaded, and with IsDefault set, Enter then triggers
            // the button and acknowledges the alert.
            Loaded += (s, e) => ok.Focus();
        }

        private static string BuildXaml(bool severe)
        {
            // One colour is chosen for severe alerts and another otherwise. It is reused for the
            // border, the heading and the counter text, so the flag restyles all three.
            string colour = severe ? "#FFFF6B6B" : "#FFE0A83A";
            // The Grid.Row values must stay within the five Auto rows, and each x:Name must match
            // a name the constructor looks up.
            string xaml =
                "<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
                "xmlns:prim='clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework' " +
                "Background='#FF1B1E23' BorderBrush='" + colour + "' BorderThickness='2' CornerRadius='4' " +
                "TextElement.Foreground='#FFE8EAED'>" +
                TradeJournalTheme.Resources("Border") +
                "<Grid Margin='22,18,22,16'>" +
                "<Grid.RowDefinitions>" +
                "<RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/>" +
                "<RowDefinition Height='Auto'/><RowDefinition Height='Auto'/>" +
                "</Grid.RowDefinitions>" +
                "<TextBlock x:Name='Heading' Grid.Row='0' FontSize='17' FontWeight='Bold' TextWrapping='Wrap' Foreground='" + colour + "' Margin='0,0,0,10'/>" +
                "<TextBlock x:Name='Message' Grid.Row='1' FontSize='14' TextWrapping='Wrap' LineHeight='21' Margin='0,0,0,12'/>" +
                "<Border x:Name='CounterBox' Grid.Row='2' Margin='0,0,0,12' Padding='10,7' CornerRadius='3' Background='#FF24282E' BorderThickness='0,0,0,0'>" +
                "<TextBlock x:Name='Counter' FontSize='13' FontWeight='Bold' TextWrapping='Wrap' Foreground='" + colour + "'/></Border>" +
                "<TextBlock x:Name='Footer' Grid.Row='3' FontSize='11' TextWrapping='Wrap' Foreground='#FF9AA3AD' Margin='0,0,0,16'/>" +
                "<Button x:Name='AckButton' Grid.Row='4' Content='I understand' Padding='24,6' HorizontalAlignment='Right' IsDefault='True'/>" +
                "</Grid></Border>";
            return xaml;
        }
    }
}
