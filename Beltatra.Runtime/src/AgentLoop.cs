using System.Text.Json;
using Beltatra.Domain.Connections;
using Beltatra.Domain.Loop;
using Beltatra.Domain.Spaces;
using Beltatra.Infrastructure.Spaces;

namespace Beltatra.Infrastructure.Loop;

/// <summary>
/// The agents' loop: runs queued jobs in the background, one at a time per agent, each act through its connection's
/// connector, then tells the items feature that the job ended.
/// </summary>
public sealed class AgentLoop(IServiceProvider services, ILogger<AgentLoop> log)
{
    private readonly Lock gate = new();
    private readonly List<LoopJob> queued = [];
    private readonly HashSet<string> running = [];

    public void Queue(LoopJob job)
    {
        bool start;
        lock (gate)
        {
            queued.Add(job);
            start = running.Add(job.AgentId);
        }
        if (start)
            _ = Task.Run(() => RunAsync(job.AgentId));
    }

    /// <summary>The job of that id while it waits, not started; else null.</summary>
    public LoopJob? Queued(string id)
    {
        lock (gate)
            return queued.FirstOrDefault(job => job.Id == id);
    }

    public bool IsQueued(string id) => Queued(id) is not null;

    /// <summary>Takes a job that has not started out of the queue; false when it is not there.</summary>
    public bool Withdraw(string id)
    {
        lock (gate)
            return queued.RemoveAll(job => job.Id == id) > 0;
    }

    private async Task RunAsync(string agentId)
    {
        while (true)
        {
            LoopJob? job;
            lock (gate)
            {
                job = queued.FirstOrDefault(one => one.AgentId == agentId);
                if (job is null)
                {
                    running.Remove(agentId);
                    return;
                }
                queued.Remove(job);
            }
            try
            {
                await RunJobAsync(job);
            }
            catch (Exception failure)
            {
                log.LogError(failure, "The loop job {Job} of {Agent} could not end", job.Id, agentId);
            }
        }
    }

    private async Task RunJobAsync(LoopJob job)
    {
        // A job whose pratica no longer holds it was stopped: it does not run.
        if (await services.GetRequiredService<SpaceService>().ActOfJobAsync(job, CancellationToken.None) is not { } act)
            return;
        ConnectionToolResult? answer = null;
        try
        {
            var tool = act.Tool.Split('.', 2);
            var connection = services.GetRequiredService<AgentConnections>().For(job.AgentId, tool[0]);
            answer = connection is null
                ? ConnectionToolResult.Failure(SpaceItemActReasons.Words(SpaceItemActReasons.Off))
                : await connection.Connector.InvokeAsync(tool[^1], JsonSerializer.SerializeToElement(act.Arguments), connection.Access, CancellationToken.None);
        }
        catch (Exception failure)
        {
            log.LogWarning(failure, "The act of loop job {Job} ended with no answer", job.Id);
        }
        await services.GetRequiredService<ISpaceItems>().ActEndedAsync(job with { Answer = answer }, CancellationToken.None);
    }
}

/// <summary>Takes jobs out of the loop before they start.</summary>
public sealed class JobStopper(AgentLoop loop)
{
    /// <summary>Takes the job out of the queue when it has not started; false when it is no longer there.</summary>
    public Task<bool> WithdrawnAsync(LoopJob job) => Task.FromResult(loop.Withdraw(job.Id));
}
