namespace InFalsusJudgementCounter;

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
}
