/*
 * Runs the GitHub connector against the stubbed GitHub API that the class fixture starts, so every
 * call makes real HTTPS requests to a seeded loopback server. Call parses the argument text,
 * passes it to InvokeAsync with the fixture's access unless another access is given, and parses
 * the reply body when there is one. The fixture is shared by every test in the class, so the
 * writing tests create their own issue and check only that issue's number. The assertions separate
 * three results: Failure for calls stopped before any request, Refusal for GitHub's own
 * rejections, and an unknown outcome for a write that gets no answer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Beltatra.Domain.Connections;

namespace Beltatra.Tests.GitHub;

public sealed class GitHubConnectorTests(GitHubStandIn github) : IClassFixture<GitHubStandIn>
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own connector built as
    /// a host registers it; access is passed on every call instead.
    /// </summary>
    private readonly IConnector connector = GitHubStandIn.Connector();

    private async Task<(ConnectionToolResult Result, JsonElement Body)> Call(string operation, string arguments, ConnectionAccess? access = null)
    {
        var result = await connector.InvokeAsync(operation, JsonDocument.Parse(arguments).RootElement, access ?? github.Access(), CancellationToken.None);
        // With no body the element is default, so reading a property of it throws; the refusal
        // tests therefore look only at the result.
        return (result, result.Body is null ? default : JsonDocument.Parse(result.Body).RootElement);
    }

    /// <summary>
    /// ToString gives the raw JSON text of each number, so issue 1 comes back as "1" and is
    /// compared as a string.
    /// </summary>
    private static string[] Numbers(JsonElement body) => body.GetProperty("results").EnumerateArray().Select(item => item.GetProperty("number").ToString()).ToArray();

    [Fact]
    public async Task Verify_names_the_token_s_user()
    {
        var verification = await connector.VerifyAsync(github.Access(), CancellationToken.None);

        Assert.Equal((ConnectionVerificationOutcome.Accepted, "Connected to GitHub as octo-ann."), (verification.Outcome, verification.Message));
    }

    [Fact]
    public async Task List_repos_pages_with_has_next()
    {
        // With per_page 1 and two seeded repositories, the first page holds one result and
        // has_next is true.
        var (result, body) = await Call("list", """{"kind":"repos","per_page":1}""");

        Assert.Equal(ConnectionToolOutcome.Success, result.Outcome);
        Assert.True(body.GetProperty("has_next").GetBoolean());
        Assert.Single(body.GetProperty("results").EnumerateArray());
        var (_, all) = await Call("list", """{"kind":"repos"}""");
        // Order() makes the check independent of the order GitHub returns.
        Assert.Equal(["acme/docs", "acme/shop"], all.GetProperty("results").EnumerateArray().Select(repo => repo.GetProperty("repo").GetString()).Order());
    }

    [Fact]
    public async Task List_issues_leaves_out_pulls_and_filters()
    {
        // Only open issues are listed by default, and number 4 is left out because it is a pull
        // request, as the next test shows.
        Assert.Equal(["1", "2"], Numbers((await Call("list", """{"kind":"issues","repo":"acme/shop"}""")).Body));
        Assert.Equal(["1"], Numbers((await Call("list", """{"kind":"issues","repo":"acme/shop","assignee":"octo-ann"}""")).Body));
        // The closed filter returns the closed issues 3 and 5 in place of the open ones.
        Assert.Equal(["3", "5"], Numbers((await Call("list", """{"kind":"issues","repo":"acme/shop","state":"closed"}""")).Body));
    }

    [Fact]
    public async Task List_pulls_and_labels()
    {
        Assert.Equal(["4"], Numbers((await Call("list", """{"kind":"pulls","repo":"acme/shop"}""")).Body));
        var (_, labels) = await Call("list", """{"kind":"labels","repo":"acme/shop"}""");
        Assert.Equal(["bug", "docs", "help wanted"], labels.GetProperty("results").EnumerateArray().Select(label => label.GetProperty("name").GetString()).Order());
    }

    [Fact]
    public async Task List_with_a_query_or_filtered_pulls_searches()
    {
        // A query switches the listing to a search; state all lets it match the open #1 and the
        // closed #3.
        var (result, body) = await Call("list", """{"kind":"issues","repo":"acme/shop","query":"coupon","state":"all"}""");
        Assert.Equal(["1", "3"], Numbers(body).Order());
        // The message reports how many the search found in total, not only how many are on the
        // page.
        Assert.Contains("of 2 found", result.Message);

        (result, body) = await Call("list", """{"kind":"pulls","repo":"acme/shop","labels":"bug"}""");
        // A labels filter on pulls also goes through search, whose reply carries a total field.
        Assert.Equal(["4"], Numbers(body));
        Assert.Equal(1, body.GetProperty("total").GetInt32());
        Assert.Contains("of 1 found", result.Message);
    }

    [Fact]
    public async Task Read_an_issue_with_a_page_of_comments()
    {
        // comments_page 1 asks for the first page of comments; all five fit on it, so
        // comments_next is false.
        var (result, body) = await Call("read", """{"repo":"acme/shop","number":1,"comments_page":1}""");

        Assert.Equal(ConnectionToolOutcome.Success, result.Outcome);
        Assert.False(body.GetProperty("pull_request").GetBoolean());
        Assert.Equal((5, 1, false), (body.GetProperty("comments_total").GetInt32(), body.GetProperty("comments_page").GetInt32(), body.GetProperty("comments_next").GetBoolean()));
        Assert.Equal(["I can reproduce it.", "Also with free shipping."], body.GetProperty("comments").EnumerateArray().Take(2).Select(comment => comment.GetProperty("body").GetString()));
        Assert.Equal(5, body.GetProperty("comments").GetArrayLength());
        Assert.Equal(["bug"], body.GetProperty("labels").EnumerateArray().Select(label => label.GetString()));
    }

    [Fact]
    public async Task Read_a_pull_with_its_diff()
    {
        // diff true adds a patch to each changed file, and each patch begins with a hunk header.
        var (_, body) = await Call("read", """{"repo":"acme/shop","number":4,"diff":true}""");
        var pull = body.GetProperty("pull");

        Assert.Equal(("fix-discounts", "main"), (pull.GetProperty("head").GetString(), pull.GetProperty("base").GetString()));
        Assert.All(pull.GetProperty("files").EnumerateArray(), file => Assert.StartsWith("@@", file.GetProperty("patch").GetString()));
        var (_, plain) = await Call("read", """{"repo":"acme/shop","number":4}""");
        // Without diff the files are listed with no patch key at all.
        Assert.False(plain.GetProperty("pull").GetProperty("files")[0].TryGetProperty("patch", out _));
    }

    [Fact]
    public async Task File_reads_text_from_an_offset_a_folder_and_a_binary()
    {
        // The path contains a space, so the connector has to encode it when it builds the request.
        var (_, whole) = await Call("file", """{"repo":"acme/docs","path":"guide/getting started.md"}""");
        var text = whole.GetProperty("text").GetString()!;
        // offset counts characters into the text: offset 5 returns text[5..].
        var (_, tail) = await Call("file", """{"repo":"acme/docs","path":"guide/getting started.md","offset":5}""");
        Assert.Equal(text[5..], tail.GetProperty("text").GetString());

        // The leading and trailing slashes are trimmed, and a folder path yields its entries, not
        // text.
        var (_, folder) = await Call("file", """{"repo":"acme/shop","path":"/src/"}""");
        Assert.Equal(["src/cart.cs", "src/coupon.cs"], folder.GetProperty("entries").EnumerateArray().Select(entry => entry.GetProperty("path").GetString()).Order());

        // A binary file is marked binary, and the message says so instead of returning its
        // content.
        var (binary, logo) = await Call("file", """{"repo":"acme/shop","path":"assets/logo.png"}""");
        Assert.True(logo.GetProperty("binary").GetBoolean());
        Assert.Contains("binary file", binary.Message);

        // In a $$ raw string single braces stay JSON and double braces interpolate; for a
        // 40-character file the offset sent is 41.
        var (past, _) = await Call("file", $$"""{"repo":"acme/docs","path":"guide/getting started.md","offset":{{text.Length + 1}}}""");
        Assert.Contains("offset is past the end", past.Message);
    }

    [Fact]
    public async Task Create_issue_comment_and_update_issue_write_to_GitHub()
    {
        // Labels are given as one comma-separated string.
        var (created, issue) = await Call("create_issue", """{"repo":"acme/docs","title":"Typo in the guide","body":"Line 2.","labels":"docs"}""");
        Assert.Equal(ConnectionToolOutcome.Success, created.Outcome);
        var number = issue.GetProperty("number").GetInt32();

        var (_, comment) = await Call("comment", $$"""{"repo":"acme/docs","number":{{number}},"body":"On it."}""");
        Assert.True(comment.GetProperty("comment_id").GetInt64() > 0);

        // remove_labels names one label on the issue and one that is not, and the message counts
        // them separately: 1 removed, 1 not on it.
        var (updated, state) = await Call("update_issue", $$"""{"repo":"acme/docs","number":{{number}},"state":"closed","reason":"not_planned","add_labels":"wontfix","remove_labels":"docs,absent"}""");
        Assert.Equal($"Issue #{number} of acme/docs: closed it (not_planned), added 1 label(s), removed 1 label(s) (1 not on it).", updated.Message);
        Assert.Equal(["wontfix"], state.GetProperty("labels").EnumerateArray().Select(label => label.GetString()));

        var (_, read) = await Call("read", $$"""{"repo":"acme/docs","number":{{number}}}""");
        // comments_total is 1 because of the single comment this test added.
        Assert.Equal(("closed", "not_planned", 1), (read.GetProperty("state").GetString(), read.GetProperty("state_reason").GetString(), read.GetProperty("comments_total").GetInt32()));
    }

    [Fact]
    public async Task Update_issue_that_fails_halfway_says_what_it_did()
    {
        var number = (await Call("create_issue", """{"repo":"acme/docs","title":"Half"}""")).Body.GetProperty("number").GetInt32();
        // The 60-character label is too long, so the close runs and then adding the label is
        // refused.
        var (result, _) = await Call("update_issue", $$"""{"repo":"acme/docs","number":{{number}},"state":"closed","add_labels":"{{new string('x', 60)}}"}""");

        Assert.Equal(ConnectionToolOutcome.Refusal, result.Outcome);
        // The message starts with the step that already took effect, so the caller knows the issue
        // is closed even though the call as a whole was refused.
        Assert.StartsWith($"github.update_issue did part of it: it already closed it (completed) on issue #{number} of acme/docs. Then:", result.Message);
        // Said holds GitHub's own words about the failing step.
        Assert.Contains("too long", result.Said);
    }

    [Fact]
    public async Task A_refused_token_or_a_missing_issue_is_GitHub_s_refusal()
    {
        // A wrong token makes verification Rejected, not a failure of the connector.
        var verification = await connector.VerifyAsync(github.Access("wrong"), CancellationToken.None);
        Assert.Equal(ConnectionVerificationOutcome.Rejected, verification.Outcome);

        var (refused, _) = await Call("list", """{"kind":"repos"}""", github.Access("wrong"));
        // Said carries GitHub's error text word for word, and the message tells the operator to
        // check the token.
        Assert.Equal((ConnectionToolOutcome.Refusal, "Bad credentials"), (refused.Outcome, refused.Said));
        Assert.Contains("the operator checks the connection's token", refused.Message);

        // Issue 99 is not in the seed, so GitHub refuses the read.
        var (missing, _) = await Call("read", """{"repo":"acme/shop","number":99}""");
        Assert.Equal(ConnectionToolOutcome.Refusal, missing.Outcome);
        Assert.Contains("does not exist, or this token cannot see it", missing.Message);
    }

    [Fact]
    public async Task A_write_GitHub_does_not_answer_has_an_unknown_outcome()
    {
        // Binding to port 0 gets a free port from the system; stopping the listener right away
        // leaves nothing listening there, so connections to it are refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // The write never reaches GitHub, yet the connector cannot prove that, so the outcome is
        // reported as unknown.
        var (result, _) = await Call("create_issue", """{"repo":"acme/shop","title":"Lost"}""", github.Access(address: $"https://127.0.0.1:{port}/"));

        Assert.Contains("Whether GitHub applied it is unknown", result.Message);
    }

    [Theory]
    [InlineData("list", """{"kind":"repos"}""", "http://127.0.0.1:1/", "the connection's API address is not https")]
    [InlineData("list", """{"kind":"issues","repo":"shop"}""", null, "github.list was not run: repo is owner/name")]
    [InlineData("create_issue", """{"repo":"acme/shop","title":"x","assignees":"not a login"}""", null, "is not a GitHub login")]
    [InlineData("update_issue", """{"repo":"acme/shop","number":1,"reason":"completed","add_labels":"bug"}""", null, "reason goes with state closed")]
    [InlineData("merge", "{}", null, "GitHub has no operation merge")]
    public async Task A_call_refused_before_GitHub_is_a_failure(string operation, string arguments, string? address, string says)
    {
        var (result, _) = await Call(operation, arguments, github.Access(address: address));

        Assert.Equal(ConnectionToolOutcome.Failure, result.Outcome);
        Assert.Contains(says, result.Message);
    }

    [Fact]
    public async Task Verify_refuses_an_address_that_is_not_https()
    {
        // The scheme is checked before any request, so the port in this address is never
        // contacted.
        var verification = await connector.VerifyAsync(github.Access(address: "http://127.0.0.1:1/"), CancellationToken.None);

        Assert.Equal((ConnectionVerificationOutcome.Rejected, "The API address must be an https address."), (verification.Outcome, verification.Message));
    }
}
