/*
 * Records one audit event per JSON-RPC "tools/call" POST to /mcp and passes every other request
 * through unchanged. InvokeAsync buffers and parses the request body to pull out the method, id,
 * tool name and arguments. It then swaps the response body for a memory stream, so it can read the
 * downstream reply and judge success or failure from a JSON-RPC "error" member. The finally block
 * restores the response stream and builds the event from those captured values and the user's
 * claims. Arguments are sanitized only at that point, by SanitizeArguments and the recursive
 * SanitizeElement, which redact by property name and by string shape.
 */
using System.Buffers;
using System.Diagnostics;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using ValraVan.Application.Audit;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Server.Middleware;

/// <summary>
/// Middleware that captures audit events for MCP tool invocations.
/// </summary>
public class McpAuditMiddleware
{
    /// <summary>
    /// Next component in the pipeline; InvokeAsync calls it once on every path except the 413
    /// rejection.
    /// </summary>
    private readonly RequestDelegate _next;
    /// <summary>
    /// Sink for the finished AuditEvent; exceptions it throws are caught and logged in the finally
    /// block.
    /// </summary>
    private readonly IAuditLogger _auditLogger;
    private readonly ILogger<McpAuditMiddleware> _logger;

    // Sensitive fields that should be redacted from audit records
    private static readonly HashSet<string> SensitiveFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "password",
        "secret",
        "token",
        "apiKey",
        "apikey",
        "api_key",
        "credential",
        "credentials",
        "key",
        "auth",
        "authorization",
        "private",
        "privateKey",
        "private_key",
        "accessToken",
        "access_token",
        "refreshToken",
        "refresh_token",
        "bearer",
        "jwt",
        "sessionToken",
        "session_token",
        "connectionString",
        "connection_string"
    };

    public McpAuditMiddleware(
        RequestDelegate next,
        IAuditLogger auditLogger,
        ILogger<McpAuditMiddleware> logger)
    {
        _next = next;
        _auditLogger = auditLogger;
        _logger = logger;
    }

    /// <summary>
    /// Returns the arguments as compact JSON with sensitive values replaced. The writer has its own
    /// using block so that disposing it flushes the bytes into the buffer before WrittenSpan is
    /// read. Any exception returns a fixed placeholder object, so a failure puts neither partial
    /// nor raw arguments in the record.
    /// </summary>
    private static string SanitizeArguments(JsonElement args)
    {
        try
        {
            var buffer = new ArrayBufferWriter<byte>(256);
            using (var writer = new Utf8JsonWriter(buffer))
            {
                SanitizeElement(args, writer);
            }

            return Encoding.UTF8.GetString(buffer.WrittenSpan);
        }
        catch
        {
            return "{\"_redacted\": \"sanitization_error\"}";
        }
    }

    /// <summary>
    /// Copies one JSON value to the writer, recursing into objects and arrays. propertyName is set
    /// only for object members, so array items are not checked by name, but members of objects
    /// nested in arrays are.
    /// </summary>
    private static void SanitizeElement(JsonElement element, Utf8JsonWriter writer, string? propertyName = null)
    {
        // Matching is on the whole name and ignores case, so "API_KEY" and "Token" are redacted
        // and "userPassword" is not. The whole value is replaced whatever its kind, so an object
        // under "token" becomes one string. Entries such as "apiKey" and "apikey" collapse into
        // one under the ignore-case comparer.
        if (propertyName != null && SensitiveFields.Contains(propertyName))
        {
            writer.WriteStringValue("[REDACTED]");
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var prop in element.EnumerateObject())
                {
                    // The key is written before the recursion, so a redacted member keeps its name
                    // and gets a "[REDACTED]" value.
                    writer.WritePropertyName(prop.Name);
                    SanitizeElement(prop.Value, writer, prop.Name);
                }
                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    SanitizeElement(item, writer);
                }
                writer.WriteEndArray();
                break;

            case JsonValueKind.String:
                var strValue = element.GetString();
                // Only strings longer than 40 characters with no space reach IsLikelySecret, which
                // also keeps it from dividing by zero.
                if (strValue != null && strValue.Length > 40 && !strValue.Contains(' ') && IsLikelySecret(strValue))
                {
                    writer.WriteStringValue("[REDACTED:possible_secret]");
                }
                else
                {
                    writer.WriteStringValue(strValue);
                }
                break;

            // Integers that fit in a long keep their exact digits; other numbers go through
            // double, so for example 1.50 is written as 1.5.
            case JsonValueKind.Number:
                // Fast-path: try as long first
                if (element.TryGetInt64(out var longVal))
                {
                    writer.WriteNumberValue(longVal);
                }
                else if (element.TryGetDouble(out var doubleVal))
                {
                    writer.WriteNumberValue(doubleVal);
                }
                break;

            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;

            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;

            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
        }
    }

    /// <summary>
    /// Divides the count of letters and digits by the length, and the string counts as a secret
    /// above 0.9. Example: a 41-character string with 4 punctuation marks gives 37/41 ≈ 0.902 and
    /// is redacted, while one with 5 marks gives 36/41 ≈ 0.878 and is kept.
    /// </summary>
    private static bool IsLikelySecret(string value)
    {
        var alphanumericCount = value.Count(c => char.IsLetterOrDigit(c));
        var ratio = (double)alphanumericCount / value.Length;
        return ratio > 0.9;
    }

    /// <summary>
    /// Order matters here. The size check and EnableBuffering must come before the body is read,
    /// and the response stream must be swapped before _next runs so the reply can be captured.
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        // Only audit MCP tool calls in POST requests
        if (context.Request.Method != "POST" || !context.Request.Path.StartsWithSegments("/mcp"))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // DoS protection: Reject requests with excessively large content length
        if (context.Request.ContentLength is > 65536)
        {
            // Reached only for a declared length over 65536 bytes; a request without
            // Content-Length makes the pattern false and is read in full.
            _logger.LogWarning("MCP Audit: Rejected request with ContentLength {Length} exceeding {Max}", context.Request.ContentLength, 65536L);
            context.Response.StatusCode = 413; // Payload Too Large
            context.Response.ContentType = "application/json";
            // The reply is shaped as a JSON-RPC invalid-request error with a null id, because the
            // body has not been read yet; _next is not called.
            await context.Response.WriteAsJsonAsync(new
            {
                jsonrpc = "2.0",
                error = new { code = -32600, message = "Payload too large" },
                id = (object?)null
            }).ConfigureAwait(false);
            return;
        }

        // Allow reading the body multiple times
        context.Request.EnableBuffering();

        // Parse and extract the tool name
        string? method = null;
        // These locals are declared outside the parse block so the finally clause can put them in
        // the audit event.
        string? toolName = null;
        string? requestId = null;
        JsonElement? arguments = null;
        // Set just before a non-tool request is handed downstream, so the exception filter lets
        // exceptions from the rest of the pipeline propagate rather than calling _next a second
        // time.
        var forwarded = false;
        try
        {
            // leaveOpen keeps the request stream usable after the reader is disposed; with
            // EnableBuffering and the rewind, downstream code reads the same body from the start.
            using var reader = new StreamReader(context.Request.Body, leaveOpen: true);
            var bodyContent = await reader.ReadToEndAsync().ConfigureAwait(false);

            // Reset stream position for downstream middleware
            context.Request.Body.Position = 0;

            using var jsonDoc = SafeJson.Parse(bodyContent);
            if (jsonDoc.RootElement.TryGetProperty("method", out var methodElement))
            {
                method = methodElement.GetString();
            }

            if (jsonDoc.RootElement.TryGetProperty("id", out var idElement))
            {
                // ToString gives the string value for string ids and the JSON text for numbers, so
                // ids 7 and "7" both record as 7.
                requestId = idElement.ToString();
            }

            // Any other method, or a body with no method at all, is forwarded without auditing.
            if (method != "tools/call")
            {
                forwarded = true;
                await _next(context).ConfigureAwait(false);
                return;
            }

            if (jsonDoc.RootElement.TryGetProperty("params", out var paramsElement))
            {
                if (paramsElement.TryGetProperty("name", out var nameElement))
                {
                    toolName = nameElement.GetString();
                }
                if (paramsElement.TryGetProperty("arguments", out var argsElement))
                {
                    // Clone detaches the arguments from jsonDoc, which is disposed when this block
                    // ends and could not be read by the later SanitizeArguments call.
                    arguments = argsElement.Clone();
                }
            }
        }
        catch (Exception ex) when (!forwarded)
        {
            // A body that fails to parse, such as invalid JSON, is forwarded unaudited rather than
            // rejected.
            _logger.LogDebug(ex, "Failed to parse MCP request for auditing");
            await _next(context).ConfigureAwait(false);
            return;
        }

        // Timing starts after parsing, so DurationMs covers only the downstream pipeline.
        var sw = Stopwatch.StartNew();
        var originalBodyStream = context.Response.Body;

        using var responseBody = new MemoryStream();
        context.Response.Body = responseBody;

        var outcome = AuditOutcome.Success;
        string? errorMessage = null;

        try
        {
            await _next(context).ConfigureAwait(false);

            responseBody.Position = 0;
            // The reply is read, then the stream is rewound and copied, so the client gets every
            // byte and the outcome check sees the same content.
            var responseContent = await new StreamReader(responseBody).ReadToEndAsync().ConfigureAwait(false);
            responseBody.Position = 0;
            await responseBody.CopyToAsync(originalBodyStream).ConfigureAwait(false);

            // Check if response is SSE or standard JSON
            try
            {
                var jsonToParse = responseContent;
                // For a server-sent events reply, only the first "data:" line is parsed. Example:
                // "event: message\ndata: {\"error\":{\"message\":\"x\"}}" yields the JSON after
                // the five-character prefix, which sets Failure with message "x".
                if (responseContent.StartsWith("event:", StringComparison.Ordinal))
                {
                    // Extract JSON data from SSE events
                    var dataLine = responseContent.Split('\n')
                        .FirstOrDefault(l => l.StartsWith("data:", StringComparison.Ordinal));
                    if (dataLine != null)
                    {
                        jsonToParse = dataLine.Substring(5).Trim();
                    }
                }

                using var response = SafeJson.Parse(jsonToParse);
                // Only a top-level "error" member counts; any other reply, or one that fails to
                // parse, leaves the outcome at Success.
                if (response.RootElement.TryGetProperty("error", out var errorElement))
                {
                    outcome = AuditOutcome.Failure;
                    if (errorElement.TryGetProperty("message", out var msgElement))
                    {
                        errorMessage = msgElement.GetString();
                    }
                }
            }
            catch
            {
                // Not JSON or parsing failed, keep outcome
            }
        }
        catch (Exception ex)
        {
            outcome = AuditOutcome.Failure;
            // The message passes through ExceptionSanitizer before it is stored, and the exception
            // is rethrown so the pipeline still sees it.
            errorMessage = ExceptionSanitizer.SanitizeMessage(ex.Message);
            throw;
        }
        finally
        {
            // Runs on success and on a rethrown exception, so each audited request gets its
            // response stream restored and one audit attempt.
            sw.Stop();

            // Restore original response body
            context.Response.Body = originalBodyStream;

            // Capture audit event
            try
            {
                // Subject id comes from the name-identifier claim, else "sub"; email comes from
                // the first present of the listed name and email claims, in the order written.
                var subjectId = context.User?.FindFirstValue(ClaimTypes.NameIdentifier) ?? context.User?.FindFirstValue("sub");
                var email = context.User?.FindFirstValue("preferred_username") ?? context.User?.FindFirstValue(ClaimTypes.Name) ?? context.User?.FindFirstValue("name") ?? context.User?.FindFirstValue(ClaimTypes.Email) ?? context.User?.FindFirstValue("email");
                var tenantId = context.User?.FindFirst("tenant_id")?.Value ?? context.User?.FindFirst("tid")?.Value;
                // Example: email "a@b" with tenant "t1" gives actor "a@b@t1"; without a tenant it
                // is "a@b"; with neither email nor subject it is "anonymous".
                var actorId = (email != null && tenantId != null) ? $"{email}@{tenantId}" : (email ?? subjectId ?? "anonymous");
                var actorType = context.User?.Identity?.IsAuthenticated == true ? ActorType.User : ActorType.Anonymous;
                // The header wins over the query string when both carry a session id.
                var sessionId = context.Request.Headers["mcp-session-id"].FirstOrDefault() ?? context.Request.Query["sessionId"].FirstOrDefault();

                // toolName is null when params or name is missing, which interpolates as empty
                // quotes in the description.
                var auditEvent = new AuditEvent
                {
                    Action = AuditAction.McpToolInvoked,
                    Outcome = outcome,
                    ActorId = actorId,
                    ActorType = actorType,
                    TenantId = tenantId,
                    SessionId = sessionId,
                    ResourceType = "mcp-tool",
                    ResourceId = toolName,
                    Source = "mcp",
                    Operation = toolName,
                    IpAddress = context.Connection.RemoteIpAddress?.ToString(),
                    UserAgent = context.Request.Headers["User-Agent"].FirstOrDefault(),
                    DurationMs = sw.ElapsedMilliseconds,
                    ErrorMessage = errorMessage,
                    Description = outcome == AuditOutcome.Success
                        ? $"Tool '{toolName}' executed successfully"
                        : $"Tool '{toolName}' failed: {errorMessage}",
                    Metadata = new Dictionary<string, object>
                    {
                        ["requestId"] = requestId ?? "",
                        ["subjectId"] = subjectId ?? "",
                        ["arguments"] = arguments.HasValue ? SanitizeArguments(arguments.Value) : "{}",
                    }
                };

                _auditLogger.Log(auditEvent);

                _logger.LogDebug(
                    "Audited MCP tool call: {Tool} -> {Outcome} ({Duration}ms)",
                    toolName, outcome, sw.ElapsedMilliseconds);
            }
            catch (Exception auditEx)
            {
                // Audit errors are logged and swallowed, so they neither replace the response nor
                // mask a rethrown pipeline exception.
                _logger.LogWarning(auditEx, "Failed to log audit event for tool {Tool}", toolName);
            }
        }
    }
}
