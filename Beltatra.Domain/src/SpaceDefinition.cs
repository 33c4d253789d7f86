using System.Text.Json.Nodes;

namespace Beltatra.Domain.Spaces;

/// <summary>A space: its id, the agent whose coworker works it, and what it declares.</summary>
public sealed record Space(string Id, string AgentId, SpaceDefinition Definition);

/// <summary>What a space declares: its tables, some of them lists of items.</summary>
public sealed record SpaceDefinition(IReadOnlyList<SpaceTable> Tables)
{
    /// <summary>The table of that exact name (ordinal), or null.</summary>
    public SpaceTable? Table(string name) => Tables.FirstOrDefault(table => table.Name == name);
}

/// <summary>
/// One table of a space and its columns. A table marked <c>List</c> is a list of items (pratiche); with
/// <c>History</c> its closed items stay shown.
/// </summary>
public sealed record SpaceTable(string Name, IReadOnlyList<SpaceColumn> Columns)
{
    public bool List { get; init; }

    public bool History { get; init; }

    /// <summary>The column of that exact name (ordinal), or null.</summary>
    public SpaceColumn? Column(string name) => Columns.FirstOrDefault(column => column.Name == name);

    /// <summary>Where the column of that exact name stands, -1 when absent.</summary>
    public int IndexOf(string name)
    {
        for (var at = 0; at < Columns.Count; at++)
        {
            if (Columns[at].Name == name)
            {
                return at;
            }
        }
        return -1;
    }
}

/// <summary>One column: its name and type (text, bool, date, percent or number), and the label it shows.</summary>
public sealed record SpaceColumn(string Name, string Type)
{
    public string? Label { get; init; }
}

/// <summary>A table and its rows: a JsonArray of row arrays in column order.</summary>
public sealed record SpaceTableData(SpaceTable Table, JsonArray Rows);

/// <summary>A filter over one column: the rows whose cell holds the value.</summary>
public sealed record SpaceQueryFilter(string Column, JsonNode? Value);
