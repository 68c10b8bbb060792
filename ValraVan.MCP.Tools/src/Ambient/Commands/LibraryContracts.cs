/*
 * Declares immutable request and response records for retiring, fetching and listing workflow
 * definitions. The property: target on each Description attribute places it on the property the
 * record generates, not on the constructor parameter, so the text is attached wherever the
 * property is read.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public record WorkflowDefinitionRetireRequest(
    [property: Description("The definition key to retire (durable latest-row state; no event stream).")]
    string Key);

/// <summary>
/// Findings is a read-only list, so the response exposes its prerequisites without offering list
/// mutation.
/// </summary>
public record WorkflowDefinitionRetireResponse(
    [property: Description("True once the latest version row carries IsRetired=true (idempotent).")]
    bool Retired,
    [property: Description("The retired version number, or 0 when no row existed to retire.")]
    int Version,
    [property: Description("Blocking retire prerequisites (e.g. active instances referencing the definition) — empty when retired.")]
    IReadOnlyList<string> Findings);

public record WorkflowDefinitionGetRequest(
    [property: Description("The workflow definition key to fetch by reference.")]
    string Key);

/// <summary>
/// IsPlatform is an optional trailing parameter defaulting to false, so callers that omit it
/// describe a tenant row.
/// </summary>
public record WorkflowDefinitionGetResponse(
    [property: Description("The definition key that was fetched.")]
    string Key,
    [property: Description("The fetched definition version (latest authored).")]
    int Version,
    [property: Description("Whether the fetched version is retired (no longer active to new instances).")]
    bool Retired,
    [property: Description("The definition's canonical JSON (authored/effective state) for inspection and retrieval.")]
    string DefinitionJson,
    [property: Description("True when the fetched row came from the platform overlay (R6 shared reference).")]
    bool IsPlatform = false);

/// <summary>
/// Each summary carries only node, transition and gateway counts, not the definition JSON; the full
/// JSON is available through the get response.
/// </summary>
public record WorkflowDefinitionSummary(
    string Key,
    int Version,
    int Nodes,
    int Transitions,
    int Gateways,
    [property: Description("True when the row came from the platform overlay (denormalised by list; no N+1).")]
    bool IsPlatform = false);

public record WorkflowDefinitionListResponse(
    [property: Description("One summary per effective definition key — tenant latest-authored override or the platform shared default.")]
    IReadOnlyList<WorkflowDefinitionSummary> Definitions);
