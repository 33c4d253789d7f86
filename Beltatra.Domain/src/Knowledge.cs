using Beltatra.Domain.Localization;

namespace Beltatra.Domain.Knowledge;

/// <summary>What is known about the user, kept for a customer and an installation.</summary>
public interface IKnowledgeStore
{
    /// <summary>The profile facts about the user of that customer and installation.</summary>
    Task<IReadOnlyList<ProfileFact>> ListProfileAsync(string customer, string installation, CancellationToken ct);
}

/// <summary>One known thing: its item, its text and the revision that wrote it.</summary>
public sealed record KnowledgeEntry(KnowledgeItem Item, string Text, KnowledgeRevision Revision);

public sealed record KnowledgeItem(string Id);

public sealed record KnowledgeRevision(DateTimeOffset CreatedAt);

/// <summary>A fact of the user's profile, its topic, and whether it still waits for the user to confirm it.</summary>
public sealed record ProfileFact(KnowledgeEntry Entry, string Topic, bool ToConfirm);

/// <summary>The words a topic shows.</summary>
public static class KnowledgeWords
{
    /// <summary>The topic's line, or the topic itself when it has none.</summary>
    public static string Of(string topic)
    {
        var key = "knowledge.topic_" + topic;
        var words = UiText.Get(key);
        return words == key ? topic : words;
    }
}
