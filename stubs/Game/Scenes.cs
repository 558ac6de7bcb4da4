// Stand-in for the host game's scenes. The short names are the game's own; the rest is the stand-in's.
using System;
using System.Runtime.CompilerServices;
using _E;
using ifapp.Game;
using UnityEngine;

namespace ifapp.Game.Scenes
{
    /// <summary>The type the plug-in's alias names.</summary>
    public sealed class Game { }

    /// <summary>A run: states 0-2 load, oA (3) plays, 4 and up end it.</summary>
    public sealed class GameScene : MonoBehaviour
    {
        public enum _nB { oA = 3 }

        /// <summary>The current scene and its current judgement step.</summary>
        public static GameScene? _xn;
        public static _VD? _DN;

        public _nB _lN;
        public Overlay pauseLayer = null!;
        public StartingOverlay startingConflictOverlayContainer = null!, startingMeditationOverlayContainer = null!;
        public IntroHandPopup introHandPopupContainer = null!;

        public GameScene(IntPtr pointer) : base(pointer) { }

        public void Awake()
        {
            pauseLayer = Engine.Create<Overlay>(false);
            startingConflictOverlayContainer = Engine.Create<StartingOverlay>(false);
            startingMeditationOverlayContainer = Engine.Create<StartingOverlay>(false);
            introHandPopupContainer = Engine.Create<IntroHandPopup>();
        }

        /// <summary>A fresh run from state 0: a new judgement step and note player with an empty buffer.</summary>
        public void Begin()
        {
            _lN = 0;
            _DN = new _VD();
            LogicalNotePlayer._Qe = new LogicalNotePlayer();
            pauseLayer.enabled = false;
            startingConflictOverlayContainer._zmA = false;
            startingConflictOverlayContainer.enabled = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }

        /// <summary>Loads one state a frame; entering oA shows the intro overlay; pending judgements are stepped while playing.</summary>
        public void Update()
        {
            if ((int)_lN < 3)
            {
                _lN++;
                if (_lN == _nB.oA) { startingConflictOverlayContainer._zmA = true; startingConflictOverlayContainer.enabled = true; }
            }
            else if (_lN == _nB.oA && !pauseLayer.enabled && _DN is { Pending.Count: > 0 }) _DN._uz();
        }

        public void OnDestroy()
        {
            foreach (var part in new MonoBehaviour[] { pauseLayer, startingConflictOverlayContainer, startingMeditationOverlayContainer, introHandPopupContainer }) Destroy(part);
        }
    }

    public class Overlay : MonoBehaviour
    {
        public Overlay(IntPtr pointer) : base(pointer) { }
    }

    public sealed class StartingOverlay : Overlay
    {
        /// <summary>True while the overlay is showing its content.</summary>
        public bool _zmA;
        public StartingOverlay(IntPtr pointer) : base(pointer) { }
    }

    public sealed class IntroHandPopup : Overlay
    {
        public bool Showing;
        public IntroHandPopup(IntPtr pointer) : base(pointer) { }
        public bool _Ml() => Showing;
    }

    public sealed class SongSelectScene : MonoBehaviour
    {
        public SongSelectScene(IntPtr pointer) : base(pointer) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
    }

    public sealed class ResultsScene : MonoBehaviour
    {
        public ResultsScene(IntPtr pointer) : base(pointer) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
    }
}

namespace Game.Data
{
    /// <summary>The namespace is imported by the plug-in; nothing in it is used.</summary>
    public static class DataStandIn { }
}

namespace ifapp.Game.Data
{
    /// <summary>The namespace is imported by the plug-in; nothing in it is used.</summary>
    public static class DataStandIn { }
}
