using ValraVan.Domain.Entities;

namespace ValraVan.Application.DTOs;

/// <summary>
/// Records one change (edit, prompt, tool call, ...) on a thread.
/// </summary>
public class UpsertThreadChangeRequest
{
    public string ThreadId { get; set; } = string.Empty;
    public ChangeType Type { get; set; }
    public string? FilePath { get; set; }
    public string? Diff { get; set; }
    public string? Content { get; set; }
    public string? ToolName { get; set; }
    public int? LinesAdded { get; set; }
    public int? LinesRemoved { get; set; }
}
