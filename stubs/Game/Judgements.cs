// Stand-in for the host game's judgement step, note player and judgement tally; the tally's
// records live in a native IL2CPP struct array.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using _K;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace _K
{
    /// <summary>One judgement record, 40 bytes, no references. Grade: 0 centre Exact, 1 Exact, 2 Near, 3 Break; Offset below 0 is early.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public struct _cH
    {
        [FieldOffset(0)] public int Grade;
        [FieldOffset(8)] public double Offset;
        [FieldOffset(16)] public double Time;
        [FieldOffset(24)] public int Note;
    }
}

namespace _E
{
    /// <summary>The judgement step: _uz writes the pending judgements into the current player's tally.</summary>
    public sealed class _VD : Il2CppObjectBase
    {
        public _VD() : base(IntPtr.Zero) { }
        public readonly Queue<_cH> Pending = new();
        [MethodImpl(MethodImplOptions.NoInlining)] public void _uz() { while (Pending.TryDequeue(out var record)) ifapp.Game.LogicalNotePlayer._Qe?._ve.Add(record); }
    }
}

namespace ifapp.Game
{
    public sealed class LogicalNotePlayer
    {
        public static LogicalNotePlayer? _Qe;
        public JudgementTally _ve = new();
    }

    /// <summary>A slice of a native array: the records are _object[_index .. _index + count]. The top bit of _length is a flag.</summary>
    public sealed class MemorySlice
    {
        public Il2CppStructArray<_cH> _object = null!;
        public int _index, _length;
    }

    /// <summary>_Dd records in use, held in _cd; the array doubles when full.</summary>
    public sealed class JudgementTally
    {
        public const int Flag = unchecked((int)0x80000000);
        public int _Dd;
        public MemorySlice _cd = new() { _object = new Il2CppStructArray<_cH>(16), _length = 16 | Flag };

        public void Add(_cH record)
        {
            var capacity = _cd._length & 0x7FFFFFFF;
            if (_Dd == capacity)
            {
                var grown = new Il2CppStructArray<_cH>(capacity * 2);
                ((Span<_cH>)_cd._object).Slice(_cd._index, _Dd).CopyTo(grown);
                _cd = new MemorySlice { _object = grown, _length = capacity * 2 | Flag };
            }
            ((Span<_cH>)_cd._object)[_cd._index + _Dd++] = record;
        }
    }
}
