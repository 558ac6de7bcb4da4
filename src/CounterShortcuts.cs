/*
 * Holds two keyboard shortcuts, indexed 0 and 1. Each poll it turns key states into either a
 * shortcut trigger or the capture of a new binding while the editor is open. CounterChord formats
 * a chord as text such as "Shift+F4", parses that text back and checks the chord against a
 * reserved list. CounterShortcuts reads keys through an injected callback and compares them with
 * the previous poll's states to find fresh presses. Poll must run once per frame, and a new
 * binding reaches _bindings only after the save callback succeeds.
 */
using System;

namespace InFalsusJudgementCounter
{
    /// <summary>
    /// Modifier flags of a chord, one bit each, stored in a byte.
    /// </summary>
    [Flags]
    public enum CounterModifiers : byte { None = 0, Ctrl = 1, Alt = 2, Shift = 4 }

    /// <summary>
    /// One main key code plus modifier flags; equality is by value, which Load and Capture use to
    /// keep the two bindings distinct.
    /// </summary>
    public readonly record struct CounterChord(int Key, CounterModifiers Modifiers = CounterModifiers.None)
    {
        /// <summary>
        /// Modifiers always appear in Ctrl, Alt, Shift order, so the chord (115, Shift) prints as
        /// "Shift+F4", a form TryParse accepts.
        /// </summary>
        public string Text => (Modifiers.HasFlag(CounterModifiers.Ctrl) ? "Ctrl+" : "") +
            (Modifiers.HasFlag(CounterModifiers.Alt) ? "Alt+" : "") +
            (Modifiers.HasFlag(CounterModifiers.Shift) ? "Shift+" : "") + Name(Key);
        /// <summary>
        /// Codes counted as modifiers during capture, so pressing one of them alone never becomes
        /// the main key.
        /// </summary>
        public static bool Modifier(int key) => key is 16 or 17 or 18 or 91 or 92 or 160 or 161 or 162 or 163 or 164 or 165;
        /// <summary>
        /// Maps a key code to its display name, or to no name for codes outside the table, which
        /// Allowed and TryParse treat as unusable. Example: 115 falls in 112..135 and gives "F" +
        /// (115 - 111) = "F4"; 98 gives "Num2".
        /// </summary>
        public static string Name(int key) => key switch {
            >= 65 and <= 90 => ((char)key).ToString(),
            >= 48 and <= 57 => ((char)key).ToString(),
            >= 112 and <= 135 => "F" + (key - 111).ToString(System.Globalization.CultureInfo.InvariantCulture),
            >= 96 and <= 105 => "Num" + (key - 96).ToString(System.Globalization.CultureInfo.InvariantCulture),
            106 => "NumMultiply", 107 => "NumAdd", 109 => "NumSubtract", 110 => "NumDecimal", 111 => "NumDivide",
            8 => "Backspace", 9 => "Tab", 13 => "Enter", 32 => "Space", 33 => "PageUp", 34 => "PageDown",
            35 => "End", 36 => "Home", 37 => "Left", 38 => "Up", 39 => "Right", 40 => "Down", 45 => "Insert", 46 => "Delete",
            186 => "Semicolon", 187 => "Equals", 188 => "Comma", 189 => "Minus", 190 => "Period",
            191 => "Slash", 192 => "Backquote", 219 => "LeftBracket", 220 => "Backslash", 221 => "RightBracket", 222 => "Quote",
            _ => ""
        };
        /// <summary>
        /// A chord is rejected if it has an unnamed key, key 123, or any modifier flag other than
        /// Ctrl, Alt and Shift, or if it matches one of the listed Alt, Ctrl or Ctrl+Alt combinations.
        /// </summary>
        public bool Allowed => Name(Key).Length > 0 && Key != 123 && (Modifiers & ~(CounterModifiers.Ctrl | CounterModifiers.Alt | CounterModifiers.Shift)) == 0 &&
            (!Modifiers.HasFlag(CounterModifiers.Alt) || (Key != 115 && Key != 9 && Key != 27 && Key != 32)) &&
            (!Modifiers.HasFlag(CounterModifiers.Ctrl) || Key != 27) &&
            (Key != 46 || (Modifiers & (CounterModifiers.Ctrl | CounterModifiers.Alt)) != (CounterModifiers.Ctrl | CounterModifiers.Alt));
        /// <summary>
        /// Accepts the modifier words Ctrl or Control, Alt and Shift in any case and order, plus
        /// exactly one key name. A repeated modifier, a second key, an empty token or an unknown
        /// name fails. Example: " shift + f4 " gives key 115 with Shift. The chord must also pass
        /// Allowed, so "Alt+F4" returns false, although result then still holds that parsed chord.
        /// </summary>
        public static bool TryParse(string text, out CounterChord result) {
            result = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var key = 0; var mods = CounterModifiers.None;
            foreach (var raw in text.Split('+')) {
                var token = raw.Trim();
                var mod = token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || token.Equals("Control", StringComparison.OrdinalIgnoreCase) ? CounterModifiers.Ctrl :
                    token.Equals("Alt", StringComparison.OrdinalIgnoreCase) ? CounterModifiers.Alt :
                    token.Equals("Shift", StringComparison.OrdinalIgnoreCase) ? CounterModifiers.Shift : CounterModifiers.None;
                if (mod != CounterModifiers.None) {
                    if ((mods & mod) != 0) return false;
                    mods |= mod; continue;
                }
                // An empty token rejects input such as "Ctrl++F4" or a trailing '+'.
                if (key != 0 || token.Length == 0) return false;
                // Searches codes 8 to 255 for a matching name and takes the first match; codes
                // below 8 are never tried, so 0 can mean "not found".
                for (var i = 8; i < 256; i++) if (token.Equals(Name(i), StringComparison.OrdinalIgnoreCase)) { key = i; break; }
                if (key == 0) return false;
            }
            result = new CounterChord(key, mods);
            return result.Allowed;
        }
    }

    public sealed class CounterShortcuts
    {
        /// <summary>
        /// Reports whether a key code is down; Poll reads nothing while it is null.
        /// </summary>
        private readonly Func<int, bool> _read;
        /// <summary>
        /// A null save callback counts as a successful save.
        /// </summary>
        private readonly Func<CounterChord[], bool>? _save;
        private readonly CounterChord[] _bindings = { Default(0), Default(1) };
        /// <summary>
        /// This poll's key states; a fresh press is a key set here but not in _last.
        /// </summary>
        private readonly bool[] _keys = new bool[256];
        private readonly bool[] _last = new bool[256];
        /// <summary>
        /// _release blocks triggers until every polled key is up, so a key still held after focus
        /// returns, a load or a capture cannot fire a shortcut.
        /// </summary>
        private bool _focused, _release = true;
        /// <summary>
        /// Capture phase: 0 waits for all keys up, 1 waits for a new main key, 2 holds _candidate
        /// until everything is released.
        /// </summary>
        private int _phase;
        private CounterChord _candidate;
        public bool EditorOpen { get; private set; }
        public bool CloseRequested { get; private set; }
        /// <summary>
        /// -1 when nothing is being captured, otherwise the binding index being replaced.
        /// </summary>
        public int Capturing { get; private set; } = -1;
        public string Message { get; private set; } = "支持 Ctrl / Alt / Shift + 一个主键。";
        public static CounterChord Default(int i) => new(115, i == 1 ? CounterModifiers.Shift : CounterModifiers.None);
        public CounterChord Binding(int i) => _bindings[i];
        public string Label(int i) => i == Capturing ? (_phase == 2 ? _candidate.Text : "等待按键…") : _bindings[i].Text;
        public CounterShortcuts(Func<int, bool>? read = null, Func<CounterChord[], bool>? save = null) => (_read, _save) = (read!, save);
        public void Load(string panel, string visibility) {
            _bindings[0] = CounterChord.TryParse(panel, out var a) ? a : Default(0);
            _bindings[1] = CounterChord.TryParse(visibility, out var b) ? b : Default(1);
            // With equal bindings Poll would always return index 0 and never 1, so both fall back
            // to the defaults.
            if (_bindings[0] == _bindings[1]) { _bindings[0] = Default(0); _bindings[1] = Default(1); }
            _release = true;
        }
        public void OpenEditor() { EditorOpen = true; Cancel(); Message = "点击对应按键修改；请避免与其他模组重合。"; }
        public void CloseEditor() { EditorOpen = false; Cancel(); }
        public void Cancel() { Capturing = -1; _phase = 0; _candidate = default; _release = true; }
        /// <summary>
        /// Starting at phase 0 forces every key up before a new chord is read.
        /// </summary>
        public void Begin(int i) { if (EditorOpen && i is >= 0 and <= 1) { Capturing = i; _phase = 0; _release = true; Message = "先松开旧按键，再按新组合，全部松开后保存。"; } }
        /// <summary>
        /// An exception from the callback counts as a failed save, so the bindings stay unchanged.
        /// </summary>
        private bool Save(CounterChord[] bindings) { try { return _save?.Invoke(bindings) ?? true; } catch { return false; } }
        /// <summary>
        /// Refused during capture; the defaults replace the bindings only after they save.
        /// </summary>
        public bool Reset() {
            if (Capturing >= 0) return false;
            var next = new[] { Default(0), Default(1) };
            if (!Save(next)) { Message = "保存失败，原绑定保留。"; return false; }
            Array.Copy(next, _bindings, 2); Cancel(); Message = "已恢复 F4 / Shift+F4。"; return true;
        }
        /// <summary>
        /// Built from keys 17, 18 and 16 as read this poll.
        /// </summary>
        private CounterModifiers Mods => (_keys[17] ? CounterModifiers.Ctrl : CounterModifiers.None) | (_keys[18] ? CounterModifiers.Alt : CounterModifiers.None) | (_keys[16] ? CounterModifiers.Shift : CounterModifiers.None);
        /// <summary>
        /// Returns the index of the binding whose main key was freshly pressed with exactly its
        /// modifiers, or -1. Key 27 is checked first, then the editor, then the release wait, then
        /// the triggers. The finally block copies _keys into _last on every path after the read.
        /// </summary>
        public int Poll(bool focused, bool editable, bool panelOpen) {
            CloseRequested = false;
            // Clearing _focused makes the next focused poll begin with a release wait.
            if (!focused) { Cancel(); _focused = false; return -1; }
            if (_read == null) return -1;
            // Outside the editor and the release wait, only keys 16, 17, 18, 27, 91, 92 and the
            // two main keys are read; all other keys stay false.
            var full = EditorOpen || _release;
            Array.Clear(_keys, 0, 256);
            bool any = false;
            for (var key = 8; key < 256; key++) {
                if (!full && key is not (16 or 17 or 18 or 27 or 91 or 92) && key != _bindings[0].Key && key != _bindings[1].Key) continue;
                _keys[key] = _read(key); any |= _keys[key];
            }
            try {
                if (!_focused) { _focused = true; _release = true; }
                if (EditorOpen && !editable) { CloseEditor(); return -1; }
                // Acts only on the poll where key 27 goes down. It cancels a capture, or else
                // closes the editor, or else requests closing an open panel.
                if (_keys[27] && !_last[27]) {
                    if (Capturing >= 0) { Cancel(); Message = "已取消，原绑定保留。"; }
                    else if (EditorOpen) { CloseEditor(); }
                    else if (panelOpen) { CloseRequested = true; _release = true; }
                    return -1;
                }
                // No shortcut fires while the editor is open.
                if (EditorOpen) { if (Capturing >= 0) Capture(any); else if (!any) _release = false; return -1; }
                if (_release) { if (!any) _release = false; return -1; }
                if (_keys[91] || _keys[92]) return -1;
                // Modifiers must match exactly. With Shift and F4 held, Mods is Shift, so binding
                // 0 (plain F4) is skipped and 1 is returned.
                for (var i = 0; i < 2; i++) if (_keys[_bindings[i].Key] && !_last[_bindings[i].Key] && Mods == _bindings[i].Modifiers) return i;
                return -1;
            } finally { Array.Copy(_keys, _last, 256); }
        }
        private void Capture(bool any) {
            if (_phase == 0) { if (!any) _phase = 1; return; }
            var key = 0; var keyCount = 0;
            // Counts fresh non-modifier presses; when there are several, key ends up as the
            // highest code.
            for (var k = 8; k < 256; k++) if (_keys[k] && !_last[k] && !CounterChord.Modifier(k)) { key = k; keyCount++; }
            if (_phase == 2) {
                // A new main key after recognition restarts from phase 0.
                if (keyCount > 0) { _phase = 0; Message = "一次只按一个主键，松键后重试。"; return; }
                if (!any) {
                    // The save works on a copy, so a failed save leaves _bindings untouched.
                    var next = (CounterChord[])_bindings.Clone(); next[Capturing] = _candidate;
                    var saved = Save(next); if (saved) Array.Copy(next, _bindings, 2);
                    Cancel(); Message = saved ? "绑定已保存。" : "保存失败，原绑定保留。";
                }
                return;
            }
            if (keyCount == 0) return;
            var chord = new CounterChord(key, Mods);
            // Rejects more than one main key, keys 91 or 92 held, or a chord that fails Allowed.
            if (keyCount != 1 || _keys[91] || _keys[92] || !chord.Allowed) { _phase = 0; Message = "该组合保留或不可用，松键后重试。"; return; }
            // The new chord may not equal the other binding, the same rule Load enforces.
            if (chord == _bindings[1 - Capturing]) { _phase = 0; Message = "与另一功能重复，松键后重试。"; return; }
            _candidate = chord; _phase = 2; Message = "已识别，松开全部按键后保存。";
        }
    }
}
