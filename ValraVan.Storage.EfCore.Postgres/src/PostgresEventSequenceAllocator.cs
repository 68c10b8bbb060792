/*
 * Hands out blocks of event sequence numbers from the PostgreSQL sequence Events_Sequence_seq,
 * running one query per call through the scoped ValraVanDbContext.
 */
namespace ValraVan.Storage.EfCore.Postgres;

using System.Runtime.CompilerServices;
using ValraVan.Storage.Abstractions;
using Microsoft.EntityFrameworkCore;

public sealed class PostgresEventSequenceAllocator(ValraVanDbContext context) : IEventSequenceAllocator
{
    public const string SequenceName = "Events_Sequence_seq";

    private readonly ValraVanDbContext _context = context;

    public async Task<IReadOnlyList<long>> AllocateAsync(int count, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);

        // Calls nextval once per generate_series row, so a count of 3 draws three values in one
        // round trip. The count goes in as a query parameter.
        var values = await _context
            .Database.SqlQuery<long>(
                $"""
                SELECT nextval('"Events_Sequence_seq"') AS "Value"
                FROM generate_series(1, {count})
                """
            )
            .ToListAsync(cancellationToken);

        if (values.Count != count)
        {
            throw new StorageException(
                $"Sequence allocator asked for {count} value(s) and received {values.Count}."
            );
        }

        // Sorting gives callers ascending numbers, though concurrent callers may leave gaps
        // between them.
        values.Sort();
        return values;
    }
}
