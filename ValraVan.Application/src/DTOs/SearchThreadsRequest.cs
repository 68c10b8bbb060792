using ValraVan.Domain.Entities;

namespace ValraVan.Application.DTOs;

/// <summary>
/// Paged thread search; null filters are not applied.
/// </summary>
public class SearchThreadsRequest
{
    public string? AgentType { get; set; }
    public ThreadStatus? Status { get; set; }
    public string? ProjectPath { get; set; }
    public int? LastHours { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
