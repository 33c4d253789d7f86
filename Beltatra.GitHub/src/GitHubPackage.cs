using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Beltatra.Domain;
using Beltatra.Domain.Apps;
using Beltatra.Domain.Connections;
using Beltatra.Domain.Localization;
using Beltatra.Packages;

namespace Beltatra.GitHub;

/// <summary>The GitHub packaged app — the one place the package describes itself.</summary>
public sealed class GitHubPackage : IBeltatraApp
{
    public const string AppId = "github";
    public const string WebApp = "https://github.com";

    /// <summary>The app's version — it rides in the skills bundle.</summary>
    private static readonly Version Version = new(1, 0, 3);

    /// <summary>
    /// Built anew on each read, so the UiText lookups run every time the descriptor is read.
    /// </summary>
    public AppDescriptor Descriptor => new(
        Id: AppId,
        Name: UiText.Get("github.app.name"),
        Description: UiText.Get("github.app.description"),
        Vendor: Brand.Product,
        Category: AppCategory.Work,
        Version: Version,
        Way: AppWay.Of("own", "browser"))
    {
        Summary = UiText.Get("github.app.summary"),
        Icon = new AppIcon("github-invertocat-white.svg")
        {
            Field = "#1f2328",
            Scale = 0.6
        }
    };

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The one REST client for the GitHub API.
        services.AddSingleton(_ =>
        {
            // A singleton client keeps one handler for the process; the five-minute pooled
            // lifetime lets it pick up DNS changes without recreating it.
            var http = new HttpClient(new SocketsHttpHandler
            {
                // No silent redirects.
                AllowAutoRedirect = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5)
            })
            {
                // Above the client's own request timeout — a fallback only.
                Timeout = GitHubClient.RequestTimeout + TimeSpan.FromSeconds(5)
            };
            return new GitHubClient(http);
        });
        // The connector gets the same singleton client rather than one of its own.
        services.AddSingleton<IConnector>(provider => new GitHubConnector(provider.GetRequiredService<GitHubClient>()));
    }

    public IReadOnlyList<AppSkill> Skills(IConfiguration configuration)
        // The envelope's version is this app's own, declared just above.
        => SkillMarkdown.FromAssembly(typeof(GitHubPackage).Assembly, "Beltatra.GitHub.Skills.", Version, AppId);

    public IReadOnlyList<Uri> Sites(IConfiguration configuration)
        => [new Uri(WebApp)];

    /// <inheritdoc />
    public Uri McpServer => new("https://api.githubcopilot.com/mcp/");

    /// <inheritdoc />
    public PackagedApi Api(IConfiguration configuration) =>
        PackagedApi.FromAssembly(typeof(GitHubPackage).Assembly, "github-api.json", GitHubClient.DefaultAddress, GitHubConnector.TokenSecret)
            with { AddressSetting = GitHubConnector.ApiUrlSetting };
}
