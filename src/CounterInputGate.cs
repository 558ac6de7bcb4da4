/*
 * Keeps game input blocked after the settings panel closes until no key is held, a later frame has
 * passed and 0.08 seconds have elapsed, so a key used while the panel was open does not reach the
 * game.
 */
namespace InFalsusJudgementCounter;

public sealed class CounterInputGate {
    private bool _draining;
    private int _neutral = -1;
    private double _after;
    public bool Blocked { get; private set; }

    public void Reset() { Blocked = _draining = false; _neutral = -1; _after = 0; }

    public void Observe(bool open, bool focused, bool editable, bool held,
        double now, int frame) {
        if (!focused || !editable) { Reset(); return; }
        if (open) { Blocked = _draining = true; _neutral = -1; _after = now + .08; return; }
        if (!_draining) { Blocked = false; return; }
        Blocked = true;
        if (held) { _neutral = -1; _after = now + .08; return; }
        if (_neutral < 0) _neutral = frame;
        if (frame > _neutral && now >= _after) Reset();
    }
}
