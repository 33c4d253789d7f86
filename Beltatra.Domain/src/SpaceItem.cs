using System.Text.Json.Nodes;

namespace Beltatra.Domain.Spaces;

/// <summary>One line of a space, such as a bookmark, a subscription or a playlist, with its state, values, origin and the trail of acts on it.</summary>
public sealed record SpaceItem(string SpaceId, string Table, string Key, string Title, string State, string Origin, JsonObject? Values, string? Note, JsonObject? Source, IReadOnlyList<SpaceItemPair> Compare, SpaceItemRow? Row, DateTimeOffset Created, DateTimeOffset Updated, string UpdatedBy)
{
    public JsonObject? OriginRef { get; init; }

    public DateTimeOffset? Seen { get; init; }

    public DateTimeOffset? ClosedAt { get; init; }

    public string? Reason { get; init; }

    public string? ActNote { get; init; }

    public int? ActVersion { get; init; }

    public int? ActLastVersion { get; init; }

    public string? ActDigest { get; init; }

    public string? ActBy { get; init; }

    public DateTimeOffset? ActAt { get; init; }

    /// <summary>
    /// When either ActSeen or ActVersion is null, ActChanged is false; with ActSeen 3 and
    /// ActVersion 4 it is true.
    /// </summary>
    public int? ActSeen { get; init; }

    public string? ActJob { get; init; }

    /// <summary>
    /// IsOpen defers to SpaceItemStates, so the rule for which states count as open lives there.
    /// </summary>
    public bool IsOpen => SpaceItemStates.IsOpen(State);

    /// <summary>
    /// HasAct depends only on OriginRef, so an item can carry act fields while HasAct is false.
    /// </summary>
    public bool HasAct => OriginRef is not null;

    /// <summary>True when the act version has moved past the version last seen.</summary>
    public bool ActChanged => ActSeen is int seen && ActVersion is int version && version > seen;

    /// <summary>True while a job holds the item.</summary>
    public bool Running => ActJob is not null;
}
