/*
 * Lists which storage backends the container supplied, giving for each its role, concrete runtime
 * type name and a fixed "configured" status. No call is made to either store, so the response
 * shows presence, not reachability. Unregistered stores are omitted, which puts the count between
 * zero and two. Any exception is logged and returned as a "storage_error" result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValraVan.Storage.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Abstractions.Handlers;

namespace ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers;

/// <summary>
/// Portable storage handler listing the configured storage systems.
/// </summary>
public class DiagnosticsStorageHandler : IDiagnosticsStorageHandler
{
    private readonly IVectorStore? _vectorStore;
    private readonly IEventStore? _eventStore;
    private readonly ILogger<DiagnosticsStorageHandler> _logger;

    public DiagnosticsStorageHandler(
        ILogger<DiagnosticsStorageHandler> logger,
        IVectorStore? vectorStore = null,
        IEventStore? eventStore = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _vectorStore = vectorStore;
        _eventStore = eventStore;
    }

    public Task<ValraVan.SharedKernel.Result<DiagnosticsStorageResponse>> HandleAsync(
        DiagnosticsStorageRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var systems = new List<StorageSystemInfo>();

            if (_vectorStore != null)
            {
                // GetType().Name is the implementation's short class name without namespace, which
                // shows which backend was injected.
                systems.Add(new StorageSystemInfo("VectorStore", _vectorStore.GetType().Name, "configured"));
            }

            if (_eventStore != null)
            {
                systems.Add(new StorageSystemInfo("EventStore", _eventStore.GetType().Name, "configured"));
            }

            // The count is taken from the list, so the two always agree.
            var response = new DiagnosticsStorageResponse(DateTime.UtcNow, systems.Count, systems);

            return Task.FromResult(ValraVan.SharedKernel.Result<DiagnosticsStorageResponse>.Success(response));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Storage check failed");
            return Task.FromResult(ValraVan.SharedKernel.Result<DiagnosticsStorageResponse>.Failure(
                new ValraVan.SharedKernel.Error("storage_error", ValraVan.SharedKernel.ExceptionSanitizer.Sanitize(ex))));
        }
    }
}
