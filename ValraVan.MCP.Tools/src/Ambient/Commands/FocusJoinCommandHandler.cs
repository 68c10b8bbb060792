/*
 * Builds the focus join command handler from its dependencies and turns domain objects into
 * transfer records. One static mapper copies a cursor into FocusCursorData, converting its enums
 * to their names and its findings and boundary markers into data records. Another builds records
 * for only the open tasks of a focus. The repository, cursor store, audit store and logger are
 * required. The realtime gateway, the lock manager and the agent spawn manager are optional and
 * stay null when absent.
 */
using ValraVan.Coordination;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Dispatch.IO;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public partial class FocusJoinCommandHandler : IFocusJoinCommandHandler
{
    private readonly IFocusRepository _focusRepository;
    private readonly IFocusCursorStore _cursorStore;
    private readonly IFocusAuditStore _auditStore;
    private readonly ILogger<FocusJoinCommandHandler> _logger;
    private readonly IGateway<FocusRealtimeEvent>? _realtimeGateway;
    private readonly IDistributedLockManager? _lockManager;
    /// <summary>
    /// This is a concrete class rather than an interface, and it is null when spawning is not
    /// configured.
    /// </summary>
    private readonly AgentSpawnManager? _agentSpawnManager;

    public FocusJoinCommandHandler(
        IFocusRepository focusRepository,
        IFocusCursorStore cursorStore,
        IFocusAuditStore auditStore,
        ILogger<FocusJoinCommandHandler> logger,
        IGateway<FocusRealtimeEvent>? realtimeGateway = null,
        IDistributedLockManager? lockManager = null,
        AgentSpawnManager? agentSpawnManager = null)
    {
        _focusRepository = focusRepository ?? throw new ArgumentNullException(nameof(focusRepository));
        _cursorStore = cursorStore ?? throw new ArgumentNullException(nameof(cursorStore));
        _auditStore = auditStore ?? throw new ArgumentNullException(nameof(auditStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _realtimeGateway = realtimeGateway;
        _lockManager = lockManager;
        _agentSpawnManager = agentSpawnManager;
    }

    /// <summary>
    /// Enum values such as ModelTier, Status and finding Status are stored as names via ToString.
    /// The Driver block is built only when DriverType is exactly "agent", because the comparison is
    /// case-sensitive; any other value, including null, leaves Driver null. Inside the block, a
    /// null ProviderId or Instruction becomes an empty string, while the other driver fields are
    /// copied as they are.
    /// </summary>
    private static FocusCursorData MapToCursorDto(FocusCursor cursor)
    {
        return new FocusCursorData
        {
            AgentId = cursor.AgentId,
            ModelTier = cursor.ModelTier.ToString(),
            Expertise = cursor.Expertise,
            ClaimedTasks = cursor.ClaimedTasks.Count > 0 ? cursor.ClaimedTasks : new List<string>(),
            Position = cursor.Position,
            Findings = cursor.Findings.Select(f => new CursorFindingData
            {
                Id = f.Id,
                Content = f.Content,
                VoteScore = f.VoteScore,
                Status = f.Status.ToString(),
                CreatedAt = f.CreatedAt,
                UpdatedAt = f.UpdatedAt
            }).ToList(),
            BoundaryMarkers = cursor.BoundaryMarkers.Select(b => new BoundaryMarkerData
            {
                Area = b.Area,
                Status = b.Status.ToString(),
                MarkedAt = b.MarkedAt
            }).ToList(),
            CreatedAt = cursor.CreatedAt,
            LastHeartbeat = cursor.LastHeartbeat,
            Status = cursor.Status.ToString(),
            DriverType = cursor.DriverType,
            Driver = cursor.DriverType == "agent"
                ? new CursorDriverConfig
                  {
                      ProviderId = cursor.ProviderId ?? string.Empty,
                      Instruction = cursor.Instruction ?? string.Empty,
                      MaxToolCalls = cursor.MaxToolCalls,
                      TimeoutMs = cursor.TimeoutMs,
                      ToolAllowlist = cursor.ToolAllowlist,
                      TriggeredBy = cursor.TriggeredBy,
                      RunId = cursor.RunId,
                      ToolCallCount = cursor.ToolCallCount,
                      TokensUsed = cursor.TokensUsed,
                      Synthesis = cursor.Synthesis,
                      Error = cursor.Error
                  }
                : null
        };
    }

    /// <summary>
    /// Tasks of any status other than Open are left out. For example, a list with two Open tasks
    /// and one task of another status gives two records, each with its status written as a string.
    /// </summary>
    private static List<FocusTaskData> BuildAvailableTaskDtos(Focus focus)
    {
        // A focus with no task list, or with a task list whose Tasks is null, gives an empty list
        // rather than throwing.
        if (focus.TaskList?.Tasks == null)
            return new List<FocusTaskData>();

        return focus.TaskList.Tasks
            .Where(t => t.Status == FocusTaskStatus.Open)
            .Select(t => new FocusTaskData
            {
                Id = t.Id,
                Description = t.Description,
                Expertise = t.Expertise,
                Status = t.Status.ToString(),
                Phase = t.Phase,
                DependsOn = t.DependsOn
            })
            .ToList();
    }
}
