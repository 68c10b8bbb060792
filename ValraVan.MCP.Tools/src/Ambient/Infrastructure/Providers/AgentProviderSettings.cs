namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers;

/// <summary>
/// Root configuration for external agent providers.
/// </summary>
public class AgentProviderOptions
{
    /// <summary>
    /// Bound from the "AgentProviders" configuration section.
    /// </summary>
    public const string SectionName = "AgentProviders";

    public ClaudeProviderSettings Claude { get; set; } = new();
    public AcpProviderSettings Acp { get; set; } = new();
    public A2aProviderSettings A2a { get; set; } = new();
}

/// <summary>
/// Claude Messages API provider configuration.
/// </summary>
public class ClaudeProviderSettings
{
    /// <summary>
    /// Every provider is off unless configuration turns it on.
    /// </summary>
    public bool Enabled { get; set; }
    public string ApiKey { get; set; } = "";
    public string Endpoint { get; set; } = "https://api.anthropic.com";
    public string ApiVersion { get; set; } = "2023-06-01";
    public int DefaultMaxTokens { get; set; } = 4096;

    /// <summary>Maps model tier (Haiku/Sonnet/Opus) to Claude model ID.</summary>
    public Dictionary<string, string> ModelMapping { get; set; } = new()
    {
        ["Haiku"] = "claude-haiku-4-5-20251001",
        ["Sonnet"] = "claude-sonnet-4-5-20250929",
        ["Opus"] = "claude-opus-4-6"
    };

    public AgentProviderResilienceOptions Resilience { get; set; } = new();
}

/// <summary>
/// ACP provider configuration.
/// </summary>
public class AcpProviderSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Both values are in seconds: 300 is five minutes, 10 is the connection limit.
    /// </summary>
    public int DefaultTimeoutSeconds { get; set; } = 300;
    public int ConnectionTimeoutSeconds { get; set; } = 10;

    /// <summary>Streamable HTTP MCP server URL patched into command files for ACP-spawned agents.</summary>
    public string? McpServerUrl { get; set; }

    /// <summary>Auth token file path for the ACP MCP server connection.</summary>
    public string? McpServerToken { get; set; }

    /// <summary>Default command to spawn (e.g., "claude-code", "opencode"). Null = provided per-invocation.</summary>
    public string? Command { get; set; }

    /// <summary>Default command-line arguments for the spawned agent.</summary>
    public List<string> Args { get; set; } = [];

    /// <summary>Working directory for the agent process. Null = current directory.</summary>
    public string? WorkingDirectory { get; set; }
}

/// <summary>
/// A2A provider configuration.
/// </summary>
public class A2aProviderSettings
{
    public bool Enabled { get; set; }
    public int DefaultTimeoutSeconds { get; set; } = 300;
    public string? AuthScheme { get; set; } // "ApiKey", "OAuth", etc.
}

/// <summary>
/// Shared resilience settings across all providers.
/// </summary>
public class AgentProviderResilienceOptions
{
    public int MaxRetryAttempts { get; set; } = 3;
    /// <summary>
    /// Delays are in milliseconds: 1000 is one second, and 30_000 caps a single delay at thirty
    /// seconds.
    /// </summary>
    public int InitialRetryDelayMs { get; set; } = 1000;
    public int MaxRetryDelayMs { get; set; } = 30_000;
    public int CircuitBreakerThreshold { get; set; } = 5;
    /// <summary>
    /// Seconds: 60 is one minute.
    /// </summary>
    public int CircuitBreakerDurationSeconds { get; set; } = 60;
}
