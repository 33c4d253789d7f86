using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Beltatra.Infrastructure.Spaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Beltatra.Tests.Runtime;

/// <summary>The runtime's routes through its real start, each test on its own copy of the example data folder.</summary>
public sealed class RuntimeRoutesTests(GitHubStandIn github) : IClassFixture<GitHubStandIn>, IDisposable
{
    /// <summary>
    /// Route prefix of the office space's requests list, to which Post appends the action.
    /// </summary>
    private const string Items = "/v1/spaces/office/items/requests";
    /// <summary>
    /// Factories started by this test instance, disposed in Dispose so their hosts stop.
    /// </summary>
    private readonly List<IDisposable> started = [];

    public void Dispose() => started.ForEach(one => one.Dispose());

    /// <summary>A runtime on a fresh copy of Beltatra.Runtime/data, its GitHub connection on the stand-in.</summary>
    private HttpClient Start(Action<JsonObject>? change = null, string? apiUrl = null, string agent = "ann")
    {
        // Each call gets its own temporary folder, so edits and acts in one test never reach
        // another.
        var data = Directory.CreateTempSubdirectory("beltatra-").FullName;
        var example = Path.Combine(GitHubStandIn.Root, "Beltatra.Runtime", "data");
        // Files are copied under the same relative paths, so the runtime finds the same layout as
        // in the example folder.
        foreach (var file in Directory.EnumerateFiles(example, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(data, Path.GetRelativePath(example, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // The change is applied to office.json after the copy, so each test can shape its own
        // variant of the space.
        if (change is not null)
        {
            var space = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "spaces", "office.json")))!.AsObject();
            change(space);
            File.WriteAllText(Path.Combine(data, "spaces", "office.json"), space.ToJsonString());
        }
        // These settings override the runtime's configuration; connection 0 is granted only to the
        // given agent, which is how the blocked test gets a coworker without it.
        var factory = new WebApplicationFactory<SpaceService>().WithWebHostBuilder(host => host
            .UseSetting("Beltatra:DataFolder", data)
            .UseSetting("Beltatra:Connections:0:Agents:0", agent)
            .UseSetting("Beltatra:Connections:0:Settings:api_url", apiUrl ?? github.Address)
            .UseSetting("Beltatra:Connections:0:Secrets:token", "test-token"));
        started.Add(factory);
        return factory.CreateClient();
    }

    /// <summary>
    /// The status is asserted first, so a wrong status fails with both codes instead of with a
    /// parse error.
    /// </summary>
    private static async Task<JsonObject> Json(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
    {
        Assert.Equal(status, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
    }

    private static async Task<JsonObject> Post(HttpClient client, string route, object body, HttpStatusCode status = HttpStatusCode.OK)
        => await Json(await client.PostAsJsonAsync(Items + route, body), status);

    /// <summary>
    /// The current digest of a pratica's act, which edits and clicks must send back.
    /// </summary>
    private static async Task<string> DigestOf(HttpClient client, string key)
        => (string)(await Post(client, "/detail", new { key }))["act"]!["digest"]!;

    /// <summary>The pratica's detail once its act no longer runs.</summary>
    private static async Task<JsonObject> Ended(HttpClient client, string key)
    {
        // Polls at most 101 times with 100 ms between tries, about ten seconds, then returns the
        // detail even if the act still runs, so the state assertion is what fails.
        for (var tries = 0; ; tries++)
        {
            var detail = await Post(client, "/detail", new { key });
            if (!(bool)detail["item"]!["actRunning"]! || tries == 100)
                return detail;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Queue_lists_the_open_items_counted_and_with_history_the_closed_ones()
    {
        var client = Start();

        var queue = await Json(await client.GetAsync(Items));
        // Only open items are listed by default; history adds the closed one, so three appear.
        Assert.Equal(["REQ-7", "REQ-8"], queue["items"]!.AsArray().Select(item => (string)item!["key"]!));
        // Counts are given per state: one each in review, ready and done.
        Assert.Equal((1, 1, 1), ((int)queue["counts"]!["review"]!, (int)queue["counts"]!["ready"]!, (int)queue["counts"]!["done"]!));
        Assert.Equal("2026-12-01T09:00:00.0000000+00:00", (string)queue["stamp"]!);
        Assert.Equal(3, (await Json(await client.GetAsync(Items + "?history=true")))["items"]!.AsArray().Count);
    }

    [Fact]
    public async Task Detail_opens_the_pratica_with_its_row_and_act_form()
    {
        var client = Start();

        var detail = await Post(client, "/detail", new { key = "REQ-7" });

        // Opening the detail records that the item was seen.
        Assert.NotNull(detail["item"]!["seen"]);
        Assert.Equal("""["F-12",120.5]""", detail["row"]!["cells"]!.ToJsonString());
        var act = detail["act"]!;
        // A high act is one that needs confirmation before it runs, as the click test shows.
        Assert.Equal(("github", "create_issue", "work-github", true, true), ((string)act["app"]!, (string)act["verb"]!, (string)act["connection"]!, (bool)act["final"]!, (bool)act["high"]!));
        var repo = act["fields"]!.AsArray().First(field => (string)field!["name"]! == "repo")!;
        // The destination field is fixed: the operator cannot edit it.
        Assert.Equal(("acme/shop", false, true), ((string)repo["value"]!, (bool)repo["editable"]!, (bool)repo["destination"]!));
        Assert.Null(act["blocked"]);
    }

    [Fact]
    public async Task State_moves_as_the_operator_and_refuses_the_rest()
    {
        var client = Start();

        Assert.Equal("taken", (string)(await Post(client, "/state", new { key = "REQ-8", state = "taken" }))["state"]!);
        Assert.Equal("InvalidRequest", (string)(await Post(client, "/state", new { key = "REQ-8", state = "lost" }, HttpStatusCode.BadRequest))["error"]!);
        // Moving an item to the state it is already in is refused as a transition.
        var refused = await Post(client, "/state", new { key = "REQ-7", state = "review" }, HttpStatusCode.Conflict);
        Assert.Equal(("SPACE_ITEM_TRANSITION", "A pratica to look at cannot become to look at."), ((string)refused["error"]!, (string)refused["message"]!));
    }

    [Fact]
    public async Task Source_reads_a_connection_an_attachment_or_says_why_not()
    {
        // Items are indexed REQ-7, REQ-8 and REQ-5 in that order; here REQ-5 gets an attachment
        // that is not in the data folder.
        var client = Start(space => space["items"]![2]!["source"] = new JsonObject { ["attachment"] = "gone.txt" });

        var read = await Post(client, "/source", new { key = "REQ-7" });
        // A connection source is read through the app and returned as monospaced text.
        Assert.Equal(("connection", true, true), ((string)read["kind"]!, (bool)read["exists"]!, (bool)read["mono"]!));
        Assert.Contains("Cart total ignores discounts", (string)read["text"]!);
        Assert.StartsWith("Refunds are paid back", (string)(await Post(client, "/source", new { key = "REQ-8" }))["text"]!);
        var missing = await Post(client, "/source", new { key = "REQ-5" });
        Assert.Equal(("missing", "The source is not there any more."), ((string)missing["code"]!, (string)missing["line"]!));
    }

    [Fact]
    public async Task Source_of_a_connection_needs_a_read_the_agent_may_make()
    {
        var client = Start(space =>
        {
            space["items"]![1]!["source"] = new JsonObject { ["connection"] = "work-github", ["operation"] = "github.create_issue" };
            space["items"]![2]!["source"] = new JsonObject { ["connection"] = "other", ["operation"] = "github.read" };
            space["items"]![0]!.AsObject().Remove("source");
        });

        // A source must name a read operation: a write such as create_issue gives not_a_read.
        Assert.Equal("not_a_read", (string)(await Post(client, "/source", new { key = "REQ-8" }))["code"]!);
        // A connection the runtime does not know gives no_connection, while an item with no source
        // at all is a 404.
        Assert.Equal("no_connection", (string)(await Post(client, "/source", new { key = "REQ-5" }))["code"]!);
        Assert.Equal("This pratica names no source.", (string)(await Post(client, "/source", new { key = "REQ-7" }, HttpStatusCode.NotFound))["message"]!);
    }

    [Fact]
    public async Task Edit_writes_a_new_revision_and_refuses_a_stale_or_invalid_one()
    {
        var client = Start();

        // Version and digest must match the current revision; the edit then writes version 2,
        // marked as written by the operator.
        var edited = await Post(client, "/act/edit", new { key = "REQ-7", version = 1, digest = "req7-v1", values = new { title = "Refund F-12" } });
        var act = edited["act"]!;
        Assert.Equal((2, "operator"), ((int)act["version"]!, (string)act["writtenBy"]!));
        var title = act["fields"]!.AsArray().First(field => (string)field!["name"]! == "title")!;
        Assert.Equal(("Refund F-12", "operator"), ((string)title["value"]!, (string)title["giver"]!));

        // Sending version 1 again after it was replaced is stale.
        Assert.Equal("SPACE_ITEM_ACT_STALE", (string)(await Post(client, "/act/edit", new { key = "REQ-7", version = 1, digest = "req7-v1", values = new { title = "x" } }, HttpStatusCode.Conflict))["error"]!);
        var digest = (string)act["digest"]!;
        // Changing the fixed repo, blanking the title and giving a non-number as number are each
        // refused as invalid.
        Assert.Equal("SPACE_ITEM_ACT_INVALID", (string)(await Post(client, "/act/edit", new { key = "REQ-7", version = 2, digest, values = new { repo = "acme/docs" } }, HttpStatusCode.BadRequest))["error"]!);
        Assert.Equal("SPACE_ITEM_ACT_INVALID", (string)(await Post(client, "/act/edit", new { key = "REQ-7", version = 2, digest, values = new { title = "" } }, HttpStatusCode.BadRequest))["error"]!);
        Assert.Equal("SPACE_ITEM_ACT_INVALID", (string)(await Post(client, "/act/edit", new { key = "REQ-8", version = 1, digest = "req8-v1", values = new { number = "two" } }, HttpStatusCode.BadRequest))["error"]!);
        // REQ-5 has no act to edit.
        Assert.Equal("SPACE_ITEM_NO_ACT", (string)(await Post(client, "/act/edit", new { key = "REQ-5", version = 1, digest = "x", values = new { } }, HttpStatusCode.Conflict))["error"]!);
        // A body without digest and values is malformed before any act check is made.
        Assert.Equal("InvalidRequest", (string)(await Post(client, "/act/edit", new { key = "REQ-7", version = 2 }, HttpStatusCode.BadRequest))["error"]!);
    }

    [Fact]
    public async Task Click_asks_for_a_high_act_then_runs_it_to_done_creating_the_issue()
    {
        var client = Start();
        var digest = await DigestOf(client, "REQ-7");

        // A high act without asked is not run; the caller must confirm first.
        Assert.Equal("SPACE_ITEM_ACT_CONFIRM", (string)(await Post(client, "/act", new { key = "REQ-7", version = 1, digest }, HttpStatusCode.Conflict))["error"]!);
        // The stale check still applies when asked is set.
        Assert.Equal("SPACE_ITEM_ACT_STALE", (string)(await Post(client, "/act", new { key = "REQ-7", version = 1, digest = "old", asked = true }, HttpStatusCode.Conflict))["error"]!);
        // The act is accepted as a job and runs in the background.
        var started = await Post(client, "/act", new { key = "REQ-7", version = 1, digest, asked = true }, HttpStatusCode.Accepted);
        Assert.NotNull(started["jobId"]);

        var detail = await Ended(client, "REQ-7");
        Assert.Equal("done", (string)detail["item"]!["state"]!);
        var issues = await GitHubStandIn.Connector().InvokeAsync("list", JsonDocument.Parse("""{"kind":"issues","repo":"acme/shop","query":"F-12"}""").RootElement,
            github.Access(), CancellationToken.None);
        Assert.Contains("\"title\":\"Refund the double charge of F-12\"", issues.Body);
    }

    [Fact]
    public async Task A_refused_act_ends_failed_with_the_app_s_words()
    {
        var client = Start();
        // Pointing REQ-8's act at issue 99, which the seed lacks, makes GitHub refuse it when it
        // runs.
        var edited = await Post(client, "/act/edit", new { key = "REQ-8", version = 1, digest = "req8-v1", values = new { number = 99 } });

        // The edit raised the version to 2, so the click must send 2 and the new digest.
        await Post(client, "/act", new { key = "REQ-8", version = 2, digest = (string)edited["act"]!["digest"]!, asked = true }, HttpStatusCode.Accepted);

        var detail = await Ended(client, "REQ-8");
        Assert.Equal("failed", (string)detail["item"]!["state"]!);
        Assert.Contains("does not exist", (string)detail["item"]!["reason"]!);
        // GitHub answered with a refusal, so the outcome is known, not unknown.
        Assert.False((bool)detail["act"]!["unknown"]!);
    }

    [Fact]
    public async Task Click_refuses_a_blocked_or_running_act()
    {
        // The connection is granted to one agent only, so for this coworker the act is blocked.
        var blocked = Start(agent: "bob");
        Assert.Equal("The app this act calls is not connected for this coworker.", (string)(await Post(blocked, "/detail", new { key = "REQ-8" }))["act"]!["blocked"]!);
        Assert.Equal("SPACE_ITEM_ACT_BLOCKED", (string)(await Post(blocked, "/act", new { key = "REQ-8", version = 1, digest = "req8-v1" }, HttpStatusCode.Conflict))["error"]!);

        // A preset actJob makes REQ-8 look as if its act is already running.
        var running = Start(space => space["items"]![1]!["actJob"] = "job-1");
        var refused = await Post(running, "/act", new { key = "REQ-8", version = 1, digest = "req8-v1" }, HttpStatusCode.Conflict);
        Assert.Equal(("SPACE_ITEM_ACT_RUNNING", "The act of this pratica is running: wait until it ends."), ((string)refused["error"]!, (string)refused["message"]!));
        var unmoved = await Post(running, "/state", new { key = "REQ-8", state = "done" }, HttpStatusCode.Conflict);
        Assert.Equal("SPACE_ITEM_ACT_RUNNING", (string)unmoved["error"]!);
        // The message is plain words, with no raw JSON in it.
        Assert.DoesNotContain("{", (string)unmoved["message"]!);
        // Stop only removes a queued act; one that is running cannot be stopped.
        Assert.Equal("SPACE_ITEM_ACT_NOT_QUEUED", (string)(await Post(running, "/act/stop", new { key = "REQ-8" }, HttpStatusCode.Conflict))["error"]!);
    }

    [Fact]
    public async Task Stop_takes_a_queued_act_out_before_it_runs()
    {
        // An address that takes the connection and never answers holds the agent's first job, so the next one waits.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var client = Start(apiUrl: $"https://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
        await Post(client, "/act", new { key = "REQ-7", version = 1, digest = "req7-v1", asked = true }, HttpStatusCode.Accepted);
        await Post(client, "/act", new { key = "REQ-8", version = 1, digest = "req8-v1", asked = true }, HttpStatusCode.Accepted);
        // The second act waits behind the first and is reported as queued.
        Assert.True((bool)(await Post(client, "/detail", new { key = "REQ-8" }))["act"]!["queued"]!);

        var stopped = await Post(client, "/act/stop", new { key = "REQ-8" });

        // After the stop the item is no longer running and its act is not queued.
        Assert.Equal((false, false), ((bool)stopped["item"]!["actRunning"]!, (bool)stopped["act"]!["queued"]!));
        // REQ-7 is the job held by the silent address, so it is running, not queued.
        Assert.Equal("SPACE_ITEM_ACT_NOT_QUEUED", (string)(await Post(client, "/act/stop", new { key = "REQ-7" }, HttpStatusCode.Conflict))["error"]!);
    }

    [Fact]
    public async Task How_shows_the_routines_last_and_next_run()
    {
        // The how route gives the space's description text and its routines with their last and
        // next runs.
        var how = await Json(await Start().GetAsync("/v1/spaces/office/how"));

        var routine = how["routines"]![0]!;
        Assert.StartsWith("The coworker reads the shop's inbox", (string)how["text"]!);
        Assert.Equal(("2026-12-01T09:00:00+00:00", "2026-12-01T10:00:00+00:00"), ((string)routine["lastRun"]!, (string)routine["nextRun"]!));
    }

    [Fact]
    public async Task Profile_lists_the_facts_of_this_customer_and_installation()
    {
        var profile = await Json(await Start().GetAsync("/v1/profile"));

        // Each fact is shown as id, topic and whether it was said.
        Assert.Equal(["f1:Work:true", "f2:Preferences:false"], profile["facts"]!.AsArray().Select(fact => $"{fact!["id"]}:{fact["topic"]}:{fact["said"]}"));
    }

    /// <summary>
    /// The encoded ../ in the space name is treated as an unknown space, not as a path.
    /// </summary>
    [Theory]
    [InlineData("/v1/spaces/nowhere/items/requests", "There is no such space.")]
    [InlineData("/v1/spaces/office/items/invoices", "This table of the space is not a list of pratiche.")]
    [InlineData("/v1/spaces/..%2Foffice/items/requests", "There is no such space.")]
    public async Task An_unknown_space_or_list_is_not_found(string route, string message)
    {
        var response = await Start().GetAsync(route);

        Assert.Equal(message, (string)(await Json(response, HttpStatusCode.NotFound))["message"]!);
    }

    /// <summary>
    /// An unknown key is a 404 with its own error code.
    /// </summary>
    [Fact]
    public async Task An_unknown_key_is_not_found()
        => Assert.Equal("SPACE_ITEM_NOT_FOUND", (string)(await Post(Start(), "/detail", new { key = "REQ-99" }, HttpStatusCode.NotFound))["error"]!);
}
