using System.Reflection;
using Beltatra.Domain.Apps;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Beltatra.Packages;

/// <summary>A packaged app the runtime loads: its descriptor, services, skills, sites, MCP server and API.</summary>
public interface IBeltatraApp
{
    AppDescriptor Descriptor { get; }

    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    IReadOnlyList<AppSkill> Skills(IConfiguration configuration);

    IReadOnlyList<Uri> Sites(IConfiguration configuration);

    /// <summary>The address of the MCP server that the app's maker serves for it.</summary>
    Uri McpServer { get; }

    /// <summary>The app's API: its description, its default address, the setting that changes it and the secret it authenticates with.</summary>
    PackagedApi Api(IConfiguration configuration);
}

/// <summary>An app's skills: one per embedded markdown resource whose name starts with the prefix.</summary>
public static class SkillMarkdown
{
    public static IReadOnlyList<AppSkill> FromAssembly(Assembly assembly, string prefix, Version version, string appId)
        => assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal) && name.EndsWith(".md", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(name => new AppSkill(appId, name[prefix.Length..^3], version, Read(assembly, name)))
            .ToList();

    internal static string Read(Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"{assembly.GetName().Name} holds no resource {resource}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

/// <summary>An app's API description, its default address, the setting that changes it, and the secret it authenticates with.</summary>
public sealed record PackagedApi(string Description, Uri DefaultAddress, string Secret)
{
    public string? AddressSetting { get; init; }

    public static PackagedApi FromAssembly(Assembly assembly, string resource, Uri defaultAddress, string secret)
        => new(SkillMarkdown.Read(assembly, resource), defaultAddress, secret);
}
