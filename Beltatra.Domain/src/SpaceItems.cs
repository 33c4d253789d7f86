using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beltatra.Domain.Spaces;

/// <summary>One column compared between here and there.</summary>
public sealed record SpaceItemPair(string Label, string Here, string There, bool Same);

/// <summary>
/// Which table a space item is indexing, and the key that finds the
/// row.
/// </summary>
public sealed record SpaceItemRow(string Table, JsonObject Key);
