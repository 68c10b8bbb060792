/*
 * Exposes one MCP tool method, saga, which lowercases op and dispatches to the private Create,
 * Execute, Status or Cancel handler. Every handler goes through the injected saga service and
 * returns a camel-cased JSON string, never a thrown exception. Create adds the caller's user,
 * tenant and email, read from the current HTTP context, to the new saga. Execute runs the saga and
 * then reads it back to report its state. Cancel needs two calls: the first without confirm only
 * returns a confirmation request, and the second does the lookup and the cancel.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Abstractions.Models;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// MCP saga tool - Unified saga operations.
///
/// Steps are plugin actions; an optional compensation step of the same
/// shape runs in reverse order on rollback.
///
/// Operations: create, execute, status, cancel.
/// </summary>
[Authorize]
[McpServerToolType]
public class SagaTool
{
    /// <summary>
    /// All four operations go through this service: CreateAsync, ExecuteAsync, GetAsync and
    /// CancelAsync.
    /// </summary>
    private readonly IUiSagaService _sagas;
    private readonly IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<SagaTool> _logger;

    public SagaTool(
        IUiSagaService sagas,
        IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        ILogger<SagaTool> logger)
    {
        _sagas = sagas;
        _identityProvider = identityProvider;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// The hints mark the tool as mutating and non-idempotent, since each create call adds a new
    /// saga and execute and cancel change its state.
    /// </summary>
    [McpServerTool(Title = "Saga", ReadOnly = false, Idempotent = false, Destructive = false, OpenWorld = false)]
    [Description("Unified saga operations for multi-step workflows.\n\n" +
        "Operations: create, execute, status, cancel\n\n" +
        "Step format (plugin steps only):\n" +
        "  {\"id\":\"charge\",\"plugin\":\"jira\",\"operation\":\"list\",\"parameters\":{...}}\n" +
        "  Optional \"compensationStep\": the same shape, run in reverse order on rollback.\n\n" +
        "Examples:\n" +
        "- saga(op='create', name='migrate-data', steps='[{\"plugin\":\"jira\",\"operation\":\"list\"},{\"plugin\":\"github\",\"operation\":\"upsert\"}]')\n" +
        "- saga(op='execute', sagaId='...')\n" +
        "- saga(op='status', sagaId='...')\n" +
        "- saga(op='cancel', sagaId='...', confirm=true)\n\n" +
        "NOT supported (removed with the previous engine): system 'tool' steps, and\n" +
        "$outputKey.field chaining between steps. Express a system operation as a catalog\n" +
        "action and use plugin/operation.\n\n" +
        "For cancel: Returns confirmation request first. Call again with confirm=true.")]
    public async Task<string> saga(
        [Description("Operation: create, execute, status, cancel")] string op,
        [Description("Saga ID (for execute/status/cancel)")] string? sagaId = null,
        [Description("Saga name (for create)")] string? name = null,
        [Description("Steps JSON: [{id, plugin, operation, parameters}] (for create)")] string? steps = null,
        [Description("Description (for create)")] string? description = null,
        [Description("Session ID")] string? sessionId = null,
        [Description("Confirm cancel operation")] bool confirm = false)
    {
        // Any exception escaping a handler becomes an Error JSON here. This includes a null op,
        // because ToLowerInvariant throws on null.
        try
        {
            _logger.LogInformation("Saga operation: Op={Op}, SagaId={SagaId}", op, sagaId);

            // Lowercasing makes op case-insensitive, so "Status" and "STATUS" both reach Status.
            return op.ToLowerInvariant() switch
            {
                "create" => await Create(name, steps, description).ConfigureAwait(false),
                "execute" => await Execute(sagaId).ConfigureAwait(false),
                "status" => await Status(sagaId).ConfigureAwait(false),
                "cancel" => await Cancel(sagaId, confirm).ConfigureAwait(false),
                _ => Error($"Unknown operation: {op}. Valid: create, execute, status, cancel")
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saga operation failed: {Op}", op);
            // The exception goes through ExceptionSanitizer before being returned, rather than
            // using ex.Message directly.
            return Error(ValraVan.SharedKernel.ExceptionSanitizer.Sanitize(ex, false));
        }
    }

    private async Task<string> Create(string? name, string? steps, string? description)
    {
        // Empty strings count as missing, and these checks run before any identity lookup or
        // service call.
        if (string.IsNullOrEmpty(name))
            return Error("name required for create");
        if (string.IsNullOrEmpty(steps))
            return Error("steps required for create");

        // Get user via IdentityProvider
        var httpCtx = _httpContextAccessor.HttpContext;
        // This is true only when there is an HTTP context, a user and an authenticated identity.
        // Otherwise userId, tenantId and email stay null, and the saga is created as "anonymous".
        var hasAuth = httpCtx?.User?.Identity?.IsAuthenticated == true;

        // The null-forgiving operators rely on hasAuth having already shown that HttpContext and
        // User are non-null.
        var userId = hasAuth ? _identityProvider.GetUserId(httpCtx!.User!) : null;
        var tenantId = hasAuth ? _identityProvider.GetTenantId(httpCtx!.User!) : null;

        // Extract email from claims
        var userEmail = hasAuth
            ? httpCtx?.User?.FindFirst("email")?.Value ??
              httpCtx?.User?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
            : null;

        // Only an authenticated caller without a tenant claim is refused. An unauthenticated
        // caller falls through with tenant "anonymous". The email used below comes from the
        // "email" claim, or else from the WS-Federation emailaddress claim type, and may stay
        // null.
        if (hasAuth && string.IsNullOrEmpty(tenantId))
            return Error("Authenticated user has no tenant claim. Cannot proceed without tenant context.");

        string sagaId;
        // The try covers only CreateAsync. An InvalidOperationException's message is returned
        // as-is, and a JsonException from bad steps text is sanitized. Any other exception reaches
        // the outer catch in saga.
        try
        {
            sagaId = await _sagas.CreateAsync(
                name,
                description,
                steps,
                userId ?? "anonymous",
                tenantId ?? "anonymous",
                userEmail).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            return Error(ex.Message);
        }
        catch (JsonException ex)
        {
            return Error(ValraVan.SharedKernel.ExceptionSanitizer.SanitizeJsonError(ex));
        }

        _logger.LogInformation("Created saga '{Name}' with ID {SagaId}", name, sagaId);

        // The response echoes the new sagaId and the requested name.
        return JsonSerializer.Serialize(new
        {
            success = true,
            operation = "create",
            sagaId,
            name
        }, ValraVan.SharedKernel.SafeJson.CamelCase);
    }

    private async Task<string> Execute(string? sagaId)
    {
        if (string.IsNullOrEmpty(sagaId))
            return Error("sagaId required for execute");

        // Reading the saga back after ExecuteAsync makes the response reflect its state once
        // execution has finished.
        await _sagas.ExecuteAsync(sagaId).ConfigureAwait(false);
        var saga = await _sagas.GetAsync(sagaId).ConfigureAwait(false);

        _logger.LogInformation("Executed saga {SagaId}: Status={Status}",
            sagaId, saga?.Status);

        // success is true for every status except Failed, so a Cancelled saga counts as success.
        // If GetAsync returns null, success is still true, status is null, and both counts are 0.
        return JsonSerializer.Serialize(new
        {
            success = saga?.Status != UiSagaStatus.Failed,
            operation = "execute",
            sagaId,
            status = saga?.Status.ToString().ToLowerInvariant(),
            completedSteps = saga?.Steps.Count(s => s.Status == UiSagaStepStatus.Completed) ?? 0,
            totalSteps = saga?.Steps.Count ?? 0
        }, ValraVan.SharedKernel.SafeJson.CamelCase);
    }

    private async Task<string> Status(string? sagaId)
    {
        if (string.IsNullOrEmpty(sagaId))
            return Error("sagaId required for status");

        var saga = await _sagas.GetAsync(sagaId).ConfigureAwait(false);

        // A missing saga is reported with found=false and the operation name, not through Error.
        if (saga == null)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                operation = "status",
                sagaId,
                found = false,
                error = "Saga not found"
            }, ValraVan.SharedKernel.SafeJson.CamelCase);
        }

        // One count feeds both progress and completedSteps.
        var completedCount = saga.Steps.Count(s => s.Status == UiSagaStepStatus.Completed);

        // progress is an integer percentage that is truncated: 2 of 3 steps completed gives 200/3
        // = 66. A saga with zero steps reports 0 rather than dividing by zero.
        return JsonSerializer.Serialize(new
        {
            success = true,
            operation = "status",
            sagaId = saga.Id,
            found = true,
            status = saga.Status.ToString().ToLowerInvariant(),
            progress = saga.Steps.Count == 0 ? 0 : (completedCount * 100) / saga.Steps.Count,
            completedSteps = completedCount,
            totalSteps = saga.Steps.Count,
            steps = saga.Steps.Select(s => new
            {
                label = s.Label,
                status = s.Status.ToString().ToLowerInvariant()
            }).ToList()
        }, ValraVan.SharedKernel.SafeJson.CamelCase);
    }

    private async Task<string> Cancel(string? sagaId, bool confirm)
    {
        if (string.IsNullOrEmpty(sagaId))
            return Error("sagaId required for cancel");

        // Elicitation: strictly hardcoded confirmation for cancellation
        if (!confirm)
        {
            // No lookup happens before confirmation, so even an unknown sagaId first gets a
            // confirmation request.
            return ElicitConfirmation("cancel", $"saga {sagaId}");
        }

        // Only cancel a saga that can actually still be cancelled - never
        // overwrite a terminal status (Completed or Failed) with Cancelled.
        var saga = await _sagas.GetAsync(sagaId).ConfigureAwait(false);
        // The lookup comes before CancelAsync, so an unknown id returns an error and nothing is
        // cancelled.
        if (saga == null)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                operation = "cancel",
                sagaId,
                error = "Saga not found"
            }, ValraVan.SharedKernel.SafeJson.CamelCase);
        }

        // The status is captured before CancelAsync, so the response reports the state the saga
        // was in before cancelling.
        var previousStatus = saga.Status.ToString().ToLowerInvariant();
        // Cancelled counts as terminal too, so cancelling twice is a no-op. The second call
        // answers "Saga was already cancelled; nothing to cancel".
        var terminal = saga.Status is UiSagaStatus.Completed
            or UiSagaStatus.Failed
            or UiSagaStatus.Cancelled;

        if (!terminal)
        {
            await _sagas.CancelAsync(sagaId).ConfigureAwait(false);
            _logger.LogInformation("Cancelled saga {SagaId}", sagaId);
        }

        // success is true whether or not anything changed. The cancelled field tells a real cancel
        // from a no-op.
        return JsonSerializer.Serialize(new
        {
            success = true,
            operation = "cancel",
            sagaId,
            cancelled = !terminal,
            message = terminal
                ? $"Saga was already {previousStatus}; nothing to cancel"
                : "Saga cancelled successfully",
            previousStatus
        }, ValraVan.SharedKernel.SafeJson.CamelCase);
    }

    /// <summary>
    /// This is the shared failure shape { success: false, error } used by every handler and by the
    /// catch in saga.
    /// </summary>
    private static string Error(string message)
    {
        return JsonSerializer.Serialize(new
        {
            success = false,
            error = message
        }, ValraVan.SharedKernel.SafeJson.CamelCase);
    }

    /// <summary>
    /// The result has success false plus requiresConfirmation true. For example, ("cancel", "saga
    /// abc") yields the message "This will cancel saga abc. Call again with confirm=true to
    /// proceed."
    /// </summary>
    private static string ElicitConfirmation(string operation, string target)
    {
        return JsonSerializer.Serialize(new
        {
            success = false,
            requiresConfirmation = true,
            operation,
            target,
            message = $"This will {operation} {target}. Call again with confirm=true to proceed."
        }, ValraVan.SharedKernel.SafeJson.CamelCase);
    }
}
