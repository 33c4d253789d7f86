using System.Text.Json;

namespace Beltatra.Domain.Connections;

/// <summary>An app's connector: what it offers, the check of a connection, and the call of one of its operations.</summary>
public interface IConnector
{
    ConnectorDescriptor Descriptor { get; }

    Task<ConnectionVerification> VerifyAsync(ConnectionAccess access, CancellationToken ct);

    Task<ConnectionToolResult> InvokeAsync(string operation, JsonElement arguments, ConnectionAccess access, CancellationToken ct);
}

/// <summary>A connector's app id, the settings and secrets a connection of it holds, and its operations.</summary>
public sealed record ConnectorDescriptor(string Id, IReadOnlyList<ConnectionSettingField> Settings,
    IReadOnlyList<ConnectionSecretField> Secrets, IReadOnlyList<ConnectorOperation> Operations);

/// <summary>One setting of a connection, its label and its kind.</summary>
public sealed record ConnectionSettingField(string Name, string Label, bool Secret, ConnectionSettingType Type);

public enum ConnectionSettingType
{
    Url,
}

/// <summary>One secret of a connection, such as a token.</summary>
public sealed record ConnectionSecretField(string Name, string Label, bool Required);

/// <summary>What an operation does beyond the connector: a read changes nothing.</summary>
public enum ToolEffect
{
    Read,
    IrreversibleSend,
}

public enum RiskLevel
{
    Low,
    High,
}

/// <summary>
/// One operation of a connector: its name, what it does, the JSON schema of its arguments and of its answer, its effect
/// and risk; a write names whether it creates, which arguments are its destinations, the arguments its summary shows,
/// and whether it is a final act.
/// </summary>
public sealed record ConnectorOperation(string Name, string Description, string InputSchema, ToolEffect Effect = ToolEffect.Read,
    RiskLevel Risk = RiskLevel.Low, string? OutputSchema = null)
{
    public bool Creates { get; init; }

    public IReadOnlyList<string> Destinations { get; init; } = [];

    public IReadOnlyList<string> Summary { get; init; } = [];

    public bool FinalAct { get; init; }
}

/// <summary>One connection's settings and secrets, as a connector reads them.</summary>
public sealed record ConnectionAccess(IReadOnlyDictionary<string, string> Settings, IReadOnlyDictionary<string, string> Secrets)
{
    /// <summary>The setting's value, null when unset.</summary>
    public string? Setting(string name) => Settings.TryGetValue(name, out var value) && value.Length > 0 ? value : null;

    /// <summary>The secret's value, null when unset.</summary>
    public string? Secret(string name) => Secrets.TryGetValue(name, out var value) && value.Length > 0 ? value : null;
}

public enum ConnectionVerificationOutcome
{
    Accepted,
    Rejected,
    Unreachable,
}

/// <summary>What a check of a connection found, and its words.</summary>
public sealed record ConnectionVerification(ConnectionVerificationOutcome Outcome, string Message)
{
    public static ConnectionVerification Accepted(string message) => new(ConnectionVerificationOutcome.Accepted, message);

    public static ConnectionVerification Rejected(string message) => new(ConnectionVerificationOutcome.Rejected, message);

    public static ConnectionVerification Unreachable(string message) => new(ConnectionVerificationOutcome.Unreachable, message);
}

public enum ConnectionToolOutcome
{
    Success,
    Failure,
    Refusal,
}

/// <summary>
/// What a call of an operation left: a success with its summary and body; a failure, where nothing was done or, for a write
/// whose answer was lost, whether it was done is unknown; or the app's refusal, with the app's own words.
/// </summary>
public sealed record ConnectionToolResult(ConnectionToolOutcome Outcome, string Message, string? Body, string? Said)
{
    public static ConnectionToolResult Success(string summary, string body) => new(ConnectionToolOutcome.Success, summary, body, null);

    public static ConnectionToolResult Failure(string message) => new(ConnectionToolOutcome.Failure, message, null, null);

    public static ConnectionToolResult Refusal(string message, string? said) => new(ConnectionToolOutcome.Refusal, message, null, said);
}
