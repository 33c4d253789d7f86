using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

namespace Beltatra.Domain.Spaces;

/// <summary>A coworker's write to a pratica, as SpaceItemBook.Read leaves it: a member left null keeps what is recorded.</summary>
public sealed record SpaceItemWrite(string Key)
{
    public string? Title { get; init; }

    public JsonObject? Values { get; init; }

    public string? Note { get; init; }

    public JsonObject? Source { get; init; }

    public IReadOnlyList<SpaceItemPair>? Compare { get; init; }

    public SpaceItemRow? Row { get; init; }

    public string? State { get; init; }

    public SpaceItemActMembers? Act { get; init; }
}

/// <summary>Why a write or a move was refused: a code and the words that say what to do.</summary>
public sealed record SpaceItemRefusal(string Code, string Message);

/// <summary>
/// What a write or a move leaves: the pratica and the event of the audit, or the refusal; <c>Created</c> when a new
/// pratica was made, <c>Unchanged</c> when nothing changed.
/// </summary>
public sealed record SpaceItemResult(SpaceItem? Item, SpaceItemEvent? Event, SpaceItemRefusal? Refusal = null, bool Created = false, bool Unchanged = false)
{
    /// <summary>The act revision the write brought, if any.</summary>
    public SpaceItemAct? NewAct { get; init; }

    [MemberNotNullWhen(false, nameof(Refusal))]
    public bool Ok => Refusal is null;

    public static SpaceItemResult Refused(string code, string message) => new(null, null, new SpaceItemRefusal(code, message));
}
