// Stand-in for the host game's screenshot container: its capture routine waits one frame, then
// captures what that frame drew and the container closes.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ifapp.Game
{
    public sealed class ScreenshotContainer : MonoBehaviour
    {
        public ScreenshotContainer(IntPtr pointer) : base(pointer) { }

        public void Capture() => StartCoroutine(new _v(this));

        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }

        public sealed class _v : IEnumerator
        {
            readonly ScreenshotContainer _owner;
            int _step;
            public _v(ScreenshotContainer owner) { _owner = owner; }
            public object? Current => null;
            public void Reset() => _step = 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (_step++ == 0) return true;
                var labels = Engine.LastFrame.Where(d => d.Text != null).Select(d => d.Text).ToList();
                HostStandIns.GameDirector.Print($"screenshot captured {Engine.LastFrame.Count} draws" + (labels.Count > 0 ? ": " + string.Join(" | ", labels) : ""));
                Destroy(_owner);
                return false;
            }
        }
    }
}
