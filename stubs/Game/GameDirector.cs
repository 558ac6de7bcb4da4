// Stand-in for the host game itself: what the player does (song select, a run, results, a
// screenshot, input) moves the game's scenes as the game would. The host calls these.
using System;
using System.Runtime.CompilerServices;
using _K;
using ifapp.Game;
using ifapp.Game.Input;
using ifapp.Game.Scenes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HostStandIns;

public static class GameDirector
{
    static InputManager? _input;
    static SongSelectScene? _selection;
    static ResultsScene? _results;

    /// <summary>What the game prints: input that reached it, screenshots it captured.</summary>
    public static event Action<string>? Printed;
    internal static void Print(string line) => Printed?.Invoke(line);

    [ModuleInitializer] internal static void RegisterNatives() => InputManager.Register();

    public static GameScene? Scene => GameScene._xn;

    /// <summary>The game starts: its input manager runs from now on.</summary>
    public static void Start() => _input ??= Engine.Create<InputManager>();

    public static void Input(string description) => _input?.Queue(description);

    public static void Select()
    {
        if (Scene != null || _results != null) throw new InvalidOperationException("leave the run or the results first");
        _selection ??= Engine.Create<SongSelectScene>();
    }

    public static void Play()
    {
        if (Scene != null || _results != null) throw new InvalidOperationException("a run or the results are already showing");
        if (_selection != null) { Object.Destroy(_selection); _selection = null; }
        var scene = Engine.Create<GameScene>(false);
        scene.Begin();
        GameScene._xn = scene;
        scene.enabled = true;
    }

    static GameScene Run => Scene ?? throw new InvalidOperationException("no run");

    public static void EndIntro() { Run.startingConflictOverlayContainer._zmA = false; Run.startingConflictOverlayContainer.enabled = false; }

    public static void Judge(int grade, double offset, int count)
    {
        if (Run._lN != GameScene._nB.oA) throw new InvalidOperationException("the run is not playing");
        for (var i = 0; i < count; i++) GameScene._DN!.Pending.Enqueue(new _cH { Grade = grade, Offset = offset, Note = i });
    }

    public static void Pause(bool paused) => Run.pauseLayer.enabled = paused;

    public static void Restart() => Run.Begin();

    public static void Finish() => Run._lN = (GameScene._nB)4;

    /// <summary>Quit leaves the run unfinished; results follow a finished one.</summary>
    public static void Quit() { Close(Run); Select(); }

    public static void Results()
    {
        if ((int)Run._lN < 4) throw new InvalidOperationException("finish the run first");
        Close(Run);
        _results = Engine.Create<ResultsScene>();
    }

    public static void Leave()
    {
        if (_results == null) throw new InvalidOperationException("no results showing");
        Object.Destroy(_results);
        _results = null;
        Select();
    }

    public static void Screenshot() => Engine.Create<ScreenshotContainer>().Capture();

    static void Close(GameScene scene)
    {
        scene.enabled = false;
        Object.Destroy(scene);
        GameScene._xn = null;
        GameScene._DN = null;
        LogicalNotePlayer._Qe = null;
    }
}
