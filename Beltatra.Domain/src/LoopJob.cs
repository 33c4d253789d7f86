using Beltatra.Domain.Connections;

namespace Beltatra.Domain.Loop;

/// <summary>
/// One job of an agent's loop: the act of a pratica (space, list, key) at the version it runs, and once it ended the
/// app's answer (null when it ended with none).
/// </summary>
public sealed record LoopJob(string Id, string AgentId, string SpaceId, string List, string Key, int ActVersion)
{
    public ConnectionToolResult? Answer { get; init; }
}
