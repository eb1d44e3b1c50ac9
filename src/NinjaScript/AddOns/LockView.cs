/*
 * Keeps a window showing either its real content or a generated lock panel, depending on whether
 * the current entitlement allows journaling. Attach applies that choice once straight away. It
 * re-applies it on the window's dispatcher each time Entitlement.Changed fires, and unhooks the
 * handler when a Window closes. BuildPanel parses the panel from XAML, wires its Buy and Enter
 * licence buttons, and shows the entitlement's problem text when there is one. The closure keeps
 * the original content object, so restoring access puts back that same element.
 */
#pragma warning disable 1591

namespace NinjaTrader.NinjaScript.AddOns
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Markup;
    using NinjaTrader.TradeJournal;

    /// <summary>
    /// Swaps a journal window for a lock panel when there is no current access, and swaps it
    /// back the moment there is.
    /// </summary>
    public static class LockView
    {
        public static void Attach(ContentControl window, FrameworkElement content)
        {
            FrameworkElement panel = null;

            // With access, the original content is restored only if something else is showing, so
            // repeated notifications leave it alone. Without access, a fresh panel is built each
            // time, so the problem text follows the latest status.
            Action apply = delegate
            {
                EntitlementStatus status = Entitlement.Current;
                if (status.AllowsJournaling)
                {
                    if (!ReferenceEquals(window.Content, content))
                        window.Content = content;
                    return;
                }
                panel = BuildPanel(window, status);
                window.Content = panel;
            };

            // The first check runs synchronously, so the lock decision is in place before Attach
            // returns.
            apply();

            // A window can only be touched on the thread that owns it, so the update is
            // marshalled across to the window's dispatcher.
            EventHandler onChanged = delegate
            {
                // A failure to queue the update is logged rather than thrown back into whoever
                // raised Changed.
                try { window.Dispatcher.BeginInvoke(apply); }
                catch (Exception ex) { JournalStore.Log("Lock view update failed: " + ex.Message); }
            };
            Entitlement.Changed += onChanged;

            Window owner = window as Window;
            // Unsubscribing on close stops later entitlement changes from reaching a closed
            // window.
            if (owner != null)
                owner.Closed += delegate { Entitlement.Changed -= onChanged; };
        }

        private static FrameworkElement BuildPanel(ContentControl window, EntitlementStatus s)
        {
            FrameworkElement panel = (FrameworkElement)XamlReader.Parse(
                "<Grid x:Name='LockPanel' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
                "xmlns:prim='clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework' " +
                "Background='#FF1B1E23' TextElement.Foreground='#FFE8EAED'>" +
                TradeJournalTheme.Resources("Grid") +
                "<StackPanel HorizontalAlignment='Center' VerticalAlignment='Center' MaxWidth='520' Margin='24'>" +
                    "<TextBlock Text='Your 7-day trial is over.' FontSize='26' FontWeight='Bold' TextWrapping='Wrap' Margin='0,0,0,10'/>" +
                    "<TextBlock Text='Buy Trade Journal to keep journaling.' FontSize='16' TextWrapping='Wrap' Margin='0,0,0,14'/>" +
                    "<TextBlock Text='Journaling and risk guardrails have stopped. Your trades are safe and unlock in place when you buy.' " +
                        "TextWrapping='Wrap' Foreground='#FF9AA3AD' Margin='0,0,0,20'/>" +
                    "<StackPanel Orientation='Horizontal'>" +
                        "<Button x:Name='BuyButton' Content='Buy' FontWeight='Bold' Padding='22,6' Margin='0,0,10,0'/>" +
                        "<Button x:Name='EnterLicenceButton' Content='Enter licence' Padding='16,6'/>" +
                    "</StackPanel>" +
                    "<TextBlock x:Name='ProblemText' TextWrapping='Wrap' Margin='0,16,0,0' Foreground='#FFFFC94D' Visibility='Collapsed'/>" +
                "</StackPanel>" +
                "</Grid>");

            ((Button)panel.FindName("BuyButton")).Click += delegate
            {
                TalnozoLinks.Open(TalnozoLinks.Buy);
            };
            ((Button)panel.FindName("EnterLicenceButton")).Click += delegate
            {
                // The cast yields null when the control is not a Window, and ShowFor receives it
                // as it is.
                TradeJournalLicenceWindow.ShowFor(window as Window);
            };

            // The problem line stays collapsed when the status has no problem text, whether null
            // or empty.
            if (!String.IsNullOrEmpty(s.Problem))
            {
                TextBlock line = (TextBlock)panel.FindName("ProblemText");
                line.Text = s.Problem;
                line.Visibility = Visibility.Visible;
            }
            return panel;
        }
    }
}
#pragma warning restore 1591
