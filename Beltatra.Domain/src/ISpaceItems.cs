using Beltatra.Domain.Loop;

namespace Beltatra.Domain.Spaces;

/// <summary>The loop's edge to the items feature.</summary>
public interface ISpaceItems
{
    /// <summary>Called once a loop job has ended.</summary>
    Task ActEndedAsync(LoopJob job, CancellationToken ct);
}
