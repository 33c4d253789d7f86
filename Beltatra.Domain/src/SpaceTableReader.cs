using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beltatra.Domain.Spaces;

/// <summary>Reads cells into their column's type.</summary>
public static class SpaceTableReader
{
    private static readonly string[] Dates = ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss"];

    /// <summary>
    /// One cell converted to its column's type, false when it does not fit: text a string, bool true or false, date a
    /// text yyyy-mm-dd or yyyy-mm-ddTHH:mm:ss, percent and number a number whose size passes no SpaceItemLimits.ActNumber. JSON null fits every type and types to null.
    /// </summary>
    public static bool TypedCell(SpaceColumn column, JsonElement value, out JsonNode? typed)
    {
        typed = null;
        if (value.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        switch (column.Type)
        {
            case "text" when value.ValueKind == JsonValueKind.String:
                typed = JsonValue.Create(value.GetString());
                return true;
            case "bool" when value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                typed = JsonValue.Create(value.GetBoolean());
                return true;
            case "date" when value.ValueKind == JsonValueKind.String
                && DateTime.TryParseExact(value.GetString(), Dates, CultureInfo.InvariantCulture, DateTimeStyles.None, out _):
                typed = JsonValue.Create(value.GetString());
                return true;
            case "text" or "bool" or "date":
                return false;
            default:
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || Math.Abs(number) > SpaceItemLimits.ActNumber)
                {
                    return false;
                }
                typed = JsonValue.Create(number);
                return true;
        }
    }
}
