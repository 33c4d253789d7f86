using System.Text.Json.Nodes;

namespace Beltatra.Domain.Spaces;

public static partial class SpaceItemRows
{
    /// <summary>
    /// One cell of an item's row: the reserved columns from the item's own fields (created and updated shown in the zone,
    /// seen a yes or no, row the row it points at), every other column from its declared values.
    /// </summary>
    private static JsonNode? Cell(SpaceColumn column, SpaceItem item, TimeZoneInfo zone) => column.Name switch
    {
        SpaceItemColumns.Title => item.Title,
        SpaceItemColumns.State => item.State,
        SpaceItemColumns.Origin => item.Origin,
        SpaceItemColumns.Seen => item.Seen is not null,
        SpaceItemColumns.Created => Shown(item.Created, zone),
        SpaceItemColumns.Updated => Shown(item.Updated, zone),
        SpaceItemColumns.Row => item.Row is { } row
            ? $"{row.Table} {string.Join(", ", row.Key.Select(cell => cell.Value?.ToString()))}"
            : null,
        _ => Declared(column, item),
    };
}
