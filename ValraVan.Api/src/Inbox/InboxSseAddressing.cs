using Dispatch.IO.SSE;
using ValraVan.Inbox.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Api.Inbox;

/// <summary>
/// Binds the generic <see cref="SseGatewayOptions{TScope}"/> of <see cref="InboxItemEmitted"/>
/// to each item's notification address.
///
/// Items for a real user are addressed to that user. Sentinel user ids are sent to groups:
///  - "tenant:{T}"             — tenant-wide items,
///  - "inbox-unrouted:{T}"     — the tenant's pool group for target-less items.
/// </summary>
public static class InboxSseAddressing
{
    /// <summary>Per-tenant "unrouted" pool group key.</summary>
    public static string Unrouted(string tenantId) => "inbox-unrouted:" + tenantId;

    // Sentinel user ids: "__tenant__" (tenant-wide) and "__targets__" (target-less).
    public static void Configure(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.Configure<SseGatewayOptions<InboxItemEmitted>>(o =>
        {
            // Sentinel and empty ids clear the user address, so the item goes out only through its
            // group.
            o.UserId = e => IsSentinel(e.UserId) ? null : e.UserId;
            // Empty or null user ids fall into the unrouted pool, same as "__targets__"; a real
            // user id gets no group.
            o.Group = e => e.UserId switch
            {
                "__tenant__" => "tenant:" + e.TenantId,
                "__targets__" => Unrouted(e.TenantId),
                _ when IsSentinel(e.UserId) => Unrouted(e.TenantId),
                _ => null,
            };
        });
    }

    /// <summary>
    /// Null and empty count as sentinels, so an item without a user never reaches a per-user
    /// address.
    /// </summary>
    private static bool IsSentinel(string userId) =>
        string.IsNullOrEmpty(userId) || userId == "__tenant__" || userId == "__targets__";
}
