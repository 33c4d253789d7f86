namespace Beltatra.Domain.Spaces;

/// <summary>
/// Who a ready item is for, and which coworker pulled it.
/// </summary>
public static class SpaceItemActors
{
    /// <summary>Written, takes anyone.</summary>
    public const string Rule = "rule";

    /// <summary>Takes and returns, on any provider.</summary>
    public const string Coworker = "coworker";

    /// <summary>In front of a human, not over the API.</summary>
    public const string Operator = "operator";

    public const string Act = "act";

    /// <summary>
    /// Every actor the type defines; add any new constant here as well.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Rule, Coworker, Operator, Act];
}
