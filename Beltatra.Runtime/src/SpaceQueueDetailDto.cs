using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Beltatra.Runtime;

/// <summary>One existing target row and its SQL-typed write values.</summary>
public sealed record SpaceQueueRowDto(
    string Table,
    JsonObject Key,
    IReadOnlyList<SpaceColumnDto> Columns,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonArray? Cells);

/// <summary>Inspectable posted payload, target row, audit, and verb progress.</summary>
public sealed record SpaceQueueDetailDto(
    SpaceQueueItemDto Item,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonObject? Source,
    IReadOnlyList<SpaceQueuePairDto> Compare,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SpaceQueueRowDto? Row,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SpaceQueueActDto? Act = null);

/// <summary>The two-sided author/writer intention for one queued write.</summary>
public sealed record SpaceQueueActDto(
    int Version,
    string? Digest,
    string WrittenBy,
    DateTimeOffset WrittenAt,
    bool Changed,
    bool Running,
    bool Available,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? App,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Verb,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Connection,
    bool Final,
    bool High,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Intent,
    IReadOnlyList<SpaceQueueActFieldDto> Fields,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AskedBy = null,
    bool Unknown = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Blocked = null,
    bool Queued = false);
