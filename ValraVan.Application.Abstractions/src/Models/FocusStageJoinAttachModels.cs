namespace ValraVan.Application.Abstractions.Models;

/// <summary>Focus stage response.</summary>
public record FocusStageResponse(
    string FocusKey,
    string Mode,
    int TaskCount,
    int InvitedCount,
    long DurationMs);

/// <summary>Focus join response.</summary>
public record FocusJoinResponse(
    string FocusKey,
    string? AgentId,
    FocusCursorData Cursor,
    List<FocusTaskData> AvailableTasks,
    long DurationMs);

/// <summary>Attach an artifact to a focus.</summary>
public record FocusAttachRequest(
    string FocusKey,
    string Name,
    string Content,
    string? ContentType = null);

/// <summary>Attach response.</summary>
public record FocusAttachResponse(
    string FocusKey,
    string? Name,
    string? ContentType,
    long SizeBytes,
    string? DownloadUrl,
    long DurationMs);
