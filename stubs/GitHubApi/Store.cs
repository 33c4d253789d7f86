// A stand-in for GitHub's REST API, for tests and examples: not GitHub. This file holds its data, read
// from a seed file at its start and kept in memory; its writes change it, nothing is saved.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Beltatra.Stubs.GitHubApi;

/// <summary>The seed file and, once loaded, the stand-in's whole state. Callers lock it while they use it.</summary>
internal sealed class Store
{
    /// <summary>Snake-case names, as GitHub writes them, for the seed and for every answer.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public List<User> Users { get; set; } = [];
    public List<Repo> Repos { get; set; } = [];

    /// <summary>The id the next comment gets; comments are numbered across all repositories.</summary>
    [JsonIgnore] public long NextCommentId { get; set; } = 1001;

    /// <summary>Reads a seed file: its files' texts become bytes, its comments get ids from 1001 on.</summary>
    public static Store Load(string seedFile)
    {
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(seedFile), Options)
                    ?? throw new InvalidDataException($"{seedFile} holds no seed.");
        foreach (var repo in store.Repos)
        {
            foreach (var (path, value) in repo.Files)
                repo.Blobs[path.Trim('/')] = value.ValueKind == JsonValueKind.String
                    ? Encoding.UTF8.GetBytes(value.GetString()!)
                    : value.ValueKind == JsonValueKind.Object && value.TryGetProperty("base64", out var coded)
                        ? Convert.FromBase64String(coded.GetString() ?? "")
                        : throw new InvalidDataException($"{repo.FullName}/{path}: a file is a text or {{\"base64\": \"...\"}}.");
            foreach (var issue in repo.Issues)
            {
                repo.AddLabels(issue, [.. issue.Labels]);
                foreach (var comment in issue.Comments) comment.Id = store.NextCommentId++;
            }
        }

        return store;
    }

    public User? UserOf(string token) => token.Length == 0 ? null : Users.Find(user => user.Token == token);

    /// <summary>The repositories the user is a member of: the only ones it sees.</summary>
    public IEnumerable<Repo> Seen(User user) => Repos.Where(repo => repo.Members.Contains(user.Login, StringComparer.OrdinalIgnoreCase));

    /// <summary>A repository the user sees, by owner/name in any case; null otherwise.</summary>
    public Repo? Find(User user, string fullName) =>
        Seen(user).FirstOrDefault(repo => repo.FullName.Equals(fullName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A user: the token that names it, and its login.</summary>
internal sealed class User
{
    public string Token { get; set; } = "";
    public string Login { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>A repository: its members (who see it and may be assigned), labels, issues and pulls, and files.</summary>
internal sealed class Repo
{
    public string FullName { get; set; } = "";
    public bool Private { get; set; }
    public bool Archived { get; set; }
    public string? Description { get; set; }
    public string DefaultBranch { get; set; } = "main";
    public DateTimeOffset PushedAt { get; set; }
    public List<string> Members { get; set; } = [];
    public List<Label> Labels { get; set; } = [];
    public List<Issue> Issues { get; set; } = [];

    /// <summary>The seed's files: path → text, or {"base64": ...} for a binary one.</summary>
    public Dictionary<string, JsonElement> Files { get; set; } = [];

    /// <summary>The files' bytes by path, in path order.</summary>
    [JsonIgnore] public SortedDictionary<string, byte[]> Blobs { get; } = new(StringComparer.Ordinal);

    public string Owner => FullName.Split('/')[0];

    public Label? Label(string name) => Labels.Find(label => label.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<Label> LabelsOf(Issue issue) => issue.Labels.Select(name => Label(name) ?? new Label { Name = name });

    /// <summary>Puts the labels on the issue, as the repository spells them; a missing one is made first.</summary>
    public void AddLabels(Issue issue, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            var label = Label(name);
            if (label is null) Labels.Add(label = new Label { Name = name });
            issue.Labels.RemoveAll(on => on.Equals(name, StringComparison.OrdinalIgnoreCase));
            issue.Labels.Add(label.Name);
        }
    }
}

internal sealed class Label
{
    public string Name { get; set; } = "";
    public string Color { get; set; } = "ededed";
    public string? Description { get; set; }
}

/// <summary>An issue, or a pull request when <see cref="Pull"/> is set: both share the repository's numbers.</summary>
internal sealed class Issue
{
    public int Number { get; set; }
    public string Title { get; set; } = "";
    public string? Body { get; set; }
    public string State { get; set; } = "open";
    public string? StateReason { get; set; }
    public string User { get; set; } = "";
    public List<string> Labels { get; set; } = [];
    public List<string> Assignees { get; set; } = [];
    public string? Milestone { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public List<Comment> Comments { get; set; } = [];
    public Pull? Pull { get; set; }
}

internal sealed class Comment
{
    public long Id { get; set; }
    public string User { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string Body { get; set; } = "";
}

/// <summary>What makes an issue a pull request: its branches, state of merge and changed files.</summary>
internal sealed class Pull
{
    public string Head { get; set; } = "";
    public string Base { get; set; } = "main";
    public bool Draft { get; set; }
    public bool Merged { get; set; }
    public string MergeableState { get; set; } = "clean";
    public int ReviewComments { get; set; }
    public List<ChangedFile> Files { get; set; } = [];
}

internal sealed record ChangedFile(string Filename, string Status, int Additions, int Deletions, string? Patch);
