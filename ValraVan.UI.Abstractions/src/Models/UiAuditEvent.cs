/*
 * Positional record for one audit entry: when it happened, the action and its outcome, the actor,
 * the target resource, and an optional operation.
 */
namespace ValraVan.UI.Abstractions.Models;

public record UiAuditEvent(
    DateTime Timestamp,
    string Action,
    string Outcome,
    string ActorId,
    string ActorType,
    string ResourceType,
    string ResourceId,
    string? Operation = null);
