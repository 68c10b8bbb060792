namespace ValraVan.Infrastructure.ClickHouse;

public interface IClickHouseEventWriter
{
    /// <summary>
    /// Implementations may return without writing, as the no-op writer does.
    /// </summary>
    Task InsertAsync(ClickHouseEventRow row, CancellationToken cancellationToken = default);
}
