/*
 * Immutable records for project detection: a request naming a work unit and ref, and a response
 * listing the projects found.
 */
using System.Collections.Generic;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Ref is "main" when the caller omits it.
/// </summary>
public record ProjectDetectRequest(string WorkUnit, string Ref = "main");

/// <summary>
/// ManifestPath and DeclaredVersion may be null.
/// </summary>
public record DetectedProjectDto(
    string Id,
    string Root,
    string Language,
    string? ManifestPath,
    string? DeclaredVersion);

public record ProjectDetectResponse(
    string WorkUnit,
    string Ref,
    int Count,
    IReadOnlyList<DetectedProjectDto> Projects);
