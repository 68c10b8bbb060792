namespace Dispatch.IO.Saga.EfCore;

/// <summary>Purges saga rows that are no longer needed.</summary>
public interface ISagaReaper
{
    /// <summary>Runs one pass and returns how many rows it removed.</summary>
    Task<int> ReapAsync(CancellationToken ct);
}
