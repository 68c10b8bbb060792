using System.Text.Json;

namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>
/// Result returned by <c>IUserCustomizedOperation</c> plugins.
///
/// <para>Plugins are expected to return <see cref="Ok"/> or <see cref="Failed"/>.
/// The constructor is public so callers may supply a custom payload.</para>
/// </summary>
public sealed record WorkflowOperationResult(
    bool Success,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    JsonDocument? ResultPayload = null)
{
    /// <summary>Success factory. <see cref="ResultPayload"/> is left null.</summary>
    public static WorkflowOperationResult Ok() => new(Success: true);

    /// <summary>Failure factory.</summary>
    public static WorkflowOperationResult Failed(string code, string? message = null)
        => new(Success: false, ErrorCode: code, ErrorMessage: message);
}
