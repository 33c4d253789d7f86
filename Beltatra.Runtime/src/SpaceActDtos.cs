using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Beltatra.Domain.Spaces;

namespace Beltatra.Runtime;

/// <summary>One column as the client shows it: its name, type and label.</summary>
public sealed record SpaceColumnDto(string Name, string Type, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Label)
{
    public static IReadOnlyList<SpaceColumnDto> List(IEnumerable<SpaceColumn> columns)
        => columns.Select(column => new SpaceColumnDto(column.Name, column.Type, column.Label)).ToList();
}

/// <summary>
/// One field of an act's form: its name, label, kind, whether required, its choices and description, whether the operator
/// edits it, its value and who gave it, whether it is a destination or a reference, the words shown for it and its flags.
/// </summary>
public sealed record SpaceQueueActFieldDto(
    string Name,
    string Label,
    string Kind,
    bool Required,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Choices,
    string Description,
    bool Editable,
    JsonNode? Value,
    string Giver,
    bool Destination,
    bool Reference,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Shown,
    IReadOnlyList<string> Flags);

/// <summary>An operator's edit of the act seen at a version and digest: the values it changes.</summary>
public sealed record SpaceQueueActEditDto(string Key, int? Version, string? Digest, JsonObject? Values);

/// <summary>A click that starts the act seen at a version and digest; Asked when the operator confirmed a high act.</summary>
public sealed record SpaceQueueActClickDto(string Key, int? Version, string? Digest, bool? Asked);

/// <summary>A started act: the loop job that runs it.</summary>
public sealed record SpaceQueueActStartedDto(string JobId);

/// <summary>
/// A pratica's source read live: its kind and id, its name, whether it exists, its text, the code and line of why it
/// cannot be shown, and whether it reads in a fixed-width font.
/// </summary>
public sealed record SpaceQueueSourceDto(
    string Kind,
    string Id,
    string? Name,
    bool Exists,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Text,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Code,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Line,
    bool Mono);
