// A stand-in for GitHub's REST API, for tests and examples: not GitHub. Its program: reads --seed, --urls
// and --cert (command line or ASPNETCORE_ variables) and serves until stopped.
using System.Runtime.InteropServices;
using Beltatra.Stubs.GitHubApi;

var configuration = new ConfigurationBuilder().AddEnvironmentVariables("ASPNETCORE_").AddCommandLine(args).Build();
var (seed, url, cert) = (configuration["seed"], configuration["urls"] ?? "https://127.0.0.1:5443", configuration["cert"]);
if (seed is null || cert is null)
{
    Console.Error.WriteLine("Usage: GitHubApi --seed seed.json --cert localhost.pfx [--urls https://127.0.0.1:5443]");
    return 2;
}

var app = await GitHubApiStandIn.StartAsync(seed, url, cert);
// The stand-in's builder has no console lifetime (tests start many of them), so the program stops itself.
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
Console.WriteLine($"GitHub API stand-in (not GitHub) serves {seed} at {GitHubApiStandIn.Address(app)}; Ctrl+C stops it.");
await app.WaitForShutdownAsync();
return 0;

void Stop(PosixSignalContext signal)
{
    signal.Cancel = true;
    app.Lifetime.StopApplication();
}
