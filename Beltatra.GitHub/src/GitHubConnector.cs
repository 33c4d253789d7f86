/*
 * Exposes GitHub as six tools for a connector host: InvokeAsync checks the API address, wraps the
 * arguments in a Call, bounds the work to CallBound and dispatches by operation name to one method
 * per tool. Each tool method checks its arguments through Call, which throws Refused before any
 * request goes out, then calls GitHubClient and turns the JSON answer into a compact JSON result
 * built by Json and the Write helpers. Reads clip long texts, patches and files to the limits
 * declared here, and writes answer through Written. Refused, PartlyDone, GitHubException and the
 * call's own timeout become tool results in InvokeAsync, with Failure adding what the model can do
 * next. VerifyAsync separately checks a connection by asking GitHub for the token's user.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Beltatra.Domain;
using Beltatra.Domain.Connections;
using Beltatra.Domain.Localization;

namespace Beltatra.GitHub;

/// <summary>
/// Reads and edits GitHub repositories over its REST API, as far as the connection's token
/// permits: list the repositories, a repository's issues, pull requests or labels and search them; read an
/// issue or a pull request with its comments and changes; read a repository's files; open, comment and
/// update issues. Every operation is its own tool, so the operator sees and decides each one (a call that
/// writes names what it writes). https only.
/// </summary>
public sealed partial class GitHubConnector(GitHubClient client) : IConnector
{
    /// <summary>Ceiling on one call, whatever the HTTP had chosen - otherwise a tool call has no bound.</summary>
    public static readonly TimeSpan CallBound = TimeSpan.FromSeconds(45);

    private static readonly JsonWriterOptions Writer = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// A call that did part of it and then failed.
    /// </summary>
    private sealed class PartlyDone(string done, GitHubException failed) : Exception(failed.Message)
    {
        /// <summary>What the call made, already.</summary>
        public string Done { get; } = done;

        /// <summary>The failure after it.</summary>
        public GitHubException Failed { get; } = failed;
    }

    /// <summary>A call refused before it reached GitHub: its arguments do not hold.</summary>
    private sealed class Refused(string message) : Exception(message);

    /// <summary>
    /// Keys under which the connection stores its API address and its token. VerifyAsync and
    /// InvokeAsync both read them through ConnectionAccess.
    /// </summary>
    public const string ApiUrlSetting = "api_url";
    public const string TokenSecret = "token";

    /// <summary>
    /// Operation names. Each one must appear both in Operations and in the switch in InvokeAsync,
    /// or the tool is offered but answered with "GitHub has no operation".
    /// </summary>
    public const string List = "list";
    public const string Read = "read";
    public const string File = "file";
    public const string CreateIssue = "create_issue";
    public const string Comment = "comment";
    public const string UpdateIssue = "update_issue";

    /// <summary>Defaults and ceilings on what one call carries.</summary>
    public const int DefaultPerPage = 20;
    /// <summary>
    /// MaxPerPage also caps the length of each comma-separated name in Call.Names, and sets the
    /// page size of the changed-files request in ReadAsync.
    /// </summary>
    public const int MaxPerPage = 100;
    public const int MaxBodyChars = 65_000;
    public const int MaxTitleChars = 256;
    /// <summary>At most this many labels are asked for at once.</summary>
    public const int MaxLabels = 20;
    /// <summary>At most this many characters of an issue's text come back per read.</summary>
    public const int ReadBodyChars = 20_000;
    /// <summary>At most this many characters of one comment come back.</summary>
    public const int CommentChars = 4_000;
    /// <summary>
    /// Comments come back a page of 30 at a time, and comments_page picks the page.
    /// </summary>
    public const int CommentsPerPage = 30;
    /// <summary>At most this many characters of a changed file's patch come back.</summary>
    public const int PatchChars = 4_000;
    /// <summary>At most this many characters of all patches of one read.</summary>
    public const int DiffChars = 30_000;
    /// <summary>At most this many characters of a file come back per read; further offsets go on.</summary>
    public const int FileChars = 30_000;

    /// <summary>
    /// Schema fragments spliced into the input schemas below. The $$$ raw strings read {{{…}}} as
    /// interpolation, so the JSON's own braces stay literal.
    /// </summary>
    private const string RepoSchema = """{"type":"string","description":"owner/name"}""";
    private const string NumberSchema = """{"type":"integer","minimum":1}""";
    private const string NamesSchema = """{"type":"string","description":"Comma-separated."}""";

    /// <summary>
    /// A new descriptor is built on each read. It asks for the API address as a plain URL setting
    /// and the token as a secret, and lists Operations as the tools.
    /// </summary>
    public ConnectorDescriptor Descriptor => new(
        GitHubPackage.AppId,
        [
            new ConnectionSettingField(ApiUrlSetting, UiText.Get("github.setting.api_url"),
                Secret: false, Type: ConnectionSettingType.Url),
        ],
        [
            new ConnectionSecretField(TokenSecret, UiText.Get("github.secret.token"), true)
        ],
        Operations
    );

    /// <summary>
    /// Input schema and output schema for each tool. The three operations that change GitHub are
    /// marked IrreversibleSend and High risk, and each has a Summary that names the arguments it
    /// writes.
    /// </summary>
    private static readonly ConnectorOperation[] Operations =
    [
        new(List,
            "List the repositories the token sees, or a repository's issues, pull requests (query: GitHub " +
            "search words) or labels. A page at a time.",
            $$$"""{"type":"object","required":["kind"],"properties":{"kind":{"type":"string","enum":["repos","issues","pulls","labels"]},"repo":{{{RepoSchema}}},"state":{"type":"string","enum":["open","closed","all"],"description":"Default open."},"labels":{{{NamesSchema}}},"assignee":{"type":"string"},"query":{"type":"string","maxLength":200},"page":{"type":"integer","minimum":1},"per_page":{"type":"integer","minimum":1,"maximum":{{{MaxPerPage}}}}},"additionalProperties":false}""",
            OutputSchema: ListOutput),
        new(Read,
            "Read an issue or a pull request with a page of its comments; a pull request also with its " +
            "branches and changed files (diff: their patches).",
            $$$"""{"type":"object","required":["repo","number"],"properties":{"repo":{{{RepoSchema}}},"number":{{{NumberSchema}}},"comments_page":{"type":"integer","minimum":1},"diff":{"type":"boolean"}},"additionalProperties":false}""",
            OutputSchema: ReadOutput),
        new(File,
            "Read a file of a repository at a branch, tag or commit (default branch when none), or list a folder.",
            $$$"""{"type":"object","required":["repo","path"],"properties":{"repo":{{{RepoSchema}}},"path":{"type":"string"},"ref":{"type":"string"},"offset":{"type":"integer","minimum":0}},"additionalProperties":false}""",
            OutputSchema: FileOutput),
        new(CreateIssue,
            "Open an issue; its watchers are notified.",
            $$$"""{"type":"object","required":["repo","title"],"properties":{"repo":{{{RepoSchema}}},"title":{"type":"string","maxLength":{{{MaxTitleChars}}}},"body":{"type":"string"},"labels":{{{NamesSchema}}},"assignees":{{{NamesSchema}}}},"additionalProperties":false}""",
            Effect: ToolEffect.IrreversibleSend,
            Risk: RiskLevel.High,
            OutputSchema: WriteOutput)
        {
            Creates = true,
            Destinations = ["repo"],
            Summary = ["title", "body", "labels", "assignees"],
            FinalAct = true
        },
        new(Comment,
            "Comment on an issue or a pull request; its participants are notified.",
            $$$"""{"type":"object","required":["repo","number","body"],"properties":{"repo":{{{RepoSchema}}},"number":{{{NumberSchema}}},"body":{"type":"string"}},"additionalProperties":false}""",
            Effect: ToolEffect.IrreversibleSend,
            Risk: RiskLevel.High,
            OutputSchema: WriteOutput)
        {
            Creates = true,
            Destinations = ["repo"],
            Summary = ["number", "body"],
            FinalAct = true
        },
        new(UpdateIssue,
            "Close or reopen an issue, or add or remove its labels.",
            $$"""{"type":"object","required":["repo","number"],"properties":{"repo":{{RepoSchema}},"number":{{NumberSchema}},"state":{"type":"string","enum":["open","closed"]},"reason":{"type":"string","enum":["completed","not_planned","duplicate"],"description":"Of a close."},"add_labels":{{NamesSchema}},"remove_labels":{{NamesSchema}}},"additionalProperties":false}""",
            Effect: ToolEffect.IrreversibleSend,
            Risk: RiskLevel.High,
            OutputSchema: WriteOutput)
        {
            Destinations = ["repo"],
            Summary = ["number", "state", "reason", "add_labels", "remove_labels"],
            FinalAct = true
        },
    ];

    /// <summary>
    /// Shape that ListAsync writes through WriteListHead. total appears only when a search produced
    /// the page.
    /// </summary>
    public const string ListOutput = """{"type":"object","required":["kind","page","has_next","results"],"properties":{"kind":{"type":"string","enum":["repos","issues","pulls","labels"]},"repo":{"type":"string"},"page":{"type":"integer","minimum":1},"has_next":{"type":"boolean"},"total":{"type":"integer","minimum":0},"results":{"type":"array","items":{"type":"object"}}},"additionalProperties":false}""";

    // `{"repo":"owner/name","number":42,"title":"…","state":"open","state_reason":null,"author":"…","labels":["…"],"assignees":["…"],"milestone":null,"body":"…","created_at":"…","updated_at":"…","closed_at":null,"url":"…","pull_request":false,"pull":{"head":"…","base":"…","draft":false,"merged":false,"mergeable_state":"clean","additions":2,"deletions":1,"changed_files":1,"review_comments":0,"files":[{"name":"src/app.cs","status":"modified","additions":2,"deletions":1,"patch":"…"}]},"comments_total":7,"comments_page":1,"comments_next":false,"comments":[{"id":101,"author":"…","created_at":"…","body":"…"}]}`
    public const string ReadOutput = """{"type":"object","required":["repo","number","title","state","pull_request","comments"],"properties":{"repo":{"type":"string"},"number":{"type":"integer","minimum":1},"title":{"type":"string"},"state":{"type":"string"},"state_reason":{"type":["string","null"]},"author":{"type":["string","null"]},"labels":{"type":"array","items":{"type":"string"}},"assignees":{"type":"array","items":{"type":"string"}},"milestone":{"type":["string","null"]},"body":{"type":["string","null"]},"created_at":{"type":"string"},"updated_at":{"type":"string"},"closed_at":{"type":["string","null"]},"url":{"type":"string"},"pull_request":{"type":"boolean"},"pull":{"type":"object"},"comments_total":{"type":"integer","minimum":0},"comments_page":{"type":"integer","minimum":1},"comments_next":{"type":"boolean"},"comments":{"type":"array","items":{"type":"object","properties":{"id":{"type":"integer"},"author":{"type":["string","null"]},"created_at":{"type":"string"},"body":{"type":["string","null"]}},"additionalProperties":false}}},"additionalProperties":false}""";

    // `{"repo":"owner/name","path":"src","ref":null,"type":"file","sha":"…","size":1200,"text":"…","next_offset":30000}` and `{…,"type":"dir","entries":[{"name":"app.cs","path":"src/app.cs","type":"file","size":1200}]}`
    public const string FileOutput = """{"type":"object","required":["repo","path"],"properties":{"repo":{"type":"string"},"path":{"type":"string"},"ref":{"type":["string","null"]},"type":{"type":"string","enum":["file","dir"]},"sha":{"type":"string"},"size":{"type":"integer","minimum":0},"text":{"type":"string"},"next_offset":{"type":"integer","minimum":0},"binary":{"type":"boolean"},"entries":{"type":"array","items":{"type":"object","properties":{"name":{"type":"string"},"path":{"type":"string"},"type":{"type":"string"},"size":{"type":"integer"}},"additionalProperties":false}}},"additionalProperties":false}""";

    // `{"repo":"owner/name","number":42,"comment_id":101,"state":"open","labels":["…"],"url":"…"}`
    public const string WriteOutput = """{"type":"object","required":["repo","number"],"properties":{"repo":{"type":"string"},"number":{"type":"integer","minimum":1},"comment_id":{"type":"integer"},"state":{"type":"string"},"labels":{"type":"array","items":{"type":"string"}},"url":{"type":"string"}},"additionalProperties":false}""";

    /// <summary>
    /// Checks a connection by fetching the token's own user. A login in the answer means Accepted;
    /// a refused or forbidden token means Rejected; anything else means Unreachable.
    /// </summary>
    public async Task<ConnectionVerification> VerifyAsync(ConnectionAccess access, CancellationToken ct)
    {
        // AddressOf yields null for a setting it does not take. The localized text and
        // InvokeAsync's message say the reason is that the address is not https.
        var api = GitHubClient.AddressOf(access.Setting(ApiUrlSetting));
        if (api is null)
            return ConnectionVerification.Rejected(UiText.Get("github.verify.https"));

        try
        {
            // A missing token is sent as an empty string, so GitHub's own refusal decides what
            // happens to it.
            var answer = await client.GetAsync(api, access.Secret(TokenSecret) ?? "", "/user", [], ct);
            using var document = answer.Json();
            var login = Text(document.RootElement, "login");
            // An answer without a login string is treated like no answer at all: Unreachable, not
            // Rejected.
            return !string.IsNullOrEmpty(login)
                ? ConnectionVerification.Accepted(UiText.Get("github.verify.accepted", ("login", login)))
                : ConnectionVerification.Unreachable(UiText.Get("github.verify.unreachable"));
        }
        catch (GitHubException failure)
        {
            // Only a refused token and a forbidden token count as the connection being wrong.
            // Timeouts, server errors and every other kind come back as Unreachable.
            return failure.Kind switch {
                GitHubErrorKind.TokenRefused => ConnectionVerification.Rejected(UiText.Get("github.verify.refused")),
                GitHubErrorKind.Forbidden => ConnectionVerification.Rejected(UiText.Get("github.verify.forbidden")),
                _ => ConnectionVerification.Unreachable(UiText.Get("github.verify.unreachable"))
            };
        }
    }

    /// <summary>
    /// Entry point for every tool call. It never throws for a refused argument, a GitHub error or
    /// its own timeout; each of those becomes a ConnectionToolResult. A cancellation that the
    /// caller asked for still propagates.
    /// </summary>
    public async Task<ConnectionToolResult> InvokeAsync(string operation, JsonElement arguments, ConnectionAccess access,
        CancellationToken ct)
    {
        // The address is checked again on every call. Settings can change after verification, and
        // no request is sent to an address that AddressOf rejects.
        var api = GitHubClient.AddressOf(access.Setting(ApiUrlSetting));
        if (api is null)
            return ConnectionToolResult.Failure(
                $"github.{operation} was not run: the connection's API address is not https; the operator fixes it in its settings.");

        // Call holds the arguments, the address and the token. The tool methods read all three
        // through it.
        var call = new Call(arguments, api, access.Secret(TokenSecret) ?? "");
        // The linked source is cancelled either by the caller's token or, after CallBound (45 s),
        // by its own timer. Every request below gets bound.Token.
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bound.CancelAfter(CallBound);

        try
        {
            // An unknown operation name is answered as a failure, not an exception.
            return operation switch {
                List => await ListAsync(call, bound.Token),
                Read => await ReadAsync(call, bound.Token),
                File => await FileAsync(call, bound.Token),
                CreateIssue => await CreateIssueAsync(call, bound.Token),
                Comment => await CommentAsync(call, bound.Token),
                UpdateIssue => await UpdateIssueAsync(call, bound.Token),
                _ => ConnectionToolResult.Failure($"GitHub has no operation {operation}.")
            };
        }
        catch (Refused refusal)
        {
            // Refused is thrown only by argument checks that run before a request, so "was not
            // run" holds whenever this branch is reached.
            return ConnectionToolResult.Failure($"github.{operation} was not run: {refusal.Message}");
        }
        catch (PartlyDone partial)
        {
            // Only UpdateIssueAsync throws PartlyDone. The result reports what already happened on
            // the issue before the failing step, so the model does not repeat it.
            return ConnectionToolResult.Refusal(
                $"github.{operation} did part of it: {partial.Done}. Then: {Failure(operation, partial.Failed)}",
                partial.Failed.Said);
        }
        catch (GitHubException failure)
        {
            // Said is passed on next to the explained message. The removal loop in
            // UpdateIssueAsync compares it with GitHub's text "Label does not exist", so it
            // carries what GitHub said.
            return ConnectionToolResult.Refusal(Failure(operation, failure), failure.Said);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter tells the two cancellations apart: when the caller's ct is not cancelled,
            // only the 45-second bound can have fired, and that case is reported as a Timeout
            // GitHubException through Failure.
            return ConnectionToolResult.Failure(Failure(operation,
                new GitHubException(GitHubErrorKind.Timeout,
                    $"GitHub did not answer within {CallBound.TotalSeconds:0} seconds.", null)));
        }
    }

    /// <summary>A failure, and what the model may do about it - with or without going back to the operator.</summary>
    private static string Failure(string operation, GitHubException ex)
    {
        // Only the three writing operations get the "read before acting again" advice.
        var write = operation == CreateIssue || operation == Comment || operation == UpdateIssue;
        // For these kinds GitHub's answer never arrived or was a server error, so a write may or
        // may not have been applied.
        var unknown = ex.Kind is GitHubErrorKind.Timeout or GitHubErrorKind.Unreachable or GitHubErrorKind.ServerError;

        // Example: a comment whose request times out falls through to the write-and-unknown arm
        // and tells the model to read the issue first. Posting again blindly could leave the
        // comment twice. The same timeout on list just returns the message.
        return ex.Kind switch
        {
            GitHubErrorKind.TokenRefused =>
                $"{ex.Message} Retrying does not help: the operator checks the connection's token in its settings, or makes a new one in GitHub.",
            GitHubErrorKind.Forbidden =>
                $"{ex.Message} The token lacks a permission for this (Issues, Pull requests or Contents, read or write) or the repository is not among those it sees: only the operator can change it, in GitHub's settings of the token.",
            GitHubErrorKind.NotFound =>
                $"{ex.Message} The repository, issue, branch or file does not exist, or this token cannot see it (GitHub answers the same for both).",
            GitHubErrorKind.Gone => $"{ex.Message} Issues are switched off in this repository.",
            GitHubErrorKind.LimitSpent =>
                $"{ex.Message} No wait within this call helps: do the rest of the goal that needs no GitHub call, or tell the operator.",

            _ when write && unknown =>
                $"{ex.Message} Whether GitHub applied it is unknown: read the issue first (github.read, or github.list) and act again only if it was not.",
            _ => ex.Message
        };
    }

    /// <summary>The repositories the token sees, or a repository's issues, pull requests or labels.</summary>
    private async Task<ConnectionToolResult> ListAsync(Call call, CancellationToken ct)
    {
        // kind is the only argument every listing needs. Each other argument has a default.
        var kind = call.Choice("kind", ["repos", "issues", "pulls", "labels"])
                   ?? throw new Refused("kind is repos, issues, pulls or labels.");
        // page is capped at 1,000 and per_page at MaxPerPage; when absent they fall back to 1 and
        // DefaultPerPage (20).
        var page = call.Integer("page", 1, 1_000) ?? 1;
        var perPage = call.Integer("per_page", 1, MaxPerPage) ?? DefaultPerPage;
        // Paging parameters shared by every branch below. Each branch appends them to its own
        // parameters.
        List<KeyValuePair<string, string>> query = [
            new("per_page", perPage.ToString(CultureInfo.InvariantCulture)),
            new("page", page.ToString(CultureInfo.InvariantCulture))
        ];

        if (kind == "repos")
        {
            // Repositories are listed most recently pushed first. kind repos needs no repo
            // argument, so this branch returns before Repo() is checked.
            var answer = await client.GetAsync(call.Api, call.Token, "/user/repos", [..query, new("sort", "pushed")], ct);
            using var document = answer.Json();
            var items = Items(document.RootElement);
            // WriteListHead leaves the object and the results array open, and the lambda closes
            // both after its rows.
            var body = Json(w =>
            {
                WriteListHead(w, kind, null, page, answer.HasNext, null);
                foreach (var item in items)
                {
                    w.WriteStartObject();
                    w.WriteString("repo", Text(item, "full_name"));
                    w.WriteBoolean("private", Flag(item, "private"));
                    // archived is written only when true, so most rows leave it out.
                    if (Flag(item, "archived")) w.WriteBoolean("archived", true);
                    // Descriptions longer than 300 characters are cut, with a note of how many
                    // characters were left out.
                    WriteText(w, "description", Text(item, "description"), 300);
                    w.WriteString("default_branch", Text(item, "default_branch"));
                    w.WriteNumber("open_issues", Number(item, "open_issues_count"));
                    w.WriteString("pushed_at", Text(item, "pushed_at"));
                    w.WriteEndObject();
                }

                w.WriteEndArray();
                w.WriteEndObject();
            });
            // Example: two repositories on page 1 with HasNext true give "The token sees 2
            // repositories on page 1, more pages follow."
            return ConnectionToolResult.Success(
                $"The token sees {items.Count} repositor{(items.Count == 1 ? "y" : "ies")} on page {page}{(answer.HasNext ? ", more pages follow" : "")}.",
                body);
        }

        // Every kind except repos needs an owner/name repository, and a bad one is refused before
        // any request.
        var repo = call.Repo();
        if (kind == "labels")
        {
            var answer = await client.GetAsync(call.Api, call.Token, $"/repos/{repo}/labels", [..query], ct);
            using var document = answer.Json();
            var items = Items(document.RootElement);
            var body = Json(w =>
            {
                WriteListHead(w, kind, repo, page, answer.HasNext, null);
                foreach (var item in items)
                {
                    w.WriteStartObject();
                    w.WriteString("name", Text(item, "name"));
                    WriteText(w, "description", Text(item, "description"), 200);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
                w.WriteEndObject();
            });
            return ConnectionToolResult.Success(
                $"{repo} has {items.Count} label(s) on page {page}{(answer.HasNext ? ", more pages follow" : "")}.",
                body);
        }

        // The state filter defaults to open. "all" adds no state: word to a search.
        var state = call.Choice("state", ["open", "closed", "all"]) ?? "open";
        var labels = call.Names("labels");
        var assignee = call.Text("assignee")?.Trim();
        // The assignee becomes part of the search words or a query parameter, so it must match
        // LoginPattern. A value with spaces cannot add search terms this way.
        var login = string.IsNullOrEmpty(assignee) ? null : call.Login(assignee, "assignee");
        var phrase = call.Text("query")?.Trim();
        var text = string.IsNullOrEmpty(phrase) ? null : phrase;
        // Same limit as the schema's maxLength: one line of at most 200 characters.
        if (text?.Length > 200 || text?.Contains('\n') == true)
            throw new Refused("query is one line of at most 200 characters.");

        int? total = null;
        GitHubAnswer found;
        // Search is used when there is free text, and for pull requests filtered by labels or
        // assignee, because the direct pulls listing below is sent neither filter. Issues filtered
        // only by labels or assignee use the issues listing's own parameters.
        if (text is not null || kind == "pulls" && (labels.Count > 0 || login is not null))
        {
            // Example: kind pulls, repo o/n, state open, labels bug and a login dev1 build the
            // words repo:o/n is:pr state:open label:"bug" assignee:dev1. Each label is quoted so a
            // label with spaces stays one term.
            var words = new StringBuilder("repo:" + repo + " is:" + (kind == "pulls" ? "pr" : "issue"));
            if (state != "all") words.Append($" state:{state}");
            foreach (var label in labels) words.Append($" label:\"{label}\"");
            if (login is not null) words.Append($" assignee:{login}");
            if (text is not null) words.Append(' ').Append(text);

            found = await client.GetAsync(call.Api, call.Token, "/search/issues",
                [new("q", words.ToString()), new("sort", "updated"), ..query], ct);
            using var result = found.Json();
            // total_count is read only from a search answer. It is left null when missing or not a
            // 32-bit integer, and then the result has no total.
            total = result.RootElement.TryGetProperty("total_count", out var count) && count.TryGetInt32(out var number)
                ? number
                : null;
        }
        else
        {
            // The direct listing sorts by last update, newest first, the same order the search
            // uses.
            List<KeyValuePair<string, string>> rest = [
                new("state", state), new("sort", "updated"), new("direction", "desc")
            ];
            if (kind == "issues")
            {
                if (labels.Count > 0) rest.Add(new KeyValuePair<string, string>("labels", string.Join(",", labels)));
                if (login is not null) rest.Add(new KeyValuePair<string, string>("assignee", login));
            }

            // kind is exactly "issues" or "pulls" here, which is also the path segment for the
            // listing.
            found = await client.GetAsync(call.Api, call.Token, $"/repos/{repo}/{kind}", [..rest, ..query], ct);
        }

        using var foundDocument = found.Json();
        // A search answer is an object whose results sit under items; a direct listing is a bare
        // array. Both end up as the element Items reads.
        var raw = foundDocument.RootElement.ValueKind == JsonValueKind.Object &&
                  foundDocument.RootElement.TryGetProperty("items", out var arrayAt)
            ? arrayAt
            : foundDocument.RootElement;
        // The issues listing and the search can both include pull requests, which carry a
        // pull_request property. For kind issues these rows are dropped, so a page may show fewer
        // rows than per_page.
        var rows = Items(raw).Where(item => kind == "pulls" || !item.TryGetProperty("pull_request", out _)).ToList();
        var shown = Json(w =>
        {
            WriteListHead(w, kind, repo, page, found.HasNext, total);
            foreach (var item in rows)
            {
                w.WriteStartObject();
                w.WriteNumber("number", Number(item, "number"));
                // Titles longer than 300 characters are cut with an ellipsis.
                w.WriteString("title", Clip(Text(item, "title") ?? "", 300));
                w.WriteString("state", Text(item, "state"));
                var reason = Text(item, "state_reason");
                if (reason is not null) w.WriteString("state_reason", reason);
                if (Flag(item, "draft")) w.WriteBoolean("draft", true);
                w.WriteString("author", Login(item, "user"));
                WriteNames(w, "labels", item, "labels", "name");
                WriteNames(w, "assignees", item, "assignees", "login");
                // The comment count is written only when GitHub gave a number.
                if (item.TryGetProperty("comments", out var comments) && comments.ValueKind == JsonValueKind.Number)
                    w.WriteNumber("comments", comments.GetInt32());
                w.WriteString("updated_at", Text(item, "updated_at"));
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        });
        // Example: the summary "o/n: page 2 lists 20 open issue(s) of 134 found, more pages
        // follow." The "of 134 found" part appears only when total came from a search.
        return ConnectionToolResult.Success(
            $"{repo}: page {page} lists {rows.Count} {state} {(kind == "pulls" ? "pull request(s)" : "issue(s)")}{(total is { } n ? $" of {n} found" : "")}{(found.HasNext ? ", more pages follow" : "")}.",
            shown);
    }

    /// <summary>One issue or pull request, its comments and, for a pull request, its changes.</summary>
    private async Task<ConnectionToolResult> ReadAsync(Call call, CancellationToken ct)
    {
        var repo = call.Repo();
        // number is required and must fit a positive 32-bit integer. Without it nothing is
        // fetched.
        var number = call.Integer("number", 1, int.MaxValue) ?? throw new Refused("number is the issue's or pull request's number.");
        var commentsPage = call.Integer("comments_page", 1, 1_000) ?? 1;
        // Patches are included only when diff is literally true. A missing or null diff counts as
        // false.
        var diff = call.Flag("diff") == true;

        // The issues endpoint answers for pull requests too, and the pull_request property on the
        // answer is what tells them apart.
        var issue = await client.GetAsync(call.Api, call.Token, $"/repos/{repo}/issues/{number}", [], ct);
        using var issueDocument = issue.Json();
        var root = issueDocument.RootElement;
        var isPull = root.TryGetProperty("pull_request", out _);

        // One page of 30 comments, selected by comments_page. comments_next later tells whether
        // GitHub has another page.
        var commentsAnswer = await client.GetAsync(call.Api, call.Token, $"/repos/{repo}/issues/{number}/comments",
            [new("per_page", CommentsPerPage.ToString(CultureInfo.InvariantCulture)), new("page", commentsPage.ToString(CultureInfo.InvariantCulture))], ct);
        using var comments = commentsAnswer.Json();

        // Both stay null for a plain issue. They are disposed in the finally block because they
        // are created only inside the if, where a using declaration would end too early.
        JsonDocument? pull = null;
        JsonDocument? files = null;
        try
        {
            if (isPull)
            {
                // The pull request's own record supplies branches, draft, merged and the change
                // counts. The files request asks for one page of up to 100 changed files.
                var pullAnswer = await client.GetAsync(call.Api, call.Token, $"/repos/{repo}/pulls/{number}", [], ct);
                pull = pullAnswer.Json();
                var filesAnswer =
                    await client.GetAsync(call.Api, call.Token, $"/repos/{repo}/pulls/{number}/files",
                        [new("per_page", MaxPerPage.ToString(CultureInfo.InvariantCulture))], ct);
                files = filesAnswer.Json();
            }

            var commentItems = Items(comments.RootElement);
            // Running total of patch characters written, so all patches together stay near
            // DiffChars.
            var patchChars = 0;
            var body = Json(w =>
            {
                w.WriteStartObject();
                w.WriteString("repo", repo);
                w.WriteNumber("number", number);
                w.WriteString("title", Text(root, "title"));
                w.WriteString("state", Text(root, "state"));
                // WriteString with a null value writes a JSON null, so state_reason, author,
                // milestone and closed_at are always present, null when GitHub has none.
                w.WriteString("state_reason", Text(root, "state_reason"));
                w.WriteString("author", Login(root, "user"));
                WriteNames(w, "labels", root, "labels", "name");
                WriteNames(w, "assignees", root, "assignees", "login");
                w.WriteString("milestone", root.TryGetProperty("milestone", out var milestone) && milestone.ValueKind == JsonValueKind.Object
                    ? Text(milestone, "title")
                    : null);
                // Issue text is capped at ReadBodyChars (20,000). Example: a 25,000-character body
                // comes back as 20,000 characters followed by "… (5000 more characters)".
                WriteText(w, "body", Text(root, "body"), ReadBodyChars);
                w.WriteString("created_at", Text(root, "created_at"));
                w.WriteString("updated_at", Text(root, "updated_at"));
                w.WriteString("closed_at", Text(root, "closed_at"));
                w.WriteString("url", Text(root, "html_url"));
                w.WriteBoolean("pull_request", isPull);

                // The pull object is written only for pull requests, so files is set whenever it
                // is read inside.
                if (pull is not null)
                {
                    var p = pull.RootElement;
                    w.WriteStartObject("pull");
                    w.WriteString("head", p.TryGetProperty("head", out var head) ? Text(head, "ref") : null);
                    w.WriteString("base", p.TryGetProperty("base", out var baseAt) ? Text(baseAt, "ref") : null);
                    w.WriteBoolean("draft", Flag(p, "draft"));
                    w.WriteBoolean("merged", Flag(p, "merged"));
                    w.WriteString("mergeable_state", Text(p, "mergeable_state"));
                    w.WriteNumber("additions", Number(p, "additions"));
                    w.WriteNumber("deletions", Number(p, "deletions"));
                    w.WriteNumber("changed_files", Number(p, "changed_files"));
                    w.WriteNumber("review_comments", Number(p, "review_comments"));
                    w.WriteStartArray("files");
                    foreach (var file in Items(files!.RootElement))
                    {
                        w.WriteStartObject();
                        w.WriteString("name", Text(file, "filename"));
                        w.WriteString("status", Text(file, "status"));
                        w.WriteNumber("additions", Number(file, "additions"));
                        w.WriteNumber("deletions", Number(file, "deletions"));
                        if (diff)
                        {
                            var patch = Text(file, "patch");
                            // Once the budget reaches DiffChars, the remaining files are still
                            // listed but carry no patch.
                            if (!string.IsNullOrEmpty(patch) && patchChars < DiffChars)
                            {
                                // Each patch gets at most PatchChars, and less when the budget is
                                // nearly used. Clip adds one ellipsis character to a cut patch,
                                // and that character is counted as well. Example: seven long
                                // patches add 4,001 each, 28,007 in all; the eighth gets min(4000,
                                // 1993) = 1993 plus the ellipsis, which brings the total to 30,001
                                // and ends the patches.
                                var shown = Clip(patch, Math.Min(PatchChars, DiffChars - patchChars));
                                patchChars += shown.Length;
                                w.WriteString("patch", shown);
                            }
                        }

                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                    w.WriteEndObject();
                }

                // comments_total is the issue's comment count, not the number of comments on this
                // page.
                w.WriteNumber("comments_total", Number(root, "comments"));
                w.WriteNumber("comments_page", commentsPage);
                w.WriteBoolean("comments_next", commentsAnswer.HasNext);
                w.WriteStartArray("comments");
                foreach (var item in commentItems)
                {
                    w.WriteStartObject();
                    // A comment without a 64-bit id is written with id 0.
                    w.WriteNumber("id", item.TryGetProperty("id", out var id) && id.TryGetInt64(out var n) ? n : 0);
                    w.WriteString("author", Login(item, "user"));
                    w.WriteString("created_at", Text(item, "created_at"));
                    // Each comment body is capped at CommentChars (4,000) with a note of the
                    // characters left out.
                    WriteText(w, "body", Text(item, "body"), CommentChars);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
                w.WriteEndObject();
            });

            var kind = isPull ? "pull request" : "issue";
            // The body length in the summary is the full length of the text, before the
            // 20,000-character cap.
            return ConnectionToolResult.Success(
                $"Read {kind} #{number} of {repo} ({Text(root, "state")}{(isPull ? $", {Items(files!.RootElement).Count} changed file(s)" : "")}): text of {(Text(root, "body") ?? "").Length} characters, comments page {commentsPage} with {commentItems.Count} of {Number(root, "comments")}{(commentsAnswer.HasNext ? ", more pages follow" : "")}.",
                body);
        }
        finally
        {
            // The issue and comment documents are disposed by their using declarations; these two
            // may be null.
            pull?.Dispose();
            files?.Dispose();
        }
    }

    /// <summary>A file of a repository at a ref, or the entries of a folder.</summary>
    private async Task<ConnectionToolResult> FileAsync(Call call, CancellationToken ct)
    {
        // All three arguments are checked before the request, and each throws Refused when
        // malformed.
        var repo = call.Repo();
        var path = call.Path();
        var reference = call.Ref();
        // offset counts characters of the decoded text, not bytes. It is ignored for folders and
        // binary files.
        var offset = call.Integer("offset", 0, int.MaxValue) ?? 0;

        List<KeyValuePair<string, string>> query =
            reference is null ? [] : [new KeyValuePair<string, string>("ref", reference)];
        // Each path segment is escaped separately so the slashes between segments stay separators.
        // Example: "docs/my file.md" is requested as docs/my%20file.md.
        var answer = await client.GetAsync(call.Api, call.Token,
            "/repos/" + repo + "/contents/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)),
            query, ct);
        using var document = answer.Json();
        var root = document.RootElement;

        // A folder comes back as an array. Only the first 1,000 entries are shown, and the count
        // in the summary is of those shown.
        if (root.ValueKind == JsonValueKind.Array)
        {
            var entries = Items(root).Take(1_000).ToList();
            var listing = Json(w =>
            {
                w.WriteStartObject();
                w.WriteString("repo", repo);
                w.WriteString("path", path);
                w.WriteString("ref", reference);
                w.WriteString("type", "dir");
                w.WriteStartArray("entries");
                foreach (var item in entries)
                {
                    w.WriteStartObject();
                    w.WriteString("name", Text(item, "name"));
                    w.WriteString("path", Text(item, "path"));
                    w.WriteString("type", Text(item, "type"));
                    w.WriteNumber("size", Number(item, "size"));
                    w.WriteEndObject();
                }

                w.WriteEndArray();
                w.WriteEndObject();
            });
            return ConnectionToolResult.Success(
                $"{repo}/{path} is a folder of {entries.Count} entr{(entries.Count == 1 ? "y" : "ies")}.", listing);
        }

        // A non-array answer whose type is not "file" is reported by its own type name and read no
        // further.
        var type = Text(root, "type");
        if (type != "file")
            return ConnectionToolResult.Failure(
                $"{repo}/{path} is a {type ?? "thing"} of the repository, not a file: nothing to read.");

        var size = Number(root, "size");
        // A file's content is read only when it is base64 and present. An empty content for a file
        // with a non-zero size is reported as too large, and nothing of it is read.
        if (Text(root, "encoding") != "base64" || Text(root, "content") is not { } coded || (coded.Length == 0 && size > 0))
            return ConnectionToolResult.Failure(
                $"{repo}/{path} is a file of {size} bytes, over the 1 MB this connector reads: nothing of it was read.");

        // The encoded content is split by line breaks, which are removed before decoding.
        var bytes = Convert.FromBase64String(coded.Replace("\n", "", StringComparison.Ordinal));
        var binary = Binary(bytes, out var text);
        // An offset equal to the text length is allowed and gives an empty piece; one past it is
        // refused.
        if (!binary && offset > text.Length) throw new Refused($"offset is past the end of the file ({text.Length} characters).");

        // Example: a 70,000-character file read at offset 0 gives characters 0 to 30,000 and
        // next_offset 30000. At offset 60,000 it gives the last 10,000, and next_offset is left
        // out.
        var piece = binary ? "" : text.Substring(offset, Math.Min(FileChars, text.Length - offset));
        int? next = !binary && offset + piece.Length < text.Length ? offset + piece.Length : null;
        var body = Json(w =>
        {
            w.WriteStartObject();
            w.WriteString("repo", repo);
            w.WriteString("path", path);
            w.WriteString("ref", reference);
            // File is the operation name constant "file", which is also the type value this output
            // uses.
            w.WriteString("type", File);
            w.WriteString("sha", Text(root, "sha"));
            w.WriteNumber("size", size);
            if (binary)
            {
                w.WriteBoolean("binary", true);
            }
            else
            {
                w.WriteString("text", piece);
                if (next is { } n) w.WriteNumber("next_offset", n);
            }

            w.WriteEndObject();
        });
        // The summary says where the next read starts, so the model can page through a long file
        // by passing next_offset back as offset.
        return ConnectionToolResult.Success(!binary
            ? $"Read {repo}/{path}{(reference is null ? "" : " at " + reference)}: characters {offset} to {offset + piece.Length} of {text.Length}{(next is null ? "" : $"; the rest from offset {next}")}."
            : $"{repo}/{path} is a binary file of {size} bytes: not text, nothing of it is given.", body);
    }

    /// <summary>Opens an issue.</summary>
    private async Task<ConnectionToolResult> CreateIssueAsync(Call call, CancellationToken ct)
    {
        var repo = call.Repo();
        // The title is trimmed before it is checked, so a title of spaces only counts as missing.
        var title = call.Text("title")?.Trim();
        if (string.IsNullOrEmpty(title)) throw new Refused("title says what the issue is.");
        if (title.Length > MaxTitleChars || title.Contains('\n'))
            throw new Refused($"title is one line of at most {MaxTitleChars} characters.");

        // Only the fields that were given are put in the request body. The body text keeps its own
        // whitespace and is limited to MaxBodyChars.
        var body = new Dictionary<string, object?> { ["title"] = title };
        if (call.Body("body", false) is { } text) body["body"] = text;
        var labels = call.Names("labels");
        if (labels is { Count: > 0 }) body["labels"] = labels;
        var assignees = call.Names("assignees");
        // ToList runs the login check on each assignee here, so one bad login refuses the whole
        // call before the issue is opened.
        if (assignees is { Count: > 0 }) body["assignees"] = assignees.Select(login => call.Login(login, "assignees")).ToList();

        using var answer = (await client.PostAsync(call.Api, call.Token, $"/repos/{repo}/issues", body, ct)).Json();
        // The answer's state and labels go into the result, so the model sees what GitHub actually
        // recorded.
        var number = Number(answer.RootElement, "number");
        return ConnectionToolResult.Success($"Opened issue #{number} in {repo}.",
            Written(repo, number, null, Text(answer.RootElement, "state"), Names(answer.RootElement, "labels", "name"),
                Text(answer.RootElement, "html_url")));
    }

    /// <summary>Comments on an issue or a pull request.</summary>
    private async Task<ConnectionToolResult> CommentAsync(Call call, CancellationToken ct)
    {
        var repo = call.Repo();
        var number = call.Integer("number", 1, int.MaxValue) ?? throw new Refused("number is the issue's or pull request's number.");
        // Body with required true either returns text or throws Refused, so it is never null here.
        var body = call.Body("body", true)!;

        using var answer = (await client.PostAsync(call.Api, call.Token, $"/repos/{repo}/issues/{number}/comments",
            new { body }, ct)).Json();
        // The new comment's id is passed back, or 0 when the answer has none.
        var id = answer.RootElement.TryGetProperty("id", out var at) && at.TryGetInt64(out var n) ? n : 0;
        return ConnectionToolResult.Success($"Commented on #{number} of {repo} (comment {id}).",
            Written(repo, number, id, null, null, Text(answer.RootElement, "html_url")));
    }

    /// <summary>Closes or reopens an issue, or adds and removes labels on it.</summary>
    private async Task<ConnectionToolResult> UpdateIssueAsync(Call call, CancellationToken ct)
    {
        var repo = call.Repo();
        var number = call.Integer("number", 1, int.MaxValue) ?? throw new Refused("number is the issue's number.");
        // Unlike in ListAsync, state has no default here: no state means the issue's state is left
        // alone.
        var state = call.Choice("state", ["open", "closed"]);
        var reason = call.Choice("reason", ["completed", "not_planned", "duplicate"]);
        var add = call.Names("add_labels");
        var remove = call.Names("remove_labels");
        // A call that would change nothing is refused before any request.
        if (state is null && add.Count == 0 && remove.Count == 0)
            throw new Refused("say what changes: state, add_labels or remove_labels.");
        // A reason is accepted only with state closed; reopening sends its own reason.
        if (reason is not null && state != "closed") throw new Refused("reason goes with state closed.");

        // What was done already, to account for it when a later part of the call fails.
        var done = new List<string>();
        // now and labels keep the last state and label list that GitHub reported. Written leaves
        // out whichever was never reported.
        string? now = null;
        IReadOnlyList<string>? labels = null;
        // The state change goes first, then the labels added, then the labels removed one by one.
        // Each step is recorded in done only after GitHub answered it.
        if (state is not null)
        {
            // Example: state closed with no reason sends state_reason "completed" and records
            // "closed it (completed)"; state open always sends "reopened". A failure of this first
            // step reaches InvokeAsync as a plain GitHubException, since nothing was done yet.
            var body = new Dictionary<string, object?> { ["state"] = state, ["state_reason"] = state == "open" ? "reopened" : reason ?? "completed" };
            using var answer = (await client.PatchAsync(call.Api, call.Token, $"/repos/{repo}/issues/{number}", body, ct)).Json();
            now = Text(answer.RootElement, "state");
            labels = Names(answer.RootElement, "labels", "name");
            done.Add(state == "open" ? "reopened it" : $"closed it ({body["state_reason"]})");
        }

        try
        {
            if (add.Count > 0)
            {
                using var answer = (await client.PostAsync(call.Api, call.Token, $"/repos/{repo}/issues/{number}/labels",
                    new { labels = add }, ct)).Json();
                // The label answer is the issue's full label list, which replaces the list from
                // the state change.
                labels = Items(answer.RootElement).Select(label => Text(label, "name") ?? "").Where(name => name.Length > 0).ToList();
                done.Add($"added {add.Count} label(s)");
            }
        }
        catch (GitHubException failure) when (done.Count > 0)
        {
            throw new PartlyDone($"it already {string.Join(", ", done)} on issue #{number} of {repo}", failure);
        }

        var absent = 0;
        var removed = 0;
        foreach (var label in remove)
        {
            try
            {
                // Each label is removed in its own request, escaped as one path segment so names
                // with spaces or slashes stay one segment.
                using var answer = (await client.DeleteAsync(call.Api, call.Token,
                    $"/repos/{repo}/issues/{number}/labels/{Uri.EscapeDataString(label)}", ct)).Json();
                labels = Items(answer.RootElement).Select(item => Text(item, "name") ?? "").Where(name => name.Length > 0).ToList();
                removed++;
            }
            catch (GitHubException failure) when (failure.Kind == GitHubErrorKind.NotFound && failure.Said == "Label does not exist")
            {
                absent++;
            }
            catch (GitHubException failure) when (done.Count > 0 || removed > 0)
            {
                throw new PartlyDone($"it already {string.Join(", ", done.Concat(removed > 0 ? [$"removed {removed} label(s)"] : []))} on issue #{number} of {repo}", failure);
            }
        }

        // Example: removing three labels, one of them absent, records "removed 2 label(s) (1 not
        // on it)".
        if (remove.Count > 0) done.Add($"removed {removed} label(s){(absent == 0 ? "" : $" ({absent} not on it)")}");

        return ConnectionToolResult.Success($"Issue #{number} of {repo}: {string.Join(", ", done)}.",
            Written(repo, number, null, now, labels, null));
    }

    /// <summary>Opens a list object.</summary>
    private static void WriteListHead(Utf8JsonWriter writer, string kind, string? repo, int page, bool hasNext, int? total)
    {
        // Opens the object and its results array and leaves both open. The caller writes the rows
        // and must close the array and then the object.
        writer.WriteStartObject();
        writer.WriteString("kind", kind);
        if (repo is not null) writer.WriteString("repo", repo);
        writer.WriteNumber("page", page);
        writer.WriteBoolean("has_next", hasNext);
        // total is written only when the listing came from a search.
        if (total is { } n) writer.WriteNumber("total", n);
        writer.WriteStartArray("results");
    }

    /// <summary>What a write left the issue: its number, the state and labels when the answer carried them.</summary>
    private static string Written(string repo, long number, long? comment, string? state, IReadOnlyList<string>? labels, string? url)
    {
        // Builds every write's result. Optional parts are left out rather than written as null,
        // which WriteOutput's schema allows.
        return Json(w =>
        {
            w.WriteStartObject();
            w.WriteString("repo", repo);
            w.WriteNumber("number", number);
            if (comment is { } id) w.WriteNumber("comment_id", id);
            if (state is not null) w.WriteString("state", state);
            if (labels is not null)
            {
                w.WriteStartArray("labels");
                foreach (var label in labels) w.WriteStringValue(label);
                w.WriteEndArray();
            }

            if (url is not null) w.WriteString("url", url);
            w.WriteEndObject();
        });
    }

    /// <summary>Whether the bytes are not text: a NUL among the first 8000, or not valid UTF-8.</summary>
    private static bool Binary(byte[] bytes, out string text)
    {
        text = "";
        // A NUL byte in the first 8,000 bytes marks the file as binary without trying to decode
        // it.
        if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, 8_000)) >= 0) return true;
        try
        {
            // The decoder is built to throw on invalid bytes, so anything that is not valid UTF-8
            // lands in the catch and counts as binary. A leading byte order mark is removed from
            // the text.
            text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            return false;
        }
        catch (DecoderFallbackException)
        {
            return true;
        }
    }

    /// <summary>A text shortened to <paramref name="chars"/>, or null written as null.</summary>
    private static void WriteText(Utf8JsonWriter writer, string name, string? value, int chars)
    {
        // A missing value stays a JSON null instead of an empty string, so the two remain distinct
        // in the output.
        if (value is null)
        {
            writer.WriteNull(name);
            return;
        }

        // The note counts only what was cut off, in UTF-16 characters of the original text.
        writer.WriteString(name, value.Length <= chars
            ? value
            : value[..chars] + $"… ({value.Length - chars} more characters)");
    }

    /// <summary>Writes a field's names from the array under <paramref name="array"/> of an object.</summary>
    private static void WriteNames(Utf8JsonWriter writer, string name, JsonElement owner, string array, string field)
    {
        writer.WriteStartArray(name);
        // Empty or non-string names are skipped by Names, so the array holds only real names.
        foreach (var item in Names(owner, array, field)) writer.WriteStringValue(item);
        writer.WriteEndArray();
    }

    /// <summary>The names out of the object array under <paramref name="array"/> of an object.</summary>
    private static List<string> Names(JsonElement owner, string array, string field)
    {
        // A missing owner, a non-object owner or a missing array all give an empty list, never an
        // exception.
        if (owner.ValueKind != JsonValueKind.Object || !owner.TryGetProperty(array, out var items))
            return [];
        return Items(items).Select(item => Text(item, field) ?? "").Where(text => text.Length > 0).ToList();
    }

    /// <summary>A user's login, or null when the object names none.</summary>
    private static string? Login(JsonElement owner, string name)
    {
        // A user object without a string login also gives null, through Text.
        return owner.TryGetProperty(name, out var user) && user.ValueKind == JsonValueKind.Object
            ? Text(user, "login")
            : null;
    }

    /// <summary>The objects of an array, in order.</summary>
    private static List<JsonElement> Items(JsonElement array)
    {
        // Elements that are not objects are skipped, and a non-array gives an empty list. Each
        // reader can then treat GitHub's answer without further type checks.
        return array.ValueKind != JsonValueKind.Array
            ? []
            : array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList();
    }

    /// <summary>A text property, or null when it is absent, null or not a text.</summary>
    private static string? Text(JsonElement element, string name)
    {
        // A property that holds a number or an object also gives null, so no caller needs to check
        // the value's kind.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Only a literal true counts. A missing, null or non-boolean value reads as false.
    /// </summary>
    private static bool Flag(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// A missing, non-numeric or out-of-range value reads as 0. Counts, numbers and sizes in the
    /// output therefore show 0 rather than failing.
    /// </summary>
    private static long Number(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property) &&
               property.TryGetInt64(out var number)
            ? number
            : 0;
    }

    /// <summary><paramref name="text"/>, shortened to <paramref name="chars"/> with an ellipsis.</summary>
    private static string Clip(string text, int chars) => text.Length <= chars ? text : text[..chars] + "…";

    /// <summary>A JSON object as text, written by <paramref name="write"/>.</summary>
    private static string Json(Action<Utf8JsonWriter> write)
    {
        // The writer is disposed at the end of its using block, before the stream is read, which
        // flushes anything still buffered into the stream. Reading earlier could give a cut-off or
        // empty JSON.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, Writer))
            write(writer);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>One call's arguments, checked one at a time.</summary>
    private sealed class Call(JsonElement arguments, Uri api, string token)
    {
        /// <summary>
        /// The checked API address and token, passed to every GitHubClient request of the call.
        /// </summary>
        public Uri Api { get; } = api;
        public string Token { get; } = token;

        /// <summary>
        /// A JSON null counts as absent, the same as a missing argument, so optional arguments may
        /// be sent as null.
        /// </summary>
        private bool TryGet(string name, out JsonElement value)
        {
            value = default;
            return arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(name, out value) &&
                   value.ValueKind != JsonValueKind.Null;
        }

        /// <summary>
        /// An argument of the wrong JSON type is refused rather than converted. Example: a repo
        /// sent as a number gives "repo must be a text."
        /// </summary>
        public string? Text(string name)
        {
            if (!TryGet(name, out var value)) return null;
            if (value.ValueKind != JsonValueKind.String) throw new Refused($"{name} must be a text.");
            return value.GetString();
        }

        /// <summary>
        /// Matching ignores case, and the allowed spelling is what comes back. Example: "Closed"
        /// returns "closed". An empty or blank value counts as not given.
        /// </summary>
        public string? Choice(string name, IReadOnlyCollection<string> allowed)
        {
            var text = Text(name)?.Trim();
            if (string.IsNullOrEmpty(text)) return null;
            return allowed.FirstOrDefault(item => string.Equals(item, text, StringComparison.OrdinalIgnoreCase))
                   ?? throw new Refused($"{name} is one of {string.Join(", ", allowed)}.");
        }

        /// <summary>
        /// A fraction or a number past 32 bits fails TryGetInt32 and is refused like an
        /// out-of-range one. Example: page 1001 gives "page must be a whole number from 1 to
        /// 1000."; with int.MaxValue as max, the message names no upper bound.
        /// </summary>
        public int? Integer(string name, int min, int max)
        {
            if (!TryGet(name, out var value)) return null;
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) || number < min ||
                number > max)
                throw new Refused($"{name} must be a whole number from {min}{(max == int.MaxValue ? "" : $" to {max}")}.");
            return number;
        }

        /// <summary>
        /// Only JSON true and false are accepted; the text "true" is refused.
        /// </summary>
        public bool? Flag(string name)
        {
            if (!TryGet(name, out var value)) return null;
            return value.ValueKind switch {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new Refused($"{name} must be true or false.")
            };
        }

        /// <summary>The repository, as owner/name.</summary>
        public string Repo()
        {
            var repo = Text("repo")?.Trim() ?? "";
            // The pattern takes an owner of 1 to 39 letters, digits or dashes starting with a
            // letter or digit, and a name of 1 to 100 letters, digits, dots, underscores or
            // dashes. A name that is only "." or ".." is refused separately, since it would act as
            // a path segment in /repos/{repo}/….
            if (!RepoPattern().IsMatch(repo) || repo.Split('/')[1] is "." or "..")
                throw new Refused("repo is owner/name, as github.list kind repos gives it.");
            return repo;
        }

        /// <summary>The path of a file or folder, relative to the repository.</summary>
        public string Path()
        {
            // Leading and trailing slashes and spaces are removed first. Example: " /src/app.cs/ "
            // becomes "src/app.cs".
            var path = Text("path")?.Trim().Trim('/') ?? "";
            var parts = path.Split('/');
            // Refuses empty and overlong paths, backslashes, control characters, and any empty,
            // "." or ".." segment. An inner double slash therefore fails too.
            if (path.Length is <= 0 or > 1_000 || path.Contains('\\') || path.Any(char.IsControl) ||
                !parts.All(part => part.Length > 0 && part is not ("." or "..")))
                throw new Refused("path is a file's or folder's path in the repository (src/app.cs), with no . or .. part.");
            return path;
        }

        /// <summary>The branch, tag or commit sha a read runs at, or null for the default branch.</summary>
        public string? Ref()
        {
            var reference = Text("ref")?.Trim();
            if (string.IsNullOrEmpty(reference)) return null;
            // Refuses refs over 250 characters and any that contain "..", whitespace, control
            // characters, ':', '\\', '^' or '~'. An empty ref means the default branch.
            if (reference.Length > 250 || reference.Contains("..", StringComparison.Ordinal) ||
                reference.Any(character => char.IsControl(character) || char.IsWhiteSpace(character) || character is ':' or '\\' or '^' or '~'))
                throw new Refused("ref is a branch, a tag or a commit's sha.");
            return reference;
        }

        /// <summary>A GitHub login, checked as GitHub sets it.</summary>
        public string Login(string login, string name)
        {
            // Only the first 40 characters of a rejected login are echoed back in the message.
            if (!LoginPattern().IsMatch(login))
                throw new Refused(name + ": \"" + (login.Length > 40 ? login[..40] : login) + "\" is not a GitHub login.");
            return login;
        }

        /// <summary>A comma-separated list of names.</summary>
        public List<string> Names(string name)
        {
            var text = Text(name)?.Trim();
            if (string.IsNullOrEmpty(text)) return [];
            // Entries are trimmed, empty ones dropped and exact duplicates removed. Example: "bug,
            // ui,,bug" gives ["bug", "ui"].
            var names = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).ToList();
            // At most MaxLabels (20) names, each of at most 100 characters with no control
            // characters; otherwise the whole list is refused.
            if (names.Count > MaxLabels || names.Any(item => item.Length > MaxPerPage || item.Any(char.IsControl)))
                throw new Refused($"{name} names at most {MaxLabels}, separated by commas.");
            return names;
        }

        /// <summary>
        /// A body of whitespace only counts as missing. When required is false it is left out; when
        /// true the call is refused.
        /// </summary>
        public string? Body(string name, bool required)
        {
            var text = Text(name);
            if (string.IsNullOrWhiteSpace(text))
            {
                if (!required) return null;
                throw new Refused($"{name} is the text to write (Markdown).");
            }

            // The length is checked as given, without trimming, against MaxBodyChars (65,000).
            return text.Length <= MaxBodyChars
                ? text
                : throw new Refused($"{name} is at most {MaxBodyChars} characters.");
        }
    }

    /// <summary>
    /// Owner part: a letter or digit, then up to 38 letters, digits or dashes. Name part: 1 to 100
    /// letters, digits, dots, underscores or dashes. The anchors require the whole text to match.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9](?:[A-Za-z0-9-]{0,38})/[A-Za-z0-9._-]{1,100}$")]
    private static partial Regex RepoPattern();

    // A login as GitHub sets it: letters, digits and dashes, a bot's with [bot] at the end. The check keeps
    // a searched word from being a sentence with spaces.
    [GeneratedRegex("^[A-Za-z0-9](?:[A-Za-z0-9-]{0,38})(\\[bot\\])?$")]
    private static partial Regex LoginPattern();
}
