/*
 * Writes a one-line status into a TextBlock. It shows either the trial days left with an Enter
 * licence link, or a link naming the licensee and licence id, and always ends with the version and
 * a Check for updates link. Both licence links open the licence window for the given owner. Link
 * builds the themed, underline-free hyperlinks used here.
 */
#pragma warning disable 1591

namespace NinjaTrader.NinjaScript.AddOns
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using NinjaTrader.TradeJournal;

    /// <summary>
    /// The small line under each window's OK that says what your plan is, offers "Enter
    /// licence" or the licence details, and carries "Check for updates".
    /// </summary>
    public static class LicenceLine
    {
        public static void Fill(TextBlock line, Window owner, Action checkForUpdates)
        {
            // Clearing first lets Fill be called again, for example after the licence changes,
            // without duplicating the line.
            line.Inlines.Clear();
            EntitlementStatus s = Entitlement.Current;

            if (s.State == AccessState.Trial)
            {
                // One day reads "1 day left"; zero or two read "0 days" and "2 days".
                line.Inlines.Add(new Run("Trial: " + s.DaysLeft + (s.DaysLeft == 1 ? " day" : " days") + " left · "));
                line.Inlines.Add(Link("EnterLicenceLink", "Enter licence",
                    delegate { TradeJournalLicenceWindow.ShowFor(owner); }));
                line.Inlines.Add(new Run(" · "));
            }
            else if (s.State == AccessState.Licensed)
            {
                line.Inlines.Add(Link("LicenceLink", "Licensed to " + s.Licensee + " · " + s.LicenceId,
                    delegate { TradeJournalLicenceWindow.ShowFor(owner); }));
                line.Inlines.Add(new Run(" · "));
            }

            line.Inlines.Add(new Run("v" + ProductVersion.Version + " · "));
            line.Inlines.Add(Link("CheckUpdatesLink", "Check for updates", checkForUpdates));
        }

        public static Hyperlink Link(string name, string text, Action onClick)
        {
            Hyperlink link = new Hyperlink(new Run(text))
            {
                Name = name,
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(TradeJournalTheme.Link),
                TextDecorations = null,
                Cursor = Cursors.Hand
            };
            // A null action gives a link that does nothing when clicked.
            link.Click += delegate { if (onClick != null) onClick(); };
            return link;
        }
    }
}
#pragma warning restore 1591
