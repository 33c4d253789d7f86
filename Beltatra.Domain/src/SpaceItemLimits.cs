namespace Beltatra.Domain.Spaces;

/// <summary>The table's shape ceilings, item text bounds and number bounds.</summary>
public static class SpaceItemLimits
{
    /// <summary>The runs' target key bound.</summary>
    public const int Key = 200;
    /// <summary>The table's and item's title bound, one line.</summary>
    public const int Title = 160;
    /// <summary>The item note's value bound.</summary>
    public const int Note = 2000;
    /// <summary>The exclusion comment's and refusal reason's reason bound.</summary>
    public const int Reason = 300;
    /// <summary>The list pairs' ceiling per declaration.</summary>
    public const int Pairs = 40;
    /// <summary>
    /// Per-pair character bound, paired with the Pairs ceiling of 40 per declaration.
    /// </summary>
    public const int PairChars = 500;
    /// <summary>The Open-items queue's depth across the agent's targets.</summary>
    public const int Queue = 500;
    /// <summary>The agent's total item ceiling.</summary>
    public const int Total = 5000;
    /// <summary>Days of history kept for closed items.</summary>
    public const int HistoryDays = 30;
    /// <summary>Declared lists per table.</summary>
    public const int Lists = 4;
    /// <summary>Bound columns per column.</summary>
    public const int BoundColumns = 4;
    /// <summary>
    /// Bounds on rule items, writes per job, and source and reference text, all counted as plain
    /// integers.
    /// </summary>
    public const int RuleItems = 50;
    public const int WritesPerJob = 500;
    public const int SourceChars = 2000;
    public const int ReferenceChars = 1000;
    /// <summary>Acts retained per item.</summary>
    public const int ActVersions = 20;
    /// <summary>One act's whole answer, its ingress cap.</summary>
    public const int ActChars = 16 * 1024;
    /// <summary>What an act says it intends, its echo-back field.</summary>
    public const int ActIntent = 160;
    /// <summary>One judged value's ingress bound.</summary>
    public const int ActValue = 8000;
    /// <summary>One named structural break.</summary>
    public const int ActStructure = 2000;
    /// <summary>Fields one act judges.</summary>
    public const int ActFields = 40;
    /// <summary>A field's shown name and a cell's shown value.</summary>
    public const int ActShown = 160;
    /// <summary>
    /// Name length, and how many blank lines an act answer may hold.
    /// </summary>
    public const int ActName = 64;
    public const int ActBlankLines = 5;
    /// <summary>A Number column's exactness bound.</summary>
    public const double ActNumber = 9e15;
    /// <summary>The act queue window in minutes.</summary>
    public const int ActQueueMinutes = 15;
}
