/*
 * Drives a scripted game host through newline-separated commands and checks when the judgement
 * counter shows, counts, hides and clears, then tests the lifetime, intro observer, layout and
 * capture types directly. Labels() reads the drawn texts, and Vertical(counts) builds the expected
 * vertical label list, with null meaning all zeros.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HostStandIns;
using ifapp.Game;
using ifapp.Game.Scenes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using InFalsusJudgementCounter;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// xUnit runs tests in one collection one after another, so they never touch the shared host at the
/// same time.
/// </summary>
[Collection("host")]
public sealed class RunTests
{
    readonly HostFixture _host;
    /// <summary>
    /// xUnit builds a new instance for each test, so Reset runs before every test.
    /// </summary>
    public RunTests(HostFixture host) { _host = host; host.Reset(); }

    /// <summary>
    /// Counted matches this script: exact lines add to 4 (3 + 1), early-exact 1, late-exact 2,
    /// early-near 2, late-near 1 and break 4.
    /// </summary>
    const string Judgements = "judge exact 3\njudge early-exact\njudge late-exact 2\njudge early-near 2\njudge late-near\njudge break 4\njudge exact";
    static readonly JudgementCounts Counted = new(4, 1, 2, 2, 1, 4);

    [Fact]
    public void ARunIsCountedShownAfterTheIntroAndHiddenFromTheEndThroughResults()
    {
        _host.Run("play");
        // Nothing is drawn during the intro; the zeroed tally only appears after intro-end.
        Assert.Empty(HostFixture.Labels());
        _host.Run("intro-end");
        Assert.Equal(HostFixture.Vertical(null), HostFixture.Labels());
        _host.Run(Judgements);
        Assert.Equal(HostFixture.Vertical(Counted), HostFixture.Labels());
        _host.Run("pause");
        Assert.Equal(HostFixture.Vertical(Counted), HostFixture.Labels());
        // Finishing hides the tally at once, and it stays hidden through results and after
        // leaving.
        _host.Run("resume\nfinish");
        Assert.Empty(HostFixture.Labels());
        _host.Run("results");
        Assert.Empty(HostFixture.Labels());
        _host.Run("leave");
        Assert.Empty(HostFixture.Labels());
    }

    [Fact]
    public void WithoutIntroHidingTheTallyShowsThroughIntroAndResultsAndClearsAfter()
    {
        // With intro and results hiding off, the tally shows from play onward and lasts through
        // results until leave.
        Plugin.HideDuringIntroAndResults.Value = false;
        _host.Run("play");
        Assert.Equal(HostFixture.Vertical(null), HostFixture.Labels());
        _host.Run(Judgements + "\nfinish\nresults");
        Assert.Equal(HostFixture.Vertical(Counted), HostFixture.Labels());
        _host.Run("leave");
        Assert.Empty(HostFixture.Labels());
        // A restart clears an earlier break back to zeros. Quit hides the tally, and with the
        // plugin disabled nothing is drawn at all.
        _host.Run("play\njudge break\nrestart");
        Assert.Equal(HostFixture.Vertical(null), HostFixture.Labels());
        _host.Run("judge exact\nquit");
        Assert.Empty(HostFixture.Labels());
        Plugin.Enabled.Value = false;
        _host.Run("play\njudge exact");
        Assert.Empty(HostFixture.Labels());
    }

    [Fact]
    public void HorizontalLayoutPutsBreakFirstOrLastAndMovesFastAndLate()
    {
        Plugin.Apply(CounterOptions.Default with { Horizontal = true });
        _host.Run("play\nintro-end\njudge break 2\njudge early-near");
        Assert.Equal(["JUDGEMENT", "BREAK", "2", "NEAR", "1", "EXACT", "0", "EXACT", "0", "EXACT", "0", "NEAR", "0", "FAST", "LATE"], HostFixture.Labels());
        var fast = Engine.LastFrame.First(d => d.Text == "FAST").Rect.x;
        Plugin.BreakOnRight.Value = true;
        _host.Run("frame");
        Assert.Equal(["JUDGEMENT", "NEAR", "1", "EXACT", "0", "EXACT", "0", "EXACT", "0", "NEAR", "0", "BREAK", "2", "FAST", "LATE"], HostFixture.Labels());
        // Moving BREAK to the right end shifts FAST 92 units left; precision 2 compares after
        // rounding to two decimals.
        Assert.Equal(fast - 92, Engine.LastFrame.First(d => d.Text == "FAST").Rect.x, 2);
    }

    [Fact]
    public void LifetimeFollowsOwnersRestartsLateReportsAndResults()
    {
        var life = new CounterLifetime();
        // ObserveGame returns true only when the owner or state changes: a repeat gives false,
        // owner 2 or state 1 gives true, and state -1 gives false.
        Assert.True(life.ObserveGame(1, 3));
        Assert.False(life.ObserveGame(1, 3));
        Assert.True(life.ObserveGame(2, 3));
        Assert.True(life.ObserveGame(2, 1));
        Assert.False(life.ObserveGame(2, -1));
        life.ObserveGame(2, 4);
        Assert.Equal(CounterLifetime.Page.AwaitingResults, life.Current);
        // Only the first results owner (7) is kept, so only CloseResults(7) closes. After that, a
        // late ObserveGame(2, 4) changes nothing.
        life.ObserveResults(7);
        life.ObserveResults(8);
        Assert.Equal(7, life.ResultsOwner);
        Assert.False(life.CloseResults(8));
        Assert.True(life.CloseResults(7));
        Assert.False(life.ObserveGame(2, 4));
        Assert.False(life.Visible);
        life.Begin(3);
        // LeaveGame from another owner (9) is ignored, and only the owner given to Begin (3) hides
        // the counter.
        life.LeaveGame(9, false);
        Assert.True(life.Visible);
        life.LeaveGame(3, false);
        Assert.False(life.Visible);
    }

    [Fact]
    public void IntroObserverLatchesUntilTheSceneReloads()
    {
        var scene = Engine.Create<GameScene>(false);
        try
        {
            scene.enabled = true;
            var intro = new GameIntroObserver();
            // Waiting is true at first and turns false once _zmA clears. It stays false when _zmA
            // comes back, and also when _lN goes 4 and back to oA. Only after _lN passes through 1
            // does it report true again.
            scene._lN = GameScene._nB.oA;
            scene.startingConflictOverlayContainer._zmA = true; scene.startingConflictOverlayContainer.enabled = true;
            Assert.True(intro.Waiting(scene));
            scene.startingConflictOverlayContainer._zmA = false;
            Assert.False(intro.Waiting(scene));
            scene.startingConflictOverlayContainer._zmA = true;
            Assert.False(intro.Waiting(scene));
            scene._lN = (GameScene._nB)4;
            Assert.True(intro.Waiting(scene));
            scene._lN = GameScene._nB.oA;
            Assert.False(intro.Waiting(scene));
            scene._lN = (GameScene._nB)1;
            intro.Waiting(scene);
            scene._lN = GameScene._nB.oA;
            Assert.True(intro.Waiting(scene));
        }
        finally { UnityEngine.Object.Destroy(scene); }
    }

    [Fact]
    public void LayoutFollowsItsGeometry()
    {
        // At 1920×1080 with scale 1 and offsets .02 and .35, the first item lands at (34.08,
        // 274.4).
        var items = CounterLayout.Create(default, 1920, 1080, 1, .02f, .35f, true);
        Assert.Equal(34.08f, items[0].X, 3);
        Assert.Equal(274.4f, items[0].Y, 3);
        var right = CounterLayout.Create(new(1, 2, 3, 4, 5, 6), 1920, 1080, 1, .02f, .35f, true, true, true);
        // Keeps only the judgement names. With the last two flags set, BREAK moves to the end.
        Assert.Equal(["NEAR", "EXACT", "EXACT", "EXACT", "NEAR", "BREAK"], right.Where(i => i.Text.Length > 0 && char.IsLetter(i.Text[0]) && i.Text is not ("JUDGEMENT" or "FAST" or "LATE")).Select(i => i.Text));
        var squeezed = CounterLayout.Create(default, 100, 60, .6f, 0, 0, true, false, false, .4f, .4f);
        // Even a 100×60 screen at scale .6 keeps every non-empty label at size 1 or more.
        Assert.All(squeezed.Where(i => i.Text.Length > 0), i => Assert.True(i.Size >= 1));
        var wide = CounterLayout.Create(default, 1920, 1080, 1, 0, 0, true, false, false, 2, 1);
        // Width scale 2 widens the first item to the Bounds width but leaves the JUDGEMENT text
        // size unchanged.
        Assert.Equal(CounterLayout.Bounds(1920, 1080, CounterOptions.Default with { X = 0, Y = 0, WidthScale = 2 }).W, wide[0].W, 3);
        Assert.Equal(items.First(i => i.Text == "JUDGEMENT").Size, wide.First(i => i.Text == "JUDGEMENT").Size);
    }

    /// <summary>
    /// A 32-byte struct used to build an array of a different element type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)] struct Other { public long A; }

    [Fact]
    public void CaptureRefusesAnotherElementOrARangePastTheUsedLength()
    {
        _host.Run("play\nintro-end\njudge exact 2");
        var player = LogicalNotePlayer._Qe!;
        var capture = new CounterCapture();
        capture.Observe(player, 0);
        Assert.Equal(2, capture.Counts.Exact);
        var original = player._ve._cd._object;
        // An array of the wrong element type must be refused rather than read.
        player._ve._cd._object = new Il2CppStructArray<_K._cH>(new Il2CppStructArray<Other>(16L).Pointer);
        Assert.Throws<InvalidOperationException>(() => capture.Observe(player, 0));
        player._ve._cd._object = original;
        // A length past the used range must also throw, and the earlier count of 2 exact stays
        // unchanged.
        player._ve._cd._length = 1 | JudgementTally.Flag;
        Assert.Throws<InvalidOperationException>(() => capture.Observe(player, 0));
        Assert.Equal(2, capture.Counts.Exact);
        // The bad length is still in place, so every later frame fails, yet only one skip line is
        // logged and the tally stays at 2 exact.
        var output = _host.Run("judge break\njudge break\nframe 5\njudge exact");
        Assert.Single(output.Split('\n'), l => l.Contains("Counter observation skipped"));
        Assert.Equal(HostFixture.Vertical(new(2, 0, 0, 0, 0, 0)), HostFixture.Labels());
        _host.Run("quit\nwait 1.1");
    }
}
