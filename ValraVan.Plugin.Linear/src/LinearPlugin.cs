using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Linear;

/// <summary>
/// Linear — project/issue-tracker for ValraVan. Webhook-driven in v0.1.
///
/// v0.1 covers webhook ingest only. Linear batches multiple actions (create /
/// update / remove) into one payload — handler dispatches per-action below.
///
/// Linear webhooks: <https://developers.linear.app/docs/graphql/webhooks>.
/// Linear ships 35+ entity types (Issue, Comment, Project, Cycle, ProjectUpdate,
/// Attachment, Reaction, etc.). v0.1 maps Issue + Comment + Cycle updates into
/// inbox.
/// </summary>
public sealed class LinearPlugin : PluginBase
{
    /// <summary>
    /// The key "linear" must match the handler's PluginKey so webhook events and the plugin resolve
    /// to the same registration.
    /// </summary>
    public LinearPlugin() : base(
        key: "linear",
        name: "Linear webhook ingest — issue + comment events into inbox",
        version: "0.1.0")
    {
    }

    /// <summary>
    /// Inbox entries are written per tenant, matching the TenantId carried on each webhook event.
    /// </summary>
    public override Scope DefaultScope => Scope.Tenant;

    // No callable operations in v0.1.
    public override IReadOnlyList<PluginOperation> SupportedOperations { get; } = [];

    public override Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    /// <summary>
    /// Any direct call fails with the code "linear.no_operations", because SupportedOperations is
    /// empty and all input arrives through the webhook handler instead.
    /// </summary>
    protected override Task<PluginResult> OnExecuteAsync(PluginRequest request, CancellationToken ct)
        => Task.FromResult(PluginResult.Fail(
            "linear plugin v0.1 is webhook-only — no callable operations yet",
            "linear.no_operations",
            Name,
            PluginOperation.Route,
            TimeSpan.Zero));
}
