using ValraVan.Ambient.Abstractions;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

// ── 요청/응답 DTO ────────────────────────────────────────────────

/// <summary>Inbox 항목 조회 요청.</summary>
/// <param name="Status">상태 필터: New, Triaged, Archived. null이면 전체.</param>
/// <param name="Source">소스 필터: System, Forge, Bundle, Cli, Unknown. null이면 전체.</param>
/// <param name="Priority">우선순위 필터: Low, Normal, High, Critical. null이면 전체.</param>
/// <param name="ContentType">Content-Type 필터 (부분 일치). null이면 전체.</param>
/// <param name="Limit">반환 개수 제한. 기본값 10.</param>
public record InboxListRequest(
    string? Status = null,
    string? Source = null,
    string? Priority = null,
    string? ContentType = null,
    int Limit = 10);

/// <summary>Inbox 항목 조회 응답.</summary>
/// <param name="Items">필터 조건에 맞는 항목 목록 (Payload 제외).</param>
/// <param name="TotalCount">필터 조건에 맞는 전체 항목 수.</param>
/// <param name="Limit">사용된 제한 개수.</param>
public record InboxListResponse(
    IReadOnlyList<InboxListItem> Items,
    int TotalCount,
    int Limit);
