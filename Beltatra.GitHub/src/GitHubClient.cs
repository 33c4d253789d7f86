using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Beltatra.GitHub;

/// <summary>
/// The REST client for GitHub's API: sends the token and the headers GitHub expects, bounds each request by
/// RequestTimeout, and answers the body or throws a GitHubException whose kind follows the HTTP answer.
/// </summary>
public sealed class GitHubClient(HttpClient http)
{
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>GitHub's public API.</summary>
    public static readonly Uri DefaultAddress = new("https://api.github.com/");

    /// <summary>The API address a setting names: the default when unset, null when it is not an absolute https address.</summary>
    public static Uri? AddressOf(string? setting)
    {
        if (string.IsNullOrWhiteSpace(setting))
            return DefaultAddress;
        return Uri.TryCreate(setting.Trim(), UriKind.Absolute, out var api) && api.Scheme == Uri.UriSchemeHttps ? api : null;
    }

    public Task<GitHubAnswer> GetAsync(Uri api, string token, string path, IReadOnlyList<KeyValuePair<string, string>> query,
        CancellationToken ct)
    {
        var address = query.Count == 0
            ? path
            : path + "?" + string.Join("&", query.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));
        return SendAsync(HttpMethod.Get, api, token, address, null, ct);
    }

    public Task<GitHubAnswer> PostAsync(Uri api, string token, string path, object body, CancellationToken ct)
        => SendAsync(HttpMethod.Post, api, token, path, body, ct);

    public Task<GitHubAnswer> PatchAsync(Uri api, string token, string path, object body, CancellationToken ct)
        => SendAsync(HttpMethod.Patch, api, token, path, body, ct);

    public Task<GitHubAnswer> DeleteAsync(Uri api, string token, string path, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, api, token, path, null, ct);

    private async Task<GitHubAnswer> SendAsync(HttpMethod method, Uri api, string token, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(api.AbsoluteUri.TrimEnd('/') + path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
        request.Headers.UserAgent.ParseAdd("Beltatra-GitHub/1.0");
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bound.CancelAfter(RequestTimeout);
        try
        {
            using var response = await http.SendAsync(request, bound.Token);
            var text = await response.Content.ReadAsStringAsync(bound.Token);
            if (response.IsSuccessStatusCode)
                return new GitHubAnswer(text, response.Headers.TryGetValues("Link", out var links)
                    && links.Any(link => link.Contains("rel=\"next\"", StringComparison.Ordinal)));
            throw Failure(response, text);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new GitHubException(GitHubErrorKind.Timeout, $"GitHub did not answer within {RequestTimeout.TotalSeconds:0} seconds.", null);
        }
        catch (HttpRequestException failure)
        {
            throw new GitHubException(GitHubErrorKind.Unreachable, $"GitHub could not be reached at {api.Host}: {failure.Message}", null);
        }
    }

    /// <summary>
    /// The failure an HTTP answer that is not a success stands for, with GitHub's own message and the reasons of its
    /// errors: each one's message, or its resource, field and code where it has none.
    /// </summary>
    private static GitHubException Failure(HttpResponseMessage response, string text)
    {
        string? said = null;
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String)
                said = message.GetString();
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("errors", out var errors)
                && errors.ValueKind == JsonValueKind.Array)
            {
                var reasons = string.Join("; ", errors.EnumerateArray().Where(error => error.ValueKind == JsonValueKind.Object)
                    .Select(error => Said(error, "message") ?? string.Join(" ",
                        new[] { Said(error, "resource"), Said(error, "field"), Said(error, "code") }.OfType<string>()))
                    .Where(reason => reason.Length > 0));
                if (reasons.Length > 0)
                    said = said is null ? reasons : $"{said}: {reasons}";
            }
        }
        catch (JsonException)
        {
        }

        var spent = response.Headers.TryGetValues("X-RateLimit-Remaining", out var remaining) && remaining.FirstOrDefault() == "0";
        var status = (int)response.StatusCode;
        // GitHub's secondary rate limit: a 429, or a 403 with Retry-After.
        var slowed = response.StatusCode == HttpStatusCode.TooManyRequests || response.Headers.RetryAfter is not null;
        var (kind, words) = response.StatusCode switch
        {
            HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests when spent =>
                (GitHubErrorKind.LimitSpent, "The token's GitHub rate limit is spent for now."),
            HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests when slowed =>
                (GitHubErrorKind.RateLimited, "GitHub asks to slow down: too many requests just now."),
            HttpStatusCode.Unauthorized => (GitHubErrorKind.TokenRefused, "GitHub refused the connection's token."),
            HttpStatusCode.Forbidden => (GitHubErrorKind.Forbidden, "GitHub forbids this to the connection's token."),
            HttpStatusCode.NotFound => (GitHubErrorKind.NotFound, "GitHub found nothing there."),
            HttpStatusCode.Gone => (GitHubErrorKind.Gone, "GitHub answers that it is gone."),
            HttpStatusCode.Conflict => (GitHubErrorKind.Conflict, "GitHub answers that it conflicts with the repository's state."),
            HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => (GitHubErrorKind.BadRequest, "GitHub refused the request as written."),
            _ when status >= 500 => (GitHubErrorKind.ServerError, $"GitHub failed on its side ({status})."),
            _ => (GitHubErrorKind.InvalidResponse, $"GitHub answered {status}, which this connector does not read."),
        };
        return new GitHubException(kind, said is null ? words : $"{words} GitHub said: {said}", said);
    }

    /// <summary>A text member of a JSON object; null when it is missing, empty or no text.</summary>
    private static string? Said(JsonElement error, string name)
        => error.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text
            ? text : null;
}

/// <summary>A successful answer of GitHub: its body, and whether a next page follows (the Link header's rel="next").</summary>
public sealed record GitHubAnswer(string Body, bool HasNext)
{
    /// <summary>The body parsed; an InvalidResponse when it is not JSON.</summary>
    public JsonDocument Json()
    {
        try
        {
            return JsonDocument.Parse(Body);
        }
        catch (JsonException)
        {
            throw new GitHubException(GitHubErrorKind.InvalidResponse, "GitHub's answer was not JSON.", null);
        }
    }
}

/// <summary>A GitHub request that failed: its kind, the words for the model, and GitHub's own message.</summary>
public sealed class GitHubException(GitHubErrorKind kind, string message, string? said) : Exception(message)
{
    public GitHubErrorKind Kind { get; } = kind;

    public string? Said { get; } = said;
}
