namespace Beltatra.Domain.Spaces;

/// <summary>One row of an item's event history: what happened to an item of a space table, when, of which kind, from what to what and by whom.</summary>
public sealed record SpaceItemEvent(string SpaceId, string Table, string Key, DateTimeOffset At, string Kind, string? From, string? To, string? By)
{
    public long Id { get; init; }

    public int? ActVersion { get; init; }

    /// <summary>
    /// Outcome and ActVersion are optional, so a row of any kind can leave them null.
    /// </summary>
    public string? Outcome { get; init; }
}

/// <summary>The kinds an item event row can carry: added, updated, state, seen and act.</summary>
public static class SpaceItemEventKinds
{
    public const string Added = "added";

    public const string Updated = "updated";

    public const string State = "state";

    public const string Seen = "seen";

    public const string Act = "act";

    /// <summary>
    /// All lists the five kinds in the order added, updated, state, seen, act, so a new kind must
    /// be added here too.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Added, Updated, State, Seen, Act
    ];
}
