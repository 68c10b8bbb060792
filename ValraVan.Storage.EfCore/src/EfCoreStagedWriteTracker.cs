using ValraVan.Storage.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Captures a <b>pre-save snapshot</b> of a <typeparamref name="TContext"/>'s pending
/// write buffer — see <see cref="IStagedWriteTracker"/> and <see cref="PendingWrites"/>.
/// </summary>
/// <remarks>
/// Holds no state beyond the context it wraps.
/// </remarks>
public sealed class EfCoreStagedWriteTracker<TContext> : IStagedWriteTracker
    where TContext : DbContext
{
    /// <summary>
    /// The context is not disposed or owned here, and its lifetime stays with whoever created it.
    /// </summary>
    private TContext _context;

    public EfCoreStagedWriteTracker(TContext context) => _context = context;

    /// <summary>
    /// Each call takes a fresh snapshot of the context's pending changes. It must run before
    /// SaveChanges, which clears those pending changes.
    /// </summary>
    public IStagedWrites Capture() => PendingWrites.Capture(_context);
}
