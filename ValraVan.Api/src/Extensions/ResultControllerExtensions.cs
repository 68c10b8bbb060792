/*
 * Turns a shared-kernel Error into an RFC 7807 problem response by mapping its string code to an
 * HTTP status. The error's code is added to the body under "code".
 */
using Microsoft.AspNetCore.Mvc;
using ValraVan.SharedKernel;

namespace ValraVan.Api.Extensions;

public static class ResultControllerExtensions
{
    public static ActionResult ToActionResult(this ControllerBase controller, Error error)
    {
        // For connection_error, timeout and any unknown code, the error's own message is replaced
        // by generic text, so only mapped client-side codes pass their message to the caller.
        var (statusCode, message) = error.Code switch
        {
            "not_found" => (404, error.Message),
            "validation" => (400, error.Message),
            "invalid_input" => (400, error.Message),
            "invalid_id" => (400, error.Message),
            "invalid_request" => (400, error.Message),
            "conflict" => (409, error.Message),
            "concurrency" => (409, error.Message),
            "auth_required" => (401, error.Message),
            "no_tenant" => (401, error.Message),
            "forbidden" => (403, error.Message),
            "connection_error" => (503, "Service temporarily unavailable"),
            "timeout" => (504, "Request timed out"),
            _ => (500, "An unexpected error occurred")
        };

        var result = controller.Problem(statusCode: statusCode, title: message);
        // The code is attached only when Problem returns a ProblemDetails value, so clients can
        // branch on it.
        if (result.Value is ProblemDetails pd)
        {
            pd.Extensions["code"] = error.Code;
        }
        return result;
    }
}
