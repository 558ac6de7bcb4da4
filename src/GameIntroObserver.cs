using System;
using ifapp.Game.Scenes;
using Game = ifapp.Game.Scenes.Game;

namespace InFalsusJudgementCounter;

/// Tracks whether the game scene's starting intro is still being shown.
public sealed class GameIntroObserver
{
    private bool _finished;
    private IntPtr _scenePointer;

    public void Reset() { _finished = false; _scenePointer = IntPtr.Zero; }

    /// True while the scene is not yet running or its intro overlays are still shown.
    public bool Waiting(GameScene scene) {
        if (scene == null || !scene.isActiveAndEnabled) return true;
        var state = (int)scene._lN;
        // A new scene instance clears the latch, so every scene gets its own intro.
        if (_scenePointer != scene.Pointer) { _scenePointer = scene.Pointer; _finished = false; }
        if (scene._lN != GameScene._nB.oA) {
            // States 0 to 2 mean the scene is restarting, so the intro is waited for again. Other
            // values keep the latch.
            if (state is >= 0 and < 3) _finished = false;
            return true;
        }
        if (_finished) return false;

        var conflict = scene.startingConflictOverlayContainer;
        var meditation = scene.startingMeditationOverlayContainer;
        if ((conflict?._zmA == true && conflict.isActiveAndEnabled) ||
            (meditation?._zmA == true && meditation.isActiveAndEnabled) ||
            scene.introHandPopupContainer?._Ml() == true) return true;
        // Once the overlays are gone, the result latches, and they are not checked again until a
        // reset.
        _finished = true;
        return false;
    }
}
