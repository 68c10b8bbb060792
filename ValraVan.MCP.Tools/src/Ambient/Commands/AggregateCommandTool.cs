/*
 * Holds the dependencies and a text helper shared by the partial aggregate command handler. The
 * coherence store, embedding cache, logger and default focus policy are required, and the
 * constructor throws ArgumentNullException if any is null. The vector store, distributed lock
 * manager and focus audit store are optional and stay null when not supplied, so any code using
 * them must check for null first.
 */
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Coordination;
using ValraVan.Storage.Abstractions;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public partial class AggregateCommandTool : IAggregateCommandHandler
{
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IEmbeddingCacheService _embeddingCache;
    /// <summary>
    /// Nullable because the constructor accepts no vector store; it stays null in that case.
    /// </summary>
    private readonly IVectorStore? _vectorStore;
    private readonly ILogger<AggregateCommandTool> _logger;
    private readonly IDistributedLockManager? _lockManager;
    private readonly IFocusAuditStore? _focusAuditStore;
    private readonly ValraVan.Application.Abstractions.Focus.IDefaultFocusPolicy _defaultFocusPolicy;

    public AggregateCommandTool(
        IFocusCoherenceStore coherenceStore,
        IEmbeddingCacheService embeddingCache,
        ILogger<AggregateCommandTool> logger,
        ValraVan.Application.Abstractions.Focus.IDefaultFocusPolicy defaultFocusPolicy,
        IVectorStore? vectorStore = null,
        IDistributedLockManager? lockManager = null,
        IFocusAuditStore? focusAuditStore = null)
    {
        _coherenceStore = coherenceStore ?? throw new ArgumentNullException(nameof(coherenceStore));
        _embeddingCache = embeddingCache ?? throw new ArgumentNullException(nameof(embeddingCache));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _defaultFocusPolicy = defaultFocusPolicy ?? throw new ArgumentNullException(nameof(defaultFocusPolicy));
        _vectorStore = vectorStore;
        _lockManager = lockManager;
        _focusAuditStore = focusAuditStore;
    }

    /// <summary>
    /// Null stays null, and text no longer than maxLength is returned as is. Longer text keeps
    /// maxLength minus 3 characters and adds "...", for example "abcdefghij" with maxLength 8
    /// becomes "abcde...". maxLength must be at least 3 whenever the text is longer than it.
    /// </summary>
    private static string? Truncate(string? text, int maxLength)
        => text == null ? null
            : text.Length <= maxLength ? text
            : text[..(maxLength - 3)] + "...";
}
