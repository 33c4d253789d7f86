namespace Beltatra.Runtime;

// The queue payload with its counts and items.
public sealed record SpaceQueueDto(
	string Table,
	bool History,
	string Stamp,
	SpaceQueueCountsDto Counts,
	IReadOnlyList<SpaceQueueItemDto> Items );
