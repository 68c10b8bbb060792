using System.Collections.Generic;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Request payload for publishing a workflow definition.
/// </summary>
/// <param name="DefinitionJson">Workflow definition JSON.</param>
/// <param name="StatusVocabulary">Optional vocabulary of accepted state tokens used for lint.</param>
public record WorkflowDefinitionPublishRequest(
    string DefinitionJson,
    IReadOnlyList<string>? StatusVocabulary = null);

/// <summary>
/// Response for workflow definition publish.
/// </summary>
/// <param name="Published">Whether the definition was published.</param>
/// <param name="Version">Publication version.</param>
/// <param name="LintFindings">Findings reported by the lint.</param>
public record WorkflowDefinitionPublishResponse(
    bool Published,
    int Version,
    IReadOnlyList<string> LintFindings);
