using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beltatra.Domain.Spaces;

/// <summary>Display reads: pure functions, no state. A table with history keeps the rows of items that are no longer Open; otherwise only Open items are shown.</summary>
public static partial class SpaceItemRows
{
    /// <summary>
    /// Builds one row per shown item, each row holding one cell per table column in the table's
    /// column order. Closed items pass the filter only when the table keeps history.
    /// </summary>
    public static SpaceTableData Of(SpaceTable table, IEnumerable<SpaceItem> items, TimeZoneInfo zone) => new(table,
        new JsonArray(items
            .Where(item => item.IsOpen || table.History)
            .Select(item =>
            {
                // Each row is a fresh array, so no JSON node is shared between rows.
                var row = new JsonArray();
                foreach (var column in table.Columns)
                {
                    // A column the item has no value for still adds a cell, which keeps every row
                    // the same length as the column list.
                    row.Add(Cell(column, item, zone));
                }
                return (JsonNode)row;
            })
            .ToArray()));

    /// <summary>The item's declared cell for the column, normalized to the column's type; null when the item has no value for it or the value does not fit the type.</summary>
    private static JsonNode? Declared(SpaceColumn column, SpaceItem item) => item.Values.TryGetPropertyValue(column.Name, out var cell)
        && cell is not null && SpaceTableReader.TypedCell(column, JsonSerializer.SerializeToElement(cell), out var normal)
        ? normal?.DeepClone() : null;

    /// <summary>
    /// Converts to the zone, then prints without an offset using the invariant culture, so the text
    /// depends only on the instant and the zone.
    /// </summary>
    private static string Shown(DateTimeOffset at, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(at, zone).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
}
