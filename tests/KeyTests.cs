/*
 * Tests the counter's keyboard handling in two ways. The shared host fixture replays scripted
 * input such as "key", "click", "play" and "wait", and the tests read back the labels drawn after
 * it. CounterChord, CounterShortcuts, CounterInputGate and NativeInputDispatch are also driven
 * directly, with a fake key table. Every constructor resets the fixture, and the "host" collection
 * keeps these tests from running in parallel with the other host tests. Host tests that need the
 * panel return early when Plugin.InputBlockReady is false, since without input blocking F4 only
 * yields an error label.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using InFalsusJudgementCounter;
using Xunit;

namespace Tests;

[Collection("host")]
public sealed class KeyTests
{
    readonly HostFixture _host;
    public KeyTests(HostFixture host) { _host = host; host.Reset(); }

    /// <summary>
    /// Title is drawn only while the settings panel is open, and Notice is what F4 draws instead
    /// during play.
    /// </summary>
    const string Title = "判定统计设置", Notice = "请在选歌、暂停或结算时打开设置";

    [Fact]
    public void PanelChordOpensInSongSelectPauseAndResultsOnly()
    {
        if (!Plugin.InputBlockReady)
        {
            _host.Run("key F4");
            Assert.Equal(["输入隔离初始化失败，请检查模组日志"], HostFixture.Labels());
            _host.Run("wait 2.6");
            return;
        }
        // Each of the three ways of closing the open panel must leave nothing drawn in song
        // select: F4 again, Esc, or a click at (1804, 468).
        foreach (var close in new[] { "key F4", "key Esc", "click 1804 468" })
        {
            _host.Run("key F4");
            Assert.Contains(Title, HostFixture.Labels());
            _host.Run(close);
            Assert.Empty(HostFixture.Labels());
        }
        // Once the intro has ended, F4 refuses to open the panel during play and shows Notice
        // instead.
        _host.Run("play\nintro-end\nkey F4");
        Assert.Contains(Notice, HostFixture.Labels());
        Assert.DoesNotContain(Title, HostFixture.Labels());
        // Pausing makes the panel available again.
        _host.Run("pause\nkey F4");
        Assert.Contains(Title, HostFixture.Labels());
        // Losing window focus takes the open panel off screen.
        _host.Run("focus off");
        Assert.DoesNotContain(Title, HostFixture.Labels());
        // With focus back, the panel opens again on the results screen, after resume and finish.
        _host.Run("focus on\nresume\nfinish\nresults\nkey F4");
        Assert.Contains(Title, HostFixture.Labels());
        _host.Run("key F4\nwait 2.6");
        Assert.Empty(HostFixture.Labels());
    }

    [Fact]
    public void VisibilityChordHidesAndShowsAndNeverCrossesWithThePanelChord()
    {
        // In song select, Shift+F4 draws nothing and opens no panel.
        _host.Run("key Shift+F4");
        Assert.Empty(HostFixture.Labels());
        _host.Run("play\nintro-end");
        Assert.Empty(HostFixture.Labels());
        _host.Run("key F4");
        Assert.Equal([Notice], HostFixture.Labels());
        _host.Run("key Shift+F4");
        // Labels()[1..] skips the first label, Notice, while the counter's labels follow it. Each
        // Shift+F4 toggles only those labels and never opens Title, and F4 only ever gives Notice.
        Assert.Equal(HostFixture.Vertical(null), HostFixture.Labels()[1..]);
        _host.Run("key Shift+F4");
        Assert.Equal([Notice], HostFixture.Labels());
        _host.Run("key Shift+F4");
        Assert.Equal(HostFixture.Vertical(null), HostFixture.Labels()[1..]);
        _host.Run("wait 2.6");
    }

    [Fact]
    public void ShortcutEditorRebindsSavesRefusesAndRestores()
    {
        if (!Plugin.InputBlockReady) return;
        // The two clicks open the shortcut editor and start capture for the Panel row, then
        // Ctrl+F5 is taken as its new chord.
        _host.Run("key F4\nclick 1830 155\nclick 1700 270\nkey Ctrl+F5");
        Assert.Contains("Ctrl+F5", HostFixture.Labels());
        Assert.Contains("绑定已保存。", HostFixture.Labels());
        // The new binding is written to the config file at once.
        Assert.Contains("Panel = Ctrl+F5", File.ReadAllLines(_host.ConfigFile));
        // Esc leaves the editor with the panel still open, so Ctrl+F5 now closes the panel. F4 is
        // no longer bound, so it opens nothing.
        _host.Run("key Esc\nkey Ctrl+F5");
        Assert.Empty(HostFixture.Labels());
        _host.Run("key F4");
        Assert.Empty(HostFixture.Labels());
        // The second row refuses Alt+F4 as reserved, and then refuses Ctrl+F5 because the Panel
        // row already uses it.
        _host.Run("key Ctrl+F5\nclick 1830 155\nclick 1700 355\nkey Alt+F4");
        Assert.Contains("该组合保留或不可用，松键后重试。", HostFixture.Labels());
        _host.Run("key Ctrl+F5");
        Assert.Contains("与另一功能重复，松键后重试。", HostFixture.Labels());
        // The first Esc cancels the capture and keeps the old binding. The second leaves the
        // editor, so Title is back.
        _host.Run("key Esc");
        Assert.Contains("已取消，原绑定保留。", HostFixture.Labels());
        _host.Run("key Esc");
        Assert.Contains(Title, HostFixture.Labels());
        // The row at y 480 restores both default chords and saves them.
        _host.Run("click 1830 155\nclick 1700 480");
        Assert.Contains("已恢复 F4 / Shift+F4。", HostFixture.Labels());
        Assert.Contains("Panel = F4", File.ReadAllLines(_host.ConfigFile));
        _host.Run("key Esc\nkey F4");
        Assert.Empty(HostFixture.Labels());
    }

    [Fact]
    public void ScreenshotsNeverShowTheCounterUnlessTheOptionIsOff()
    {
        // F12 starts a screenshot, and the counter stays off screen while it lasts.
        _host.Run("play\nintro-end\nkey F12");
        Assert.Empty(HostFixture.Labels());
        _host.Run("wait 1.6\nkey PrintScreen");
        Assert.Empty(HostFixture.Labels());
        // The stub capture prints how many draws its frame recorded. A count of 0 proves the
        // counter was hidden for that frame, and its labels return afterwards.
        Assert.Contains("game: screenshot captured 0 draws", _host.Run("wait 1.6\nscreenshot"));
        Assert.Equal(HostFixture.Vertical(null), HostFixture.Labels());
        // With HideOnScreenshot off, the counter stays drawn. The stub joins captured labels with
        // " | ", so the text below shows two adjacent counter labels inside the capture.
        Plugin.HideOnScreenshot.Value = false;
        _host.Run("key F12");
        Assert.Equal(HostFixture.Vertical(null), HostFixture.Labels());
        Assert.Contains("JUDGEMENT | EARLY / FAST", _host.Run("screenshot"));
    }

    [Fact]
    public void OpenPanelKeepsInputFromTheGameUntilEveryKeyIsUp()
    {
        // With the panel closed, keys reach the game.
        Assert.Contains("game: input key Enter down", _host.Run("key Enter\nclick 10 10"));
        if (!Plugin.InputBlockReady) return;
        // Nothing reaches the game while the panel is open. That holds even after F4 closes it,
        // because Space is still held until the next step.
        Assert.DoesNotContain("game: input", _host.Run("key F4\nkey Enter\nclick 10 10\ndown Space\nkey F4\nup Space\nkey Enter"));
        // The block lifts only on a later quiet frame (see the gate test), so 0.1 s must pass
        // before Enter reaches the game again.
        Assert.Contains("game: input key Enter down", _host.Run("wait 0.1\nkey Enter"));
    }

    [Fact]
    public void ChordTextParsingAndReservedChords()
    {
        // Text always writes Ctrl before Shift, whatever order the flags were combined in. This
        // also shows that key 115 is F4.
        Assert.Equal("Ctrl+Shift+F4", new CounterChord(115, CounterModifiers.Shift | CounterModifiers.Ctrl).Text);
        // Parsing ignores case and spaces around each part.
        Assert.True(CounterChord.TryParse(" shift + ctrl + f4 ", out var chord));
        Assert.Equal(new CounterChord(115, CounterModifiers.Ctrl | CounterModifiers.Shift), chord);
        // Refused inputs: a repeated modifier, no main key, an empty part, reserved chords
        // (Alt+F4, F12, Ctrl+Alt+Delete), empty text, and two main keys.
        foreach (var text in new[] { "Shift+Shift+F4", "Ctrl+Shift", "F4+", "Alt+F4", "F12", "Ctrl+Alt+Delete", "", "F4+F5" })
            Assert.False(CounterChord.TryParse(text, out _), text);
        // Key 46 with Ctrl is allowed. Key 27, which the capture test uses to cancel, is not
        // allowed with Ctrl. An undefined modifier bit such as 8 is never allowed.
        Assert.True(new CounterChord(46, CounterModifiers.Ctrl).Allowed);
        Assert.False(new CounterChord(27, CounterModifiers.Ctrl).Allowed);
        Assert.False(new CounterChord(115, (CounterModifiers)8).Allowed);
    }

    /// <summary>
    /// A fake key source. Down is the table of held keys by code. Create wires it and a save hook
    /// into CounterShortcuts: each saved binding array lands in Saved, and the result of Save is
    /// returned, so a test can make saving fail. Press replaces the whole key state with exactly
    /// the given keys, then polls once.
    /// </summary>
    sealed class Keys
    {
        public readonly bool[] Down = new bool[256];
        public CounterChord[]? Saved;
        public Func<CounterChord[], bool> Save = _ => true;
        public CounterShortcuts Create() => new(k => Down[k], b => { Saved = b; return Save(b); });
        public int Press(CounterShortcuts s, bool panelOpen, params int[] keys) { Array.Clear(Down); foreach (var k in keys) Down[k] = true; return s.Poll(true, true, panelOpen); }
    }

    [Fact]
    public void ShortcutsWaitForReleaseMatchModifiersExactlyAndLetWinSuppress()
    {
        var keys = new Keys(); var s = keys.Create();
        s.Load("F4", "Shift+F4");
        // A chord that is already down on the first polls never fires. The key must be seen up
        // first, so only the press after a release returns 0, the first binding.
        Assert.Equal(-1, keys.Press(s, false, 115));
        Assert.Equal(-1, keys.Press(s, false, 115));
        Assert.Equal(-1, keys.Press(s, false));
        Assert.Equal(0, keys.Press(s, false, 115));
        keys.Press(s, false);
        // Key 16 with 115 matches the second binding, Shift+F4, which is index 1.
        Assert.Equal(1, keys.Press(s, false, 16, 115));
        keys.Press(s, false);
        // An extra 17 makes the held modifiers differ from every binding, and modifiers must match
        // exactly, so nothing fires.
        Assert.Equal(-1, keys.Press(s, false, 17, 115));
        keys.Press(s, false);
        // Key 91 held alongside suppresses an otherwise exact match. 115 then stays down through
        // the next two polls, so it still needs a release before it fires.
        Assert.Equal(-1, keys.Press(s, false, 91, 115));
        Assert.Equal(-1, s.Poll(false, true, false));
        Assert.Equal(-1, keys.Press(s, false, 115));
        keys.Press(s, false);
        Assert.Equal(0, keys.Press(s, false, 115));
        // Loading the same chord for both bindings keeps the second one apart, and the second
        // falls back to Shift+F4.
        s.Load("F4", "F4");
        Assert.Equal(new CounterChord(115, CounterModifiers.Shift), s.Binding(1));
    }

    [Fact]
    public void CaptureGoesThroughItsPhasesAndRefusesDuplicatesAndSecondKeys()
    {
        var keys = new Keys(); var s = keys.Create();
        s.Load("F4", "Shift+F4");
        s.OpenEditor(); s.Begin(0);
        // Capture ignores keys pressed before every key has been up, so the label keeps waiting.
        keys.Press(s, true, 115);
        keys.Press(s, true, 17, 116);
        Assert.Equal("等待按键…", s.Label(0));
        keys.Press(s, true);
        // After a full release, a lone modifier (17) completes nothing. Adding 116 shows Ctrl+F5
        // while it is held.
        keys.Press(s, true, 17);
        keys.Press(s, true, 17, 116);
        Assert.Equal("Ctrl+F5", s.Label(0));
        // A second main key (117) during capture is refused, and the user must release before
        // trying again.
        keys.Press(s, true, 17, 116, 117);
        Assert.Equal("一次只按一个主键，松键后重试。", s.Message);
        // A capture commits only on the release after a clean chord. The new binding array then
        // goes to the save hook.
        keys.Press(s, true);
        keys.Press(s, true, 17, 116);
        keys.Press(s, true);
        Assert.Equal(new CounterChord(116, CounterModifiers.Ctrl), s.Binding(0));
        Assert.Equal(s.Binding(0), keys.Saved![0]);
        s.Begin(1);
        keys.Press(s, true);
        // Row 1 refuses Ctrl+F5 because row 0 now holds it.
        keys.Press(s, true, 17, 116);
        Assert.Equal("与另一功能重复，松键后重试。", s.Message);
        // A save hook that throws is reported, and row 1 stays at its old Shift+F4.
        keys.Save = _ => throw new IOException();
        keys.Press(s, true);
        keys.Press(s, true, 118);
        keys.Press(s, true);
        Assert.Equal("保存失败，原绑定保留。", s.Message);
        Assert.Equal(new CounterChord(115, CounterModifiers.Shift), s.Binding(1));
        // Reset goes through the same failing save. It returns false and leaves row 0 at Ctrl+F5.
        Assert.False(s.Reset());
        Assert.Equal(new CounterChord(116, CounterModifiers.Ctrl), s.Binding(0));
        s.Begin(1);
        // Esc (27) steps out one level at a time, with a release between presses. The first
        // cancels the capture, the second closes the editor, and the third asks for the panel to
        // close.
        keys.Press(s, true, 27);
        Assert.Equal("已取消，原绑定保留。", s.Message);
        Assert.True(s.EditorOpen);
        keys.Press(s, true);
        keys.Press(s, true, 27);
        Assert.False(s.EditorOpen);
        keys.Press(s, true);
        keys.Press(s, true, 27);
        Assert.True(s.CloseRequested);
    }

    [Fact]
    public void GateDrainsUntilAQuietLaterFrame()
    {
        var gate = new CounterInputGate();
        // The last two arguments rise like a time and a frame count. The block set by the first
        // call holds at 1.05 and 1.06, which are 0.05 and 0.06 after the call at 1 whose fourth
        // argument was true. It lifts at 1.2.
        gate.Observe(true, true, true, false, 0, 1);
        Assert.True(gate.Blocked);
        gate.Observe(false, true, true, true, 1, 2);
        gate.Observe(false, true, true, false, 1.05, 3);
        gate.Observe(false, true, true, false, 1.06, 4);
        Assert.True(gate.Blocked);
        gate.Observe(false, true, true, false, 1.2, 5);
        Assert.False(gate.Blocked);
        // A false second argument clears the block on the very next call, even at the same time
        // value 2.
        gate.Observe(true, true, true, false, 2, 6);
        gate.Observe(false, false, true, false, 2, 7);
        Assert.False(gate.Blocked);
    }

    [Fact]
    public void DispatchBlocksByWritingConsumedAndPassesAllAfterAFault()
    {
        var allowed = false; var calls = 0; var faults = 0;
        var consumed = Marshal.AllocHGlobal(1);
        try
        {
            // While allowed returns false, Callback writes 1 through the fourth argument, the
            // consumed byte, and skips the attached handler. Once allowed returns true, the
            // handler is called.
            var dispatch = new NativeInputDispatch(() => allowed);
            dispatch.Attach((_, _, _, _, _, _, _, _) => calls++);
            dispatch.Enable();
            Marshal.WriteByte(consumed, 0);
            dispatch.Callback(1, 0, 0, consumed, 0, 0, 0, 0);
            Assert.Equal((1, 0), (Marshal.ReadByte(consumed), calls));
            allowed = true;
            dispatch.Callback(1, 0, 0, consumed, 0, 0, 0, 0);
            Assert.Equal(1, calls);
            allowed = false;
            // If allowed throws, every call passes to the handler. The fault hook runs only once,
            // and its own exception is swallowed: two callbacks give two more handler calls but
            // one fault.
            dispatch = new NativeInputDispatch(() => throw new InvalidOperationException(), _ => { faults++; throw new Exception(); });
            dispatch.Attach((_, _, _, _, _, _, _, _) => calls++);
            dispatch.Enable();
            dispatch.Callback(1, 0, 0, 0, 0, 0, 0, 0);
            dispatch.Callback(1, 0, 0, 0, 0, 0, 0, 0);
            Assert.Equal((3, 1), (calls, faults));
        }
        finally { Marshal.FreeHGlobal(consumed); }
    }
}
