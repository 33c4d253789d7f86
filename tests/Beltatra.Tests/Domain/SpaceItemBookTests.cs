/*
 * Checks the rules of the pratica book through its static calls. Read turns a JSON call into a
 * write, or into a refusal that says how to write it. Source and RecordArguments vet references,
 * and RowRefusal checks a row against Definition. Put, PutByRule, Move, Annotate and Open each
 * return a result that carries the new item and event, a refusal with a code, or Unchanged. The
 * tests build later states from one made item with record with-copies, so each case starts from a
 * single known item and a fixed Now.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Beltatra.Domain.Spaces;

namespace Beltatra.Tests.Domain;

public sealed class SpaceItemBookTests
{
    /// <summary>
    /// A fixed instant instead of the clock, so the times that Put, Move and Open stamp can be
    /// compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 9, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// Only requests is a list; SpaceItemColumns.Of appends the reserved columns after amount and
    /// due. Invoices stays a plain table that row references point at.
    /// </summary>
    internal static readonly SpaceDefinition Definition = new([
        new SpaceTable("invoices", [new SpaceColumn("number", "text"), new SpaceColumn("total", "number")]),
        new SpaceTable("requests", SpaceItemColumns.Of([new SpaceColumn("amount", "number"), new SpaceColumn("due", "date")])) { List = true },
    ]);

    /// <summary>
    /// The null-forgiving ! holds because Definition declares a table named requests.
    /// </summary>
    private static SpaceTable List => Definition.Table("requests")!;

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Passing the refusal as the failure message makes a fixture that Read rejects fail with
    /// Read's own reason.
    /// </summary>
    private static SpaceItemWrite Write(string call)
    {
        Assert.True(SpaceItemBook.Read(Json(call), List, out var write, out var refusal), refusal);
        return write!;
    }

    /// <summary>
    /// A null first argument makes Put create a new item. Both counts get the same value: the
    /// full-list test shows the first is capped at 500 and the second at 5000, so the default 0
    /// means an empty list.
    /// </summary>
    private static SpaceItem Made(string call = """{"key":"R-1","title":"Refund"}""", int open = 0)
        => SpaceItemBook.Put(null, Write(call), "office", "requests", SpaceItemOrigins.Job, new JsonObject(), open, open, Now).Item!;

    /// <summary>
    /// Spliced into $$$ raw strings, so single braces in the calls stay literal JSON and only
    /// {{{Act}}} is replaced.
    /// </summary>
    private const string Act = """{"tool":"github.create_issue","arguments":{"repo":"acme/shop","title":"Refund"}}""";

    [Fact]
    public void Read_takes_a_good_call_with_typed_values_and_an_act()
    {
        // The key " R-1 " is expected back trimmed. Compare here "12" and there "12.0" must not
        // count as Same, so the two sides are compared as texts. Amount arrives as a JSON number
        // and reads back as a double.
        var write = Write($$$"""{"space_id":"office","table":"requests","key":" R-1 ","title":"Refund","values":{"amount":12,"due":"2026-12-20"},"note":"line\nline","compare":[{"label":"Total","here":"12","there":"12.0"}],"row":{"table":"invoices","key":{"number":"F-1"}},"state":"ready","act":{{{Act}}}}""");

        Assert.Equal("R-1", write.Key);
        Assert.Equal(12d, write.Values!["amount"]!.GetValue<double>());
        Assert.Equal("2026-12-20", write.Values["due"]!.GetValue<string>());
        Assert.False(write.Compare![0].Same);
        Assert.Equal("invoices", write.Row!.Table);
        Assert.Equal("ready", write.State);
        Assert.Equal("github.create_issue", write.Act!.Tool);
    }

    /// <summary>
    /// Each row pairs a bad call with a fragment the refusal must contain. A values member named
    /// title is refused even though title is a reserved column, because only the list's declared
    /// columns are listed. Compare entries are counted from 1, so the first bad entry is
    /// compare[1].
    /// </summary>
    [Theory]
    [InlineData("""{"key":"R-1","titel":"x"}""", "titel is no member")]
    [InlineData("""{"title":"x"}""", "key is the pratica's key")]
    [InlineData("""{"key":"R-1","title":"two\nlines"}""", "title is one line")]
    [InlineData("""{"key":"R-1","values":{"amount":"12"}}""", "values.amount: a number column")]
    [InlineData("""{"key":"R-1","values":{"title":"x"}}""", "values.title is none of the list's columns (amount, due)")]
    [InlineData("""{"key":"R-1","state":"taken"}""", "state taken is the operator's")]
    [InlineData("""{"key":"R-1","state":"lost"}""", "state is one of")]
    [InlineData("""{"key":"R-1","compare":[{"label":"","here":"a","there":"b"}]}""", "compare[1]")]
    [InlineData("""{"key":"R-1","row":{"table":"invoices","key":{}}}""", "row is {table")]
    [InlineData("""{"key":"R-1","act":{"tool":"create","arguments":{}}}""", "act.tool is the app.verb")]
    [InlineData("""{"key":"R-1","act":{"tool":"github.comment"}}""", "act.arguments is an object")]
    [InlineData("""{"key":"R-1","act":{"tool":"github.comment","arguments":{},"when":1}}""", "act.when is no member")]
    [InlineData("""{"key":"R-1","act":{"tool":"github.comment","arguments":{"body":"x"},"shown":{"other":"y"}}}""", "act.shown is")]
    [InlineData("""{"key":"R-1","act":{"tool":"github.comment","arguments":{},"final_act":"yes"}}""", "act.final_act is true or false")]
    public void Read_refuses_saying_how_to_write_it(string call, string says)
    {
        // A refusal must leave write null, so nothing half-read reaches Put.
        Assert.False(SpaceItemBook.Read(Json(call), List, out var write, out var refusal));
        Assert.Null(write);
        Assert.Contains(says, refusal);
    }

    /// <summary>
    /// The cases accept an absolute path with a label, or a connection with a dotted operation and
    /// arguments. They refuse a relative path, artifact together with attachment, an operation
    /// without a dot, and a label alone.
    /// </summary>
    [Theory]
    [InlineData("""{"path":"/home/ann/a.pdf","label":"The mail"}""", true)]
    [InlineData("""{"path":"docs/a.pdf"}""", false)]
    [InlineData("""{"artifact":"a1","attachment":"b2"}""", false)]
    [InlineData("""{"connection":"work","operation":"github.read","arguments":{"repo":"acme/shop","number":4}}""", true)]
    [InlineData("""{"connection":"work","operation":"read"}""", false)]
    [InlineData("""{"label":"only a label"}""", false)]
    public void Source_accepts_one_reference_a_detail_reads_live(string given, bool accepted)
    {
        // Together these pin that exactly one of source and refusal is set.
        Assert.Equal(accepted, SpaceItemBook.Source(Json(given), out var source, out var refusal));
        Assert.Equal(accepted, source is not null);
        Assert.Equal(accepted, refusal is null);
    }

    /// <summary>
    /// "INV-2026/7", true and 3 all pass. A connection key, a capitalised key, spaces, "../", a
    /// URL, "C:x" and nine members are each refused.
    /// </summary>
    [Theory]
    [InlineData("""{"id":"INV-2026/7","open":true,"n":3}""", true)]
    [InlineData("""{"connection":"x"}""", false)]
    [InlineData("""{"Id":"x"}""", false)]
    [InlineData("""{"q":"a b"}""", false)]
    [InlineData("""{"f":"../etc/passwd"}""", false)]
    [InlineData("""{"u":"https://x"}""", false)]
    [InlineData("""{"d":"C:x"}""", false)]
    [InlineData("""{"a":1,"b":1,"c":1,"d":1,"e":1,"f":1,"g":1,"h":1,"i":1}""", false)]
    public void RecordArguments_take_only_identifiers(string arguments, bool accepted)
        => Assert.Equal(accepted, SpaceItemBook.RecordArguments(Json(arguments), out _));

    /// <summary>
    /// A fitting row gives null. Otherwise the message names the known tables, the foreign column,
    /// or the expected type; a null key value fails the number check like a text does.
    /// </summary>
    [Theory]
    [InlineData("invoices", """{"number":"F-1"}""", null)]
    [InlineData("orders", """{"number":"F-1"}""", "row.table names none of the Space's tables (invoices, requests)")]
    [InlineData("invoices", """{"customer":"x"}""", "row.key.customer is none of invoices's columns")]
    [InlineData("invoices", """{"total":"ten"}""", "row.key.total is a number value of the row")]
    [InlineData("invoices", """{"total":null}""", "row.key.total is a number value of the row")]
    public void RowRefusal_checks_the_row_against_the_definition(string table, string key, string? refusal)
        => Assert.Equal(refusal, SpaceItemBook.RowRefusal(new SpaceItemRow(table, (JsonObject)JsonNode.Parse(key)!), Definition));

    [Fact]
    public void Put_makes_a_new_pratica_in_review_with_its_act()
    {
        // The first Put with an act numbers it version 1.
        var result = SpaceItemBook.Put(null, Write($$$"""{"key":"R-1","title":"Refund","act":{{{Act}}}}"""), "office", "requests", SpaceItemOrigins.Job, new JsonObject(), 0, 0, Now);

        Assert.True(result.Ok && result.Created);
        // A new item starts in review; its first event is added with outcome written.
        Assert.Equal(("review", "added", 1, "written"), (result.Item!.State, result.Event!.Kind, result.Event.ActVersion, result.Event.Outcome));
        Assert.Equal(1, result.Item.ActVersion);
        Assert.Equal(result.NewAct!.Digest, result.Item.ActDigest);
        // Read accepts a key alone, but Put refuses it for a new item with SPACE_ITEM_MEMBER.
        Assert.Equal("SPACE_ITEM_MEMBER", SpaceItemBook.Put(null, Write("""{"key":"R-2"}"""), "office", "requests", "job", new JsonObject(), 0, 0, Now).Refusal!.Code);
    }

    [Fact]
    public void Put_updates_merging_values_and_numbers_a_new_act()
    {
        var made = Made("""{"key":"R-1","title":"Refund","values":{"amount":5,"due":"2026-12-01"}}""");
        // The update omits the title, clears amount with null, and moves the state to ready with
        // an act.
        var result = SpaceItemBook.Put(made, Write($$$"""{"key":"R-1","values":{"amount":null},"state":"ready","act":{{{Act}}}}"""), "office", "requests", "job", new JsonObject { ["askedBy"] = "ann" }, 1, 1, Now.AddMinutes(1));

        // Members left out of the write keep their old values, and a null value empties only its
        // own cell.
        Assert.Equal("Refund", result.Item!.Title);
        Assert.Null(result.Item.Values!["amount"]);
        Assert.Equal("2026-12-01", result.Item.Values["due"]!.GetValue<string>());
        // A write that brings an act is logged as kind act, and the event still records the move
        // from review to ready.
        Assert.Equal(("act", "review", "ready"), (result.Event!.Kind, result.Event.From, result.Event.To));
        // The origin ref given with the update replaces the old empty one.
        Assert.Equal("ann", result.Item.OriginRef!["askedBy"]!.GetValue<string>());
        // A state-only write gets kind state instead of act.
        var same = SpaceItemBook.Put(result.Item, Write("""{"key":"R-1","state":"review"}"""), "office", "requests", "job", new JsonObject(), 1, 1, Now);
        Assert.Equal("state", same.Event!.Kind);
    }

    [Fact]
    public void Put_refuses_a_running_act_other_hands_and_a_full_list()
    {
        var made = Made();
        // An item with an ActJob is locked against writes until that job ends.
        Assert.Equal("SPACE_ITEM_ACT_RUNNING", SpaceItemBook.Put(made with { ActJob = "j1" }, Write("""{"key":"R-1","title":"x"}"""), "office", "requests", "job", new JsonObject(), 1, 1, Now).Refusal!.Code);

        var taken = made with { State = "taken" };
        // Once an operator has taken an item, a job's write may not move it.
        Assert.Equal("SPACE_ITEM_HANDS", SpaceItemBook.Put(taken, Write("""{"key":"R-1","state":"review"}"""), "office", "requests", "job", new JsonObject(), 1, 1, Now).Refusal!.Code);
        var back = SpaceItemBook.Put(made with { State = "done", ClosedAt = Now }, Write("""{"key":"R-1","state":"review","note":"the customer wrote again"}"""), "office", "requests", "job", new JsonObject(), 1, 1, Now);
        // A job may reopen a done item, and reopening clears ClosedAt.
        Assert.Equal(("review", null), (back.Item!.State, back.Item.ClosedAt));

        // The first count hits its 500 cap with a message naming it; the second count hits 5000 in
        // the next check.
        Assert.Contains("500 pratiche", SpaceItemBook.Put(null, Write("""{"key":"R-9","title":"x"}"""), "office", "requests", "job", new JsonObject(), 500, 600, Now).Refusal!.Message);
        Assert.Contains("5000 pratiche", SpaceItemBook.Put(null, Write("""{"key":"R-9","title":"x"}"""), "office", "requests", "job", new JsonObject(), 10, 5000, Now).Refusal!.Message);
        // Reopening a done item counts as adding an open one, so a full list refuses it with
        // SPACE_ITEM_FULL.
        Assert.Equal("SPACE_ITEM_FULL", SpaceItemBook.Put(made with { State = "done" }, Write("""{"key":"R-1","state":"review","note":"again"}"""), "office", "requests", "job", new JsonObject(), 500, 500, Now).Refusal!.Code);
    }

    [Fact]
    public void PutByRule_makes_leaves_an_open_one_and_revives_a_closed_one()
    {
        var made = Made();
        var act = new SpaceItemActMembers("github.comment", new JsonObject { ["body"] = "x" }, true, null);

        // Without an existing item, PutByRule creates one, as Put does, with act version 1.
        var added = SpaceItemBook.PutByRule(null, made, act, 0, 0, Now);
        Assert.Equal(("added", 1), (added.Event!.Kind, added.Item!.ActVersion));
        // Putting the same item and act again changes nothing and writes no event.
        var left = SpaceItemBook.PutByRule(added.Item, made, act, 1, 1, Now);
        Assert.True(left.Unchanged);
        Assert.Null(left.Event);

        var closed = added.Item with { State = "done", ClosedAt = Now, Seen = Now };
        // A rule bringing a closed item back reopens it to review. It also clears Seen, drops the
        // act (ActVersion null) and keeps 1 as ActLastVersion.
        var revived = SpaceItemBook.PutByRule(closed, made with { ActNote = "nothing to do" }, null, 0, 1, Now.AddDays(1));
        Assert.Equal(("state", "done", "review"), (revived.Event!.Kind, revived.Event.From, revived.Event.To));
        Assert.Equal((null, null, 1), (revived.Item!.Seen, revived.Item.ActVersion, revived.Item.ActLastVersion));
        var again = SpaceItemBook.PutByRule(revived.Item with { State = "done" }, made, act, 0, 1, Now);
        // The next act continues from ActLastVersion, giving 2 rather than restarting at 1.
        Assert.Equal(2, again.Item!.ActVersion);
    }

    /// <summary>
    /// Each row gives from, to, actor and whether the move is allowed. For example, an operator may
    /// take a review item or reopen a done one. A rule may close a failed item but not a taken one,
    /// and a coworker may not close at all.
    /// </summary>
    [Theory]
    [InlineData("review", "taken", "operator", true)]
    [InlineData("ready", "ready", "operator", false)]
    [InlineData("ready", "review", "operator", false)]
    [InlineData("done", "review", "operator", true)]
    [InlineData("done", "taken", "operator", false)]
    [InlineData("failed", "done", "rule", true)]
    [InlineData("taken", "done", "rule", false)]
    [InlineData("review", "done", "coworker", false)]
    public void Move_follows_who_may_move_what(string from, string to, string actor, bool moves)
    {
        // The arguments are the item, the target state, the actor, a reason, the open count and
        // the time.
        var result = SpaceItemBook.Move(Made() with { State = from }, to, actor, "why", 1, Now);

        Assert.Equal(moves, result.Ok);
        if (moves)
        {
            Assert.Equal((to, from, actor), (result.Item!.State, result.Event!.From, result.Event.By));
            // ClosedAt is set exactly when the target is one of the closed states.
            Assert.Equal(SpaceItemStates.Closed.Contains(to), result.Item.ClosedAt is not null);
        }
        else
        {
            Assert.Equal("SPACE_ITEM_TRANSITION", result.Refusal!.Code);
        }
    }

    [Fact]
    public void Move_waits_for_a_running_act_and_a_full_list()
    {
        // A running act blocks moves just as it blocks writes.
        Assert.Equal("SPACE_ITEM_ACT_RUNNING", SpaceItemBook.Move(Made() with { ActJob = "j" }, "done", "operator", null, 1, Now).Refusal!.Code);
        // Done to review with 500 open is refused because it would add a 501st open item.
        Assert.Equal("SPACE_ITEM_FULL", SpaceItemBook.Move(Made() with { State = "done" }, "review", "operator", null, 500, Now).Refusal!.Code);
    }

    [Fact]
    public void Annotate_writes_a_new_reason_once()
    {
        // A new reason is stored and logged as an updated event.
        var noted = SpaceItemBook.Annotate(Made(), "over budget", Now);
        Assert.Equal(("over budget", "updated"), (noted.Item!.Reason, noted.Event!.Kind));
        // Writing the same reason again is reported as Unchanged.
        Assert.True(SpaceItemBook.Annotate(noted.Item, "over budget", Now).Unchanged);
    }

    [Fact]
    public void Open_marks_the_first_read_and_then_only_a_changed_act()
    {
        // The first open records a seen event and copies the current act version into ActSeen.
        var first = SpaceItemBook.Open(Made() with { ActVersion = 2 }, Now);
        Assert.Equal(("seen", 2), (first.Event!.Kind, first.Item!.ActSeen));

        var later = SpaceItemBook.Open(first.Item with { ActVersion = 3 }, Now);
        // A later open with a newer act changes the item but writes no event. The item still
        // differs, so it is not Unchanged.
        Assert.True(later.Item!.ActChanged is false && later.Event is null && !later.Unchanged);
        // Opening again with nothing new is Unchanged.
        Assert.True(SpaceItemBook.Open(later.Item, Now).Unchanged);
    }
}
