namespace Beltatra.Infrastructure.Routines;

/// <summary>A routine of a space: what it is called, how often it runs, and the runs the space's file records.</summary>
public sealed record Routine(string Id, string Title, int EveryMinutes, IReadOnlyList<DateTimeOffset>? Runs);

/// <summary>When a routine last ran, if ever, and when it runs next.</summary>
public sealed record RoutineWhen(DateTimeOffset? Last, DateTimeOffset Next);

/// <summary>Answers of a routine's runs; it runs nothing.</summary>
public sealed class RoutineCoordinator
{
    /// <summary>The last recorded run, and the next one an interval after it; a routine that never ran is due now.</summary>
    public Task<RoutineWhen> WhenAsync(Routine routine, CancellationToken ct)
    {
        DateTimeOffset? last = routine.Runs is { Count: > 0 } runs ? runs.Max() : null;
        return Task.FromResult(new RoutineWhen(last, last?.AddMinutes(routine.EveryMinutes) ?? DateTimeOffset.UtcNow));
    }
}
