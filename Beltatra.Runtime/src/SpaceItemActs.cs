using System.Text.Json;
using System.Text.Json.Nodes;
using Beltatra.Domain.Connections;
using Beltatra.Domain.Loop;
using Beltatra.Domain.Spaces;
using Beltatra.Infrastructure.Loop;
using Beltatra.Runtime;

namespace Beltatra.Infrastructure.Spaces;

/// <summary>What a click on an act left: started with its job's id, or the refusal.</summary>
public sealed record ItemActClick(bool Started, string? JobId, SpaceItemRefusal? Refusal);

/// <summary>The form of an act: its app and verb, the agent's connection, whether it is final and high, its fields, and why it cannot run now.</summary>
public sealed record ItemActForm(string App, string Verb, string? Connection, bool Final, bool High, IReadOnlyList<SpaceQueueActFieldDto> Fields, string? Blocked);

/// <summary>The operator starts a pratica's act, and the loop tells when it ended.</summary>
public sealed class SpaceItemActs(SpaceService spaces, ItemActForms forms, AgentLoop loop) : ISpaceItems
{
    /// <summary>
    /// Starts the current act: refused unless version and digest are the current act's, nothing runs, the form is not
    /// blocked and, for a high act, the operator was asked; else queues its job, marks the pratica and records it.
    /// </summary>
    public async Task<ItemActClick> ClickAsync(Space space, SpaceTable list, string key, int version, string digest, bool asked, CancellationToken ct)
    {
        var item = await spaces.ItemAsync(space, list, key, ct);
        var act = item is null ? null : await spaces.ActAsync(space, list, item, version, ct);
        var form = act is null ? null : await forms.FormAsync(act, ct, space.AgentId);
        var refusal = item is null ? "SPACE_ITEM_NOT_FOUND"
            : !item.HasAct ? "SPACE_ITEM_NO_ACT"
            : act is null || item.ActVersion != version || item.ActDigest != digest ? "SPACE_ITEM_ACT_STALE"
            : item.Running ? "SPACE_ITEM_ACT_RUNNING"
            : form is null ? "SPACE_ITEM_ACT_INVALID"
            : form.Blocked is not null ? "SPACE_ITEM_ACT_BLOCKED"
            : form.High && !asked ? "SPACE_ITEM_ACT_CONFIRM"
            : null;
        if (refusal is not null)
            return new ItemActClick(false, null, new SpaceItemRefusal(refusal, form?.Blocked ?? refusal));

        var job = new LoopJob(Guid.NewGuid().ToString("N"), space.AgentId, space.Id, list.Name, key, version);
        var marked = await spaces.ApplyAsync(space.Id, list.Name, key, (_, current) =>
            current.Running || current.ActVersion != version || current.ActDigest != digest
                ? SpaceItemResult.Refused(current.Running ? "SPACE_ITEM_ACT_RUNNING" : "SPACE_ITEM_ACT_STALE", "the act changed")
                : new SpaceItemResult(current with { ActJob = job.Id }, Event(current, version, SpaceItemActors.Operator, current.State, SpaceItemActOutcomes.Started)), ct);
        if (!marked.Ok)
            return new ItemActClick(false, null, marked.Refusal);
        loop.Queue(job);
        return new ItemActClick(true, job.Id, null);
    }

    /// <summary>
    /// A job ended: the pratica no longer holds it, and the outcome is recorded — done, failed, or unknown when the job
    /// ended with no answer; the pratica goes to failed after failed or unknown, and to done after a final act done.
    /// </summary>
    public async Task ActEndedAsync(LoopJob job, CancellationToken ct)
    {
        await spaces.ApplyAsync(job.SpaceId, job.List, job.Key, (file, item) =>
        {
            if (item.ActJob != job.Id)
                return new SpaceItemResult(item, null, null, false, true);
            var outcome = job.Answer?.Outcome switch
            {
                null => SpaceItemActOutcomes.Unknown,
                ConnectionToolOutcome.Success => SpaceItemActOutcomes.Done,
                _ => SpaceItemActOutcomes.Failed,
            };
            var final = outcome == SpaceItemActOutcomes.Done && file.Act(job.List, job.Key, job.ActVersion)?.FinalAct == true;
            var to = outcome != SpaceItemActOutcomes.Done ? SpaceItemStates.Failed : final ? SpaceItemStates.Done : item.State;
            var why = job.Answer?.Message ?? SpaceItemActReasons.Words(SpaceItemActReasons.Unknown);
            var ended = item with
            {
                ActJob = null,
                State = to,
                Reason = to == SpaceItemStates.Failed ? why[..Math.Min(why.Length, SpaceItemLimits.Reason)] : item.Reason,
                ClosedAt = final ? DateTimeOffset.UtcNow : item.ClosedAt,
                Updated = DateTimeOffset.UtcNow,
                UpdatedBy = SpaceItemActors.Act,
            };
            return new SpaceItemResult(ended, Event(item, job.ActVersion, SpaceItemActors.Act, to, outcome));
        }, ct);
    }

    private static SpaceItemEvent Event(SpaceItem item, int version, string by, string to, string outcome)
        => new(item.SpaceId, item.Table, item.Key, DateTimeOffset.UtcNow, SpaceItemEventKinds.Act, item.State, to, by)
        {
            ActVersion = version,
            Outcome = outcome,
        };
}

/// <summary>The forms of acts, from the input schemas of the connectors' operations.</summary>
public sealed class ItemActForms(IEnumerable<IConnector> connectors, AgentConnections connections)
{
    /// <summary>The fields of the tool's operation (app.verb); null for a tool no connector has.</summary>
    public IReadOnlyList<SpaceItemActField>? FieldsOf(string tool) => Operation(tool) is { } operation ? Fields(operation) : null;

    /// <summary>An edit's values against the fields: kind, required and choices; the refusal, or null.</summary>
    public Task<string?> CheckAsync(IReadOnlyList<SpaceItemActField> fields, JsonObject values, CancellationToken ct)
        => Task.FromResult(Refusal(fields, values, whole: false));

    /// <summary>The act's form for the agent; null when the tool has none.</summary>
    public Task<ItemActForm?> FormAsync(SpaceItemAct act, CancellationToken ct, string agentId)
    {
        if (Operation(act.Tool) is not { } operation)
            return Task.FromResult<ItemActForm?>(null);
        var app = act.Tool.Split('.', 2)[0];
        var fields = Fields(operation);
        var connection = connections.For(agentId, app);
        var blocked = connection is null
            ? SpaceItemActReasons.Words(SpaceItemActReasons.Off)
            : Refusal(fields, act.Arguments, whole: true) is { } refusal ? SpaceItemActReasons.Words(SpaceItemActReasons.Arguments, refusal) : null;
        var shown = fields.Select(field =>
        {
            var flags = (act.Flags[field.Name] as JsonArray)?.Select(flag => flag?.GetValue<string>() ?? "").ToList() ?? [];
            return new SpaceQueueActFieldDto(field.Name, Label(field.Name), field.Kind, field.Required, field.Choices, field.Description,
                field.Editable, act.Arguments[field.Name]?.DeepClone(), flags.Contains(SpaceItemGivers.Operator) ? SpaceItemGivers.Operator : SpaceItemGivers.Model,
                field.Destination, field.Reference, act.Shown[field.Name]?.GetValue<string>(), flags);
        }).ToList();
        return Task.FromResult<ItemActForm?>(new ItemActForm(app, operation.Name, connection?.Name, act.FinalAct,
            operation.Risk == RiskLevel.High, shown, blocked));
    }

    private ConnectorOperation? Operation(string tool)
    {
        var parts = tool.Split('.', 2);
        return parts.Length < 2 ? null : connectors.FirstOrDefault(connector => connector.Descriptor.Id == parts[0])?
            .Descriptor.Operations.FirstOrDefault(operation => operation.Name == parts[1]);
    }

    /// <summary>The operation's arguments as fields: a destination is not edited, nor a value of a kind the form cannot write.</summary>
    private static List<SpaceItemActField> Fields(ConnectorOperation operation)
    {
        using var schema = JsonDocument.Parse(operation.InputSchema);
        var required = schema.RootElement.TryGetProperty("required", out var names) ? names.EnumerateArray().Select(name => name.GetString()).ToList() : [];
        return schema.RootElement.GetProperty("properties").EnumerateObject().Select(property =>
        {
            var kind = (property.Value.TryGetProperty("type", out var type) ? type.GetString() : null) switch
            {
                "string" => SpaceItemActKinds.Text,
                "number" => SpaceItemActKinds.Number,
                "integer" => SpaceItemActKinds.Integer,
                "boolean" => SpaceItemActKinds.Boolean,
                _ => SpaceItemActKinds.Other,
            };
            var destination = operation.Destinations.Contains(property.Name);
            return new SpaceItemActField(property.Name, kind, required.Contains(property.Name),
                property.Value.TryGetProperty("enum", out var choices) ? choices.EnumerateArray().Select(choice => choice.GetString()!).ToList() : null,
                property.Value.TryGetProperty("description", out var description) ? description.GetString()! : "",
                !destination && kind != SpaceItemActKinds.Other, destination);
        }).ToList();
    }

    /// <summary>What does not fit the fields among the values; with whole, a required field left out as well.</summary>
    private static string? Refusal(IReadOnlyList<SpaceItemActField> fields, JsonObject values, bool whole)
    {
        foreach (var field in fields.Where(field => whole && field.Required && values[field.Name] is null))
            return $"{field.Name} is required";
        foreach (var (name, value) in values)
        {
            if (fields.FirstOrDefault(field => field.Name == name) is not { } field)
                return $"{name} is no field of the act";
            var kind = value?.GetValueKind();
            if (kind is null || kind == JsonValueKind.String && value!.GetValue<string>().Trim().Length == 0)
            {
                if (field.Required)
                    return $"{name} is required";
                continue;
            }
            // A number fits a number field as it fits a Number column: within SpaceItemLimits.ActNumber.
            var number = SpaceTableReader.TypedCell(new SpaceColumn(name, "number"), JsonSerializer.SerializeToElement(value), out var cell)
                ? cell?.GetValue<double>() : null;
            var fits = field.Kind switch
            {
                SpaceItemActKinds.Text => kind == JsonValueKind.String,
                SpaceItemActKinds.Number => number is not null,
                SpaceItemActKinds.Integer => number is { } given && double.IsInteger(given),
                SpaceItemActKinds.Boolean => kind is JsonValueKind.True or JsonValueKind.False,
                _ => true,
            };
            if (!fits)
                return $"{name} is a {field.Kind} value";
            if (field.Choices is { } choices && !choices.Contains(value!.ToString()))
                return $"{name} is one of {string.Join(", ", choices)}";
        }
        return null;
    }

    private static string Label(string name) => char.ToUpperInvariant(name[0]) + name[1..].Replace('_', ' ');
}
