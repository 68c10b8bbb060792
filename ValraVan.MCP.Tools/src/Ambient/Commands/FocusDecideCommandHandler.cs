/*
 * Holds the dependencies of the focus decide command handler and parses lists of finding IDs. The
 * constructor requires the repository, the coherence, cursor and audit stores, the logger and the
 * default focus policy, and throws ArgumentNullException for any of them that is null. The
 * realtime gateway and the lock manager are optional and stay null when they are not supplied.
 */
using ValraVan.Coordination;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using Dispatch.IO;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public partial class FocusDecideCommandHandler : IFocusDecideCommandHandler
{
    private readonly IFocusRepository _focusRepository;
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IFocusCursorStore _cursorStore;
    private readonly IFocusAuditStore _auditStore;
    private readonly ILogger<FocusDecideCommandHandler> _logger;
    /// <summary>
    /// This may be null, so any code that publishes realtime events has to check it first.
    /// </summary>
    private readonly IGateway<FocusRealtimeEvent>? _realtimeGateway;
    /// <summary>
    /// This may be null when no lock manager is registered, so locking has to be conditional.
    /// </summary>
    private readonly IDistributedLockManager? _lockManager;
    private readonly IDefaultFocusPolicy _defaultFocusPolicy;

    public FocusDecideCommandHandler(
        IFocusRepository focusRepository,
        IFocusCoherenceStore coherenceStore,
        IFocusCursorStore cursorStore,
        IFocusAuditStore auditStore,
        ILogger<FocusDecideCommandHandler> logger,
        IDefaultFocusPolicy defaultFocusPolicy,
        IGateway<FocusRealtimeEvent>? realtimeGateway = null,
        IDistributedLockManager? lockManager = null)
    {
        _focusRepository = focusRepository ?? throw new ArgumentNullException(nameof(focusRepository));
        _coherenceStore = coherenceStore ?? throw new ArgumentNullException(nameof(coherenceStore));
        _cursorStore = cursorStore ?? throw new ArgumentNullException(nameof(cursorStore));
        _auditStore = auditStore ?? throw new ArgumentNullException(nameof(auditStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _realtimeGateway = realtimeGateway;
        _lockManager = lockManager;
        // This has the same effect as the ?? throw checks above: a null policy fails construction.
        ArgumentNullException.ThrowIfNull(defaultFocusPolicy);
        _defaultFocusPolicy = defaultFocusPolicy;
    }

    /// <summary>
    /// Parses a finding ID list from JSON string.
    /// </summary>
    internal static List<string> ParseFindingIdList(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<string>();

        try
        {
            // A JSON array of strings is returned as is, and the literal null becomes an empty
            // list.
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch
        {
            // Any input that is not a JSON string array lands here. For example, "x, y" gives x
            // and y, while "[1,2]" fails as a string list and splits into "[1" and "2]".
            return json.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }
}
