namespace Beltatra.Domain.Spaces;

/// <summary>
/// Where a space item came from. Immutable, and all that a deleted
/// row leaves behind to explain itself.
/// </summary>
public static class SpaceItemOrigins
{
    /// <summary>A proposal, past any budget or a boss who asks first.</summary>
    public const string Rule = "rule";

    /// <summary>A row the workflow put here, and collects on its own.</summary>
    public const string Step = "step";

    /// <summary>A live job driving the goal.</summary>
    public const string Job = "job";

    /// <summary>What an abort left behind, so the goal opens again.</summary>
    public const string Parked = "parked";

    /// <summary>
    /// Every origin the type defines; a new origin constant belongs here too.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Rule, Step, Job, Parked];
}
