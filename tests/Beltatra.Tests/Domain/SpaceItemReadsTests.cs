/*
 * Checks the reading side of pratiche: how act versions and digests are numbered, how list columns
 * are laid out, and how items become table rows. It also checks how act failure reasons are worded
 * and how a JSON value is fitted to a column type. The act tests go through SpaceItemBook.Put, so
 * they check that numbering carries across an act's removal.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Beltatra.Domain.Spaces;

namespace Beltatra.Tests.Domain;

public sealed class SpaceItemReadsTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 9, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// Only the title and the final flag vary, so a digest changes only when one of them does.
    /// </summary>
    private static SpaceItemActMembers Act(string title, bool? final = null)
        => new("github.create_issue", new JsonObject { ["repo"] = "acme/shop", ["title"] = title }, final, null);

    [Fact]
    public void ActBook_numbers_versions_on_across_WithoutAct_and_skips_the_same_act()
    {
        // With no earlier version the first act is version 1.
        var first = SpaceItemActBook.Next(null, null, Act("a"), "coworker", Now)!;
        Assert.Equal(1, first.Version);
        // The same act, or no act, against the last digest yields null, meaning no new version.
        Assert.Null(SpaceItemActBook.Next(1, first.Digest, Act("a"), "coworker", Now));
        Assert.Null(SpaceItemActBook.Next(1, first.Digest, null, "coworker", Now));
        // Changing only the final flag changes the digest.
        Assert.NotEqual(first.Digest, SpaceItemActBook.Next(1, first.Digest, Act("a", true), "coworker", Now)!.Digest);

        var item = new SpaceItem("office", "requests", "R-1", "Refund", "review", "job", new JsonObject(), null, null, [], null, Now, Now, "coworker");
        var carrying = SpaceItemActBook.WithAct(item, first, 0);
        // WithAct copies the version, digest and author, and sets ActSeen to the given 0.
        Assert.Equal((1, first.Digest, "coworker", 0), (carrying.ActVersion, carrying.ActDigest, carrying.ActBy, carrying.ActSeen));

        var without = SpaceItemActBook.WithoutAct(carrying);
        // WithoutAct clears the version and digest but keeps 1 as ActLastVersion.
        Assert.Equal((null, null, 1), (without.ActVersion, without.ActDigest, without.ActLastVersion));
        var written = SpaceItemBook.Put(without, new SpaceItemWrite("R-1") { Act = Act("a") }, "office", "requests", "job", new JsonObject(), 1, 1, Now);
        // The same act written again becomes version 2 with the old digest, so numbering goes on
        // across the gap.
        Assert.Equal(2, written.Item!.ActVersion);
        Assert.Equal(first.Digest, written.Item.ActDigest);
    }

    [Fact]
    public void Columns_Of_puts_the_reserved_ones_after_the_declared()
    {
        var columns = SpaceItemColumns.Of([new SpaceColumn("amount", "number")]);

        Assert.Equal(["amount", .. SpaceItemColumns.Reserved], columns.Select(column => column.Name));
        // Index 1 is the first reserved column, title; index 4 is a bool column.
        Assert.Equal(("Title", "bool"), (columns[1].Label, columns[4].Type));
    }

    [Fact]
    public void Rows_Of_shows_open_items_in_column_order_and_closed_ones_only_with_history()
    {
        var table = new SpaceTable("requests", SpaceItemColumns.Of([new SpaceColumn("amount", "number"), new SpaceColumn("due", "date")])) { List = true };
        var open = new SpaceItem("office", "requests", "R-1", "Refund", "ready", "job", new JsonObject { ["amount"] = 12, ["due"] = "soon" }, null, null, [],
            new SpaceItemRow("invoices", new JsonObject { ["number"] = "F-1" }), Now, Now.AddHours(2), "coworker") { Seen = Now };
        var closed = open with { Key = "R-2", State = "done" };
        // A fixed one-hour offset makes the expected local times exact.
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus1", TimeSpan.FromHours(1), "plus1", "plus1");

        var rows = SpaceItemRows.Of(table, [open, closed], zone).Rows;

        Assert.Single(rows);
        // 09:30 and 11:30 UTC show as 10:30 and 12:30. A set Seen shows as true and the row
        // reference as "invoices F-1". The due cell holds "soon" yet is expected as null.
        Assert.Equal("""[12,null,"Refund","ready","job",true,"2026-12-01T10:30:00","2026-12-01T12:30:00","invoices F-1"]""", rows[0]!.ToJsonString());
        // A closed item appears only when the table keeps history.
        Assert.Equal(2, SpaceItemRows.Of(table with { History = true }, [open, closed], zone).Rows.Count);
    }

    [Fact]
    public void Reason_words_add_the_detail_only_to_refused()
    {
        // Only Refused appends the detail, after ". "; Arguments joins its detail after ": ".
        Assert.Equal("The app refused the act. no such repo", SpaceItemActReasons.Words(SpaceItemActReasons.Refused, "no such repo"));
        Assert.Equal("The act's values do not fit its call: title", SpaceItemActReasons.Words(SpaceItemActReasons.Arguments, "title"));
        Assert.Contains("15 minutes", SpaceItemActReasons.Words(SpaceItemActReasons.Expired));
        // The wording of every reason code is checked not to contain engine_space.
        Assert.All(SpaceItemActReasons.All, code => Assert.DoesNotContain("engine_space", SpaceItemActReasons.Words(code)));
    }

    [Theory]
    [InlineData("text", "\"a\"", true, "\"a\"")]
    [InlineData("text", "1", false, null)]
    [InlineData("bool", "false", true, "false")]
    [InlineData("bool", "\"yes\"", false, null)]
    [InlineData("date", "\"2026-02-03\"", true, "\"2026-02-03\"")]
    [InlineData("date", "\"2026-02-03T10:11:12\"", true, "\"2026-02-03T10:11:12\"")]
    [InlineData("date", "\"03/02/2026\"", false, null)]
    [InlineData("percent", "12.5", true, "12.5")]
    [InlineData("number", "\"12\"", false, null)]
    [InlineData("number", "null", true, null)]
    [InlineData("number", "1e400", false, null)]
    public void TypedCell_fits_a_value_to_its_column_type(string type, string value, bool fits, string? typed)
    {
        // A cell fits when its JSON kind matches the column type. An ISO date or date-time fits a
        // date, null fits with a null cell, and 1e400, which is out of double range, is refused.
        Assert.Equal(fits, SpaceTableReader.TypedCell(new SpaceColumn("c", type), JsonDocument.Parse(value).RootElement, out var cell));
        Assert.Equal(typed, cell?.ToJsonString());
    }
}
