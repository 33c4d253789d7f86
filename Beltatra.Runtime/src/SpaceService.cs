using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Beltatra.Domain.Loop;
using Beltatra.Domain.Spaces;
using Beltatra.Infrastructure.Loop;
using Beltatra.Infrastructure.Routines;
using Beltatra.Runtime;

namespace Beltatra.Infrastructure.Spaces;

/// <summary>What a space says of how it works.</summary>
public sealed record SpaceHow(string Text);

/// <summary>One act revision of a pratica, as the space's file keeps it.</summary>
public sealed record SpaceActRecord(string Table, string Key, SpaceItemAct Act);

/// <summary>
/// The spaces of the data folder: one JSON file per space (spaces/&lt;id&gt;.json) with its definition, the rows of its
/// other tables, its items, their events and act revisions, its routines and its how. Read when asked, written back
/// after each change, one change at a time.
/// </summary>
public sealed class SpaceService(BeltatraOptions options, AgentLoop loop)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly SemaphoreSlim gate = new(1, 1);

    public bool QueuesEnabled => options.Queues;

    public async Task<Space?> GetAsync(string id, CancellationToken ct) => (await ReadAsync(id, ct))?.Space;

    /// <summary>The list the table declares, its columns the declared ones followed by the reserved ones; null when it is no list.</summary>
    public static SpaceTable? List(Space space, string table)
        => space.Definition.Table(table) is { List: true } list ? list with { Columns = SpaceItemColumns.Of(list.Columns) } : null;

    public async Task<IReadOnlyList<SpaceItem>> ItemsAsync(Space space, SpaceTable list, bool history, CancellationToken ct)
        => (await FileOf(space, ct)).Items.Where(item => item.Table == list.Name && (history || item.IsOpen)).ToList();

    public async Task<SpaceItem?> ItemAsync(Space space, SpaceTable list, string key, CancellationToken ct)
        => (await FileOf(space, ct)).Item(list.Name, key);

    public async Task<IReadOnlyList<SpaceItemEvent>> EventsAsync(Space space, SpaceTable list, string key, CancellationToken ct)
        => (await FileOf(space, ct)).Events.Where(one => one.Table == list.Name && one.Key == key).ToList();

    /// <summary>The operator reads the pratica (SpaceItemBook.Open), stored with its event.</summary>
    public Task<SpaceItemResult> OpenItemAsync(Space space, SpaceTable list, string key, CancellationToken ct)
        => ApplyAsync(space.Id, list.Name, key, (_, item) => SpaceItemBook.Open(item, DateTimeOffset.UtcNow), ct);

    /// <summary>The operator moves the pratica (SpaceItemBook.Move) with the list's open count, stored with its event.</summary>
    public Task<SpaceItemResult> MoveItemAsync(Space space, SpaceTable list, string key, string state, CancellationToken ct)
        => ApplyAsync(space.Id, list.Name, key, (file, item) => SpaceItemBook.Move(item, state, SpaceItemActors.Operator, null,
            file.Items.Count(one => one.Table == list.Name && one.IsOpen), DateTimeOffset.UtcNow), ct);

    /// <summary>One table's data per table of the definition: a list's rows from its items, any other's from the file.</summary>
    public async Task<IReadOnlyList<SpaceTableData>> DataAsync(Space space, CancellationToken ct)
    {
        var file = await FileOf(space, ct);
        return space.Definition.Tables.Select(table => List(space, table.Name) is { } list
                ? SpaceItemRows.Of(list, file.Items.Where(item => item.Table == list.Name), TimeZoneInfo.Local)
                : new SpaceTableData(table, file.Rows.TryGetValue(table.Name, out var rows) ? (JsonArray)rows.DeepClone() : []))
            .ToList();
    }

    /// <summary>Every list of every space with its review, ready and taken counts, and when those last changed.</summary>
    public async Task<IReadOnlyList<LiveQueueDto>> QueuesAsync(CancellationToken ct)
    {
        var folder = Path.Combine(options.DataFolder, "spaces");
        var queues = new List<LiveQueueDto>();
        if (!Directory.Exists(folder))
            return queues;
        foreach (var path in Directory.EnumerateFiles(folder, "*.json").Order(StringComparer.Ordinal))
        {
            if (await ReadAsync(Path.GetFileNameWithoutExtension(path), ct) is not { } file)
                continue;
            foreach (var list in file.Definition.Tables.Where(table => table.List))
            {
                var items = file.Items.Where(item => item.Table == list.Name).ToList();
                var changed = file.Events.Where(one => one.Table == list.Name && (one.Kind == SpaceItemEventKinds.Added || one.From != one.To))
                    .Select(one => (DateTimeOffset?)one.At).Max();
                queues.Add(new LiveQueueDto(file.Id, file.AgentId, list.Name, list.Name,
                    items.Count(item => item.State == SpaceItemStates.Review), items.Count(item => item.State == SpaceItemStates.Ready),
                    items.Count(item => item.State == SpaceItemStates.Taken), changed?.ToString("O", CultureInfo.InvariantCulture) ?? ""));
            }
        }
        return queues;
    }

    /// <summary>The act revision at that version, else the current one; null when there is none.</summary>
    public async Task<SpaceItemAct?> ActAsync(Space space, SpaceTable list, SpaceItem item, int? version = null, CancellationToken ct = default)
        => (await FileOf(space, ct)).Act(list.Name, item.Key, version ?? item.ActVersion);

    /// <summary>
    /// The operator's edit of the current act: refused for a value of no editable field or one the check refuses, while the
    /// act runs, or when version and digest are not the current act's; else a new revision by the operator, with an «act»
    /// event whose outcome is edited. The values the edit gave carry the operator's flag.
    /// </summary>
    public async Task<SpaceItemResult> EditActAsync(Space space, SpaceTable list, string key, int version, string digest, JsonObject values,
        IReadOnlyList<SpaceItemActField> fields, Func<IReadOnlyList<SpaceItemActField>, JsonObject, CancellationToken, Task<string?>> check,
        CancellationToken ct)
    {
        var foreign = values.Select(value => value.Key).FirstOrDefault(name => fields.FirstOrDefault(field => field.Name == name) is not { Editable: true });
        var refusal = foreign is not null ? $"{foreign} is no field of the act the operator edits" : await check(fields, values, ct);
        if (refusal is not null)
            return SpaceItemResult.Refused("SPACE_ITEM_ACT_INVALID", refusal);

        return await ApplyAsync(space.Id, list.Name, key, (file, item) =>
        {
            if (item.Running)
                return SpaceItemResult.Refused("SPACE_ITEM_ACT_RUNNING", "the act is running");
            if (item.ActVersion != version || item.ActDigest != digest || file.Act(list.Name, key, version) is not { } act)
                return SpaceItemResult.Refused("SPACE_ITEM_ACT_STALE", "the act changed since it was read");
            var arguments = (JsonObject)act.Arguments.DeepClone();
            var flags = (JsonObject)act.Flags.DeepClone();
            foreach (var (name, value) in values)
            {
                arguments[name] = value?.DeepClone();
                if (flags[name] is not JsonArray marks)
                    flags[name] = marks = [];
                if (!marks.Any(mark => mark?.GetValue<string>() == SpaceItemGivers.Operator))
                    marks.Add(SpaceItemGivers.Operator);
            }
            var now = DateTimeOffset.UtcNow;
            var next = SpaceItemActBook.Next(version, digest,
                new SpaceItemActMembers(act.Tool, arguments, act.FinalAct, act.Intent) { Shown = act.Shown, Flags = flags }, SpaceItemGivers.Operator, now);
            if (next is null)
                return new SpaceItemResult(item, null, null, false, true);
            file.Keep(list.Name, key, next);
            return new SpaceItemResult(SpaceItemActBook.WithAct(item, next, next.Version) with { Updated = now, UpdatedBy = SpaceItemActors.Operator },
                new SpaceItemEvent(space.Id, list.Name, key, now, SpaceItemEventKinds.Act, item.State, item.State, SpaceItemActors.Operator)
                { ActVersion = next.Version, Outcome = SpaceItemActOutcomes.Edited }) { NewAct = next };
        }, ct);
    }

    /// <summary>Stops the pratica's act while its job still waits in the queue: clears it, records it, and answers the job.</summary>
    public async Task<(LoopJob? Job, SpaceItemRefusal? Refusal)> StopQueuedActAsync(Space space, SpaceTable list, string key, CancellationToken ct)
    {
        LoopJob? job = null;
        var stopped = await ApplyAsync(space.Id, list.Name, key, (_, item) =>
        {
            if (item.ActJob is not { } id || (job = loop.Queued(id)) is null)
                return SpaceItemResult.Refused("SPACE_ITEM_ACT_NOT_QUEUED", "the act waits in no queue");
            var now = DateTimeOffset.UtcNow;
            return new SpaceItemResult(item with { ActJob = null, Updated = now, UpdatedBy = SpaceItemActors.Operator },
                new SpaceItemEvent(space.Id, list.Name, key, now, SpaceItemEventKinds.Act, item.State, item.State, SpaceItemActors.Operator)
                { ActVersion = job.ActVersion });
        }, ct);
        return stopped.Ok ? (job, null) : (null, stopped.Refusal);
    }

    /// <summary>Whether the pratica's act job still waits in the queue.</summary>
    public Task<bool> ActQueuedAsync(Space space, SpaceItem item, CancellationToken ct)
        => Task.FromResult(item.ActJob is { } job && loop.IsQueued(job));

    public async Task<IReadOnlyList<Routine>> RoutinesOfAsync(Space space, CancellationToken ct) => (await FileOf(space, ct)).Routines;

    public async Task<SpaceHow> HowAsync(Space space, CancellationToken ct) => (await FileOf(space, ct)).How ?? new SpaceHow("");

    /// <summary>The act a loop job runs, while the pratica still holds that job; null when it was stopped or is gone.</summary>
    internal async Task<SpaceItemAct?> ActOfJobAsync(LoopJob job, CancellationToken ct)
    {
        SpaceItemAct? act = null;
        await ApplyAsync(job.SpaceId, job.List, job.Key, (file, item) =>
        {
            act = item.ActJob == job.Id ? file.Act(job.List, job.Key, job.ActVersion) : null;
            return new SpaceItemResult(item, null, null, false, true);
        }, ct);
        return act;
    }

    /// <summary>
    /// One change of a pratica, under the space's lock: the change decides from the file and the pratica; a result that
    /// changed something is stored with its event and the file written back.
    /// </summary>
    internal async Task<SpaceItemResult> ApplyAsync(string spaceId, string list, string key, Func<SpaceFile, SpaceItem, SpaceItemResult> change,
        CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var file = await ReadAsync(spaceId, ct);
            if (file?.Item(list, key) is not { } item)
                return SpaceItemResult.Refused("SPACE_ITEM_NOT_FOUND", "no such pratica");
            var result = change(file, item);
            if (result.Ok && !result.Unchanged)
            {
                file.Put(result.Item!, result.Event);
                var path = PathOf(spaceId)!;
                await File.WriteAllTextAsync(path + ".new", JsonSerializer.Serialize(file, Json), ct);
                File.Move(path + ".new", path, true);
            }
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<SpaceFile> FileOf(Space space, CancellationToken ct)
        => await ReadAsync(space.Id, ct) ?? throw new InvalidOperationException($"the space {space.Id} is gone");

    private async Task<SpaceFile?> ReadAsync(string id, CancellationToken ct)
    {
        if (PathOf(id) is not { } path || !File.Exists(path))
            return null;
        await using var stream = File.OpenRead(path);
        var file = await JsonSerializer.DeserializeAsync<SpaceFile>(stream, Json, ct) ?? new SpaceFile();
        file.Id = id;
        // A pratica written by hand may leave out its values and pairs.
        file.Items = file.Items.Select(item => item with { Values = item.Values ?? [], Compare = item.Compare ?? [] }).ToList();
        return file;
    }

    /// <summary>The file of a space id that is a plain file name; null for any other id.</summary>
    private string? PathOf(string id)
        => id.Length == 0 || id.StartsWith('.') || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? null
            : Path.Combine(options.DataFolder, "spaces", id + ".json");
}

/// <summary>A space's file as it is stored.</summary>
internal sealed class SpaceFile
{
    public string Id { get; set; } = "";

    public string AgentId { get; set; } = "";

    public SpaceDefinition Definition { get; set; } = new([]);

    public Dictionary<string, JsonArray> Rows { get; set; } = [];

    public List<SpaceItem> Items { get; set; } = [];

    public List<SpaceItemEvent> Events { get; set; } = [];

    public List<SpaceActRecord> Acts { get; set; } = [];

    public List<Routine> Routines { get; set; } = [];

    public SpaceHow? How { get; set; }

    [JsonIgnore]
    public Space Space => new(Id, AgentId, Definition);

    public SpaceItem? Item(string list, string key) => Items.FirstOrDefault(item => item.Table == list && item.Key == key);

    public SpaceItemAct? Act(string list, string key, int? version)
        => Acts.FirstOrDefault(one => one.Table == list && one.Key == key && one.Act.Version == version)?.Act;

    /// <summary>Stores the pratica in place of its old record, and its event numbered on.</summary>
    public void Put(SpaceItem item, SpaceItemEvent? happened)
    {
        var at = Items.FindIndex(one => one.Table == item.Table && one.Key == item.Key);
        if (at >= 0)
            Items[at] = item;
        else
            Items.Add(item);
        if (happened is not null)
            Events.Add(happened with { Id = Events.Count == 0 ? 1 : Events.Max(one => one.Id) + 1 });
    }

    /// <summary>Keeps a new act revision, dropping the oldest beyond SpaceItemLimits.ActVersions.</summary>
    public void Keep(string list, string key, SpaceItemAct act)
    {
        Acts.Add(new SpaceActRecord(list, key, act));
        var kept = Acts.Where(one => one.Table == list && one.Key == key).OrderBy(one => one.Act.Version).ToList();
        foreach (var old in kept.Take(kept.Count - SpaceItemLimits.ActVersions))
            Acts.Remove(old);
    }
}

/// <summary>How a rule judges cells.</summary>
public static class SpaceTriggerJudge
{
    /// <summary>A cell's text form: a string as it is, a number in its shortest invariant form, anything else as JSON.</summary>
    public static string Text(JsonNode node) => node is JsonValue value
        ? value.GetValueKind() switch
        {
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.Number => value.GetValue<double>().ToString(CultureInfo.InvariantCulture),
            _ => value.ToJsonString(),
        }
        : node.ToJsonString();
}
