// The GitHub app's example: does the host's part and no more. It creates GitHubPackage, lets it configure its
// services, takes its IConnector, and runs `verify` or one operation on a connection made of the command line.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Beltatra.Domain.Connections;
using Beltatra.GitHub;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var package = new GitHubPackage();
var configuration = new ConfigurationBuilder().Build();
var services = new ServiceCollection();
package.ConfigureServices(services, configuration);
// The provider is disposed when the program returns; GetRequiredService throws if the package
// registered no IConnector.
using var provider = services.BuildServiceProvider();
var connector = provider.GetRequiredService<IConnector>();
// Web defaults print camelCase names, and the relaxed encoder leaves non-ASCII and HTML-sensitive
// characters unescaped in what is printed.
var shown = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

// Without an address, a token and a command, the package's own description and skills are printed
// instead: exit code 0 when no arguments were given, 2 for one or two.
if (args.Length < 3)
{
    var api = package.Api(configuration);
    Console.WriteLine(JsonSerializer.Serialize(new
    {
        descriptor = package.Descriptor,
        sites = package.Sites(configuration),
        mcp = package.McpServer,
        api = new { address = api.DefaultAddress, setting = api.AddressSetting, api.Secret, paths = JsonNode.Parse(api.Description)!["paths"] },
    }, shown));
    foreach (var skill in package.Skills(configuration))
        Console.WriteLine($"--- skill {skill.Name} {skill.Version}\n{skill.Markdown}");
    Console.Error.WriteLine("usage: dotnet run --project examples/GitHubExample -- <api_url> <token> verify | <operation> '<json arguments>'");
    return args.Length == 0 ? 0 : 2;
}

// args[0] becomes the API address setting and args[1] the token secret, each under the key the
// connector reads.
var access = new ConnectionAccess(new Dictionary<string, string> { [GitHubConnector.ApiUrlSetting] = args[0] },
    new Dictionary<string, string> { [GitHubConnector.TokenSecret] = args[1] });
if (args[2] == "verify")
{
    var verification = await connector.VerifyAsync(access, CancellationToken.None);
    Console.WriteLine($"{verification.Outcome}: {verification.Message}");
    // Exit code 0 only for an accepted verification; every other outcome gives 1.
    return verification.Outcome == ConnectionVerificationOutcome.Accepted ? 0 : 1;
}

// Without a fourth argument the operation gets an empty object; text that is not JSON throws here
// and ends the program.
using var arguments = JsonDocument.Parse(args.Length > 3 ? args[3] : "{}");
var result = await connector.InvokeAsync(args[2], arguments.RootElement, access, CancellationToken.None);
Console.WriteLine($"{result.Outcome}: {result.Message}{(result.Said is null ? "" : $" (GitHub said: {result.Said})")}");
if (result.Body is not null)
    Console.WriteLine(JsonSerializer.Serialize(JsonDocument.Parse(result.Body), shown));
return result.Outcome == ConnectionToolOutcome.Success ? 0 : 1;
