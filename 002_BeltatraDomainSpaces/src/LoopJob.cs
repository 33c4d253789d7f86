namespace Beltatra.Domain.Loop;

/// <summary>One job of an agent's loop: the act of a pratica (space, list, key) at the version it runs.</summary>
public sealed record LoopJob(string Id, string AgentId, string SpaceId, string List, string Key, int ActVersion);
