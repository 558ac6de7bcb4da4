/*
 * Reads judgement records straight from the game's native array during play and turns them into
 * JudgementCounts. Before reinterpreting that memory, it checks that the array holds _cH elements
 * of 40 bytes, matching JudgementRecord, and that _cH has no managed references. Any mismatch
 * throws.
 */
using _K;
using ifapp.Game;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace InFalsusJudgementCounter;

public sealed class CounterCapture {
    private const int MaximumRecords = 120000;

    public JudgementCounts Counts { get; private set; }
    public bool Ready { get; private set; }

    public void Reset() { Counts = default; Ready = false; }

    public void Observe(LogicalNotePlayer player, double now) {
        if (player == null) return;
        var calculation = player._ve;
        var memory = calculation?._cd;
        var array = memory?._object;
        // Missing data marks the counts not ready but keeps the last values.
        if (array == null) { Ready = false; return; }
        var pointer = array.Pointer;
        var arrayClass = IL2CPP.il2cpp_object_get_class(pointer);
        if (IL2CPP.il2cpp_class_get_element_class(arrayClass) !=
                Il2CppClassPointerStore<_cH>.NativeClassPtr ||
            IL2CPP.il2cpp_array_element_size(arrayClass) != 40
            || Unsafe.SizeOf<JudgementRecord>() != 40 ||
            RuntimeHelpers.IsReferenceOrContainsReferences<_cH>()) {
            throw new InvalidOperationException("Unsupported native judgement layout; counter disabled for this read.");
        }
        var items = new Il2CppStructArray<_cH>(pointer);
        try {
            // The top bit of _length is masked off, so 0x80000005 gives 5 used records.
            int index = memory._index, count = calculation._Dd, used = memory._length & 0x7FFFFFFF;
            // Writing index > Length - count avoids overflow: with Length 100, index 90 and count
            // 20, 90 > 80 throws.
            if (index < 0 || count < 0 || count > MaximumRecords || count > used || index > items.Length - count)
                throw new InvalidOperationException("Invalid judgement buffer range.");
            var span = (Span<_cH>)items;
            // Reachable only with count 0, since any positive count against an empty array fails
            // the range check.
            if (span.IsEmpty) { Counts = default; Ready = true; return; }
            var records = MemoryMarshal
                .CreateReadOnlySpan<JudgementRecord>(
                    ref Unsafe.As<_cH, JudgementRecord>(
                        ref MemoryMarshal.GetReference(span)),
                    span.Length);
            Counts = JudgementCounts.Read(records.Slice(index, count));
            Ready = true;
        }
        finally { GC.KeepAlive(items); GC.KeepAlive(array); GC.KeepAlive(player); }
    }
}
