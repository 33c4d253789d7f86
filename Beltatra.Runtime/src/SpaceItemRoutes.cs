/*
 * Maps HTTP endpoints over a space's queue items: list a queue, open an item's detail, stop, edit
 * or start its act, read its source, move its state, and describe the space's routines. Each item
 * route first calls FindAsync, which resolves space, list and item or hands back the error
 * response to return unchanged. The detail, stop and edit routes then rebuild the response through
 * DetailAsync, so the reader sees the item as it stands after the action. Refusal codes turn into
 * a localized message and a status code through Refused, and missing spaces or lists become a 404
 * through NotFound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Beltatra.Domain.Localization;
using Beltatra.Domain.Spaces;
using Beltatra.Infrastructure.Loop;
using Beltatra.Infrastructure.Routines;
using Beltatra.Infrastructure.Spaces;

namespace Beltatra.Runtime;

/// <summary>The space queue routes: list the items, read one, act on it, move it.</summary>
internal static class SpaceItemRoutes
{
    /// <summary>
    /// Registers eight endpoints. Route values bind by parameter name, the body binds from JSON,
    /// and services such as SpaceService come from the app's dependency injection.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/spaces/{spaceId}/items/{table}",
            async (string spaceId, string table, bool? history,
                   SpaceService spaces, CancellationToken ct) =>
            {
                var space = await spaces.GetAsync(spaceId, ct);
                if (space is null) return NotFound("engine_space.not_found");

                // With queues disabled the list stays null, so the route answers exactly as it
                // does for an unknown table name.
                var list = spaces.QueuesEnabled
                    ? SpaceService.List(space, table) : null;
                if (list is null) return NotFound("engine_space.item_no_list");

                var items = await spaces.ItemsAsync(space, list, true, ct);
                var queues = await spaces.QueuesAsync(ct);
                // The stamp comes from the queue entry that matches both this space and this list,
                // and is an empty string when no entry matches.
                var stamp = queues.FirstOrDefault(one
                    => one.SpaceId == space.Id && one.Table == list.Name)?.Stamp ?? "";
                // Only an explicit history=true shows closed items; a missing or false flag keeps
                // the open ones only.
                var shown = history == true
                    ? items : items.Where(item => item.IsOpen).ToList();

                // Counts take every loaded item, not just the shown ones, so the counts stay the
                // same whether history is on or off.
                return Results.Json(new SpaceQueueDto(list.Name, history == true,
                    stamp, Counts(items),
                    shown.Select(SpaceQueueItemDto.From).ToList()));
            });

        app.MapPost("/v1/spaces/{spaceId}/items/{table}/detail",
            async (string spaceId, string table, SpaceQueueKeyDto body,
                   SpaceService spaces, ItemActForms forms, CancellationToken ct) =>
            {
                var found = await FindAsync(spaces, spaceId, table, body?.Key, ct);
                if (found.Failure is not null) return found.Failure;
                // Failure is null past the check above, so it is discarded here; the other three
                // values are then non-null, as FindAsync guarantees.
                var (space, list, item, _) = found;

                // The change flag is read before the item is opened.
                var changed = item.ActChanged;
                // OpenItemAsync may return a result without an item, in which case the snapshot
                // found earlier is used for the view.
                item = (await spaces.OpenItemAsync(space, list, item.Key, ct)).Item ?? item;

                var view = await DetailAsync(space, list, item, spaces, forms, changed, ct);
                return Results.Json(view);
            });

        app.MapPost("/v1/spaces/{spaceId}/items/{table}/act/stop",
            async (string spaceId, string table, SpaceQueueKeyDto body,
                   SpaceService spaces, ItemActForms forms, JobStopper stopper,
                   CancellationToken ct) =>
            {
                var found = await FindAsync(spaces, spaceId, table, body?.Key, ct);
                if (found.Failure is not null) return found.Failure;
                var (space, list, item, _) = found;

                // A refusal ends the request before the job is used; without a refusal the job is
                // taken to be present.
                var (job, refusal) = await spaces.StopQueuedActAsync(space, list, item.Key, ct);
                if (refusal is not null) return Refused(refusal.Code);
                await stopper.WithdrawnAsync(job!);

                // The item is read again after the withdrawal so the view shows its state after
                // the stop, falling back to the earlier snapshot if the reread gives null; changed
                // is false because nothing was opened here.
                var view = await DetailAsync(space, list,
                    await spaces.ItemAsync(space, list, item.Key, ct) ?? item,
                    spaces, forms, false, ct);
                return Results.Json(view);
            });

        app.MapPost("/v1/spaces/{spaceId}/items/{table}/act/edit",
            async (string spaceId, string table, SpaceQueueActEditDto body,
                   SpaceService spaces, ItemActForms forms, CancellationToken ct) =>
            {
                var found = await FindAsync(spaces, spaceId, table, body?.Key, ct);
                if (found.Failure is not null) return found.Failure;

                JsonObject values;
                // Version, a non-empty Digest and Values must all be present, and the assignment
                // inside the condition captures Values for later use. For example, Version 3 with
                // Digest "" gets a 400 before any act is read.
                if (body?.Version is not { } version || string.IsNullOrEmpty(body.Digest)
                    || (values = body.Values!) is null)
                    return Results.BadRequest(new
                    {
                        error = "InvalidRequest",
                        message = UiText.Get("engine_space.item_act_request_invalid"),
                    });

                var (space, list, item, _) = found;
                // The act revision is looked up at the requested version, and its Tool decides
                // which form fields may be edited.
                var revision = await spaces.ActAsync(space, list, item, version, ct);

                var fields = revision is null ? null : forms.FieldsOf(revision.Tool);
                // A missing revision and an unknown tool are both refused. Through Refused,
                // SPACE_ITEM_ACT_INVALID answers 400, while SPACE_ITEM_NO_ACT answers 409 with the
                // message key api.space_item_no_act.
                if (fields is null)
                    return Refused(item.HasAct ? "SPACE_ITEM_ACT_INVALID" : "SPACE_ITEM_NO_ACT");
                // The version and digest from the request go to EditActAsync together with the
                // field list, and forms.CheckAsync is passed in as a delegate rather than called
                // here.
                var moved = await spaces.EditActAsync(space, list, item.Key, version,
                    body.Digest, values, fields, forms.CheckAsync, ct);
                if (!moved.Ok) return Refused(moved.Refusal.Code);

                var view = await DetailAsync(space, list, moved.Item!, spaces, forms, false, ct);
                return Results.Json(view);
            });

        app.MapPost("/v1/spaces/{spaceId}/items/{table}/act",
            async (string spaceId, string table, SpaceQueueActClickDto body,
                   SpaceService spaces, SpaceItemActs acts, CancellationToken ct) =>
            {
                var found = await FindAsync(spaces, spaceId, table, body?.Key, ct);
                if (found.Failure is not null) return found.Failure;

                // Unlike an edit, starting an act needs no values, only a version and a non-empty
                // digest; a missing Asked counts as false.
                if (body?.Version is not { } version || string.IsNullOrEmpty(body.Digest))
                    return Results.BadRequest(new
                    {
                        error = "InvalidRequest",
                        message = UiText.Get("engine_space.item_act_request_invalid"),
                    });

                var outcome = await acts.ClickAsync(found.Space!, found.List!, found.Item.Key,
                    version, body.Digest, body.Asked == true, ct);

                // A started act answers 202 with the job id. Otherwise the refusal message
                // receives the item's title as its "title" value.
                return outcome.Started
                    ? Results.Json(new SpaceQueueActStartedDto(outcome.JobId!),
                        statusCode: StatusCodes.Status202Accepted)
                    : Refused(outcome.Refusal!.Code, ("title", found.Item.Title));
            });

        app.MapPost("/v1/spaces/{spaceId}/items/{table}/source",
            async (string spaceId, string table, SpaceQueueKeyDto body,
                   SpaceService spaces, SpaceLiveDetails details, CancellationToken ct) =>
            {
                var found = await FindAsync(spaces, spaceId, table, body?.Key, ct);
                if (found.Failure is not null) return found.Failure;

                // An item without a source answers 404 before anything is read.
                var source = found.Item.Source;
                if (source is null) return NotFound("engine_space.item_no_source");
                var read = await details.ReadSourceAsync(found.Space!, source, ct);
                return Results.Json(new SpaceQueueSourceDto(read.Kind, read.Id, read.Name,
                    read.Exists, read.Text, read.Code,
                    read.Code is null ? null : UiText.Get(SourceLine(read.Code)),
                    read.Mono));
            });

        app.MapPost("/v1/spaces/{spaceId}/items/{table}/state",
            async (string spaceId, string table, SpaceQueueMoveDto body,
                   SpaceService spaces, CancellationToken ct) =>
            {
                var found = await FindAsync(spaces, spaceId, table, body?.Key, ct);
                if (found.Failure is not null) return found.Failure;

                var state = body?.State;
                // A null state or one outside SpaceItemStates.All gets a 400 before any move is
                // tried.
                if (state is null || !SpaceItemStates.All.Contains(state))
                    return Results.BadRequest(new
                    {
                        error = "InvalidRequest",
                        message = UiText.Get("engine_space.item_state_invalid"),
                    });

                var moved = await spaces.MoveItemAsync(found.Space!, found.List!,
                    found.Item.Key, state, ct);

                // On a refused move the message receives the localized names of both states, each
                // key formed as "engine_space.item_state_" plus the state string.
                return moved.Ok
                    ? Results.Json(SpaceQueueItemDto.From(moved.Item!))
                    : Refused(moved.Refusal!.Code,
                        ("from", UiText.Get("engine_space.item_state_" + found.Item.State)),
                        ("to", UiText.Get("engine_space.item_state_" + state)));
            });

        app.MapGet("/v1/spaces/{spaceId}/how",
            async (string spaceId, SpaceService spaces, RoutineCoordinator coordinator, CancellationToken ct) =>
            {
                var space = await spaces.GetAsync(spaceId, ct);
                if (space is null) return NotFound("engine_space.not_found");

                var routines = new List<RoutineDto>();
                // Routines are mapped one after another, each awaited in turn, and keep the order
                // RoutinesOfAsync returns.
                foreach (var routine in await spaces.RoutinesOfAsync(space, ct))
                    routines.Add(await RoutineApiMapper.FromAsync(routine, coordinator, ct));
                return Results.Json(SpaceHowDto.From(await spaces.HowAsync(space, ct), routines));
            });
    }

    /// <summary>
    /// Holds either the resolved space, list and item with a null Failure, or three nulls with the
    /// response to return.
    /// </summary>
    private sealed record Found(
        Space? Space, SpaceTable? List, SpaceItem? Item, IResult? Failure);

    /// <summary>
    /// Builds the detail view. The row part appears only when the item points at a row whose table
    /// exists in the space definition, and the act part only when the item has an act and that act
    /// can be read.
    /// </summary>
    private static async Task<SpaceQueueDetailDto> DetailAsync(
        Space space, SpaceTable list, SpaceItem item,
        SpaceService spaces, ItemActForms forms, bool changed, CancellationToken ct)
    {
        SpaceQueueRowDto? row = null;
        if (item.Row is { } about)
        {
            var rowTable = space.Definition.Table(about.Table);
            if (rowTable is not null)
            {
                // Data for the space's tables is loaded and the one with the matching name is
                // picked. With no match the columns are still returned but the row values are
                // null.
                var current = (await spaces.DataAsync(space, ct))
                    .FirstOrDefault(one => one.Table.Name == rowTable.Name);
                row = new SpaceQueueRowDto(about.Table, about.Key,
                    SpaceColumnDto.List(rowTable.Columns),
                    current is null ? null : RowOf(current, about));
            }
        }

        SpaceQueueActDto? act = null;
        SpaceItemAct? kept;
        if (item.HasAct && (kept = await spaces.ActAsync(space, list, item, ct: ct)) is not null)
        {
            // The form may be null. The view then reports no form, and its form-derived values
            // fall back to null, false or an empty field list.
            var form = await forms.FormAsync(kept, ct, space.AgentId);

            // Who asked, from the item's origin reference: askedBy.label.
            var context = item.OriginRef?["askedBy"]?["label"] as JsonValue;
            // Only a non-empty string counts as the asker. A missing path, a non-string value or
            // an empty string all give null.
            string? asked = context is not null && context.TryGetValue(out string? said) && said.Length > 0
                ? said : null;

            // A failed item whose last act ended with an unknown outcome — the reader
            // must be able to tell.
            bool ranOut = item.State == SpaceItemStates.Failed && (await spaces.EventsAsync(space, list, item.Key, ct))
                .LastOrDefault(one => one.Kind == SpaceItemEventKinds.Act && one.Outcome is SpaceItemActOutcomes.Done or SpaceItemActOutcomes.Failed or SpaceItemActOutcomes.Unknown)
                ?.Outcome == SpaceItemActOutcomes.Unknown;

            // ranOut is true only for a Failed item whose last act event with a Done, Failed or
            // Unknown outcome has Unknown; act events with other outcomes are skipped. For
            // example, act events Failed then Unknown give true, and Unknown then Failed give
            // false. A field whose Flags is null is sent with an empty array.
            act = new SpaceQueueActDto(kept.Version, kept.Digest, kept.WrittenBy, kept.WrittenAt,
                changed, item.Running, form is not null, form?.App, form?.Verb,
                form?.Connection, form?.Final ?? false, form?.High ?? false, kept.Intent,
                (form?.Fields ?? []).Select(field => new SpaceQueueActFieldDto(
                    field.Name, field.Label, field.Kind, field.Required, field.Choices,
                    field.Description, field.Editable, field.Value, field.Giver,
                    field.Destination, field.Reference, field.Shown,
                    field.Flags ?? Array.Empty<string>())).ToList(),
                asked, ranOut, form?.Blocked,
                await spaces.ActQueuedAsync(space, item, ct));
        }

        // Compare pairs are copied into transfer objects in their own order, with label, both
        // sides and whether they are the same.
        return new SpaceQueueDetailDto(SpaceQueueItemDto.From(item), item.Note, item.Source,
            item.Compare.Select(pair => new SpaceQueuePairDto(pair.Label, pair.Here, pair.There, pair.Same)).ToList(),
            row, act);
    }

    /// <summary>
    /// The item the reader opened, found in its own list; a missing space, list or
    /// item comes back as the failure to return.
    /// </summary>
    private static async Task<Found> FindAsync(SpaceService spaces, string spaceId,
        string table, string? key, CancellationToken ct)
    {
        var space = await spaces.GetAsync(spaceId, ct);
        if (space is null) return new Found(null, null, null, NotFound("engine_space.not_found"));

        var list = spaces.QueuesEnabled ? SpaceService.List(space, table) : null;
        if (list is null) return new Found(null, null, null, NotFound("engine_space.item_no_list"));

        // A null or empty key is never looked up, so it ends as SPACE_ITEM_NOT_FOUND, which
        // Refused turns into a 404.
        var item = key is { Length: > 0 } shown
            ? await spaces.ItemAsync(space, list, shown, ct) : null;
        return item is not null
            ? new Found(space, list, item, null)
            : new Found(null, null, null, Refused("SPACE_ITEM_NOT_FOUND"));
    }

    /// <summary>What the top of the page counts — recomputed on every read.</summary>
    private static SpaceQueueCountsDto Counts(IReadOnlyList<SpaceItem> items)
    {
        // Six states are counted in fixed order, and an item in any other state is counted in none
        // of them. Each Count scans the whole list, so the list is walked six times.
        return new(Count(SpaceItemStates.Review), Count(SpaceItemStates.Ready), Count(SpaceItemStates.Taken),
                   Count(SpaceItemStates.Failed), Count(SpaceItemStates.Done), Count(SpaceItemStates.Discarded));

        int Count(string state) => items.Count(item => item.State == state);
    }

    /// <summary>
    /// A copy of the row the item is about, matched on its key values; null when
    /// no row matches.
    /// </summary>
    private static JsonArray? RowOf(SpaceTableData data, SpaceItemRow about)
    {
        // Nodes that are not JSON arrays are skipped. A row matches when, for every key pair, the
        // column exists within the row's bounds, both values are non-null and their text forms are
        // equal. With an empty key, All is true, so the first array row matches.
        foreach (var node in data.Rows)
        {
            var row = node as JsonArray;
            if (row is null) continue;
            if (about.Key.All(pair =>
            {
                // A negative index, meaning the column was not found, or an index past the row's
                // end fails the pair, and so the row.
                var at = data.Table.IndexOf(pair.Key);
                return at >= 0 && at < row.Count && row[at] is { } here && pair.Value is { } there
                    && SpaceTriggerJudge.Text(here) == SpaceTriggerJudge.Text(there);
            }))
                return (JsonArray)row.DeepClone();
        }
        // Reached when no row matched, or when data holds no array rows.
        return null;
    }

    /// <summary>The line a source-read code shows.</summary>
    private static string SourceLine(string code) => "engine_space.detail_" + code;

    /// <summary>
    /// Answers 404 with the fixed error "NotFound" and the localized line for the given key.
    /// </summary>
    private static IResult NotFound(string line)
        => Results.NotFound(new { error = "NotFound", message = UiText.Get(line) });

    /// <summary>
    /// A refused request: the refusal code and its localized line, with the status
    /// that fits the code.
    /// </summary>
    private static IResult Refused(string code, params (string, object)[] values)
        => Results.Json(new
        {
            error = code,
            message = UiText.Get("api." + code.ToLowerInvariant(), values),
        }, statusCode: code switch
        {
            "SPACE_ITEM_NOT_FOUND" => StatusCodes.Status404NotFound,
            "SPACE_ITEM_MEMBER" or "SPACE_ITEM_ACT_INVALID" => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status409Conflict,
        });
}
