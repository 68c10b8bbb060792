/*
 * Maps each workflow step onto the plugin sandbox dispatcher. InvokeAsync builds an authenticated
 * internal-service ScopeContext from the step's WorkflowOperationScope, logs the principal it
 * resolves to, dispatches, and converts the dispatcher result into a WorkflowOperationResult.
 * Disabled-plugin and consent exceptions become failed results with their own codes. Cancellation
 * is rethrown. The class keeps no state between calls beyond the injected dispatcher and logger.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Operations;
using ValraVan.Workflow.Abstractions.Execution;
using Microsoft.Extensions.Logging;

namespace ValraVan.Workflow.Adapters;

/// <summary>
/// Host edge that runs each workflow step through
/// IPluginSandboxDispatcher.DispatchAsync, the same dispatch path a normal
/// plugin operation call goes through.
///
/// Per-call scope → a per-call ScopeContext built from it; stateless.
/// </summary>
public sealed class PluginSandboxWorkflowInvoker : IWorkflowOperationInvoker
{
    private readonly IPluginSandboxDispatcher _dispatcher;
    private readonly ILogger<PluginSandboxWorkflowInvoker> _logger;

    public PluginSandboxWorkflowInvoker(
        IPluginSandboxDispatcher dispatcher,
        ILogger<PluginSandboxWorkflowInvoker> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public async Task<WorkflowOperationResult> InvokeAsync(
        string pluginKey,
        string operationName,
        JsonDocument? parameters,
        WorkflowOperationScope scope,
        string? correlationId,
        CancellationToken ct)
    {
        // A fresh context is built on every call from the step's user, tenant and email, tagged as
        // an internal-service caller.
        var scopeContext = ScopeContext.FromAuthenticated(
            scope.UserId,
            scope.TenantId,
            scope.Email,
            null,
            CallerChannel.InternalService);

        // Records which authenticated principal each step resolves as.
        _logger.LogInformation(
            "Workflow op {Plugin}.{Op} resolving as userId={UserId} hasEmail={HasEmail} storageKey={StorageKey}",
            pluginKey, operationName, scopeContext.UserId,
            !string.IsNullOrWhiteSpace(scopeContext.Email), scopeContext.StorageUserKey);

        // Only cancellation, disabled-plugin and consent exceptions are handled below; any other
        // exception reaches the caller unchanged.
        try
        {
            var result = await _dispatcher.DispatchAsync(
                pluginKey, operationName, parameters, scopeContext, correlationId, ct);

            // On success the dispatcher's Item becomes the result payload with both error fields
            // null. On failure the dispatcher's error text is kept under the fixed code
            // RESULT_FAILURE.
            return result.Success
                ? new WorkflowOperationResult(true, null, null, result.Item)
                : WorkflowOperationResult.Failed("RESULT_FAILURE", result.Error);
        }
        catch (OperationCanceledException)
        {
            throw; // cancellation propagates — the step aborts, it is NOT recorded as failed
        }
        catch (ValraVan.Plugin.Abstractions.Dispatch.PluginDisabledException ex)
        {
            _logger.LogInformation(
                "Workflow op {Plugin}.{Op} blocked by PluginEnabledGate", pluginKey, operationName);
            // The gate's rejection is returned as an ordinary failed step rather than an
            // exception.
            return WorkflowOperationResult.Failed("PLUGIN_DISABLED", ex.Message);
        }
        catch (ValraVan.Plugin.Abstractions.Dispatch.PluginConsentException ex)
        {
            _logger.LogInformation(
                "Workflow op {Plugin}.{Op} blocked by ConsentPipelineBehavior ({Code})",
                pluginKey, operationName, ex.ErrorCode);
            // The consent error code is only logged; the returned result carries CONSENT_DENIED
            // and the exception message.
            return WorkflowOperationResult.Failed("CONSENT_DENIED", ex.Message);
        }
    }
}
