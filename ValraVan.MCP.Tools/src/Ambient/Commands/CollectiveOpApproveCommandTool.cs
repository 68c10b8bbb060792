/*
 * Approves chosen members of a collective operation over MCP. The caller comes from the current
 * HTTP context, and the identity provider resolves the tenant and user. The operation ID, the
 * member list and the optional form input are then checked, and everything is passed with an
 * OperationScope to the async approve handler. Checks run in a fixed order, and the first failure
 * returns a Result failure with a code, so an unauthenticated caller gets auth_required before any
 * input is examined. Handler errors are translated by CollectiveOpCommandMapping.MapAppError, and
 * success returns an "Accepted" response.
 */
using System.Text.Json;
using ValraVan.Identity.Abstractions;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// MCP tool that approves selected members of a collective operation, optionally
/// with form input, and hands them to the asynchronous approve handler.
/// Tenant scoping follows the standard CollectiveOps pattern: <c>no_tenant</c>
/// fail-closed when the JWT carries no tenant claim, <c>auth_required</c> when no
/// authenticated principal is present.
/// </summary>
public sealed class CollectiveOpApproveCommandTool : ICollectiveOpApproveCommandHandler
{
    private readonly ValraVan.CollectiveOps.Application.CollectiveOpAsyncApproveHandler _handler;
    private readonly IIdentityProvider _identity;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _http;

    // Maximum allowed length of the request's FormInput JSON payload.
    private const int MaxFormInputLength = 65536;

    public CollectiveOpApproveCommandTool(
        ValraVan.CollectiveOps.Application.CollectiveOpAsyncApproveHandler asyncApproveHandler,
        IIdentityProvider identity,
        Microsoft.AspNetCore.Http.IHttpContextAccessor http)
    {
        _handler = asyncApproveHandler;
        _identity = identity;
        _http = http;
    }

    public async Task<Result<CollectiveOpApproveResponse>> HandleAsync(
        CollectiveOpApproveRequest request,
        CancellationToken ct = default)
    {
        // A null request throws instead of returning a Result failure, unlike every other check in
        // this method.
        ArgumentNullException.ThrowIfNull(request);

        // HttpContext can be null when no request is in flight, so the null-conditional yields a
        // null principal and lands in the auth_required branch.
        var principal = _http.HttpContext?.User;
        if (principal == null || principal.Identity?.IsAuthenticated != true)
        {
            return Result<CollectiveOpApproveResponse>.Failure(
                new Error("auth_required", "Authentication required"));
        }

        // The tenant is resolved before the user id, so a principal lacking both claims gets
        // no_tenant rather than auth_required.
        var tenantId = _identity.GetTenantId(principal);
        if (string.IsNullOrEmpty(tenantId))
        {
            return Result<CollectiveOpApproveResponse>.Failure(
                new Error("no_tenant", "Authenticated user has no tenant claim"));
        }

        // The user id becomes the initiator recorded in the OperationScope; an authenticated
        // principal without one still gets the auth_required code.
        var initiatedBy = _identity.GetUserId(principal);
        if (string.IsNullOrEmpty(initiatedBy))
        {
            return Result<CollectiveOpApproveResponse>.Failure(
                new Error("auth_required", "Unable to determine caller identity"));
        }

        // A whitespace-only OperationId counts as missing, and a MemberIds list that is present
        // but empty is rejected too; individual member ids are not checked here.
        if (string.IsNullOrWhiteSpace(request.OperationId) || request.MemberIds is null || request.MemberIds.Count == 0)
        {
            return Result<CollectiveOpApproveResponse>.Failure(
                new Error("invalid_input", "OperationId and at least one MemberId are required"));
        }

        // formContext stays null when FormInput is null, empty or whitespace, so the handler then
        // receives null rather than an empty dictionary.
        IReadOnlyDictionary<string, string>? formContext = null;
        if (!string.IsNullOrWhiteSpace(request.FormInput))
        {
            // Length counts UTF-16 chars, so 65536 chars pass and 65537 fail; the check runs
            // before parsing, so oversized text never reaches the JSON parser.
            if (request.FormInput.Length > MaxFormInputLength)
            {
                return Result<CollectiveOpApproveResponse>.Failure(
                    new Error("invalid_input", "FormInput exceeds the maximum allowed size"));
            }
            if (!TryParseFormInput(request.FormInput, out formContext))
            {
                return Result<CollectiveOpApproveResponse>.Failure(
                    new Error("invalid_input", "FormInput must be a flat JSON object of field values"));
            }
        }

        var scope = new OperationScope(initiatedBy, tenantId);
        var result = await _handler.ApproveAsync(
            request.OperationId, request.MemberIds, scope, formContext, ct)
            .ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            // Handler errors go through the same shared mapping as the launch tool, so both tools
            // report the same error codes.
            return Result<CollectiveOpApproveResponse>.Failure(CollectiveOpCommandMapping.MapAppError(result.Error));
        }

        // The operation counters are reported as zero at acceptance; the client
        // observes progress through the status and query tools.
        return Result<CollectiveOpApproveResponse>.Success(new CollectiveOpApproveResponse(
            OperationId: request.OperationId,
            TenantId: tenantId,
            Status: "Accepted",
            Total: 0,
            Achieved: 0,
            Diverged: 0,
            Failed: 0,
            AchievedFraction: 0.0));
    }

    // FormInput arrives as a serialized JSON object of field values. Only a flat
    // map is supported; non-string scalars are stringified.
    private static bool TryParseFormInput(
        string json,
        out IReadOnlyDictionary<string, string>? context)
    {
        // context is null on every false return, so callers may only read it after true.
        context = null;
        try
        {
            // Malformed text makes Parse throw JsonException, caught below; the document is
            // disposed at the end of the try, so values are turned into strings inside the loop.
            using var doc = JsonDocument.Parse(json);
            // A top-level array, string or number parses without error but is rejected here.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            // Keys are compared ordinally, so "Name" and "name" become two separate entries.
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Repeated property names overwrite, so {"a":1,"a":2} gives a = "2". Numbers keep
                // their raw text, so 1.50 stays "1.50", and nested objects or arrays fall to the
                // default arm and are stored as raw JSON, e.g. {"x":{"y":1}} gives x = {"y":1}.
                dict[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString() ?? "",
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Null => "",
                    _ => prop.Value.GetRawText()
                };
            }
            context = dict;
            return true;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; any other exception propagates to the caller.
            return false;
        }
    }
}
