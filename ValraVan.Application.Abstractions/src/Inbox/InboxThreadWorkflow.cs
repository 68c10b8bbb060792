/*
 * Immutable record describing one workflow: its definition key and version, status, timestamps,
 * token and suspended counts.
 */
namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// FailureReason is the only nullable member.
/// </summary>
public sealed record InboxThreadWorkflow(
    string Id,
    string DefinitionKey,
    int    DefinitionVersion,
    string Status,
    DateTime StartedAt,
    DateTime LastEventAt,
    int TokenCount,
    int SuspendedCount,
    string? FailureReason);
