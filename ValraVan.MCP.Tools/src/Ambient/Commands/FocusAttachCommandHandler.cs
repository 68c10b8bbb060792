using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using ValraVan.Identity.Abstractions;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Command handler for attaching a named artifact to a focus.
/// Writes through the active <see cref="IFocusAttachmentStore"/> provider.
///
/// Tenant resolution: requires an authenticated HttpContext user carrying a tenant claim
/// (resolved via IIdentityProvider). Anonymous callers and unscoped users are rejected
/// because the isolation key must be derived from the caller's identity — never from a
/// caller-supplied tenant.
/// </summary>
public sealed class FocusAttachCommandHandler : IFocusAttachCommandHandler
{
    private const long MaxBytes = 1_000_000;
    private readonly IFocusAttachmentStore _store;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;
    private readonly ILogger<FocusAttachCommandHandler> _logger;

    public FocusAttachCommandHandler(
        IFocusAttachmentStore store,
        IIdentityProvider identity,
        IHttpContextAccessor http,
        ILogger<FocusAttachCommandHandler> logger)
    {
        _store = store;
        _identity = identity;
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in order: required fields, name sanitization, size limit, then tenant, so cheap
    /// input errors are reported before identity is checked.
    /// </summary>
    public async Task<Result<FocusAttachResponse>> HandleAsync(FocusAttachRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.FocusKey)) return Fail("invalid_input", "FocusKey is required");
        if (string.IsNullOrWhiteSpace(request.Name)) return Fail("invalid_input", "Name is required");
        // Content uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so whitespace-only content is
        // accepted.
        if (string.IsNullOrEmpty(request.Content)) return Fail("invalid_input", "Content is required");

        // Sanitize the name before measuring size or touching IO. Strip any
        // path component (forward and back-slashes), then remove any residual
        // `..` sequences.
        var name = SanitizeName(request.Name);
        // A name like "a/b/" or ".." reduces to empty and is rejected here.
        if (name.Length == 0) return Fail("invalid_input", "Name resolves to empty after sanitization");

        // Measure actual payload size — request.Size may be missing or wrong.
        var size = Encoding.UTF8.GetByteCount(request.Content);
        // The limit is in UTF-8 bytes, not characters, so multi-byte text reaches it sooner;
        // exactly 1,000,000 bytes is allowed.
        if (size > MaxBytes)
        {
            return Fail("too_large", $"Content is {size} bytes; limit is {MaxBytes} (split into multiple attachments).");
        }

        // Tenant from authenticated user. No header fallback — the only path is
        // the authenticated user's identity claim.
        var (tenantId, tenantError) = ResolveTenant();
        // Returns before any store write, so an unauthenticated or tenantless caller never touches
        // storage.
        if (tenantError is not null) return Fail("unauthorized", tenantError);

        var user = _http.HttpContext?.User;
        // createdBy may be null if the identity provider finds no user id; it is still passed to
        // the store and the log.
        var createdBy = user is not null ? _identity.GetUserId(user) : null;
        // An explicit ContentType is used as given; only a missing or blank one is inferred from
        // the name.
        var contentType = string.IsNullOrWhiteSpace(request.ContentType)
            ? GuessContentType(name)
            : request.ContentType!;

        var sw = Stopwatch.StartNew();
        try
        {
            await _store.SaveAsync(
                tenantId, request.FocusKey, name, contentType, request.Content,
                createdBy, cancellationToken).ConfigureAwait(false);
            sw.Stop();
            _logger.LogInformation(
                "focus_attach {Focus}/{Name} ({Size} bytes) by {User}",
                request.FocusKey, name, size, createdBy);
            return Result<FocusAttachResponse>.Success(new FocusAttachResponse(
                request.FocusKey, name, contentType, size,
                $"/api/focus/{Uri.EscapeDataString(request.FocusKey)}/attachments/{Uri.EscapeDataString(name)}",
                sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "focus_attach failed for {Focus}/{Name}", request.FocusKey, name);
            return Fail("attach_error", ExceptionSanitizer.Sanitize(ex));
        }
    }

    /// <summary>
    /// Returns either a tenant or an error message, never both; a null or empty tenant claim counts
    /// as missing.
    /// </summary>
    private (string? TenantId, string? Error) ResolveTenant()
    {
        var user = _http.HttpContext?.User;
        // A user object on an unauthenticated request is treated the same as no user.
        if (user is null || user.Identity?.IsAuthenticated != true)
            return (null, "focus_attach requires an authenticated user.");

        var tenant = _identity.GetTenantId(user);
        if (!string.IsNullOrEmpty(tenant))
            return (tenant, null);

        return (null, "Authenticated user has no tenant claim.");
    }

    /// <summary>
    /// Reduce a name to its final path component and drop any residual traversal.
    /// Separator-agnostic: both `/` and `\` are treated as directory boundaries.
    /// </summary>
    private static string SanitizeName(string name)
    {
        // Backslashes become slashes first so one LastIndexOf handles both separators; for example
        // "dir\\sub/x.md" becomes "x.md".
        var normalized = name.Trim().Replace('\\', '/');
        var lastSlash = normalized.Contains('/')
            ? normalized[(normalized.LastIndexOf('/') + 1)..]
            : normalized;
        // Removes ".." anywhere in the last segment, not just whole segments, so "a..b.md" becomes
        // "ab.md".
        return lastSlash.Replace("..", "").Trim();
    }

    private static string GuessContentType(string name)
    {
        // Lowercased once so the ordinal suffix checks match extensions in any case, such as
        // ".JSON".
        var lower = name.ToLowerInvariant();
        if (lower.EndsWith(".csv", StringComparison.Ordinal)) return "text/csv";
        if (lower.EndsWith(".json", StringComparison.Ordinal)) return "application/json";
        if (lower.EndsWith(".md", StringComparison.Ordinal) || lower.EndsWith(".markdown", StringComparison.Ordinal)) return "text/markdown";
        if (lower.EndsWith(".txt", StringComparison.Ordinal)) return "text/plain";
        if (lower.EndsWith(".html", StringComparison.Ordinal) || lower.EndsWith(".htm", StringComparison.Ordinal)) return "text/html";
        // An unknown or missing extension falls back to markdown.
        return "text/markdown";
    }

    private static Result<FocusAttachResponse> Fail(string code, string msg) =>
        Result<FocusAttachResponse>.Failure(new Error(code, msg));
}
