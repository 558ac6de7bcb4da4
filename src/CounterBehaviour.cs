/*
 * Keeps one on-screen judgement counter in step with the game's scenes. Static patch hooks pass
 * scene, results, selection, screenshot and input events to the live instance held in _instance,
 * and Update and OnGUI poll the same state each frame. CounterLifetime decides visibility and the
 * results page, CounterCapture holds counts read during play, and the settings panel together with
 * CounterInputGate decides when native game input is withheld. Every hook returns early until
 * Awake has set _instance. Settings edits are applied at once and saved on a short delay from
 * Update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using ifapp.Game;
using ifapp.Game.Data;
using ifapp.Game.Scenes;
using _E;
using _K;

namespace InFalsusJudgementCounter;

public sealed class CounterBehaviour : MonoBehaviour {
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points here; the static hooks reach
    /// instance state only through it.
    /// </summary>
    private static CounterBehaviour _instance;
    private ReferenceBackground _reference;
    private ResultsScene _results;
    private SongSelectScene _selection;
    private CounterShortcuts _shortcuts;
    /// <summary>
    /// _officialCapture is set between the screenshot begin and end hooks; _savePending together
    /// with _saveAt delays settings saves.
    /// </summary>
    private bool _manualHidden, _officialCapture, _savePending;
    /// <summary>
    /// All of these are times in seconds on _clock, compared against _clock.Elapsed.TotalSeconds.
    /// </summary>
    private double _hideUntil, _nextError, _nextCaptureAttempt, _saveAt, _noticeUntil;
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

    private readonly CounterCapture _capture = new CounterCapture();
    private readonly CounterView _view = new CounterView();
    private readonly CounterSettingsView _settingsView = new CounterSettingsView();
    private readonly CounterLifetime _life = new CounterLifetime();
    private readonly GameIntroObserver _intro = new GameIntroObserver();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly CounterInputGate _inputGate = new CounterInputGate();
    private readonly Func<int, bool> _readKeys = Down;
    /// <summary>
    /// Starts at -1 so the first PrepareUiInput call always runs; after that it stops a second poll
    /// within the same frame.
    /// </summary>
    private int _polledFrame = -1;
    private string _notice = "";

    public CounterBehaviour(IntPtr pointer) : base(pointer) { }

    public void Awake() {
        _instance = this;
        _shortcuts = new CounterShortcuts(_readKeys, Plugin.SaveBindings);
        _shortcuts.Load(Plugin.PanelKey.Value, Plugin.VisibilityKey.Value);
        _settingsView.Shortcuts = _shortcuts;
        // A custom preview under the config folder is passed alongside the one shipped next to the
        // plugin assembly, and ReferenceBackground chooses between them.
        var custom = Path.Combine(Paths.ConfigPath, "InFalsusJudgementCounter",
            "custom-preview.png");
        var bundled = Path.Combine(
            Path.GetDirectoryName(typeof(Plugin).Assembly.Location),
            "InFalsusJudgementCounter-preview.png");
        _reference = new ReferenceBackground(custom, bundled);
        _reference.Load();
    }

    [HideFromIl2Cpp] private static bool Down(int key) {
        // GetAsyncKeyState sets the high bit 0x8000 while the key is down, so a result of 0x8001
        // counts as held and 0x0001 does not.
        return (GetAsyncKeyState(key) & 0x8000) != 0;
    }

    /// <summary>
    /// Resets every per-run part and starts the lifetime on the new scene's pointer, which later
    /// hooks compare against to tell runs apart.
    /// </summary>
    [HideFromIl2Cpp] private void NewRun(GameScene scene) {
        _selection = null;
        _inputGate.Reset();
        _intro.Reset();
        _life.Begin(scene.Pointer.ToInt64());
        _capture.Reset();
        _results = null;
        _settingsView.Close();
    }

    /// <summary>
    /// Unlike NewRun, this leaves _selection and the input gate untouched, so an open song
    /// selection keeps its state.
    /// </summary>
    [HideFromIl2Cpp] private void Clear() {
        _life.Clear();
        _intro.Reset();
        _capture.Reset();
        _results = null;
        _settingsView.Close();
    }

    [HideFromIl2Cpp] private void ObserveGame(GameScene scene) {
        if (scene?.isActiveAndEnabled != true) return;
        // A true result is treated as a different run, so counts and any results reference from
        // the earlier run are dropped.
        if (_life.ObserveGame(scene.Pointer.ToInt64(), (int)scene._lN)) {
            _intro.Reset();
            _capture.Reset();
            _results = null;
            _settingsView.Close();
        }
    }

    // This patch makes a newly started run visible and clears old capture data.
    [HideFromIl2Cpp] public static void SceneEntered(GameScene __instance) {
        _instance?.NewRun(__instance);
    }

    // The result-screen transition keeps results visible; other scene exits clear the counter.
    [HideFromIl2Cpp] public static void SceneLeaving(GameScene __instance) {
        var counter = _instance; if (counter == null) return;
        counter._settingsView.Close();
        // The flag passed is whether scene._lN is 4 or more; if the lifetime then reports the
        // counter hidden, the captured counts are discarded.
        counter._life.LeaveGame(__instance.Pointer.ToInt64(), (int)__instance._lN >= 4);
        if (!counter._life.Visible) counter._capture.Reset();
    }

    [HideFromIl2Cpp] public static void ResultsObserved(ResultsScene __instance) {
        var counter = _instance; if (counter == null || __instance?.isActiveAndEnabled != true) return;
        counter._life.ObserveResults(__instance.Pointer.ToInt64());
        // Keeps only the results scene that the lifetime records as owner, so another results
        // instance observed meanwhile does not replace it.
        if (counter._life.InResults && counter._life.ResultsOwner == __instance.Pointer.ToInt64()) {
            counter._results = __instance;
        }
    }

    [HideFromIl2Cpp] public static void ResultsLeaving(ResultsScene __instance) {
        var counter = _instance;
        // Clears only when the lifetime confirms that this instance was the one holding results.
        if (counter != null && counter._life.CloseResults(__instance.Pointer.ToInt64())) counter.Clear();
    }

    [HideFromIl2Cpp] public static void SelectionObserved(SongSelectScene __instance) {
        var counter = _instance; if (counter == null || __instance?.isActiveAndEnabled != true) return;
        var scene = GameScene._xn;
        // Acts only when no game scene is active or its _lN is already 4 or more, so a selection
        // object seen during play changes nothing.
        if (scene == null || !scene.isActiveAndEnabled || (int)scene._lN >= 4) {
            // The panel is closed and the gate reset only when a different selection instance
            // appears, so repeated observations of the same one leave an open panel alone.
            if (counter._life.Visible) counter.Clear(); if (counter._selection?.Pointer != __instance.Pointer) { counter._settingsView.Close(); counter._inputGate.Reset(); } counter._selection = __instance;
        }
    }

    [HideFromIl2Cpp] public static void SelectionLeaving(SongSelectScene __instance) {
        // Exits of selection scenes other than the tracked one are ignored.
        var counter = _instance; if (counter == null || counter._selection?.Pointer != __instance.Pointer) return;
        counter._selection = null; counter._settingsView.Close(); counter._inputGate.Reset();
    }
    [HideFromIl2Cpp] public static void ScreenshotBegin() { if (_instance != null) _instance._officialCapture = true; }
    /// <summary>
    /// A false step result ends capture mode, as does a non-null exception in ScreenshotFailed, so
    /// a failed screenshot does not leave _officialCapture set.
    /// </summary>
    [HideFromIl2Cpp] public static void ScreenshotStep(bool __result) { if (!__result) ScreenshotEnd(); }
    [HideFromIl2Cpp] public static void ScreenshotEnd() { if (_instance != null) _instance._officialCapture = false; }
    [HideFromIl2Cpp] public static void ScreenshotFailed(Exception __exception) { if (__exception != null) ScreenshotEnd(); }

    [HideFromIl2Cpp] private void Report(Exception ex) {
        // Allows at most one warning per five seconds: a failure at 12.0 s is logged and the next
        // cannot be logged before 17.0 s.
        if (_clock.Elapsed.TotalSeconds < _nextError) return;
        _nextError = _clock.Elapsed.TotalSeconds + 5;
        Plugin.Logger.LogWarning("Counter observation skipped: " + ex);
    }

    [HideFromIl2Cpp] public static void JudgementsObserved(_VD __instance) {
        var counter = _instance;
        if (counter == null || __instance == null ||
            counter._clock.Elapsed.TotalSeconds < counter._nextCaptureAttempt) return;
        try {
            var scene = GameScene._xn;
            // Reads only when the active scene's _lN equals GameScene._nB.oA and the observed _VD
            // is the same native object as GameScene._DN.
            if (scene == null || !scene.isActiveAndEnabled || scene._lN != GameScene._nB.oA ||
                GameScene._DN?.Pointer != __instance.Pointer) return;
            // ObserveGame runs first, so a new run is detected and old counts are reset before
            // this read.
            counter.ObserveGame(scene);
            if (counter._life.Current != CounterLifetime.Page.Playing) return;
            counter._capture.Observe(LogicalNotePlayer._Qe,
                counter._clock.Elapsed.TotalSeconds);
        } catch (Exception ex) {
            counter._nextCaptureAttempt = counter._clock.Elapsed.TotalSeconds + 1;
            counter.Report(ex);
        }
    }

    [HideFromIl2Cpp] private void ObserveScreenshotKeys() {
        // Either key starts a 1.5-second hide window; OnGUI also calls this so a press between
        // Updates is still caught.
        if (Plugin.HideOnScreenshot.Value && Application.isFocused &&
            (Down(0x7B) || Down(0x2C)))
            _hideUntil = _clock.Elapsed.TotalSeconds + 1.5;
    }

    /// <summary>
    /// Editing is allowed in three cases: an active song selection with no active game scene whose
    /// _lN is below 4, a game scene in _nB.oA with its pause layer shown, or the results page while
    /// its scene is still active.
    /// </summary>
    [HideFromIl2Cpp] private bool CanEdit(GameScene scene) {
        return ((_selection?.isActiveAndEnabled ?? false)
                && !(scene?.isActiveAndEnabled == true && (int)scene._lN < 4))
            || (scene?.isActiveAndEnabled == true && scene._lN == GameScene._nB.oA
                && (scene.pauseLayer?.isActiveAndEnabled ?? false))
            || (_life.InResults && (_results?.isActiveAndEnabled ?? false));
    }

    [HideFromIl2Cpp] private bool AnyInputHeld() {
        // Scans every virtual-key code from 1 to 255.
        for (int key = 1; key < 256; key++) if (_readKeys(key)) return true;
        return false;
    }

    [HideFromIl2Cpp] private void PrepareUiInput() {
        int frame = Time.frameCount;
        // Both Update and BeforeNativeInput call this, and the frame check lets shortcuts and the
        // gate advance only once per frame.
        if (_polledFrame == frame || _shortcuts == null) return;
        _polledFrame = frame;
        bool editable = CanEdit(GameScene._xn), focused = Application.isFocused;
        int action = _shortcuts.Poll(focused, editable, _settingsView.Open);
        if (_shortcuts.CloseRequested) _settingsView.Close();
        // Action 1 toggles the manual hide. Action 0 toggles the panel or, when it cannot open,
        // shows a notice for 2.5 seconds whose text depends on whether the input block is ready.
        if (action == 1) { _manualHidden = !_manualHidden; _settingsView.Close(); }
        if (action == 0) {
            if (_settingsView.Open) _settingsView.Close();
            else if (editable && Plugin.InputBlockReady) _settingsView.Open = true;
            else { _notice = Plugin.InputBlockReady ? "请在选歌、暂停或结算时打开设置" :
                "输入隔离初始化失败，请检查模组日志"; _noticeUntil = _clock.Elapsed.TotalSeconds + 2.5; }
        }
        // Losing focus or leaving every editable state closes the panel.
        if (_settingsView.Open && (!editable || !focused)) _settingsView.Close();
        // The 255-key scan runs only while the panel is open or the gate still blocks, which is
        // the only time the gate uses the held flag.
        bool held = (_settingsView.Open || _inputGate.Blocked) && focused && AnyInputHeld();
        _inputGate.Observe(_settingsView.Open, focused, editable, held,
            _clock.Elapsed.TotalSeconds, frame);
    }

    [HideFromIl2Cpp] public static void BeforeNativeInput() {
        var counter = _instance; if (counter == null) return;
        try { counter.PrepareUiInput(); }
        catch (Exception ex) {
            // On failure the panel closes and the gate unblocks, so game input is not left
            // withheld.
            counter._settingsView.Close(); counter._inputGate.Reset(); counter.Report(ex);
        }
    }

    [HideFromIl2Cpp] public static void InputBarrierFailed(Exception error) {
        // With this false, the open shortcut shows the failure notice instead of opening the
        // panel.
        Plugin.InputBlockReady = false;
        var counter = _instance;
        if (counter != null) { counter._settingsView.Close(); counter._inputGate.Reset(); }
        Plugin.Logger.LogWarning("Input barrier disabled: " + error.Message);
    }

    [HideFromIl2Cpp] public static bool AllowNativeDispatch() {
        var counter = _instance;
        if (counter == null) return true;
        try {
            BeforeNativeInput();
            // Losing focus or editability unblocks at once, matching the gate's own reset rule.
            if (!Application.isFocused || !counter.CanEdit(GameScene._xn)) counter._inputGate.Reset();
            // False withholds this input from the game; an exception falls through to true, which
            // lets input through.
            return !counter._inputGate.Blocked;
        }
        catch (Exception ex) {
            counter._settingsView.Close(); counter._inputGate.Reset(); counter.Report(ex);
            return true;
        }
    }

    public void Update() {
        try {
            var scene = GameScene._xn;
            ObserveGame(scene);
            // Results mode ends once the stored results scene is gone or inactive.
            if (_life.InResults && _results?.isActiveAndEnabled != true) Clear();
            PrepareUiInput();
            ObserveScreenshotKeys();
            // Each edit pushes _saveAt half a second ahead, and a release from the panel sets it
            // to 0 so the next Update saves at once.
            if (_savePending && _clock.Elapsed.TotalSeconds >= _saveAt) {
                _savePending = false;
                try { Plugin.Save(); } catch (Exception ex) { Plugin.Logger.LogWarning("Counter settings save failed: " + ex.Message); }
            }
        }
        catch (Exception ex) { Report(ex); }
    }

    public void OnGUI() {
        try {
            // Lower IMGUI depth draws on top, so the open panel sits above the counter's normal
            // layer.
            GUI.depth = _settingsView.Open ? -31000 : -9000;
            // Skips all work when the counter is hidden, the panel is closed and no notice is
            // pending.
            if (!_life.Visible && !_settingsView.Open && _clock.Elapsed.TotalSeconds >= _noticeUntil) return;
            ObserveScreenshotKeys();
            // Both the game's own screenshot and the key-triggered window hide everything,
            // including the panel.
            if (Plugin.HideOnScreenshot.Value && (_officialCapture ||
                _clock.Elapsed.TotalSeconds < _hideUntil))
                return;
            var scene = GameScene._xn;
            if (_life.InResults && _results?.isActiveAndEnabled != true) { Clear(); return; }
            if (_settingsView.Open) {
                if (!CanEdit(scene)) { _settingsView.Close(); return; }
                var before = Plugin.Options;
                var edited = _settingsView.Draw(before, _capture.Counts, _reference, out bool released);
                if (edited != before) { Plugin.Apply(edited); _savePending = true;
                    _saveAt = _clock.Elapsed.TotalSeconds + 0.5; }
                if (released && _savePending) _saveAt = 0; return;
            }
            // The notice is one text block placed at 30% and 22% of the screen, 65% of the screen
            // wide, 32 high, with font size 20.
            if (_clock.Elapsed.TotalSeconds < _noticeUntil) _view.DrawPlan(new[] {
                new CounterInk(Screen.width * 0.30f, Screen.height * 0.22f,
                    Screen.width * 0.65f, 32, 0xD5E9F1FF, _notice, 20) });
            if (!_life.Visible || !Plugin.Enabled.Value || _manualHidden) return;
            // With this option the counter shows only on the playing page and only after the intro
            // observer has stopped waiting.
            if (Plugin.HideDuringIntroAndResults.Value &&
                (_life.Current != CounterLifetime.Page.Playing || _intro.Waiting(scene))) return;
            _view.Draw(_capture.Counts, _capture.Ready, Plugin.Scale.Value, Plugin.PositionX.Value,
                Plugin.PositionY.Value, Plugin.Horizontal.Value, preview: null, Plugin.BreakOnRight.Value,
                Plugin.WidthScale.Value, Plugin.HeightScale.Value);
        }
        catch (Exception ex) { Report(ex); }
    }

    public void OnDestroy() {
        StopAllCoroutines();
        // A delayed save still pending is flushed, and its errors are ignored.
        if (_savePending) { try { Plugin.Save(); } catch { } }
        _inputGate.Reset();
        _reference?.Dispose();
        _settingsView.Dispose(); _view.Dispose(); Clear();
        // Clears the static reference only if no newer instance has replaced it.
        if (_instance == this) _instance = null;
    }
}
