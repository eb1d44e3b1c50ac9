/*
 * Covers bringing open journal windows back across a stop and start. Stopping the core writes a
 * reopen hint, JournalStore hands it out once, and HandoffRules turns a parsed hint into the
 * windows to open. HandoffRules also decides whether saved bounds still lie on a screen. The first
 * test goes through a started host; the others call the rules or the store directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NinjaTrader.TradeJournal;
using Xunit;

// Job 13: the journal windows come back after a recompile.
public class HandoffTests
{
    [Fact]
    public void TheHintWrittenOnStopGivesBackTheRegisteredWindows()
    {
        using (var host = new JournalHost())
        {
            var first = new WindowSnapshot { WindowId = Guid.NewGuid(), Left = 10, Top = 20, Width = 1350, Height = 780, RangeChoice = "Today" };
            var second = new WindowSnapshot { WindowId = Guid.NewGuid(), Left = 1930, Top = 40, Width = 900, Height = 600, Maximized = true };
            var gone = new WindowSnapshot { WindowId = Guid.NewGuid() };
            // Registering, updating and unregistering decide what the hint carries; the
            // unregistered window must not come back.
            host.Core.RegisterWindow(first);
            host.Core.RegisterWindow(second);
            host.Core.RegisterWindow(gone);
            host.Core.UnregisterWindow(gone.WindowId);
            // An update replaces the snapshot held for its id, so the hint must carry 15,
            // Yesterday and Descending.
            host.Core.UpdateWindow(new WindowSnapshot { WindowId = first.WindowId, Left = 15, Top = 20, Width = 1350, Height = 780, RangeChoice = "Yesterday", SortDirection = "Descending" });

            Guid told = Guid.Empty;
            Action<Guid> onStopping = id => told = id;
            // Stopping hands out the handoff id that the written hint must carry.
            host.Core.Stopping += onStopping;
            host.Core.Stop();
            host.Core.Stopping -= onStopping;

            HintReadResult result = JournalStore.TakeReopenHint(TimeSpan.FromMinutes(2));
            Assert.Equal(HintReadKind.Valid, result.Kind);
            Assert.Equal(told, result.Hint.HandoffId);
            List<WindowSnapshot> windows = HandoffRules.WindowsToOpen(result);
            // Both sides are sorted, so the order of windows in the hint plays no part in the
            // check.
            Assert.Equal(new[] { first.WindowId, second.WindowId }.OrderBy(g => g), windows.Select(w => w.WindowId).OrderBy(g => g));
            WindowSnapshot moved = windows.Single(w => w.WindowId == first.WindowId);
            Assert.Equal(15, moved.Left);
            Assert.Equal("Yesterday", moved.RangeChoice);
            Assert.Equal("Descending", moved.SortDirection);
            Assert.True(windows.Single(w => w.WindowId == second.WindowId).Maximized);

            // The hint is taken once.
            Assert.Equal(HintReadKind.None, JournalStore.TakeReopenHint(TimeSpan.FromMinutes(2)).Kind);
        }
    }

    [Fact]
    public void AStaleHintOpensNothingWhileACorruptOrLegacyOneOpensOneDefaultWindow()
    {
        DateTime now = new DateTime(2026, 12, 10, 12, 0, 0);
        // Read at 12:00 with a 2-minute limit. This legacy hint is 30 seconds old but has no
        // Windows element.
        string legacy = "<?xml version=\"1.0\"?><ReopenHint><HandoffId>" + Guid.NewGuid() + "</HandoffId><WrittenAt>2026-12-10T11:59:30</WrittenAt></ReopenHint>";
        // Well formed, but 10 minutes old and so past the limit.
        string stale = "<?xml version=\"1.0\"?><ReopenHint><WrittenAt>2026-12-10T11:50:00</WrittenAt><Windows /></ReopenHint>";

        HintReadResult legacyResult = HandoffRules.ParseReopenHint(legacy, now, TimeSpan.FromMinutes(2));
        Assert.Equal(HintReadKind.Legacy, legacyResult.Kind);
        // Legacy and corrupt hints each yield one null snapshot: a single window with default
        // settings.
        Assert.Equal(new WindowSnapshot[] { null }, HandoffRules.WindowsToOpen(legacyResult));

        // Truncated XML that cannot be parsed.
        HintReadResult corrupt = HandoffRules.ParseReopenHint("<ReopenHint><WrittenAt>yesterday", now, TimeSpan.FromMinutes(2));
        Assert.Equal(HintReadKind.Corrupt, corrupt.Kind);
        Assert.Equal(new WindowSnapshot[] { null }, HandoffRules.WindowsToOpen(corrupt));

        HintReadResult old = HandoffRules.ParseReopenHint(stale, now, TimeSpan.FromMinutes(2));
        Assert.Equal(HintReadKind.Stale, old.Kind);
        // A stale hint and an empty result both open nothing.
        Assert.Empty(HandoffRules.WindowsToOpen(old));
        Assert.Empty(HandoffRules.WindowsToOpen(new HintReadResult()));
    }

    [Fact]
    public void AnAckIsFoundForItsOwnHandoffAndWindowOnlyAndANewHintClearsIt()
    {
        // The store is used without starting the journal; the host still gives it a folder of its
        // own.
        using (new JournalHost(start: false))
        {
            Guid handoff = Guid.NewGuid();
            Guid window = Guid.NewGuid();
            // An ack matches only its exact pair of handoff and window ids.
            JournalStore.AppendReopenAck(handoff, window);

            Assert.True(JournalStore.HasReopenAck(handoff, window));
            Assert.False(JournalStore.HasReopenAck(handoff, Guid.NewGuid()));
            Assert.False(JournalStore.HasReopenAck(Guid.NewGuid(), window));

            // Writing a fresh hint drops the earlier acks.
            Assert.True(JournalStore.WriteReopenHint(new ReopenHint { HandoffId = Guid.NewGuid(), WrittenAt = DateTime.Now, Windows = new List<WindowSnapshot>() }));
            Assert.False(JournalStore.HasReopenAck(handoff, window));
        }
    }

    [Fact]
    public void AWindowKeepsItsBoundsOnlyWhileTheyLieOnAScreen()
    {
        // Two 1920-by-1040 screens side by side span x from 0 to 3840.
        var screens = new List<Rect> { new Rect(0, 0, 1920, 1040), new Rect(1920, 0, 1920, 1040) };

        Assert.Equal(new Rect(100, 50, 1350, 780), HandoffRules.ChooseBounds(new WindowSnapshot { Left = 100, Top = 50, Width = 1350, Height = 780 }, screens));
        // Bounds lying wholly on the second screen are kept as given.
        Assert.Equal(new Rect(2000, 50, 900, 600), HandoffRules.ChooseBounds(new WindowSnapshot { Left = 2000, Top = 50, Width = 900, Height = 600 }, screens));
        // Each of these gives null: a left edge of 4000 lies past both screens, a zero width is no
        // window, and NaN is no position.
        Assert.Null(HandoffRules.ChooseBounds(new WindowSnapshot { Left = 4000, Top = 50, Width = 900, Height = 600 }, screens));
        Assert.Null(HandoffRules.ChooseBounds(new WindowSnapshot { Left = 100, Top = 50, Width = 0, Height = 600 }, screens));
        Assert.Null(HandoffRules.ChooseBounds(new WindowSnapshot { Left = double.NaN, Top = 50, Width = 900, Height = 600 }, screens));
    }
}
