using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Reconciles a replica's inbox against this instance: the replica lists the item ids it holds,
/// and each one this instance no longer has is retracted (<c>inbox.item.retracted</c>), the same
/// retraction <see cref="InboxActionSyncHandler"/> sends for an item found gone.
/// </summary>
public sealed class InboxReplicaReconcileHandler(
    IInboxService inbox,
    ISyncAppender appender,
    IOptions<SyncCommandActorOptions> actor,
    ILogger<InboxReplicaReconcileHandler> logger) : ISyncIntentHandler
{
    public const string IntentKind = "inbox.reconcile";
    public const string RetractedKind = "inbox.item.retracted";

    /// <summary>The most ids one reconcile looks at.</summary>
    private const int Limit = 500;

    public string Kind => IntentKind;

    public async Task HandleAsync(SyncIntent intent, string origin, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (!actor.Value.Configured) return;

        Ask? ask;
        try { ask = JsonSerializer.Deserialize<Ask>(intent.Payload, SyncIntent.Json); }
        catch (JsonException) { ask = null; }
        if (ask?.ItemIds is not { Count: > 0 } ids) return;

        var scope = ScopeContext.FromAuthenticated(actor.Value.UserId, actor.Value.TenantId);
        int retracted = 0;
        foreach (var id in ids.Where(id => id != Guid.Empty).Distinct().Take(Limit))
        {
            if (await inbox.GetByIdAsync(scope, id, cancellationToken).ConfigureAwait(false) is not null) continue;
            var retraction = new SyncIntent(RetractedKind, 1, id.ToString(),
                JsonSerializer.SerializeToElement(new { itemId = id }, SyncIntent.Json), origin);
            if (await appender.AppendAsync(retraction, cancellationToken).ConfigureAwait(false)) retracted++;
        }

        logger.LogInformation("Reconciled {Count} item(s) held by {Origin}; {Retracted} retracted.", ids.Count, origin, retracted);
    }

    private sealed record Ask([property: JsonPropertyName("itemIds")] IReadOnlyList<Guid>? ItemIds);
}
