using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Beltatra.Domain.Connections;
using Beltatra.Domain.Spaces;

namespace Beltatra.Infrastructure.Spaces;

/// <summary>
/// A source read live: its kind and id, its name, whether it exists, its text, the code of why it cannot be shown
/// (missing, too_large, not_text, not_a_read, no_connection, refused), and whether it reads in a fixed-width font.
/// </summary>
public sealed record SpaceSourceRead(string Kind, string Id, string? Name, bool Exists, string? Text, string? Code, bool Mono);

/// <summary>Reads a pratica's source live: a file of this PC, a coworker's artifact or attachment, or a connection's read.</summary>
public sealed class SpaceLiveDetails(BeltatraOptions options, AgentConnections connections)
{
    /// <summary>The most of a file that is shown.</summary>
    public const int MostBytes = 512 * 1024;

    public async Task<SpaceSourceRead> ReadSourceAsync(Space space, JsonObject source, CancellationToken ct)
    {
        var label = source["label"]?.GetValue<string>();
        if (source["path"]?.GetValue<string>() is { } path)
            return await FileAsync(new SpaceSourceRead("path", path, label ?? Path.GetFileName(path), false, null, null, false), path, ct);
        foreach (var kind in new[] { "artifact", "attachment" })
        {
            if (source[kind]?.GetValue<string>() is { } id)
                return await FileAsync(new SpaceSourceRead(kind, id, label ?? id, false, null, null, false),
                    Path.GetFileName(id) == id ? Path.Combine(options.DataFolder, kind + "s", id) : null, ct);
        }

        var name = source["connection"]!.GetValue<string>();
        var operation = source["operation"]!.GetValue<string>();
        var read = new SpaceSourceRead("connection", operation, label ?? name, false, null, null, true);
        var tool = operation.Split('.', 2);
        if (connections.Named(name, space.AgentId) is not { } connection || connection.App != tool[0])
            return read with { Code = "no_connection" };
        if (connection.Connector.Descriptor.Operations.FirstOrDefault(one => one.Name == tool[1]) is not { Effect: ToolEffect.Read })
            return read with { Code = "not_a_read" };
        var answer = await connection.Connector.InvokeAsync(tool[1], JsonSerializer.SerializeToElement(source["arguments"] ?? new JsonObject()),
            connection.Access, ct);
        return answer.Outcome == ConnectionToolOutcome.Success
            ? read with { Exists = true, Text = answer.Body }
            : read with { Code = "refused", Text = answer.Said ?? answer.Message };
    }

    private static async Task<SpaceSourceRead> FileAsync(SpaceSourceRead read, string? path, CancellationToken ct)
    {
        if (path is null || !File.Exists(path))
            return read with { Code = "missing" };
        if (new FileInfo(path).Length > MostBytes)
            return read with { Exists = true, Code = "too_large" };
        var bytes = await File.ReadAllBytesAsync(path, ct);
        try
        {
            var text = new UTF8Encoding(false, true).GetString(bytes);
            return text.Contains('\0') ? read with { Exists = true, Code = "not_text" } : read with { Exists = true, Text = text };
        }
        catch (DecoderFallbackException)
        {
            return read with { Exists = true, Code = "not_text" };
        }
    }
}
