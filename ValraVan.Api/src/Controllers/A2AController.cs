/*
 * Exposes an authenticated JSON-RPC endpoint for agent-to-agent tasks, an event-stream variant
 * that submits one task and polls it to a terminal state, and REST routes to register, remove and
 * list remote agents. Both task routes read the body through one size-capped reader, then take the
 * caller id from the user's claims, so every task and agent operation is scoped to that id.
 * JSON-RPC calls are dispatched by method name to handlers that pull fields out of the raw params
 * element and delegate to the orchestrator. Registration checks the endpoint URL and its host
 * before handing a registration record to the registry.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using ValraVan.Api.A2A;
using ValraVan.Api.A2A.Models;
using ValraVan.Application.Abstractions;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("a2a")]
[Authorize]
public sealed class A2AController : ControllerBase
{
    private readonly IA2ATaskOrchestrator _orchestrator;
    private readonly IAgentRegistry _registry;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Both task routes use this cap, and the reader allocates one byte more than it, so 262,144
    /// bytes is the largest body accepted.
    /// </summary>
    private const int MaxRequestBodySize = 256 * 1024; // 256 KB

    public A2AController(
        IA2ATaskOrchestrator orchestrator,
        IAgentRegistry registry,
        ILoggerFactory loggerFactory)
    {
        _orchestrator = orchestrator;
        _registry = registry;
        _loggerFactory = loggerFactory;
    }

    [HttpPost]
    public async Task<IActionResult> SubmitTask(CancellationToken ct)
    {
        // The size check runs before any JSON parsing, so an oversized body never reaches the
        // deserializer.
        var (bodyStr, bodyError) = await ReadBodyWithSizeLimitAsync(Request);
        if (bodyError is not null)
        {
            Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
            // Code -32600 is the JSON-RPC "Invalid Request" code, sent together with HTTP 413.
            return new JsonResult(new A2AJsonRpcResponse
            {
                Error = new A2AJsonRpcError { Code = -32600, Message = bodyError }
            });
        }
        A2AJsonRpcRequest? request;
        try
        {
            // A syntax error yields the JSON-RPC parse error -32700 with HTTP 200. A body of the
            // JSON literal null deserializes to null and is handled just below.
            request = JsonSerializer.Deserialize<A2AJsonRpcRequest>(
                bodyStr, ValraVan.SharedKernel.SafeJson.CamelCase);
        }
        catch (JsonException)
        {
            return new JsonResult(new A2AJsonRpcResponse
            {
                Error = new A2AJsonRpcError { Code = -32700, Message = "Parse error" }
            });
        }

        if (request is null)
        {
            return new JsonResult(new A2AJsonRpcResponse
            {
                Error = new A2AJsonRpcError { Code = -32600, Message = "Invalid Request" }
            });
        }

        // Every handler receives this id, so task lookups, listings and cancels act only on what
        // the orchestrator holds for this caller.
        var userId = CallerUserId();

        // Unknown method names produce -32601 and echo the request id, so the client can match the
        // error to its call.
        var response = request.Method switch
        {
            "message/send" => await HandleMessageSendAsync(request, userId, ct),
            "tasks/get" => await HandleTasksGetAsync(request, userId, ct),
            "tasks/list" => await HandleTasksListAsync(request, userId, ct),
            "tasks/cancel" => await HandleTasksCancelAsync(request, userId, ct),
            _ => new A2AJsonRpcResponse
            {
                Id = request.Id,
                Error = new A2AJsonRpcError { Code = -32601, Message = $"Method not found: {request.Method}" }
            }
        };

        return new JsonResult(response);
    }

    [HttpPost("stream")]
    public async Task SubmitTaskStream(CancellationToken ct)
    {
        // The stream headers are set before the body is read, so they are already in place when
        // the status events are written.
        Response.ContentType = "text/event-stream";
        Response.Headers.Append("Cache-Control", "no-cache");
        Response.Headers.Append("Connection", "keep-alive");

        var (bodyStr, bodyError) = await ReadBodyWithSizeLimitAsync(Request);
        if (bodyError is not null)
        {
            Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
            await Response.WriteAsync(bodyError, ct);
            return;
        }
        A2AMessage? message = null;
        string? requestedSkill = null;
        try
        {
            var request = JsonSerializer.Deserialize<A2AJsonRpcRequest>(
                bodyStr, ValraVan.SharedKernel.SafeJson.CamelCase);
            // Params without a "message" property leave message null, and the greeting fallback
            // below is used.
            if (request?.Params is { } p && p.TryGetProperty("message", out var msgElement))
            {
                message = JsonSerializer.Deserialize<A2AMessage>(
                    msgElement.GetRawText(), ValraVan.SharedKernel.SafeJson.CamelCase);
            }
            requestedSkill = ExtractRequestedSkill(request?.Params);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the catch-all below does not turn an aborted request
            // into a default submission.
            throw;
        }
        catch (Exception ex)
        {
            // Any other parse failure is only logged at debug level, and the stream goes on with
            // the fallback message and whatever skill was read.
            var logger = _loggerFactory.CreateLogger("A2AController");
            logger.LogDebug(ex, "A2A stream: failed to parse request body");
        }

        message ??= new A2AMessage
        {
            Role = "user",
            Parts = [new A2AMessagePart { Type = "text", Text = "Hello" }]
        };

        var userId = CallerUserId();
        var task = await _orchestrator.SubmitAsync(message, userId, requestedSkill, ct);
        await WriteSSEAsync(Response, "status", task.Status);

        // Each iteration waits one second before polling, so 300 polls allow roughly five minutes.
        // If no terminal state is reached by then, the stream ends after the initial status event
        // without a final one.
        const int maxPolls = 300; // 5 minutes at 1s intervals
        for (var i = 0; i < maxPolls; i++)
        {
            await Task.Delay(1000, ct);
            var updated = await _orchestrator.GetTaskAsync(task.Id, userId, ct);
            // A task that can no longer be found for this caller stops polling without writing a
            // final event.
            if (updated is null) break;
            if (updated.Status.State is A2ATaskState.Completed or A2ATaskState.Failed or A2ATaskState.Canceled)
            {
                await WriteSSEAsync(Response, "status", updated.Status);
                break;
            }
        }

        await Response.Body.FlushAsync(ct);
    }

    [HttpPost("agents/register")]
    public async Task<IActionResult> RegisterAgent(CancellationToken ct)
    {
        var userId = CallerUserId();

        string body;
        using (var reader = new StreamReader(Request.Body))
            body = await reader.ReadToEndAsync(ct);

        // Unlike the task routes, this body is read without the size cap. Fields that are absent
        // default to an empty name, a null endpoint and no skills, and non-string skill entries
        // are skipped.
        using var doc = ValraVan.SharedKernel.SafeJson.Parse(body);
        var root = doc.RootElement;
        var name = root.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
        var endpoint = root.TryGetProperty("endpoint", out var epEl) ? epEl.GetString() : null;
        var skills = new List<string>();
        if (root.TryGetProperty("skills", out var sk))
            foreach (var s in sk.EnumerateArray())
                if (s.GetString() is { } str) skills.Add(str);

        if (string.IsNullOrWhiteSpace(name))
            return BadRequest(new { error = "name is required" });

        if (string.IsNullOrWhiteSpace(endpoint))
            return BadRequest(new { error = "endpoint is required" });

        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri) ||
            (endpointUri.Scheme != "https" && endpointUri.Scheme != "http"))
            return BadRequest(new { error = "endpoint must be an absolute http/https URL" });

        // The host is checked by the egress guard before anything is stored. If the guard gives no
        // message, a generic one is returned.
        var (endpointOk, endpointErr) = await A2AEgressGuard.ValidateEndpointHostAsync(endpointUri.Host, ct);
        if (!endpointOk)
            return BadRequest(new { error = endpointErr ?? "endpoint must not target internal addresses" });

        var registration = new AgentRegistration
        {
            UserId = userId,
            Name = name,
            Kind = "a2a",
            Skills = skills,
            MaxConcurrency = 5,
            Connection = new AgentConnectionInfo { A2aEndpoint = endpoint }
        };

        try
        {
            var card = await _registry.RegisterAsync(registration, ct);
            return Ok(new { card.AgentId, card.Name, card.Kind, Status = card.Status.ToString() });
        }
        catch (InvalidOperationException ex)
        {
            // The registry signals a clash through InvalidOperationException, which is returned as
            // 409 with its message.
            return Conflict(new { error = ex.Message });
        }
    }

    [HttpDelete("agents/{agentId}")]
    public async Task<IActionResult> UnregisterAgent(string agentId, CancellationToken ct)
    {
        var userId = CallerUserId();
        try
        {
            await _registry.UnregisterAsync(agentId, userId, ct);
            return Ok(new { AgentId = agentId, Status = "unregistered" });
        }
        catch (UnauthorizedAccessException)
        {
            // A refusal from the registry becomes 403 through the authentication scheme's forbid
            // handling.
            return Forbid();
        }
    }

    [HttpGet("agents")]
    public async Task<IActionResult> ListAgents(CancellationToken ct)
    {
        var userId = CallerUserId();
        var agents = await _registry.GetByUserAsync(userId, ct);
        // The total is the count of the full list returned by the registry for this caller.
        return Ok(new
        {
            agents = agents.Select(a => new
            {
                a.AgentId,
                a.Name,
                a.Kind,
                Status = a.Status.ToString(),
                a.Skills,
                Endpoint = a.Connection?.A2aEndpoint,
                a.LastHeartbeat
            }),
            total = agents.Count
        });
    }

    private async Task<A2AJsonRpcResponse> HandleMessageSendAsync(
        A2AJsonRpcRequest request, string userId, CancellationToken ct)
    {
        A2AMessage? message = null;
        if (request.Params.HasValue)
        {
            if (request.Params.Value.TryGetProperty("message", out var msgElement))
            {
                message = JsonSerializer.Deserialize<A2AMessage>(
                    msgElement.GetRawText(), ValraVan.SharedKernel.SafeJson.CamelCase);
            }
        }

        // Unlike the stream route, the fallback here carries an empty text part.
        message ??= new A2AMessage
        {
            Role = "user",
            Parts = [new A2AMessagePart { Type = "text", Text = "" }]
        };

        var requestedSkill = ExtractRequestedSkill(request.Params);
        var task = await _orchestrator.SubmitAsync(message, userId, requestedSkill, ct);

        return new A2AJsonRpcResponse { Id = request.Id, Result = task };
    }

    /// <summary>
    /// A top-level skillId wins over metadata.skillId. For example, params
    /// {"skillId":"a","metadata":{"skillId":"b"}} yields "a". Non-string values are ignored, and
    /// params that are missing or not an object yield null.
    /// </summary>
    private static string? ExtractRequestedSkill(JsonElement? @params)
    {
        if (@params is not { ValueKind: JsonValueKind.Object } root)
            return null;
        if (root.TryGetProperty("skillId", out var s1) && s1.ValueKind == JsonValueKind.String)
            return s1.GetString();
        if (root.TryGetProperty("metadata", out var metadata) &&
            metadata.ValueKind == JsonValueKind.Object &&
            metadata.TryGetProperty("skillId", out var s2) &&
            s2.ValueKind == JsonValueKind.String)
            return s2.GetString();
        return null;
    }

    private async Task<A2AJsonRpcResponse> HandleTasksGetAsync(
    A2AJsonRpcRequest request, string userId, CancellationToken ct)
    {
        string? taskId = null;
        if (request.Params.HasValue)
        {
            if (request.Params.Value.TryGetProperty("id", out var idElement))
            {
                // A JSON null id gives null here and is answered with "Task ID required".
                taskId = idElement.GetString();
            }
        }

        // Missing id and unknown task both use the generic application code -32000 and differ only
        // in their message.
        if (taskId is null)
        {
            return new A2AJsonRpcResponse
            {
                Id = request.Id,
                Error = new A2AJsonRpcError { Code = -32000, Message = "Task ID required" }
            };
        }

        var task = await _orchestrator.GetTaskAsync(taskId, userId, ct);
        if (task is null)
        {
            return new A2AJsonRpcResponse
            {
                Id = request.Id,
                Error = new A2AJsonRpcError { Code = -32000, Message = "Task not found" }
            };
        }

        return new A2AJsonRpcResponse { Id = request.Id, Result = task };
    }

    private async Task<A2AJsonRpcResponse> HandleTasksListAsync(
        A2AJsonRpcRequest request, string userId, CancellationToken ct)
    {
        string? contextId = null;
        if (request.Params.HasValue)
        {
            if (request.Params.Value.TryGetProperty("contextId", out var ctxElement))
            {
                // A missing or null contextId passes null to the orchestrator, which decides what
                // an unscoped listing returns.
                contextId = ctxElement.GetString();
            }
        }

        var tasks = await _orchestrator.ListTasksAsync(contextId, userId, ct);
        return new A2AJsonRpcResponse { Id = request.Id, Result = tasks };
    }

    private async Task<A2AJsonRpcResponse> HandleTasksCancelAsync(
        A2AJsonRpcRequest request, string userId, CancellationToken ct)
    {
        string? taskId = null;
        if (request.Params.HasValue)
        {
            if (request.Params.Value.TryGetProperty("id", out var idElement))
            {
                taskId = idElement.GetString();
            }
        }

        if (taskId is null)
        {
            return new A2AJsonRpcResponse
            {
                Id = request.Id,
                Error = new A2AJsonRpcError { Code = -32000, Message = "Task ID required" }
            };
        }

        // A null result from the orchestrator is reported as "Task not found", the same as in
        // tasks/get.
        var task = await _orchestrator.CancelTaskAsync(taskId, userId, ct);
        if (task is null)
        {
            return new A2AJsonRpcResponse
            {
                Id = request.Id,
                Error = new A2AJsonRpcError { Code = -32000, Message = "Task not found" }
            };
        }

        return new A2AJsonRpcResponse { Id = request.Id, Result = task };
    }

    private static async Task<(string body, string? error)> ReadBodyWithSizeLimitAsync(HttpRequest request)
    {
        // A declared Content-Length over the cap is rejected without reading. A missing length
        // falls through to the bounded read loop.
        if (request.ContentLength > MaxRequestBodySize)
            return (string.Empty, "Request body too large");

        // The extra byte detects overflow. A 300,000-byte body fills all 262,145 bytes, the loop
        // stops, and the size check below rejects it.
        var buffer = new byte[MaxRequestBodySize + 1];
        var totalRead = 0;
        int bytesRead;
        while (totalRead < buffer.Length &&
               (bytesRead = await request.Body.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead))) > 0)
        {
            totalRead += bytesRead;
        }

        if (totalRead > MaxRequestBodySize)
            return (string.Empty, "Request body too large");

        return (Encoding.UTF8.GetString(buffer, 0, totalRead), null);
    }

    private static async Task WriteSSEAsync(HttpResponse response, string eventType, object data)
    {
        // Newlines and colons are stripped so the event name cannot end its field or open a new
        // one.
        var safeEventType = eventType.Replace("\n", "").Replace("\r", "").Replace(":", "");
        var json = JsonSerializer.Serialize(data, ValraVan.SharedKernel.SafeJson.CamelCase);
        // Each line of the serialized payload becomes its own data field, so an indented
        // multi-line JSON still arrives as one event.
        var safeJson = json.Replace("\n", "\ndata: ");
        await response.WriteAsync($"event: {safeEventType}\ndata: {safeJson}\n\n");
        // The flush after every event sends it to the client at once instead of leaving it
        // buffered while the poll loop waits.
        await response.Body.FlushAsync();
    }

    /// <summary>
    /// The standard name-identifier claim is tried first, then the raw "sub" claim. Without either,
    /// all such callers share the id "anonymous".
    /// </summary>
    private string CallerUserId() =>
        User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)
        ?? User.FindFirstValue("sub")
        ?? "anonymous";
}
