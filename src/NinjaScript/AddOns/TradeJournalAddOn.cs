/*
 * Adds a "Trade Journal" entry under the Control Center's New menu and ties the journal core to
 * the add-on's lifecycle. Configure starts the core and then reopens any windows a recent reopen
 * hint describes; Terminated stops the core. OnWindowCreated and OnWindowDestroyed share the
 * journalMenuItem and newMenu fields to add and later remove the entry. Every journal window is
 * created and shown inside a lambda queued on Core.Globals.RandomDispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.TradeJournal;

namespace NinjaTrader.NinjaScript.AddOns
{
    public class TradeJournalAddOn : AddOnBase
    {
        private NTMenuItem journalMenuItem;
        private MenuItem newMenu;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "Trade Journal";
                Description = "Journals every round-trip trade with entry/exit, initial stop, P/L, notes and a chart screenshot taken a configurable number of seconds after the exit.";
            }
            else if (State == State.Configure)
            {
                JournalCore.Instance.Start();
                ReopenJournalIfHinted();
            }
            else if (State == State.Terminated)
            {
                JournalCore.Instance.Stop();
            }
        }

        protected override void OnWindowCreated(Window window)
        {
            ControlCenter controlCenter = window as ControlCenter;
            if (controlCenter == null) { return; }

            // If the New menu isn't found, journalMenuItem stays null, and OnWindowDestroyed then
            // returns early.
            newMenu = controlCenter.FindFirst("ControlCenterMenuItemNew") as MenuItem;
            if (newMenu == null) { return; }

            journalMenuItem = new NTMenuItem { Header = "Trade Journal", Style = Application.Current.TryFindResource("MainMenuItem") as Style };
            newMenu.Items.Add(journalMenuItem);

            journalMenuItem.Click += OnMenuItemClick;
        }

        protected override void OnWindowDestroyed(Window window)
        {
            // Both fields are cleared at the end so that a later Control Center window can add a
            // fresh item.
            if (journalMenuItem == null || !(window is ControlCenter)) { return; }

            journalMenuItem.Click -= OnMenuItemClick;
            if (newMenu != null && newMenu.Items.Contains(journalMenuItem))
            {
                newMenu.Items.Remove(journalMenuItem);
            }

            journalMenuItem = null;
            newMenu = null;
        }

        // If a window was open when the assembly recompiled, recreate it so the
        // user doesn't have to click File > New again. A hint older than two
        // minutes is a real close, not a recompile.
        private static void ReopenJournalIfHinted()
        {
            // This catch only covers reading the hint and queuing the work; the queued lambdas run
            // later, so they have their own handlers.
            try
            {
                HintReadResult result = JournalStore.TakeReopenHint(TimeSpan.FromMinutes(2));

                List<WindowSnapshot> windows = HandoffRules.WindowsToOpen(result);
                // An empty list means nothing is reopened and nothing is logged.
                if (windows.Count == 0) { return; }

                // Without a hint, Guid.Empty is passed to every window and appears in the log
                // lines.
                Guid handoffId = result.Hint != null ? result.Hint.HandoffId : Guid.Empty;
                // Only the near-miss cases are worth a line in the file; a recompile is
                // the normal path and doesn't need one.
                if (result.Kind != HintReadKind.Valid)
                {
                    JournalStore.Log("Reopening one journal window after a recompile (" + result.Kind + " hint).");
                }

                for (int i = 0; i < windows.Count; i++)
                {
                    // These values are copied into locals inside the loop so that each queued
                    // lambda captures its own snapshot and position. The shared i would read
                    // windows.Count by the time the lambdas ran. With three windows, the logs read
                    // "1 of 3", "2 of 3" and "3 of 3".
                    WindowSnapshot snapshot = windows[i];
                    int number = i + 1;
                    int total = windows.Count;
                    Core.Globals.RandomDispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            TradeJournalWindow reopened = new TradeJournalWindow(snapshot, handoffId);
                            reopened.Show();
                            // A null snapshot means a default window was opened, so no handoff
                            // line is written.
                            if (snapshot != null)
                            {
                                // Confirms the original windows came back, not fresh defaults.
                                JournalStore.Log(string.Format(
                                    "Handoff {0}: reopened window {1} of {2}.",
                                    HandoffRules.ShortId(handoffId), number, total));
                            }
                        }
                        catch (Exception exception)
                        {
                            // Falling back to a default window on a bad snapshot is better
                            // than reopening nothing - the old copy is already closed.
                            JournalStore.Log("Reopen failed, opening a default window instead: " + exception.Message);
                            // A failure of the fallback is logged rather than rethrown, which
                            // keeps the exception out of the dispatcher.
                            try { new TradeJournalWindow().Show(); }
                            catch (Exception fallbackException) { JournalStore.Log("Reopen failed: " + fallbackException.Message); }
                        }
                    }));
                }
            }
            catch (Exception exception) { JournalStore.Log("ReopenJournalIfHinted failed: " + exception.Message); }
        }

        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            Core.Globals.RandomDispatcher.BeginInvoke((Action)(() => { new TradeJournalWindow().Show(); }));
        }
    }
}
