namespace Beltatra.Runtime;

// One labelled pair of values and whether they match.
public sealed record SpaceQueuePairDto(
	string Label,
	string Here,
	string There,
	bool Same );
