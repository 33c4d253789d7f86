// A stand-in for GitHub's REST API, for tests and examples: not GitHub. It serves, over https on loopback
// only, the endpoints Beltatra's GitHub connector calls, from a seed file kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Beltatra.Stubs.GitHubApi;

/// <summary>
/// Starts the stand-in for GitHub's REST API (a test double, not GitHub) and maps its endpoints.
/// </summary>
public static partial class GitHubApiStandIn
{
    private static readonly StringComparer AnyCase = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Reads <paramref name="seedFile"/> and serves it at <paramref name="url"/>: https on loopback
    /// (127.0.0.1, ::1 or localhost), port 0 for a free one, with the password-less pfx <paramref name="certFile"/>.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string seedFile, string url, string certFile)
    {
        var store = Store.Load(seedFile);
        var at = new Uri(url);
        var host = at.Host.Trim('[', ']');
        var ip = host == "localhost" ? IPAddress.Loopback : IPAddress.TryParse(host, out var parsed) ? parsed : null;
        if (at.Scheme != Uri.UriSchemeHttps || ip is null || !IPAddress.IsLoopback(ip))
            throw new ArgumentException($"The stand-in serves https on loopback only, not {url}.", nameof(url));
        var certificate = X509CertificateLoader.LoadPkcs12FromFile(certFile, null);

        // The empty builder reads no appsettings and watches no files, so many can run in one test process.
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().UseKestrelHttpsConfiguration()
            .ConfigureKestrel(kestrel => kestrel.Listen(ip, at.Port, listen => listen.UseHttps(certificate)));
        builder.Services.AddRoutingCore();
        builder.Logging.AddConsole().SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        Map(app, store);
        await app.StartAsync();
        return app;
    }

    /// <summary>The address the started stand-in listens on, such as https://127.0.0.1:41234.</summary>
    public static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    private static void Map(WebApplication app, Store store)
    {
        // Every request needs a known token, sent as "Bearer" or "token".
        app.Use(async (HttpContext c, RequestDelegate next) =>
        {
            var words = c.Request.Headers.Authorization.ToString().Split(' ', 2, StringSplitOptions.TrimEntries);
            // GitHub answers some of these routes, such as a search of public repositories,
            // without credentials; here any request without a known token gets 401.
            if (words is not [var scheme, var token] || !scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase) &&
                !scheme.Equals("token", StringComparison.OrdinalIgnoreCase) || store.UserOf(token) is not { } user)
            {
                await Error(401, "Bad credentials").ExecuteAsync(c);
                return;
            }

            c.Items[typeof(Store)] = store;
            c.Items[typeof(User)] = user;
            await next(c);
        });

        app.MapGet("/user", (HttpContext c) => Json(new { Me(c).Login, Id = store.Users.IndexOf(Me(c)) + 1, Me(c).Name }));
        app.MapGet("/user/repos", (HttpContext c) =>
        {
            var sort = Q(c, "sort") ?? "full_name";
            // Only full_name and pushed are accepted here, and direction is ignored, so pushed is
            // newest first and full_name ascending; GitHub also sorts by created and updated and
            // honours direction.
            if (sort is not ("full_name" or "pushed")) return Invalid("sort is full_name or pushed.");
            lock (store)
            {
                var seen = store.Seen(Me(c));
                return Json(Page(c, (sort == "pushed" ? seen.OrderByDescending(r => r.PushedAt) : seen.OrderBy(r => r.FullName, AnyCase)).ToList())
                    .Select(r => new
                    {
                        Name = r.FullName[(r.Owner.Length + 1)..], r.FullName, Owner = Who(r.Owner), r.Private, r.Archived, r.Description,
                        r.DefaultBranch, OpenIssuesCount = r.Issues.Count(i => i.State == "open"), PushedAt = Stamp(r.PushedAt),
                        HtmlUrl = $"{Site(c)}/{r.FullName}"
                    }));
            }
        });
        app.MapGet("/search/issues", (HttpContext c) =>
        {
            lock (store) return Search(c, store);
        });

        var repo = app.MapGroup("/repos/{owner}/{repo}");
        repo.MapGet("/labels", (HttpContext c) => InRepo(c, r => Json(Page(c, r.Labels))));
        repo.MapGet("/issues", (HttpContext c) => InRepo(c, r => List(c, r, false)));
        repo.MapGet("/pulls", (HttpContext c) => InRepo(c, r => List(c, r, true)));
        repo.MapGet("/issues/{number:int}", (HttpContext c) => OnIssue(c, (r, i) => Json(IssueJson(c, r, i))));
        repo.MapGet("/issues/{number:int}/comments", (HttpContext c) =>
            OnIssue(c, (r, i) => Json(Page(c, i.Comments).Select(m => CommentJson(c, r, i, m)))));
        repo.MapGet("/pulls/{number:int}", (HttpContext c) => OnIssue(c, (r, i) => i.Pull is null ? NotFound() : Json(PullJson(c, r, i, true))));
        repo.MapGet("/pulls/{number:int}/files", (HttpContext c) => OnIssue(c, (_, i) => i.Pull is { } p ? Json(Page(c, p.Files)) : NotFound()));
        repo.MapGet("/contents/{**path}", (HttpContext c, string? path) => InRepo(c, r => Contents(r, (path ?? "").Trim('/'), Q(c, "ref"))));

        repo.MapPost("/issues", (HttpContext c) => Write(c, body => InRepo(c, r => Create(c, r, body))));
        repo.MapPost("/issues/{number:int}/comments", (HttpContext c) => Write(c, body => OnIssue(c, (r, i) =>
        {
            if (!Text(body, "body", out var text) || string.IsNullOrWhiteSpace(text)) return Invalid("body is required: the comment's text.");
            var comment = new Comment { Id = store.NextCommentId++, User = Me(c).Login, CreatedAt = DateTimeOffset.UtcNow, Body = text };
            i.Comments.Add(comment);
            i.UpdatedAt = comment.CreatedAt;
            return Json(CommentJson(c, r, i, comment), 201);
        })));
        repo.MapPatch("/issues/{number:int}", (HttpContext c) => Write(c, body => OnIssue(c, (r, i) => Update(c, r, i, body))));
        repo.MapPost("/issues/{number:int}/labels", (HttpContext c) => Write(c, body => OnIssue(c, (r, i) =>
        {
            if (!body.TryGetProperty("labels", out _) || !Names(body, "labels", out var names)) return Invalid("labels is required: a list of names.");
            if (names.Any(name => name.Length > 50)) return Invalid("name is too long (maximum is 50 characters).");
            r.AddLabels(i, names);
            i.UpdatedAt = DateTimeOffset.UtcNow;
            return Json(r.LabelsOf(i));
        })));
        repo.MapDelete("/issues/{number:int}/labels/{name}", (HttpContext c, string name) => OnIssue(c, (r, i) =>
        {
            // The server leaves an escaped slash escaped in the path.
            name = name.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
            if (i.Labels.RemoveAll(on => on.Equals(name, StringComparison.OrdinalIgnoreCase)) == 0) return Error(404, "Label does not exist");
            i.UpdatedAt = DateTimeOffset.UtcNow;
            return Json(r.LabelsOf(i));
        }));

        app.MapFallback("{**path}", () => NotFound());
    }

    /// <summary>Acts on the route's repository, under the store's lock; 404 when the user does not see it.</summary>
    private static IResult InRepo(HttpContext c, Func<Repo, IResult> act)
    {
        var store = (Store)c.Items[typeof(Store)]!;
        lock (store)
            return store.Find(Me(c), $"{c.GetRouteValue("owner")}/{c.GetRouteValue("repo")}") is { } repo ? act(repo) : NotFound();
    }

    /// <summary>Acts on the route's issue or pull; 404 when there is none of that number.</summary>
    private static IResult OnIssue(HttpContext c, Func<Repo, Issue, IResult> act) =>
        InRepo(c, r => r.Issues.Find(i => i.Number == int.Parse((string)c.GetRouteValue("number")!)) is { } issue ? act(r, issue) : NotFound());

    /// <summary>Runs a write on the request's JSON object: 400 when it does not parse, 422 when it is no object.</summary>
    private static async Task Write(HttpContext c, Func<JsonElement, IResult> act)
    {
        IResult result;
        try
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(c.Request.Body, Store.Options, c.RequestAborted);
            result = body.ValueKind == JsonValueKind.Object ? act(body) : Invalid("the body is a JSON object.");
        }
        catch (JsonException)
        {
            result = Error(400, "Problems parsing JSON");
        }

        await result.ExecuteAsync(c);
    }

    /// <summary>GET issues (issues and pulls, filtered by labels and assignee) or GET pulls (pulls only).</summary>
    private static IResult List(HttpContext c, Repo r, bool pulls)
    {
        var state = Q(c, "state") ?? "open";
        if (state is not ("open" or "closed" or "all")) return Invalid("state is open, closed or all.");
        // An assignee of none or * is matched here as a login, where GitHub's issue list reads
        // them as no assignee and any assignee.
        var labels = pulls ? [] : (Q(c, "labels") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var assignee = pulls ? null : Q(c, "assignee");
        var found = r.Issues.Where(i => (!pulls || i.Pull is not null) && (state == "all" || i.State == state) &&
                                        labels.All(l => i.Labels.Contains(l, AnyCase)) && (assignee is null || i.Assignees.Contains(assignee, AnyCase)));
        var sort = Q(c, "sort") ?? "created";
        // Pulls sort by created or updated only; GitHub's pulls list also takes popularity and
        // long-running.
        if (sort is not ("created" or "updated" or "comments") || pulls && sort == "comments" || Q(c, "direction") is not (null or "asc" or "desc"))
            return Invalid($"sort is created, updated{(pulls ? "" : " or comments")}; direction is asc or desc.");
        var ordered = Q(c, "direction") == "asc"
            ? found.OrderBy(Key(sort)).ThenBy(i => i.Number)
            : found.OrderByDescending(Key(sort)).ThenByDescending(i => i.Number);
        return Json(Page(c, ordered.ToList()).Select(i => pulls ? PullJson(c, r, i, false) : IssueJson(c, r, i)));
    }

    private static Func<Issue, IComparable> Key(string sort) =>
        sort switch { "updated" => i => i.UpdatedAt, "comments" => i => i.Comments.Count, _ => i => i.CreatedAt };

    /// <summary>GET /search/issues: the q words over the issues and pulls of the repositories the user sees.</summary>
    private static IResult Search(HttpContext c, Store store)
    {
        var q = Q(c, "q");
        if (string.IsNullOrWhiteSpace(q)) return Invalid("q is required.");
        var repos = new List<Repo>();
        var labels = new List<string>();
        var assignees = new List<string>();
        var words = new List<string>();
        bool? pulls = null;
        string? state = null;
        foreach (var term in Terms().Matches(q).Select(m => m.Value))
        {
            var colon = term.StartsWith('"') ? -1 : term.IndexOf(':');
            var value = term[(colon + 1)..].Trim('"');
            switch (colon > 0 ? term[..colon].ToLowerInvariant() : "")
            {
                case "repo":
                    if (store.Find(Me(c), value) is not { } repo)
                        return Invalid($"The listed repository {value} cannot be searched: it does not exist or you cannot see it.");
                    repos.Add(repo);
                    break;
                // Only is:issue and is:pr are known here, so is:open, is:closed or is:merged gets
                // 422, though GitHub accepts them.
                case "is" when value is "issue" or "pr": pulls = value == "pr"; break;
                case "state" when value is "open" or "closed": state = value; break;
                case "is" or "state": return Invalid($"{term} is not a known qualifier: is:issue, is:pr, state:open or state:closed.");
                case "label": labels.Add(value); break;
                case "assignee": assignees.Add(value); break;
                // Any other qualifier, such as author:name, becomes a word matched as text in
                // title and body, where GitHub filters by that qualifier.
                default: words.Add(term.Trim('"')); break;
            }
        }

        // The order parameter is ignored and results come largest key first, where GitHub takes
        // order=asc.
        var sort = Q(c, "sort") ?? "updated";
        if (sort is not ("created" or "updated" or "comments")) return Invalid("sort is created, updated or comments.");
        var key = Key(sort);
        var found = (repos.Count > 0 ? repos.Distinct() : store.Seen(Me(c)))
            .SelectMany(r => r.Issues.Select(i => (Repo: r, Issue: i)))
            .Where(x => (pulls is null || x.Issue.Pull is not null == pulls) && (state is null || x.Issue.State == state) &&
                        labels.All(l => x.Issue.Labels.Contains(l, AnyCase)) && assignees.All(a => x.Issue.Assignees.Contains(a, AnyCase)) &&
                        words.All(w => x.Issue.Title.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                                       (x.Issue.Body ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => key(x.Issue)).ThenByDescending(x => x.Issue.Number).ToList();
        return Json(new { TotalCount = found.Count, IncompleteResults = false, Items = Page(c, found).Select(x => IssueJson(c, x.Repo, x.Issue)) });
    }

    /// <summary>A search's terms: qualifier:"quoted value", "a phrase", or a word.</summary>
    [GeneratedRegex("""(?:[^\s"]+:)?"[^"]*"|\S+""")]
    private static partial Regex Terms();

    /// <summary>GET contents: a file as base64 in lines of 60, or a folder's entries.</summary>
    private static IResult Contents(Repo r, string path, string? reference)
    {
        // Only the default branch's name is accepted as ref, so a tag or a commit sha gives 404
        // here, unlike GitHub.
        if (reference is not null && reference != r.DefaultBranch) return Error(404, $"No commit found for the ref {reference}");
        if (r.Blobs.TryGetValue(path, out var bytes))
        {
            var header = Encoding.ASCII.GetBytes($"blob {bytes.Length}\0");
            return Json(new
            {
                Type = "file", Encoding = "base64", Size = bytes.Length, Name = path[(path.LastIndexOf('/') + 1)..], Path = path,
                Sha = Convert.ToHexStringLower(SHA1.HashData([.. header, .. bytes])),
                Content = string.Concat(Convert.ToBase64String(bytes).Chunk(60).Select(line => new string(line) + "\n"))
            });
        }

        var prefix = path.Length == 0 ? "" : path + "/";
        var entries = r.Blobs.Where(b => b.Key.StartsWith(prefix, StringComparison.Ordinal)).Select(b =>
        {
            var rest = b.Key[prefix.Length..];
            var cut = rest.IndexOf('/');
            return cut < 0 ? new Entry(rest, b.Key, "file", b.Value.Length) : new Entry(rest[..cut], prefix + rest[..cut], "dir", 0);
        }).DistinctBy(e => e.Path).OrderBy(e => e.Name, StringComparer.Ordinal).ToList();
        return entries.Count == 0 ? NotFound() : Json(entries);
    }

    private sealed record Entry(string Name, string Path, string Type, int Size);

    /// <summary>POST issues: the next number of the repository; labels it lacks are made.</summary>
    private static IResult Create(HttpContext c, Repo r, JsonElement body)
    {
        if (!Text(body, "title", out var title) || string.IsNullOrWhiteSpace(title))
            return Invalid("title is required: a text.");
        if (!Text(body, "body", out var text)) return Invalid("body is a text.");
        if (!Names(body, "labels", out var labels) || !Names(body, "assignees", out var assignees))
            return Invalid("labels and assignees are lists of names.");
        if (assignees.FirstOrDefault(a => !r.Members.Contains(a, AnyCase)) is { } stranger)
            return Invalid($"{stranger} cannot be assigned to issues of {r.FullName}.");
        var now = DateTimeOffset.UtcNow;
        var issue = new Issue
        {
            Number = r.Issues.Select(i => i.Number).DefaultIfEmpty().Max() + 1, Title = title, Body = text, User = Me(c).Login,
            Assignees = [.. assignees.Select(a => r.Members.First(m => m.Equals(a, StringComparison.OrdinalIgnoreCase))).Distinct()],
            CreatedAt = now, UpdatedAt = now
        };
        r.AddLabels(issue, labels);
        r.Issues.Add(issue);
        return Json(IssueJson(c, r, issue), 201);
    }

    /// <summary>PATCH an issue: close it (with a reason, completed by default) or reopen it.</summary>
    private static IResult Update(HttpContext c, Repo r, Issue i, JsonElement body)
    {
        // Only state and state_reason are read; title, body, labels, assignees and milestone are
        // ignored, where GitHub's PATCH changes them.
        if (!Text(body, "state", out var state) || state is not (null or "open" or "closed")) return Invalid("state is open or closed.");
        if (!Text(body, "state_reason", out var reason) || reason is not (null or "completed" or "not_planned" or "duplicate" or "reopened"))
            return Invalid("state_reason is completed, not_planned, duplicate or reopened.");
        var (now, was) = (DateTimeOffset.UtcNow, (i.State, i.StateReason));
        if (state == "open" && i.State == "closed")
        {
            if (i.Pull?.Merged == true) return Invalid("a merged pull request cannot be reopened.");
            (i.State, i.StateReason, i.ClosedAt) = ("open", "reopened", null);
        }
        else if (state == "closed" || state is null && i.State == "closed")
        {
            if (reason == "reopened") return Invalid("state_reason reopened goes with state open.");
            if (i.State == "open") (i.State, i.ClosedAt) = ("closed", now);
            i.StateReason = reason ?? i.StateReason ?? "completed";
        }

        if (was != (i.State, i.StateReason)) i.UpdatedAt = now;
        return Json(IssueJson(c, r, i));
    }

    private static JsonObject IssueJson(HttpContext c, Repo r, Issue i)
    {
        var node = Node(new
        {
            i.Number, i.Title, i.State, i.StateReason, User = Who(i.User), Labels = r.LabelsOf(i),
            Assignee = i.Assignees.Count > 0 ? Who(i.Assignees[0]) : null, Assignees = i.Assignees.Select(Who),
            Milestone = i.Milestone is null ? null : new { Title = i.Milestone }, i.Body, Comments = i.Comments.Count,
            CreatedAt = Stamp(i.CreatedAt), UpdatedAt = Stamp(i.UpdatedAt), ClosedAt = Stamp(i.ClosedAt), HtmlUrl = Html(c, r, i)
        });
        if (i.Pull is { } p)
        {
            node["draft"] = p.Draft;
            node["pull_request"] = Node(new
            {
                Url = $"{Site(c)}/repos/{r.FullName}/pulls/{i.Number}", HtmlUrl = Html(c, r, i), MergedAt = p.Merged ? Stamp(i.ClosedAt) : null
            });
        }

        return node;
    }

    /// <summary>A pull as the pulls list gives it; <paramref name="detail"/> adds what only GET pulls/{number} gives.</summary>
    private static JsonObject PullJson(HttpContext c, Repo r, Issue i, bool detail)
    {
        var p = i.Pull!;
        var node = Node(new
        {
            i.Number, i.Title, i.State, User = Who(i.User), Labels = r.LabelsOf(i), Assignees = i.Assignees.Select(Who), i.Body,
            CreatedAt = Stamp(i.CreatedAt), UpdatedAt = Stamp(i.UpdatedAt), ClosedAt = Stamp(i.ClosedAt),
            MergedAt = p.Merged ? Stamp(i.ClosedAt) : null, HtmlUrl = Html(c, r, i), p.Draft,
            Head = new { Ref = p.Head, Label = $"{r.Owner}:{p.Head}" }, Base = new { Ref = p.Base, Label = $"{r.Owner}:{p.Base}" }
        });
        if (detail)
        {
            node["merged"] = p.Merged;
            node["mergeable_state"] = p.MergeableState;
            node["comments"] = i.Comments.Count;
            node["review_comments"] = p.ReviewComments;
            node["additions"] = p.Files.Sum(f => f.Additions);
            node["deletions"] = p.Files.Sum(f => f.Deletions);
            node["changed_files"] = p.Files.Count;
        }

        return node;
    }

    private static object CommentJson(HttpContext c, Repo r, Issue i, Comment m) => new
    {
        m.Id, User = Who(m.User), CreatedAt = Stamp(m.CreatedAt), UpdatedAt = Stamp(m.CreatedAt), m.Body,
        HtmlUrl = $"{Html(c, r, i)}#issuecomment-{m.Id}"
    };

    /// <summary>
    /// One page of <paramref name="all"/> by per_page (30 by default, at most 100) and page; when more
    /// follow, a Link header names the next and the last page on the stand-in's own address.
    /// </summary>
    private static List<T> Page<T>(HttpContext c, IReadOnlyList<T> all)
    {
        var perPage = int.TryParse(Q(c, "per_page"), out var n) && n > 0 ? Math.Min(n, 100) : 30;
        var page = int.TryParse(Q(c, "page"), out var p) && p > 0 ? p : 1;
        var last = Math.Max(1, (all.Count + perPage - 1) / perPage);
        // Only next and last are named, and only before the last page; GitHub's Link also names
        // prev and first on later pages.
        if (page < last)
            c.Response.Headers.Link = $"<{PageUrl(c, page + 1)}>; rel=\"next\", <{PageUrl(c, last)}>; rel=\"last\"";
        return all.Skip((int)Math.Min((long)(page - 1) * perPage, all.Count)).Take(perPage).ToList();
    }

    private static string PageUrl(HttpContext c, int page)
    {
        var query = c.Request.Query.Where(q => q.Key != "page").Select(q => $"{Uri.EscapeDataString(q.Key)}={Uri.EscapeDataString(q.Value.ToString())}");
        return $"{Site(c)}{c.Request.Path.ToUriComponent()}?{string.Join("&", query.Append($"page={page}"))}";
    }

    /// <summary>A query parameter; empty counts as absent.</summary>
    private static string? Q(HttpContext c, string name) => c.Request.Query[name].ToString() is { Length: > 0 } value ? value : null;

    /// <summary>A text field: false when present but neither a text nor null.</summary>
    private static bool Text(JsonElement body, string name, out string? value)
    {
        value = null;
        if (!body.TryGetProperty(name, out var field) || field.ValueKind == JsonValueKind.Null) return true;
        value = field.ValueKind == JsonValueKind.String ? field.GetString() : null;
        return value is not null;
    }

    /// <summary>A list of names: false when present but not an array of texts that are not blank.</summary>
    private static bool Names(JsonElement body, string name, out List<string> names)
    {
        names = [];
        if (!body.TryGetProperty(name, out var field) || field.ValueKind == JsonValueKind.Null) return true;
        if (field.ValueKind != JsonValueKind.Array) return false;
        foreach (var item in field.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString())) return false;
            names.Add(item.GetString()!.Trim());
        }

        return true;
    }

    private static User Me(HttpContext c) => (User)c.Items[typeof(User)]!;
    private static object Who(string login) => new { Login = login };
    private static string Site(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
    private static string Html(HttpContext c, Repo r, Issue i) => $"{Site(c)}/{r.FullName}/{(i.Pull is null ? "issues" : "pull")}/{i.Number}";
    private static string? Stamp(DateTimeOffset? at) => at?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    private static JsonObject Node(object value) => JsonSerializer.SerializeToNode(value, Store.Options)!.AsObject();
    /// <summary>Serialized at once, while the caller still holds the store's lock.</summary>
    private static IResult Json(object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, Store.Options), "application/json; charset=utf-8", statusCode: status);
    private static IResult Error(int status, string message) => Json(new { Message = message }, status);
    private static IResult NotFound() => Error(404, "Not Found");
    /// <summary>GitHub's 422: Validation Failed, with the reason in its errors.</summary>
    private static IResult Invalid(string message) => Json(new { Message = "Validation Failed", Errors = new[] { new { Message = message } } }, 422);
}
