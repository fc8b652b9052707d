namespace NorvoRio.Remote.Client;

/// <summary>
/// Everything that parameterizes one agent instance. Produced by <see cref="AgentArgs.Parse"/>
/// from the command line.
/// </summary>
public sealed record AgentOptions
{
    /// <summary>Base URL of the relay, e.g. <c>https://relay.example</c>.</summary>
    public required string ServerUrl { get; init; }

    /// <summary>Where this agent's identity + trust store live.</summary>
    public required StorageScope Storage { get; init; }

    /// <summary>Whether the connection through the relay is secured with TLS. Defaults to on.</summary>
    public bool RelayTls { get; init; } = true;

    /// <summary>Whether this side is allowed to upgrade a relay-tunnelled session to a direct one when
    /// the public address its peer advertises turns out to be reachable. When off, every session on
    /// this side goes through the relay connection.</summary>
    public bool AllowDirect { get; init; } = true;

    /// <summary>Whether this side responds to support requests and supports support sessions.
    /// Defaults to on.</summary>
    public bool SupportEnabled { get; init; } = true;

    /// <summary>Friendly name shown to people who can control this device — defaults to the OS
    /// machine name.</summary>
    public string DeviceName { get; init; } = Environment.MachineName;

    /// <summary>Protocol version this build speaks.</summary>
    public string AppVersion { get; init; } = "0.1.0";
}
