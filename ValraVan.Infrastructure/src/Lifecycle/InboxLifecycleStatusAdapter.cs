using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Lifecycle;

/// <summary>
/// Host-owned lifecycle seam for the inbox item status. The adapter knows the
/// status column and the declared lifecycle vocabulary; it governs status only.
/// </summary>
public sealed class InboxLifecycleStatusAdapter : IEntityLifecycleAdapter, IEntityStatusAdapter
{
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;
    private readonly HashSet<string> _vocab;

    public InboxLifecycleStatusAdapter(
        string adapterKey,
        IReadOnlyList<string> stateVocabulary,
        IDbContextFactory<ValraVanDbContext> dbFactory)
    {
        AdapterKey = adapterKey;
        StateVocabulary = stateVocabulary;
        _dbFactory = dbFactory;
        // Ordinal comparison makes the vocabulary case-sensitive, so "Open" and "open" count as
        // different states.
        _vocab = new HashSet<string>(stateVocabulary, StringComparer.Ordinal);
    }

    public string AdapterKey { get; }

    public IReadOnlyList<string> StateVocabulary { get; }

    /// <summary>
    /// Declares a lock drift policy; what that triggers is decided by the lifecycle engine.
    /// </summary>
    public DriftPolicy DriftPolicy => DriftPolicy.Lock;

    public async Task<string?> ReadStateAsync(EntityRef entity, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var row = await db.InboxLifecycleStatuses.SingleOrDefaultAsync(
            x => x.TenantId == entity.TenantId && x.AdapterKey == entity.AdapterKey && x.EntityId == entity.EntityId, ct);
        return row?.StatusId;
    }

    /// <summary>
    /// Writes the inbox item status for an existing row; the target state must
    /// be in the declared vocabulary.
    /// </summary>
    public async Task ApplyStateChangeAsync(EntityRef entity, string targetStateId, CancellationToken ct = default)
    {
        // Checked before opening a context, so an unknown state fails without touching the
        // database.
        if (!_vocab.Contains(targetStateId))
        {
            throw new InvalidOperationException(
                $"Adapter '{AdapterKey}': state '{targetStateId}' is not in the declared vocabulary " +
                $"[{string.Join(", ", StateVocabulary)}].");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var row = await db.InboxLifecycleStatuses.SingleOrDefaultAsync(
            x => x.TenantId == entity.TenantId && x.AdapterKey == entity.AdapterKey && x.EntityId == entity.EntityId, ct);

        // This adapter never creates the status row; the mirror has to exist already, and a
        // missing row is an error rather than an insert.
        if (row is null)
        {
            throw new InvalidOperationException(
                $"Adapter '{AdapterKey}': refusing to materialize inbox_items status for unknown item {entity}; " +
                "the plugin-owned IInboxLifecycleMutator must upsert the mirror before ApplyStateChangeAsync.");
        }

        // Writing the current state again is a no-op and skips SaveChanges.
        if (!string.Equals(row.StatusId, targetStateId, StringComparison.Ordinal))
        {
            row.StatusId = targetStateId;
            await db.SaveChangesAsync(ct);
        }
    }

    public Task SetFieldAsync(EntityRef entity, string field, string value, CancellationToken ct = default)
        => throw new NotSupportedException(
            $"Adapter '{AdapterKey}' governs status only; it has no settable fields.");

    /// <summary>
    /// Always false, to match SetFieldAsync rejecting every field.
    /// </summary>
    public bool IsFieldEditable(string currentStateId, string field, LifecycleScheme scheme) => false;
}
