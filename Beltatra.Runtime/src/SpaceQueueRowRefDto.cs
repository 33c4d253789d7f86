using System.Text.Json.Nodes;

namespace Beltatra.Runtime;

// A row this item refers to, with its table and key.
public sealed record SpaceQueueRowRefDto(
	string Table,
	JsonObject Key );
