// The domain library's example: one coworker's spaces.item call against a space definition, through
// SpaceItemBook.Read, RowRefusal and Put; prints the refusal, or the pratica it leaves with its event.
using System.Text.Json;
using System.Text.Json.Nodes;
using Beltatra.Domain.Spaces;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/SpaceItemExample -- definition.json call.json [item.json]");
    return 2;
}
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var definition = JsonSerializer.Deserialize<SpaceDefinition>(File.ReadAllText(args[0]), web)!;
// With no third file there is no existing item, and Put below gets null.
var existing = args.Length > 2 ? JsonSerializer.Deserialize<SpaceItem>(File.ReadAllText(args[2]), web) : null;
using var call = JsonDocument.Parse(File.ReadAllText(args[1]));

var name = call.RootElement.TryGetProperty("table", out var named) ? named.GetString() : null;
// A missing table name is looked up as an empty string; a table that exists but is not a list is
// refused like an unknown name.
if (definition.Table(name ?? "") is not { List: true } table)
{
    Console.WriteLine($"refused: table names none of the space's lists ({string.Join(", ", definition.Tables.Where(one => one.List).Select(one => one.Name))})");
    return 1;
}
// A copy of the table whose columns come from SpaceItemColumns.Of; the definition keeps its own
// columns.
var list = table with { Columns = SpaceItemColumns.Of(table.Columns) };
// refusal is set by Read, or, when the write carries a row, by RowRefusal inside the same
// condition, so the message printed below is the one from whichever check failed.
if (!SpaceItemBook.Read(call.RootElement, list, out var write, out var refusal)
    || write!.Row is { } row && (refusal = SpaceItemBook.RowRefusal(row, definition)) is not null)
{
    Console.WriteLine("refused: " + refusal);
    return 1;
}
var spaceId = call.RootElement.TryGetProperty("space_id", out var space) ? space.GetString() ?? "" : "";
// This is 1 only when an existing item is open; the argument after it is 1 whenever an item was
// given and 0 for a new one.
var open = existing is { IsOpen: true } ? 1 : 0;
var result = SpaceItemBook.Put(existing, write, spaceId, list.Name, SpaceItemOrigins.Job, new JsonObject(), open, existing is null ? 0 : 1, DateTimeOffset.Now);
// @event is needed because event is a C# keyword; the web options still print it as event.
Console.WriteLine(result.Ok
    ? JsonSerializer.Serialize(new { pratica = result.Item, @event = result.Event, act = result.NewAct }, web)
    : $"refused: {result.Refusal.Code}: {result.Refusal.Message}");
return result.Ok ? 0 : 1;
