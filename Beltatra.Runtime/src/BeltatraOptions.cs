using Beltatra.Domain.Connections;

namespace Beltatra.Infrastructure;

/// <summary>The runtime's settings (section «Beltatra»): who it runs for, where its data lives, and its connections.</summary>
public sealed class BeltatraOptions
{
    public string CustomerId { get; set; } = "";

    public string InstallationId { get; set; } = "";

    /// <summary>The data folder: spaces/&lt;id&gt;.json, artifacts/, attachments/ and profile.json.</summary>
    public string DataFolder { get; set; } = "data";

    /// <summary>Whether the item queues are on; off, every table reads as having no list.</summary>
    public bool Queues { get; set; } = true;

    public List<ConnectionOptions> Connections { get; set; } = [];
}

/// <summary>One connection: its name, its app, the agents that may use it, its settings and its secrets.</summary>
public sealed class ConnectionOptions
{
    public string Name { get; set; } = "";

    public string App { get; set; } = "";

    public List<string> Agents { get; set; } = [];

    public Dictionary<string, string> Settings { get; set; } = [];

    public Dictionary<string, string> Secrets { get; set; } = [];
}

/// <summary>A connection an agent may use, with its app's connector.</summary>
public sealed record AgentConnection(string Name, string App, IConnector Connector, ConnectionAccess Access);

/// <summary>The configured connections, each joined to the connector of its app.</summary>
public sealed class AgentConnections(BeltatraOptions options, IEnumerable<IConnector> connectors)
{
    /// <summary>The agent's connection for the app, or null.</summary>
    public AgentConnection? For(string agentId, string app)
        => Find(one => one.App == app && one.Agents.Contains(agentId));

    /// <summary>The connection of that name, when the agent may use it; else null.</summary>
    public AgentConnection? Named(string name, string agentId)
        => Find(one => one.Name == name && one.Agents.Contains(agentId));

    private AgentConnection? Find(Func<ConnectionOptions, bool> match)
    {
        foreach (var one in options.Connections.Where(match))
        {
            var connector = connectors.FirstOrDefault(connector => connector.Descriptor.Id == one.App);
            if (connector is not null)
                return new AgentConnection(one.Name, one.App, connector, new ConnectionAccess(one.Settings, one.Secrets));
        }
        return null;
    }
}
