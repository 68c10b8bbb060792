/*
 * Serves the focus_attachment tool by validating the focus key and requiring an authenticated HTTP
 * user whose tenant the identity provider can resolve. It then either lists a focus's attachments
 * or fetches one attachment by name from the attachment store, with every store call scoped by
 * that tenant. Every outcome, including store exceptions, comes back as a Result built through the
 * Ok and Fail helpers.
 */
using System.Diagnostics;
using System.Security.Claims;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Queries;

/// <summary>
/// Implementation of <see cref="IFocusAttachmentQueryHandler"/>. Ambient
/// catalog handler for the focus_attachment tool.
///
/// Source of truth: <see cref="IFocusAttachmentStore"/>. Authority comes from
/// the HTTP request's authenticated user, resolved through IIdentityProvider.
///
/// Every code path returns Result&lt;T&gt;:
/// - Unauthenticated request → Result.Failure(unauthorized)
/// - Missing focusKey / attachment → Result.Failure(invalid_input / not_found)
/// - Underlying I/O error → Result.Failure(query_error)
/// </summary>
public sealed class FocusAttachmentQueryHandler : IFocusAttachmentQueryHandler
{
    private readonly IFocusAttachmentStore _store;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;
    private readonly ILogger<FocusAttachmentQueryHandler> _logger;

    public FocusAttachmentQueryHandler(
        IFocusAttachmentStore store,
        IIdentityProvider identity,
        IHttpContextAccessor http,
        ILogger<FocusAttachmentQueryHandler> logger)
    {
        _store = store;
        _identity = identity;
        _http = http;
        _logger = logger;
    }

    public async Task<Result<FocusAttachmentQueryResponse>> HandleAsync(
        FocusAttachmentQueryRequest request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.FocusKey))
            return Fail("invalid_input", "FocusKey is required");

        // A null op means list. Trimming and lower-casing let " GET " select get, and any other
        // value falls through to the list branch.
        var op = (request.Op ?? "list").Trim().ToLowerInvariant();

        // Authority derives from the ambient HTTP context. If no authenticated
        // user is present, return unauthorized rather than leaking data.
        var principal = _http.HttpContext?.User;
        // The != true comparison also rejects a principal whose Identity is null.
        if (principal is null || principal.Identity?.IsAuthenticated != true)
            return Fail("unauthorized", "focus_attachment requires an authenticated user.");
        // The tenant id is passed into every store call, so reads are confined to the caller's
        // tenant.
        var tenantId = _identity.GetTenantId(principal);
        if (string.IsNullOrEmpty(tenantId))
            return Fail("unauthorized", "Authenticated user has no tenant claim.");

        var sw = Stopwatch.StartNew();
        try
        {
            switch (op)
            {
                // default is written first, yet case "get" is still matched before it. The
                // response reports op "list" even when the request named an unknown op.
                default:
                {
                    var attachments = await _store.ListAsync(
                        tenantId, request.FocusKey, cancellationToken).ConfigureAwait(false);
                    // Each entry gets a relative download path with the focus key and name escaped
                    // by Uri.EscapeDataString, so a name like "a b/c" becomes "a%20b%2Fc" and
                    // stays one path segment.
                    var infos = attachments.Select(a => new FocusAttachmentInfo(
                        Name: a.Name,
                        ContentType: a.ContentType,
                        SizeBytes: a.SizeBytes,
                        CreatedBy: a.CreatedBy,
                        CreatedAtUtc: a.CreatedAtUtc,
                        // Self-contained URL for linking.
                        DownloadUrl: $"/api/focus/{Uri.EscapeDataString(request.FocusKey)}/attachments/{Uri.EscapeDataString(a.Name)}"
                    )).ToList();
                    sw.Stop();
                    return Ok(new FocusAttachmentQueryResponse("list", request.FocusKey,
                        Attachments: infos, Name: null, ContentType: null, Content: null, DurationMs: sw.ElapsedMilliseconds));
                }

                case "get":
                {
                    // Name is checked only for get, and the list branch ignores it.
                    if (string.IsNullOrWhiteSpace(request.Name))
                        return Fail("invalid_input", "Name is required for op=get");

                    var found = await _store.GetAsync(
                        tenantId, request.FocusKey, request.Name, cancellationToken).ConfigureAwait(false);
                    // A null from the store becomes not_found instead of a success with empty
                    // fields.
                    if (found is null)
                        return Fail("not_found",
                            $"Attachment '{request.Name}' not found on focus '{request.FocusKey}'");

                    sw.Stop();
                    return Ok(new FocusAttachmentQueryResponse("get", request.FocusKey,
                        Attachments: null,
                        Name: found.Name,
                        ContentType: found.ContentType,
                        Content: found.Content,
                        DurationMs: sw.ElapsedMilliseconds));
                }
            }
        }
        catch (Exception ex)
        {
            // The normalized op is logged, so the log shows which branch failed.
            _logger.LogError(ex, "focus_attachment {Op} failed for {Focus}", op, request.FocusKey);
            return Fail("query_error", ExceptionSanitizer.Sanitize(ex));
        }
    }

    /// <summary>
    /// These shorthands keep each return inside the switch to a single expression.
    /// </summary>
    private static Result<FocusAttachmentQueryResponse> Ok(FocusAttachmentQueryResponse r)
        => Result<FocusAttachmentQueryResponse>.Success(r);

    private static Result<FocusAttachmentQueryResponse> Fail(string code, string msg)
        => Result<FocusAttachmentQueryResponse>.Failure(new Error(code, msg));
}
