/*
 * Checks a Coworker's spaces.item tool call and turns it into a SpaceItemWrite, then works out the
 * pratica record and audit event that each kind of change leaves behind: a Coworker write, a rule
 * match, an explicit state move, a rule's annotation, or an operator's read. Read goes through the
 * call's members in a fixed order and stops at the first problem, giving back a refusal text that
 * tells the caller how to write the member correctly. Put, PutByRule, Move, Annotate and Open take
 * the current item, the counts of open and total pratiche, and the time. They return a
 * SpaceItemResult for the caller to persist. The capacity limits, the lock while an act is
 * running, and the rules on who may move which state are all enforced here, so callers must pass
 * accurate open and total counts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beltatra.Domain.Spaces;

/// <summary>
/// Reads and applies a Coworker's write to a list of a Space (spaces.item), together with what the write decides by itself:
/// a refusal that says what to do, and the state of the pratica. The arguments of the act are read by SpaceItemActBook.
/// </summary>
public static class SpaceItemBook
{
    /// <summary>
    /// Upper bound on the length of source.label after trimming, used both in the check and in its
    /// refusal text.
    /// </summary>
    private const int SourceLabelChars = 120;
    /// <summary>
    /// Upper bound on how many members source.arguments may have in the connection branch.
    /// </summary>
    private const int SourceArguments = 8;

    /// <summary>
    /// The member names a call may carry. Any other name is refused before any value is read, so an
    /// unknown member is reported ahead of every other problem.
    /// </summary>
    private static readonly string[] CallMembers =
        ["space_id", "table", "key", "title", "values", "note", "source", "compare", "row", "state", "act", "intent"];

    /// <summary>
    /// Reads the tool call one member at a time and returns the record the write applies, or the refusal that says what to do.
    /// </summary>
    public static bool Read(JsonElement args, SpaceTable table, out SpaceItemWrite? write, out string? refusal)
    {
        // Both outs are cleared first, so on any early return write stays null and refusal holds
        // the single problem found.
        write = null;
        refusal = null;

        // This is only a name check, and it passes over every member; the values are checked
        // further down.
        foreach (var member in args.EnumerateObject())
        {
            if (!CallMembers.Contains(member.Name))
            {
                refusal = $"{member.Name} is no member of spaces.item (space_id, table, key, title, values, note, source, compare, row, state, act)";
                return false;
            }
        }

        // Text returns true with a null text when key is missing or null, so the length pattern
        // catches missing, null and blank keys. For example "   " trims to "" and is refused here.
        if (!Text(args, "key", SpaceItemLimits.Key, out var key, out refusal) || key is not { Length: > 0 })
        {
            // The ??= keeps Text's own message, such as "key is a text" for a number, and only
            // falls back to this wording when Text succeeded but the key was empty.
            refusal ??= $"key is the pratica's key, 1 to {SpaceItemLimits.Key} characters: a mail's message id, a document's number";
            return false;
        }
        // Title must be one line, while note is read with lines: true so that tabs and line breaks
        // are allowed. Both end up null when absent.
        if (!Text(args, "title", SpaceItemLimits.Title, out var title, out refusal)
            || !Text(args, "note", SpaceItemLimits.Note, out var note, out refusal, lines: true))
        {
            return false;
        }

        // From here on, a member sent as JSON null is treated exactly like an absent one, and the
        // local stays null.
        JsonObject? values = null;
        if (args.TryGetProperty("values", out var givenValues)
            && givenValues.ValueKind != JsonValueKind.Null
            && !Values(givenValues, table, out values, out refusal))
        {
            return false;
        }

        JsonObject? source = null;
        if (args.TryGetProperty("source", out var givenSource)
            && givenSource.ValueKind != JsonValueKind.Null
            && !Source(givenSource, out source, out refusal))
        {
            return false;
        }

        IReadOnlyList<SpaceItemPair>? compare = null;
        if (args.TryGetProperty("compare", out var givenCompare)
            && givenCompare.ValueKind != JsonValueKind.Null
            && !Compare(givenCompare, out compare, out refusal))
        {
            return false;
        }

        SpaceItemRow? row = null;
        if (args.TryGetProperty("row", out var givenRow)
            && givenRow.ValueKind != JsonValueKind.Null
            && !RowOf(givenRow, out row, out refusal))
        {
            return false;
        }

        string? state = null;
        // State is checked against the writable set here; whether a transition is legal depends on
        // the existing pratica and is decided later in Put.
        if (args.TryGetProperty("state", out var givenState) && givenState.ValueKind != JsonValueKind.Null)
        {
            // A value that is not a string becomes null, so it falls into the refusal below
            // together with unknown names.
            state = givenState.ValueKind == JsonValueKind.String ? givenState.GetString() : null;
            if (state is null || !SpaceItemStates.Writable.Contains(state))
            {
                // A write of taken gets its own message, because only the operator may set that
                // state; any other unusable value gets the list of writable states.
                refusal = SpaceItemStates.Taken.Equals(state, StringComparison.Ordinal)
                    ? "state taken is the operator's: only they take a pratica"
                    : $"state is one of {string.Join(", ", SpaceItemStates.Writable)}";
                return false;
            }
        }

        SpaceItemActMembers? act = null;
        if (args.TryGetProperty("act", out var givenAct)
            && givenAct.ValueKind != JsonValueKind.Null
            && !SpaceItemActBook.Read(givenAct, out act, out refusal))
        {
            return false;
        }

        // The key is the only required field of the record. Every other property keeps null to
        // mean "not sent", which Put reads as "keep the existing value".
        write = new SpaceItemWrite(key)
        {
            Title = title,
            Values = values,
            Note = note,
            Source = source,
            Compare = compare,
            Row = row,
            State = state,
            Act = act,
        };
        return true;
    }

    /// <summary>
    /// Reads one optional string member. It returns true with a null text when the member is
    /// missing or null, and false with a refusal when the value is not a string, is too long, or
    /// holds control characters that are not allowed.
    /// </summary>
    private static bool Text(JsonElement args, string member, int most, out string? text, out string? refusal, bool lines = false)
    {
        text = null;
        refusal = null;
        if (!args.TryGetProperty(member, out var given) || given.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (given.ValueKind != JsonValueKind.String)
        {
            refusal = $"{member} is a text";
            return false;
        }
        // The value is trimmed before the length check, so surrounding spaces do not count towards
        // most.
        var value = given.GetString()?.Trim() ?? "";
        // Without lines, every control character is refused. With lines, only tab, newline and
        // carriage return are let through. For example "a\tb" passes for note but fails for title.
        if (value.Length > most || value.Any(character => char.IsControl(character) && (!lines || character is not ('\t' or '\n' or '\r'))))
        {
            refusal = $"{member} is {(lines ? "text" : "one line")} of at most {most} characters";
            return false;
        }
        text = value;
        return true;
    }

    /// <summary>
    /// Builds a new object that holds only declared columns of the table, each value converted by
    /// SpaceTableReader.TypedCell. The first unknown column or badly typed value refuses the whole
    /// values member.
    /// </summary>
    private static bool Values(JsonElement given, SpaceTable table, out JsonObject? values, out string? refusal)
    {
        values = null;
        refusal = null;
        if (given.ValueKind != JsonValueKind.Object)
        {
            refusal = "values is an object: a declared column of the list by its name, its value typed by the column";
            return false;
        }
        var cells = new JsonObject();
        foreach (var cell in given.EnumerateObject())
        {
            // Column names match with ordinal, case-sensitive equality, so "Amount" does not match
            // a column declared as "amount".
            var column = SpaceItemColumns.Declared(table).FirstOrDefault(one => one.Name == cell.Name);
            if (column is null)
            {
                // The bad name is clipped to 40 characters so that a long made-up name cannot
                // swell the refusal, and the refusal lists every declared column.
                refusal = $"values.{Clip(cell.Name, 40)} is none of the list's columns ({string.Join(", ", SpaceItemColumns.Declared(table).Select(one => one.Name))})";
                return false;
            }
            if (!SpaceTableReader.TypedCell(column, cell.Value, out var typed))
            {
                refusal = $"values.{column.Name}: a {column.Type} column takes {Takes(column.Type)} (or null)";
                return false;
            }
            // The stored value is the typed form TypedCell produced, not the raw JSON that was
            // sent.
            cells[column.Name] = typed;
        }
        values = cells;
        return true;
    }

    /// <summary>
    /// Describes what a column of each type accepts, for use in refusals. Any type not listed here
    /// is described as taking a number.
    /// </summary>
    private static string Takes(string type) => type switch
    {
        "text" => "a string",
        "bool" => "true or false",
        "date" => "a text yyyy-mm-dd or yyyy-mm-ddTHH:mm:ss",
        "percent" => "a number, 12.5 for 12.5%",
        _ => "a number",
    };

    /// <summary>
    /// Reads «source» — {path}, {artifact}, {attachment} or {connection, operation, arguments?}: one reference the detail reads
    /// live, never a copy, with an optional «label». The connection branch's «arguments» identify the one record the pratica
    /// came from. Returns false and says how to write one otherwise.
    /// </summary>
    public static bool Source(JsonElement given, out JsonObject? source, out string? refusal)
    {
        source = null;
        refusal = null;

        if (given.ValueKind != JsonValueKind.Object)
        {
            refusal = "source is {path}, {artifact}, {attachment} or {connection, operation, arguments}: a reference the detail reads live, never a copy";
            return false;
        }
        // Local helper for a string member of source. It returns the trimmed text only when it is
        // non-empty, at most most characters long and free of all control characters, and null in
        // every other case, including a missing or non-string member.
        string? Slot(string member, int most)
        {
            if (given.TryGetProperty(member, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString()?.Trim();
                if (text is { Length: > 0 } && text.Length <= most && !text.Any(char.IsControl))
                {
                    return text;
                }
            }
            return null;
        }
        // label is checked first and apart from the rest, because it may go with any of the
        // branches; it is then left out of the slot list used to pick the branch.
        string? label = null;
        if (given.TryGetProperty("label", out var givenLabel) && givenLabel.ValueKind != JsonValueKind.Null)
        {
            label = Slot("label", SourceLabelChars);
            if (label is null)
            {
                refusal = $"source.label is one line of at most {SourceLabelChars} characters, the operator's words for where it came from";
                return false;
            }
        }
        var slots = given.EnumerateObject().Select(member => member.Name).Where(name => name != "label").ToList();
        // The branch is chosen by which members are present: path first, then artifact or
        // attachment, and otherwise the connection form. A call with both path and artifact goes
        // into the path branch and is refused there by the count.
        if (slots.Contains("path"))
        {
            // The path must be the only member other than label, at most 1000 characters, and
            // fully qualified as Path.IsPathFullyQualified judges it, so a relative path such as
            // "docs\\a.pdf" is refused.
            if (slots.Count != 1 || Slot("path", 1000) is not { } path || !Path.IsPathFullyQualified(path))
            {
                refusal = "source.path is the absolute path of a file of this PC, and the only member";
                return false;
            }
            source = new JsonObject { ["path"] = path };
        }
        else if (slots.Contains("artifact") || slots.Contains("attachment"))
        {
            // When artifact and attachment are both present, kind is artifact and the count check
            // below refuses the pair.
            var kind = slots.Contains("artifact") ? "artifact" : "attachment";
            if (slots.Count != 1 || Slot(kind, 80) is not { } id)
            {
                refusal = $"source.{kind} is the id of a {kind} of this Coworker, and the only member";
                return false;
            }
            source = new JsonObject { [kind] = id };
        }
        else
        {
            // Every call that reaches this branch is held to the connection form, including an
            // empty object, which fails because connection is missing. The operation must hold a
            // dot, for example "mail.get".
            if (slots.Any(member => member != "connection" && member != "operation" && member != "arguments")
                || Slot("connection", 80) is not { } connection
                || Slot("operation", 100) is not { } operation || !operation.Contains('.'))
            {
                refusal = "source with a connection is {connection, operation, arguments?}: a read of an app (app.operation) the Coworker may make, its arguments an object";
                return false;
            }
            source = new JsonObject { ["connection"] = connection, ["operation"] = operation };
            if (given.TryGetProperty("arguments", out var arguments) && arguments.ValueKind != JsonValueKind.Null)
            {
                if (!RecordArguments(arguments, out refusal))
                {
                    // source is cleared before returning, so a partly built object never reaches
                    // the caller. The refusal comes from RecordArguments.
                    source = null;
                    return false;
                }
                // The arguments are copied by reparsing their raw text, which gives a JsonNode
                // tree that does not depend on the JsonElement of the call.
                source["arguments"] = JsonNode.Parse(arguments.GetRawText());
            }
        }
        if (label is not null)
        {
            source["label"] = label;
        }
        // The size limit applies to the whole serialized reference, label included, so it is
        // checked only after every member has been added.
        if (source.ToJsonString().Length > SpaceItemLimits.SourceChars)
        {
            source = null;
            refusal = $"source is at most {SpaceItemLimits.SourceChars} characters";
            return false;
        }
        return true;
    }

    /// <summary>
    /// The connection branch's reference to a record: an object of at most 8 identifying arguments, each named in lower case
    /// letters, digits and underscores, and each a simple value — a number, a yes or no, or an id of at most 200 characters
    /// with no spaces, quotes, brackets or statement characters, no path and no address. An argument named «connection» is
    /// never accepted. False, with what to do, otherwise.
    /// </summary>
    public static bool RecordArguments(JsonElement arguments, out string? refusal)
    {
        // Only the shape is checked here: the value must be an object with at most SourceArguments
        // members, and each argument must pass the checks below. Nothing is copied.
        refusal = null;
        if (arguments.ValueKind != JsonValueKind.Object || arguments.EnumerateObject().Count() > SourceArguments)
        {
            refusal = $"source.arguments is an object of at most {SourceArguments} members: the identifiers of the one record the pratica came from";
            return false;
        }
        foreach (var argument in arguments.EnumerateObject())
        {
            // A name must be 1 to 40 characters, start with a letter from a to z, and use only a
            // to z, 0 to 9 and underscore. For example "message_id" passes, while "Id" and "2nd"
            // fail.
            if (argument.Name == "connection"
                || argument.Name.Length is 0 or > 40 || argument.Name[0] is < 'a' or > 'z'
                || !argument.Name.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
                || !(argument.Value.ValueKind switch
                {
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => true,
                    JsonValueKind.String => IsRecordId(argument.Value.GetString()!),
                    _ => false,
                }))
            {
                // The first argument that fails gets the refusal, with its name clipped. Numbers
                // and true or false always pass; strings go through IsRecordId.
                refusal = $"source.arguments.{Clip(argument.Name, 40)} is the identifier of the record (a number, a yes or no, or an id with no spaces, statements, paths or addresses): a search, a statement or a file is never an argument; the connection is the source's own";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A string id is accepted only when all of the following hold: it is 1 to 200 characters long,
    /// it has no whitespace, control or listed punctuation characters, it contains neither ".." nor
    /// "://", it does not begin with a letter followed by a colon, and it does not start with / or
    /// ~. For example "INV-2041" passes, while "C:x" and "~/a" fail.
    /// </summary>
    private static bool IsRecordId(string text)
        => text.Length is > 0 and <= 200
            && !text.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)
                || character is '"' or '\'' or '`' or '\\' or '|' or ';' or '&' or '*' or '(' or ')' or '{' or '}' or '[' or ']')
            && !text.Contains("..", StringComparison.Ordinal)
            && !text.Contains("://", StringComparison.Ordinal)
            && (text.Length < 2 || !char.IsAsciiLetter(text[0]) || text[1] != ':')
            && text[0] is not ('/' or '~');

    /// <summary>
    /// Turns the compare array into SpaceItemPair records. It refuses anything that is not an
    /// array, any array longer than SpaceItemLimits.Pairs, and the first malformed pair.
    /// </summary>
    private static bool Compare(JsonElement given, out IReadOnlyList<SpaceItemPair>? compare, out string? refusal)
    {
        compare = null;
        refusal = null;

        if (given.ValueKind != JsonValueKind.Array || given.GetArrayLength() > SpaceItemLimits.Pairs)
        {
            refusal = $"compare is a list of at most {SpaceItemLimits.Pairs} pairs {{label, here, there, same?}}";
            return false;
        }
        var pairs = new List<SpaceItemPair>();
        var index = 0;
        foreach (var pair in given.EnumerateArray())
        {
            // index is raised before the pair is checked, so refusals count from 1. The first pair
            // is reported as compare[1].
            index++;
            string? Scalar(string member)
            {
                if (pair.ValueKind == JsonValueKind.Object
                    && pair.TryGetProperty(member, out var value)
                    && value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                {
                    // A number keeps its raw JSON spelling, for example 12.50 stays "12.50". The
                    // length is checked before trimming, so surrounding spaces count towards
                    // PairChars.
                    var text = value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();
                    return text.Length > SpaceItemLimits.PairChars || text.Any(char.IsControl) ? null : text.Trim();
                }
                return null;
            }
            var label = Scalar("label");
            var here = Scalar("here");
            var there = Scalar("there");
            // label must be non-empty, while here and there may be empty strings. When the pair is
            // not an object, label is null and the check stops before EnumerateObject, which would
            // otherwise be called on a non-object.
            if (label is not { Length: > 0 } || here is null || there is null
                || pair.EnumerateObject().Any(member => member.Name is not ("label" or "here" or "there" or "same")))
            {
                refusal = $"compare[{index}] is {{label, here, there, same?}}: texts of at most {SpaceItemLimits.PairChars} characters on one line";
                return false;
            }
            // An explicit true or false for same wins. Otherwise here and there are compared
            // ordinally, ignoring case, so "ACME" against "Acme" gives same = true.
            var same = pair.TryGetProperty("same", out var flag) && flag.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? flag.ValueKind == JsonValueKind.True
                : string.Equals(here, there, StringComparison.OrdinalIgnoreCase);
            pairs.Add(new SpaceItemPair(label, here, there, same));
        }
        compare = pairs;
        return true;
    }

    /// <summary>
    /// Checks only the shape of row. It must be an object with exactly the members table (a string)
    /// and key (an object of 1 to 4 cells). Whether those name a real table and columns is left to
    /// RowRefusal, which needs the Space's definition.
    /// </summary>
    private static bool RowOf(JsonElement given, out SpaceItemRow? row, out string? refusal)
    {
        row = null;
        refusal = null;
        if (given.ValueKind != JsonValueKind.Object
            || given.EnumerateObject().Any(member => member.Name is not ("table" or "key"))
            || !given.TryGetProperty("table", out var table) || table.ValueKind != JsonValueKind.String
            || !given.TryGetProperty("key", out var key) || key.ValueKind != JsonValueKind.Object
            || key.EnumerateObject().Count() is < 1 or > 4)
        {
            refusal = $"row is {{table, key: {{column: value}}}}: a table of the Space and at most {4} cells that name one of its rows";
            return false;
        }
        // The key cells are copied into a new JsonObject by reparsing, so the record does not keep
        // a reference to the call's JsonElement.
        row = new SpaceItemRow(table.GetString()!, (JsonObject)JsonNode.Parse(key.GetRawText())!);
        return true;
    }

    /// <summary>
    /// What «row» says that only the Space's declaration knows — a table of the Space, and cells that are columns of it,
    /// each a value of its column's kind — or the refusal that names the problem; null when it does.
    /// </summary>
    public static string? RowRefusal(SpaceItemRow row, SpaceDefinition definition)
    {
        // Checks the table first, then each key cell in turn, and returns the message for the
        // first problem found.
        var table = definition.Table(row.Table);
        if (table is null)
        {
            return $"row.table names none of the Space's tables ({string.Join(", ", definition.Tables.Select(one => one.Name))})";
        }
        foreach (var cell in row.Key)
        {
            var column = table.Column(cell.Key);
            if (column is null)
            {
                return $"row.key.{Clip(cell.Key, 40)} is none of {table.Name}'s columns";
            }
            // Each cell is turned back into a JsonElement so that it goes through the same
            // TypedCell check as values. A JSON null, or a value that types to null, is refused,
            // because a key cell must name an actual value.
            if (cell.Value is not { } given
                || !SpaceTableReader.TypedCell(column, JsonSerializer.SerializeToElement(given), out var typed) || typed is null)
            {
                return $"row.key.{column.Name} is a {column.Type} value of the row";
            }
        }
        return null;
    }

    /// <summary>
    /// The pratica the write leaves, as a whole record to persist, together with the event of the audit. A missing pratica
    /// is created: it needs a «title», and a full list refuses it. An existing one is updated unless its act is running; a
    /// taken or finished one only by writing its state back to review with a note that says why. The event is «act» when
    /// the write brought a new act, «state» when the state changed, «updated» otherwise.
    /// </summary>
    public static SpaceItemResult Put(SpaceItem? existing, SpaceItemWrite write, string spaceId, string table,
        string origin, JsonObject originRef, int open, int total, DateTimeOffset now)
    {
        // Creation path. It needs a non-empty title and room in both limits, and defaults the
        // state to review when none was written.
        if (existing is null)
        {
            if (write.Title is not { Length: > 0 })
            {
                return SpaceItemResult.Refused("SPACE_ITEM_MEMBER", "title is needed for a new pratica: one line the list shows");
            }
            // The capacity check comes after the title check, so a new pratica without a title is
            // refused for the title even when the list is full.
            if (open >= SpaceItemLimits.Queue || total >= SpaceItemLimits.Total)
            {
                return Full(open);
            }
            // A note given as empty is stored as null. Values and compare default to empty, and
            // ClosedAt is set only when the written state belongs to SpaceItemStates.Closed.
            var made = new SpaceItem(spaceId, table, write.Key, write.Title, write.State ?? SpaceItemStates.Review, origin,
                write.Values ?? new JsonObject(), write.Note is { Length: > 0 } ? write.Note : null,
                write.Source, write.Compare ?? [], write.Row, now, now, SpaceItemActors.Coworker)
            {
                OriginRef = originRef,
                ClosedAt = SpaceItemStates.Closed.Contains(write.State ?? "") ? now : null,
            };
            // A new pratica has no earlier act version or digest, so Next is given nulls. When the
            // write carries no act, no act is attached and the event has no ActVersion.
            var actMade = SpaceItemActBook.Next(null, null, write.Act, SpaceItemActors.Coworker, now);
            if (actMade is not null)
            {
                made = SpaceItemActBook.WithAct(made, actMade, null);
            }
            return new SpaceItemResult(made, new SpaceItemEvent(spaceId, table, write.Key, now, SpaceItemEventKinds.Added, null, made.State,
                SpaceItemActors.Coworker) { ActVersion = actMade?.Version, Outcome = actMade is null ? null : SpaceItemActOutcomes.Written }, null, true, false)
            { NewAct = actMade };
        }
        // Any write to a pratica whose act is running is refused before any other check, whatever
        // it contains.
        if (existing.Running)
        {
            return SpaceItemResult.Refused("SPACE_ITEM_ACT_RUNNING",
                $"the pratica {Clip(existing.Key, 40)}'s act is running now: write it again after it ends");
        }

        // reviving means the write moves a pratica that is not open into review or ready. It is
        // computed before the hands check, which may still refuse the write, and it is used only
        // for the queue limit below.
        var reviving = write.State is SpaceItemStates.Review or SpaceItemStates.Ready && !existing.IsOpen;
        // A taken or closed pratica accepts a Coworker write only when that write sets state
        // review and gives a non-empty note saying why. Any other write to it is refused.
        if (existing.State == SpaceItemStates.Taken || !existing.IsOpen)
        {
            if (write.State != SpaceItemStates.Review || write.Note is not { Length: > 0 })
            {
                return SpaceItemResult.Refused("SPACE_ITEM_HANDS",
                    $"the pratica {Clip(existing.Key, 40)} is {StateWords(existing.State)}: only the operator closes or takes one; to put it back among those to look at, write state review with a note that says why");
            }
        }
        // Only a write that brings a pratica back into the open set needs queue room. Ordinary
        // updates never hit the limit, and the total limit is not checked for existing pratiche.
        if (reviving && open >= SpaceItemLimits.Queue)
        {
            return Full(open);
        }

        // Every field that was not written keeps its existing value. A title given as empty is
        // ignored, while a note given as empty clears the stored note.
        var copy = existing with
        {
            Title = write.Title is { Length: > 0 } ? write.Title : existing.Title,
            Values = Merge(existing.Values, write.Values),
            Note = write.Note is null ? existing.Note : write.Note.Length == 0 ? null : write.Note,
            Source = write.Source ?? existing.Source,
            Compare = write.Compare ?? existing.Compare,
            Row = write.Row ?? existing.Row,
            State = write.State ?? existing.State,
            Updated = now,
            UpdatedBy = SpaceItemActors.Coworker,
        };
        // ClosedAt follows the open or closed change. It is stamped when the write closes the
        // pratica, and both it and Reason are cleared when the pratica is reopened.
        if (!copy.IsOpen && existing.IsOpen)
        {
            copy = copy with { ClosedAt = now };
        }
        else if (copy.IsOpen && !existing.IsOpen)
        {
            copy = copy with { ClosedAt = null, Reason = null };
        }
        // Next gets the current or last act version and the stored digest, and returns null when
        // there is no new act to record. When it returns null, the act fields carried over from
        // existing stay as they were.
        var newAct = SpaceItemActBook.Next(existing.ActVersion ?? existing.ActLastVersion, existing.ActDigest, write.Act, SpaceItemActors.Coworker, now);
        if (newAct is not null)
        {
            copy = SpaceItemActBook.WithAct(copy, newAct, existing.ActSeen);
            // With a new act, the existing OriginRef is copied and its askedBy is replaced by the
            // one in this call's originRef, or dropped when this call has none. The other members
            // of OriginRef are kept.
            var originRefCopy = existing.OriginRef is null ? new JsonObject() : (JsonObject)existing.OriginRef.DeepClone();
            originRefCopy.Remove("askedBy");
            if (originRef?["askedBy"] is { } asked)
            {
                originRefCopy["askedBy"] = asked.DeepClone();
            }
            copy = copy with { OriginRef = originRefCopy };
        }
        // The event kind goes by priority: a new act gives act, then a state change gives state,
        // and anything else gives updated. A write that also changes state still logs act, with
        // from and to states recorded.
        var ev = newAct is not null ? SpaceItemEventKinds.Act : copy.State != existing.State ? SpaceItemEventKinds.State : SpaceItemEventKinds.Updated;
        return new SpaceItemResult(copy, new SpaceItemEvent(spaceId, table, existing.Key, now, ev, existing.State, copy.State,
            SpaceItemActors.Coworker) { ActVersion = newAct?.Version, Outcome = newAct is null ? null : SpaceItemActOutcomes.Written })
        { NewAct = newAct };
    }

    /// <summary>
    /// What a matching rule leaves: the pratica it makes where it is missing, with the act it brings; an open one stays as it
    /// is; a finished one comes back as made, keeping the existing act's record, and without an act of its own drops the
    /// act it carried.
    /// </summary>
    public static SpaceItemResult PutByRule(SpaceItem? existing, SpaceItem made, SpaceItemActMembers? act,
        int open, int total, DateTimeOffset now)
    {
        // Creation path for a rule, with the same two capacity limits as Put. Unlike Put, the
        // record is the caller's made item as it is, with no title check.
        if (existing is null)
        {
            if (open >= SpaceItemLimits.Queue || total >= SpaceItemLimits.Total)
            {
                return Full(open);
            }
            var actMade = SpaceItemActBook.Next(null, null, act, SpaceItemActors.Rule, now);
            var rule = actMade is not null ? SpaceItemActBook.WithAct(made, actMade, null) : made;
            return new SpaceItemResult(rule, new SpaceItemEvent(made.SpaceId, made.Table, made.Key, now, SpaceItemEventKinds.Added, null, made.State,
                SpaceItemActors.Rule) { ActVersion = actMade?.Version, Outcome = actMade is null ? null : SpaceItemActOutcomes.Written }, null, true, false)
            { NewAct = actMade };
        }
        // An open pratica is returned unchanged with no event, so a rule matching again does not
        // overwrite what the Coworker or operator did.
        if (existing.IsOpen)
        {
            return new SpaceItemResult(existing, null, null, false, true);
        }
        // Reopening a finished pratica checks only the queue limit, so Full always reports the
        // queue message here.
        if (open >= SpaceItemLimits.Queue)
        {
            return Full(open);
        }
        // keepAct is true when the rule brings no act but made carries an ActNote. In that case
        // the copy goes through WithoutAct and no new act version is computed.
        var keepAct = act is null && made.ActNote is not null;
        // The record is rebuilt from made, keeping the existing Created time and act bookkeeping.
        // Seen, ClosedAt, Reason and ActJob are cleared, so the operator sees it as new and
        // unread.
        var copy = made with
        {
            Created = existing.Created,
            Seen = null,
            ClosedAt = null,
            Reason = null,
            ActNote = act is null ? made.ActNote : null,
            Updated = now,
            ActVersion = existing.ActVersion,
            ActDigest = existing.ActDigest,
            ActBy = existing.ActBy,
            ActAt = existing.ActAt,
            ActSeen = existing.ActSeen,
            ActLastVersion = existing.ActLastVersion,
            ActJob = null,
        };
        if (keepAct)
        {
            copy = SpaceItemActBook.WithoutAct(copy);
        }
        // When the rule does bring an act, Next works from the existing version and digest, so act
        // versions carry on across the reopening.
        var newAct = keepAct ? null : SpaceItemActBook.Next(
            existing.ActVersion ?? existing.ActLastVersion, existing.ActDigest, act, SpaceItemActors.Rule, now);
        if (newAct is not null)
        {
            copy = SpaceItemActBook.WithAct(copy, newAct, existing.ActSeen);
        }
        // This path always logs a state event from the existing state to the new one, even when
        // the two are equal.
        return new SpaceItemResult(copy, new SpaceItemEvent(made.SpaceId, made.Table, made.Key, now, SpaceItemEventKinds.State, existing.State,
            copy.State, SpaceItemActors.Rule) { ActVersion = newAct?.Version, Outcome = newAct is null ? null : SpaceItemActOutcomes.Written })
        { NewAct = newAct };
    }

    /// <summary>
    /// What an explicit move of the pratica's state leaves: the operator takes, closes or discards an open pratica, or puts a
    /// finished one back to review; a rule moves one waiting, ready or failed to done. Anything else is refused, and nothing
    /// moves while the pratica's act runs.
    /// </summary>
    public static SpaceItemResult Move(SpaceItem item, string to, string actor, string? reason, int open, DateTimeOffset now)
    {
        // Checks in order: a running act first, then whether this actor may make this move, then
        // room in the queue.
        var from = item.State;
        if (item.Running)
        {
            return SpaceItemResult.Refused("SPACE_ITEM_ACT_RUNNING", "the pratica's act is running: it moves when it ends");
        }
        // An operator may move an open pratica to taken, done or discarded as long as the state
        // actually changes, and may move a closed one only back to review. A rule may only move
        // review, ready or failed to done. Any other actor is always refused.
        var legal = actor switch
        {
            SpaceItemActors.Operator => item.IsOpen
                ? to is SpaceItemStates.Taken or SpaceItemStates.Done or SpaceItemStates.Discarded && to != from
                : to == SpaceItemStates.Review,
            SpaceItemActors.Rule => from is SpaceItemStates.Review or SpaceItemStates.Ready or SpaceItemStates.Failed && to == SpaceItemStates.Done,
            _ => false,
        };
        if (!legal)
        {
            return SpaceItemResult.Refused("SPACE_ITEM_TRANSITION",
                $"a pratica {StateWords(from)} cannot go to {StateWords(to)} here");
        }
        // Only a move from closed back to an open state needs queue room, so closing and taking
        // never hit the limit.
        if (!item.IsOpen && SpaceItemStates.IsOpen(to) && open >= SpaceItemLimits.Queue)
        {
            return Full(open);
        }
        // Reason is replaced on every move, so a move without a reason clears the old one.
        // ClosedAt is set only for a closed target state and is cleared otherwise.
        var moved = item with
        {
            State = to,
            Updated = now,
            UpdatedBy = actor,
            Reason = StoredReason(reason),
            ClosedAt = SpaceItemStates.Closed.Contains(to) ? now : null,
        };
        return new SpaceItemResult(moved, new SpaceItemEvent(item.SpaceId, item.Table, item.Key, now, SpaceItemEventKinds.State, from, to, actor));
    }

    /// <summary>Writes a rule's reason on the pratica with an «updated» event; the same reason again changes nothing.</summary>
    public static SpaceItemResult Annotate(SpaceItem item, string reason, DateTimeOffset now)
        => item.Reason == StoredReason(reason)
            ? new SpaceItemResult(item, null, null, false, true)
            : new SpaceItemResult(item with { Reason = StoredReason(reason), Updated = now, UpdatedBy = SpaceItemActors.Rule },
                new SpaceItemEvent(item.SpaceId, item.Table, item.Key, now, SpaceItemEventKinds.Updated, item.State, item.State, SpaceItemActors.Rule), null, false, false);

    /// <summary>
    /// The operator reads a pratica: «Seen» marks the first read, with a «seen» event, and the current act is marked as
    /// seen; a later read only marks an act seen that changed since, with no event.
    /// </summary>
    public static SpaceItemResult Open(SpaceItem item, DateTimeOffset now)
    {
        // The first read sets Seen and emits the seen event. A later read emits no event and only
        // moves ActSeen up to the current act version when it differs.
        var version = item.ActVersion;
        if (item.Seen is not null)
        {
            // The last argument of SpaceItemResult is true only in the branch that returns the
            // item unchanged, the same way Annotate and PutByRule mark an unchanged pratica.
            return item.ActSeen != version
                ? new SpaceItemResult(item with { ActSeen = version }, null, null, false, false)
                : new SpaceItemResult(item, null, null, false, true);
        }
        return new SpaceItemResult(item with { Seen = now, ActSeen = version },
            new SpaceItemEvent(item.SpaceId, item.Table, item.Key, now, SpaceItemEventKinds.Seen, item.State, item.State, SpaceItemActors.Operator), null, false, false);
    }

    /// <summary>
    /// The queue limit is checked first, so when both limits are reached the message speaks of the
    /// pratiche waiting in the queue rather than of the total.
    /// </summary>
    private static SpaceItemResult Full(int open) => SpaceItemResult.Refused("SPACE_ITEM_FULL",
        open >= SpaceItemLimits.Queue
            ? $"the list is full: {SpaceItemLimits.Queue} pratiche wait in it; tell the operator and write no more until they decide some"
            : $"the list holds {SpaceItemLimits.Total} pratiche with «Storico»: tell the operator and write no more for now");

    /// <summary>Recorded - given overlaid: the given members replace, a member sent as null empties, the others stay; no values means no change.</summary>
    private static JsonObject Merge(JsonObject was, JsonObject? given)
    {
        // When no values or an empty object were written, the recorded object itself is returned,
        // without a copy.
        if (given is null || given.Count == 0)
        {
            return was;
        }
        // The recorded object is deep-cloned and each given node is deep-cloned too, so neither
        // source object is changed or shared. A given null sets the member to JSON null instead of
        // removing it.
        var merged = (JsonObject)was.DeepClone();
        foreach (var cell in given)
        {
            merged[cell.Key] = cell.Value?.DeepClone();
        }
        return merged;
    }

    /// <summary>The words a state has in a refusal.</summary>
    public static string StateWords(string state) => state switch
    {
        SpaceItemStates.Review => "waiting to be looked at",
        SpaceItemStates.Ready => "ready",
        SpaceItemStates.Taken => "taken by the operator",
        SpaceItemStates.Failed => "failed",
        SpaceItemStates.Done => "done",
        SpaceItemStates.Discarded => "discarded",
        _ => state,
    };

    /// <summary>
    /// The result is never longer than most, because it keeps most − 1 characters and adds an
    /// ellipsis. A 45-character key with most 40 becomes 39 characters plus "…". most must be at
    /// least 1.
    /// </summary>
    internal static string Clip(string text, int most = 40) => text.Length > most ? text[..(most - 1)] + "…" : text;

    /// <summary>A reason as the pratica keeps it: clipped to SpaceItemLimits.Reason characters, and none for an empty one.</summary>
    private static string? StoredReason(string? reason) => reason is { Length: > 0 } ? Clip(reason, SpaceItemLimits.Reason) : null;
}
