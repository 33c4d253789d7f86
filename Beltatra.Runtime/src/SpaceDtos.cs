using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Beltatra.Domain.Spaces;

namespace Beltatra.Runtime;

/// <summary>
/// Request listing the row indexes whose states are wanted.
/// </summary>
public sealed record SpaceRowStatesAskDto(IReadOnlyList<int> Rows);

/// <summary>
/// Response carrying one state entry per requested row.
/// </summary>
public sealed record SpaceRowStatesDto(IReadOnlyList<SpaceRowStateDto> States);

/// <summary>
/// The state of a single row, with the time it was set, if known.
/// </summary>
public sealed record SpaceRowStateDto(int Row, string State, DateTimeOffset? At);

/// <summary>
/// A table's full row set, as read by the in-process space runtime —
/// `GET /plugins/space/data` returns one entry per requested source table.
/// </summary>
public sealed record SpaceTableRowsDto(
    IReadOnlyList<SpaceColumnDto> Columns,
    JsonArray Rows)
{
    /// <summary>
    /// Columns come from the table definition, while Rows is the data's JSON array passed through
    /// as is, so the row values are not re-mapped to those columns here.
    /// </summary>
    public static SpaceTableRowsDto From(SpaceTableData data) =>
        new(SpaceColumnDto.List(data.Table.Columns), data.Rows);

    /// <summary>
    /// Keyed by the exact table name, with ordinal (case-sensitive) matching.
    /// </summary>
    public static IReadOnlyDictionary<string, SpaceTableRowsDto> Tables(IEnumerable<SpaceTableData> tables)
    {
        // Names that differ only in case count as separate keys, so callers must look a table up
        // by its exact name.
        var map = new Dictionary<string, SpaceTableRowsDto>(StringComparer.Ordinal);
        // When two inputs share a table name, the later one overwrites the earlier, so the map
        // holds at most one entry per name and the last one wins.
        foreach (var table in tables)
            map[table.Table.Name] = From(table);
        // Empty input gives an empty map rather than null.
        return map;
    }
}

/// <summary>
/// Response of `GET /plugins/space/data`. <c>RefreshedAt</c> is the refresh
/// timestamp shared by all returned tables.
/// </summary>
public sealed record SpaceDataDto(
    DateTimeOffset? RefreshedAt,
    IReadOnlyDictionary<string, SpaceTableRowsDto> Tables);

/// <summary>
/// Request of `POST /plugins/space/detail` — pins the given detail page to a
/// value carried by the source row.
/// </summary>
public sealed record SpaceDetailAskDto(string Page, string Value);

/// <summary>
/// One view table's detail rows; <c>More</c> tells whether further rows exist.
/// </summary>
public sealed record SpaceDetailRowsDto(
    IReadOnlyList<SpaceColumnDto> Columns,
    JsonArray Rows,
    bool More);

/// <summary>
/// A cut over one column: either a set of <c>Values</c> or a
/// <c>From</c>/<c>To</c> range. Unset parts are left out when serialized.
/// </summary>
public sealed record SpaceViewCutDto(
    string Column,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<JsonElement>? Values,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? From,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? To);
