namespace Beltatra.Runtime;

/// <summary>One Live.Queue instance (outbound publish queue) on a space.
/// <para><c>AgentId</c> — the producing agent. <c>Title</c> — optional display label.
/// <c>Table</c> — the publish table name. <c>Look</c> — pending drafts. <c>Ready</c> — drafts
/// ready to publish. <c>Taken</c> — drafts held by an in-progress broadcast.
/// <c>Stamp</c> — when the counts were last published.</para></summary>
public sealed record LiveQueueDto(string SpaceId, string AgentId, string Title, string Table, int Look, int Ready, int Taken, string Stamp);

/// <summary>Queue counts of a space, one per state.</summary>
public sealed record SpaceQueueCountsDto(int Review, int Ready, int Taken, int Failed, int Done, int Discarded);
