namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Patch applied to a blackboard. <c>Op</c> selects the operation;
/// other properties carry the data for that op:
/// <list type="bullet">
/// <item><c>observe</c> : <c>Content</c></item>
/// <item><c>vote</c>    : <c>FindingId</c>, <c>OwnerAgentId</c>, <c>Vote</c></item>
/// <item><c>boundary</c>: <c>Area</c>, <c>BoundaryStatus</c></item>
/// <item><c>handoff</c> : <c>TaskId</c></item>
/// <item><c>progress</c> : <c>Content</c> (status note), <c>BoundaryStatus</c> (optional)</item>
/// <item><c>close</c>   : <c>Synthesis</c></item>
/// </list>
/// </summary>
public record CursorUpdateRequest(
    string FocusKey,
    string Op,
    string AgentId,
    string? Content = null,
    string? FindingId = null,
    string? OwnerAgentId = null,
    string? Vote = null,
    string? Area = null,
    string? BoundaryStatus = null,
    string? TaskId = null,
    string? Synthesis = null,
    string? CompletionError = null,
    int? ToolCallCount = null,
    int? TokensUsed = null,
    string? Instruction = null,
    string? ProviderId = null,
    string? RunId = null,
    string? Tasks = null);
