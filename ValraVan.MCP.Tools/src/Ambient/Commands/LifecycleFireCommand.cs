using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Request payload for the Mechanism-C2 <c>lifecycle.fire</c> verb.
///
/// <para>Fires one transition through the platform's real lifecycle engine —
/// <c>SchemeApplicationService.ApplyTransitionAsync</c> — as the authenticated
/// principal, and returns the entity's new state. This is the ontology-core
/// path, distinct from the legacy direct mutator: the <c>validate</c> guards and
/// <c>checkAuthorization</c> this preferred role declares are actually evaluated.</para>
/// </summary>
/// <param name="SchemeId">The UUID of the scheme whose graph owns the transition.</param>
/// <param name="EntityId">The UUID of the entity being transitioned.</param>
/// <param name="Transition">The transition's stable, scheme-unique name.</param>
/// <param name="SchemeVersion">
/// The pinned scheme version this action is authored against — the design's
/// version-pinning rule. OPTIONAL: when omitted the engine lifecycle-resolves to
/// the current version.
/// </param>
/// <param name="EntityType">
/// The entity-type name OF the entity — OPTIONAL. When omitted it is resolved
/// from the entity's own meta-model concept (Phase I: the caller, e.g. the agent,
/// knows none of this); when supplied it is cross-checked against that concept.
/// </param>
/// <param name="FormInput">
/// The separate form model the agent fills — OPTIONAL. Validated against the
/// concept's own field types (<c>GridForm.ValidateAgainstConcept</c>) before the
/// engine runs, and persisted onto the transition's audit entry as provenance:
/// it is INPUT to the write path, never the subject being versioned.
/// </param>
public record LifecycleFireRequest(
    string SchemeId,
    string EntityId,
    string Transition,
    int? SchemeVersion = null,
    string? EntityType = null,
    string? FormInput = null);

/// <summary>
/// Response payload for the Mechanism-C2 <c>lifecycle.fire</c> verb.
/// </summary>
/// <param name="SchemeId">The scheme the transition was fired through.</param>
/// <param name="SchemeVersion">The scheme version actually used — the pinned
/// version the request named, or, when the request omitted it, the version the
/// engine lifecycle-resolved to (never a fabricated <c>1</c>).</param>
/// <param name="EntityId">The entity that was transitioned.</param>
/// <param name="Transition">The transition that was fired.</param>
/// <param name="FromState">The entity's state before the transition (resolved from its persisted node).</param>
/// <param name="ToState">The entity's state after the transition landed.</param>
public record LifecycleFireResponse(
    string SchemeId,
    int SchemeVersion,
    string EntityId,
    string Transition,
    string FromState,
    string ToState);

/// <summary>
/// Request payload for the Mechanism-C2 <c>lifecycle.scheme.get</c> verb.
/// </summary>
/// <param name="SchemeId">The UUID of the scheme to resolve.</param>
/// <param name="Version">
/// The scheme version. OPTIONAL: when omitted the engine's brief — and therefore
/// this verb — lifecycle-resolves to the scheme's CURRENT version (the
/// ontology-core "pin at action definition" tier). When supplied it names the
/// version the caller intends to act on.
/// </param>
public record LifecycleSchemeGetRequest(string SchemeId, int? Version = null);
