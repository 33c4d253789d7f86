using Beltatra.Infrastructure.Routines;
using Beltatra.Infrastructure.Spaces;

namespace Beltatra.Runtime;

/// <summary>One routine of a space: its id, title, interval, and when it last ran and runs next.</summary>
public sealed record RoutineDto(string Id, string Title, int EveryMinutes, DateTimeOffset? LastRun, DateTimeOffset NextRun);

/// <summary>How a space works: its words and its routines.</summary>
public sealed record SpaceHowDto(string Text, IReadOnlyList<RoutineDto> Routines)
{
    public static SpaceHowDto From(SpaceHow how, IReadOnlyList<RoutineDto> routines) => new(how.Text, routines);
}

/// <summary>Maps a routine and its runs to what the API shows.</summary>
public static class RoutineApiMapper
{
    public static async Task<RoutineDto> FromAsync(Routine routine, RoutineCoordinator coordinator, CancellationToken ct)
    {
        var when = await coordinator.WhenAsync(routine, ct);
        return new RoutineDto(routine.Id, routine.Title, routine.EveryMinutes, when.Last, when.Next);
    }
}
