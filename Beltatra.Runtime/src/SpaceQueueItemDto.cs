using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Beltatra.Domain.Spaces;

namespace Beltatra.Runtime;

// One queue item as sent to the client.
public sealed record SpaceQueueItemDto(
	string Key,
	string Title,
	string State,
	string Origin,
	JsonObject Values,
	string UpdatedBy,
	DateTimeOffset Created,
	DateTimeOffset Updated,
	DateTimeOffset? Seen,
	DateTimeOffset? ClosedAt,
	[property: JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull )]
	string? Reason,
	
	bool HasNote,
	bool HasCompare,
	bool HasSource,
	
	[property: JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull )]
	SpaceQueueRowRefDto? Row,
	
	// Act state for this item.
	bool HasAct = false,
	bool ActRunning = false,
	bool ActChanged = false,
	[property: JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull )]
	string? ActNote = null )
{
	// Project the stored item into its display payload.
	public static SpaceQueueItemDto From( SpaceItem item )
		=> new(
			item.Key, item.Title, item.State, item.Origin, item.Values,
			item.UpdatedBy, item.Created, item.Updated, item.Seen,
			item.ClosedAt, item.Reason, item.Note is not null,
			item.Compare.Count > 0, item.Source is not null,
			item.Row is null
				? null
				: new SpaceQueueRowRefDto( item.Row.Table, item.Row.Key ),
			item.HasAct, item.Running, item.ActChanged, item.ActNote );
}
