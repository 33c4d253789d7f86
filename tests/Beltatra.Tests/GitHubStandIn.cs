/*
 * Starts the stubbed GitHub API for one test class on a loopback HTTPS port the system picks,
 * seeded from seed.json beside the test build and served with the checkout's localhost
 * certificate, and hands out the connector and access that point at it. Address stays empty until
 * InitializeAsync has run.
 */
using Beltatra.Domain.Connections;
using Beltatra.GitHub;
using Beltatra.Stubs.GitHubApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Beltatra.Tests;

/// <summary>The GitHub stand-in of stubs/, started for a test class on a free loopback port.</summary>
public sealed class GitHubStandIn : IAsyncLifetime
{
    private WebApplication? app;

    public string Address { get; private set; } = "";

    /// <summary>The checkout's root, where Beltatra.slnx is.</summary>
    public static string Root
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test build folder until it finds the solution file.
            while (!File.Exists(Path.Combine(folder.FullName, "Beltatra.slnx")))
                folder = folder.Parent!;
            return folder.FullName;
        }
    }

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port; Address then reads back the port actually
        // bound.
        app = await GitHubApiStandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "GitHubApi", "seed.json"), "https://127.0.0.1:0",
            Path.Combine(Root, "stubs", "certs", "localhost.pfx"));
        Address = GitHubApiStandIn.Address(app);
    }

    public async Task DisposeAsync() => await app!.DisposeAsync();

    /// <summary>The GitHub app's connector, as a host joins it: through GitHubPackage.ConfigureServices.</summary>
    public static IConnector Connector()
    {
        var services = new ServiceCollection();
        new GitHubPackage().ConfigureServices(services, new ConfigurationBuilder().Build());
        // Each call builds a new service provider, so every caller gets a connector of its own.
        return services.BuildServiceProvider().GetRequiredService<IConnector>();
    }

    public ConnectionAccess Access(string token = "test-token", string? address = null)
        => new(new Dictionary<string, string> { ["api_url"] = address ?? Address }, new Dictionary<string, string> { ["token"] = token });
}
