/*
 * Reads profile facts from profile.json in the configured data folder and returns those of one
 * customer and installation. Each call reads and parses the whole file anew, keeping no state
 * between calls.
 */
using System.Text.Json;
using Beltatra.Domain.Knowledge;

namespace Beltatra.Infrastructure.Knowledge;

/// <summary>The profile facts of profile.json in the data folder, each for a customer and an installation.</summary>
public sealed class JsonKnowledgeStore(BeltatraOptions options) : IKnowledgeStore
{
    private sealed record StoredFact(string Customer, string Installation, string Id, string Topic, string Text, bool ToConfirm, DateTimeOffset CreatedAt);

    public async Task<IReadOnlyList<ProfileFact>> ListProfileAsync(string customer, string installation, CancellationToken ct)
    {
        var path = Path.Combine(options.DataFolder, "profile.json");
        // With no file yet, the profile is empty rather than an error.
        if (!File.Exists(path))
            return [];
        await using var stream = File.OpenRead(path);
        // A file holding JSON null reads as no facts.
        var facts = await JsonSerializer.DeserializeAsync<List<StoredFact>>(stream, JsonSerializerOptions.Web, ct) ?? [];
        // Customer and installation must both match exactly, case included; each fact's creation
        // time becomes its revision.
        return facts.Where(fact => fact.Customer == customer && fact.Installation == installation)
            .Select(fact => new ProfileFact(new KnowledgeEntry(new KnowledgeItem(fact.Id), fact.Text, new KnowledgeRevision(fact.CreatedAt)), fact.Topic, fact.ToConfirm))
            .ToList();
    }
}
