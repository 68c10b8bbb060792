using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.IO.Saga.EfCore;

/// <summary>
/// Deletes completed saga instances older than <see cref="SagaReaperOptions.CompletedRetention"/>
/// and expired tombstones, in a short-lived scope per pass.
/// </summary>
/// <typeparam name="TContext">The application's durable context (maps the saga entities).</typeparam>
public sealed class EfCoreSagaReaper<TContext> : ISagaReaper
    where TContext : DbContext
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SagaReaperOptions _options;

    /// <summary>Initializes a new instance of the <see cref="EfCoreSagaReaper{TContext}"/> class.</summary>
    public EfCoreSagaReaper(IServiceScopeFactory scopeFactory, SagaReaperOptions options)
    {
        _scopeFactory = scopeFactory;
        _options = options;
    }

    /// <inheritdoc />
    public async Task<int> ReapAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TContext>();
        var now = DateTimeOffset.UtcNow;
        var completedBefore = now - _options.CompletedRetention;

        var instances = await db.Set<SagaInstanceEntity>()
            .Where(e => e.IsComplete && e.UpdatedAt < completedBefore)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);

        var tombstones = await db.Set<SagaTombstoneEntity>()
            .Where(t => t.ExpiresAt <= now)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);

        return instances + tombstones;
    }
}
