using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Plugin.Host.Inbox;

/// <summary>
/// Host implementation of <see cref="IPluginInboxEmitter"/>. Maps a plugin's draft into an
/// <see cref="InboxItemDraft"/> and delegates to <see cref="IInboxProducer"/> — so the plugin
/// participates in the central inbox pipeline like the built-in modules. The host key is stamped
/// so items are attributable per plugin.
/// </summary>
/// <remarks>
/// <b>Per-plugin, not a shared singleton:</b> each loaded plugin gets its own instance bound to
/// that plugin's key.
/// </remarks>
internal sealed class PluginInboxEmitterImpl : IPluginInboxEmitter
{
    private readonly IInboxProducer _producer;
    private readonly IInboxAggregateStore? _aggregates;
    private readonly string _pluginKey;

    public PluginInboxEmitterImpl(IInboxProducer producer, string pluginKey, IInboxAggregateStore? aggregates = null)
    {
        _producer = producer ?? throw new ArgumentNullException(nameof(producer));
        _pluginKey = pluginKey ?? throw new ArgumentNullException(nameof(pluginKey));
        _aggregates = aggregates; // optional; null when the host registered no aggregate store
    }

    /// <summary>
    /// Attaches one event to a per-plugin thread: the thread is fetched or created first, then the
    /// mapped item is attached to it. Both steps go through the aggregate store, not the producer.
    /// </summary>
    public async Task<Guid> EmitToAggregateAsync(
        ScopeContext scope,
        PluginAggregateDraft aggregate,
        PluginInboxDraft item,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(aggregate);
        ArgumentNullException.ThrowIfNull(item);
        // Checked before any key validation, so a host without an aggregate store rejects every
        // call here regardless of the key.
        if (_aggregates is null)
            throw new InvalidOperationException(
                "This host has no inbox aggregate store, so events cannot be attached to a thread. " +
                "Emit the item on its own instead.");
        // The plugin may only address its OWN aggregates — never a kernel/other-plugin key.
        if (!aggregate.Key.StartsWith(_pluginKey + ":", StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Aggregate key '{aggregate.Key}' must be namespaced to the plugin: " +
                $"'{_pluginKey}:{{resourceType}}:{{externalId}}'.");

        // The snapshot factory is handed to the store, which uses it to create the thread
        // when it does not exist yet.
        await _aggregates.GetOrCreateAsync(scope.TenantId, aggregate.Key,
            _ => Task.FromResult(new RemoteSnapshot
            {
                Source           = _pluginKey,            // host-stamped; never a plugin-chosen source
                Title            = aggregate.Title,
                Summary          = aggregate.Summary,
                Priority         = aggregate.Priority,
                UserId           = scope.UserId,
                RemoteUpdatedAt  = aggregate.RemoteUpdatedAt,
                RemoteVersion    = aggregate.RemoteVersion,
                SourceUrl        = aggregate.SourceUrl,
                ContentJson      = JsonDocument.Parse(aggregate.ContentJson),
            }), ct).ConfigureAwait(false);

        // The event is pinned to the aggregate through its AggregateKey.
        var draft = MapAndValidate(item) with { AggregateKey = aggregate.Key };
        // The thread must exist before this call, which is why GetOrCreateAsync is awaited first.
        // Any AggregateKey on the item draft has already been replaced by the aggregate's key.
        return await _aggregates.AttachEventAsync(scope.TenantId, aggregate.Key, draft, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends to the scope's target through the central producer. Source is always replaced with the
    /// plugin key during mapping.
    /// </summary>
    public Task<Guid> EmitAsync(ScopeContext scope, PluginInboxDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(draft);
        return _producer.EmitAsync(scope, MapAndValidate(draft), ct);
    }

    /// <summary>
    /// Tenant-wide variant: a blank or whitespace tenant id is rejected before mapping, so a bad
    /// draft key is only reported for a valid tenant.
    /// </summary>
    public Task<Guid> EmitTenantAsync(string tenantId, PluginInboxDraft draft, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentNullException.ThrowIfNull(draft);
        return _producer.EmitTenantAsync(tenantId, MapAndValidate(draft), ct);
    }

    /// <summary>
    /// Defence in depth: the host already stamps <c>Source</c> with the loading plugin's id (ignoring
    /// whatever the draft claims), but a plugin MUST NOT be able to emit under another source's
    /// aggregate namespace either, so a cross-source <c>AggregateKey</c> is rejected.
    /// </summary>
    private InboxItemDraft MapAndValidate(PluginInboxDraft draft)
    {
        // An empty or null AggregateKey means a standalone item and skips the check. Any non-empty
        // key must start with "<pluginKey>:".
        if (!string.IsNullOrEmpty(draft.AggregateKey) &&
            !draft.AggregateKey.StartsWith(_pluginKey + ":", StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"AggregateKey '{draft.AggregateKey}' must be namespaced to the plugin key " +
                $"('{_pluginKey}:<resourceType>:<id>') — a plugin cannot emit under another source.");

        // Every field is copied from the draft except Source, which comes from the key this
        // instance was constructed with.
        return new InboxItemDraft
        {
            Title           = draft.Title,
            Summary         = draft.Summary,
            ContentType     = draft.ContentType,
            ContentJson     = draft.ContentJson,
            Priority        = draft.Priority,
            RemoteUpdatedAt = draft.RemoteUpdatedAt,
            RemoteVersion   = draft.RemoteVersion,
            Source          = _pluginKey,            // host-stamped; never plugin-chosen
            SourceId        = draft.SourceId,
            SourceUrl       = draft.SourceUrl,
            CorrelationId   = draft.CorrelationId,
            Category        = draft.Category,
            AggregateKey    = draft.AggregateKey,
            Tags            = draft.Tags,
        };
    }
}
