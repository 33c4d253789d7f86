using Beltatra.Domain.Knowledge;
using Beltatra.Infrastructure;

namespace Beltatra.Runtime;

/// <summary>
/// Route class for the profile endpoint, mapped by Map.
/// </summary>
internal static class ProfileRoutes
{
    /// <summary>Lists the stored profile facts about the user for the configured customer and installation.</summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/profile", async (IKnowledgeStore knowledge, BeltatraOptions opts, CancellationToken ct) =>
        {
            // Facts are always scoped to the configured customer and installation; the request
            // carries no identifiers of its own.
            var entries = await knowledge.ListProfileAsync(opts.CustomerId, opts.InstallationId, ct);
            return Results.Json(new ProfileDto(entries.Select(Dto).ToList()));
        });
    }

    private static ProfileFactDto Dto(ProfileFact fact)
    {
        // Said is the inverse of ToConfirm, so a fact still awaiting confirmation is reported with
        // Said false. At comes from the entry's revision creation time.
        return new ProfileFactDto(fact.Entry.Item.Id, KnowledgeWords.Of(fact.Topic), fact.Entry.Text, !fact.ToConfirm, fact.Entry.Revision.CreatedAt);
    }
}

/// <summary>One profile fact — <c>Id</c> its item id, <c>Topic</c> its topic word, <c>Text</c> what it is,
/// <c>Said</c> whether it no longer awaits confirmation, <c>At</c> when it was recorded.</summary>
public sealed record ProfileFactDto(string Id, string Topic, string Text, bool Said, DateTimeOffset At);

/// <summary>The profile — every stored fact about the user.</summary>
public sealed record ProfileDto(IReadOnlyList<ProfileFactDto> Facts);
