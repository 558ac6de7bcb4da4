using System;
using System.Runtime.InteropServices;

namespace InFalsusJudgementCounter;

/// <summary>
/// Grade of one judgement as the game stores it.
/// </summary>
public enum JudgementGrade { CentreExact, Exact, Near, Break }

/// <summary>
/// The plug-in's 40-byte view of the game's native judgement record; only the grade and the signed
/// timing offset are read. A negative offset is early (FAST).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
public readonly struct JudgementRecord
{
    [FieldOffset(0)] public readonly JudgementGrade Grade;
    [FieldOffset(8)] public readonly double Offset;
    public JudgementRecord(JudgementGrade grade, double offset) { Grade = grade; Offset = offset; }
}

/// <summary>
/// CounterView compares these values to decide when to rebuild its layout.
/// </summary>
public readonly record struct JudgementCounts(int Exact, int EarlyExact, int LateExact,
    int EarlyNear, int LateNear, int Break)
{
    public int SmallExact => EarlyExact + LateExact;
    public int Near => EarlyNear + LateNear;
    /// <summary>
    /// Equals the sum of all six counted fields.
    /// </summary>
    public int Total => Exact + SmallExact + Near + Break;

    /// <summary>
    /// Sorts each record into one field; Break has no early or late side.
    /// </summary>
    public static JudgementCounts Read(ReadOnlySpan<JudgementRecord> records)
    {
        int exact = 0, earlyExact = 0, lateExact = 0, earlyNear = 0, lateNear = 0, miss = 0;
        foreach (var record in records)
            switch (record.Grade)
            {
                case JudgementGrade.CentreExact: exact++; break;
                case JudgementGrade.Exact: if (record.Offset < 0) earlyExact++; else lateExact++; break;
                case JudgementGrade.Near: if (record.Offset < 0) earlyNear++; else lateNear++; break;
                case JudgementGrade.Break: miss++; break;
            }
        return new(exact, earlyExact, lateExact, earlyNear, lateNear, miss);
    }
}
