/*
 * Request payloads naming a queue entry by key, optionally with a target state.
 */
using Beltatra.Domain;
using Beltatra.Infrastructure;
using Beltatra.Packages;

namespace Beltatra.Runtime;

public sealed record SpaceQueueKeyDto(string Key);
public sealed record SpaceQueueMoveDto(string Key, string State);
