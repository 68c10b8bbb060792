using ValraVan.Application.Abstractions.Models;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Request for FocusMemory operations.</summary>
public record FocusMemoryRequest(
    string Op,
    string FocusKey,
    string? Content = null,
    string? Category = null,
    string? MemoryId = null,
    string? ProducedBy = null,
    int Count = 50);

/// <summary>Response for FocusMemory operations.</summary>
public record FocusMemoryResponse(
    string Status,
    string? Message = null,
    IReadOnlyList<FocusMemoryEntry>? Memories = null,
    int? TotalCount = null);
