using System.Linq;
using Beltatra.Domain.Localization;

namespace Beltatra.Domain.Spaces;

/// <summary>
/// The columns a space item always has, beside whatever the space
/// declared. Title and state are how an operator reads a queue at a
/// glance, so they live here rather than in each space.
/// </summary>
public static class SpaceItemColumns
{
    public const string Title = "title";
    public const string State = "state";
    public const string Origin = "origin";
    public const string Seen = "seen";
    public const string Created = "created";
    public const string Updated = "updated";

    /// <summary>
    /// The record this item points at, present only once something
    /// has done the work here.
    /// </summary>
    public const string Row = "row";

    public static readonly IReadOnlyList<string> Reserved =
        [Title, State, Origin, Seen, Created, Updated, Row];

    /// <summary>
    /// Case is ignored, so a declared "Title" or "STATE" counts as reserved too.
    /// </summary>
    public static bool IsReserved(string name) => Reserved.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What a space item's table is made of: the space's own,
    /// followed by the reserved ones it has to carry whether the
    /// space declared them or not.
    /// </summary>
    public static IReadOnlyList<SpaceColumn> Of(IReadOnlyList<SpaceColumn> declared)
    {
        // Reserved.Count must equal the number of Reserve calls below, or the array either throws on
        // overflow or ends with null slots.
        var columns = new SpaceColumn[declared.Count + Reserved.Count];
        var at = 0;

        foreach (var column in declared)
            columns[at++] = column;

        // Reserved columns come after the declared ones and in the same order as Reserved, so a
        // space with 3 columns yields 10, the last 7 fixed.
        columns[at++] = Reserve(Title, "text");
        columns[at++] = Reserve(State, "text");
        columns[at++] = Reserve(Origin, "text");
        columns[at++] = Reserve(Seen, "bool");
        columns[at++] = Reserve(Created, "date");
        columns[at++] = Reserve(Updated, "date");
        columns[at++] = Reserve(Row, "text");

        // Copies into a fresh list so callers never hold the working array.
        return [.. columns];
    }

    /// <summary>
    /// What a row moved into a space carries over: the declared
    /// columns, and never the reserved ones that already have a
    /// meaning. Copying one of those would shadow the real one the
    /// moment the move adds its own.
    /// </summary>
    public static IEnumerable<SpaceColumn> Declared(SpaceTable table)
    {
        // Filters by name alone, so a declared column named like a reserved one is dropped
        // whatever its type.
        return table.Columns.Where(column => !IsReserved(column.Name));
    }

    /// <summary>
    /// The label key is built from the column name, so renaming a constant needs a matching
    /// localized entry.
    /// </summary>
    private static SpaceColumn Reserve(string name, string type) =>
        new(name, type) { Label = UiText.Get($"engine_space.item_column_{name}") };
}
