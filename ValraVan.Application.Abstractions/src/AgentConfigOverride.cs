#nullable enable
namespace ValraVan.Application.Abstractions;

/// <summary>
/// Daemon-side mutation of a remote agent's effective config. Behaviour is
/// daemon-defined: e.g. swapping a model in flight, setting a new system prompt,
/// or restricting the skill catalog. The daemon decides what "success" means and
/// reports the outcome via the next HeartbeatMessage.
/// </summary>
public sealed record AgentConfigOverride(
    string? Model = null,
    int? MaxTokens = null,
    double? Temperature = null,
    string? SystemPrompt = null,
    IReadOnlyList<string>? Skills = null);
