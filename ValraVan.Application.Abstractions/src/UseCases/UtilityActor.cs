namespace ValraVan.Application.Abstractions.UseCases;

/// <summary>
/// A datasource actor on the canvas: its position, the file it was read from and the table that
/// file gave. <see cref="References"/> lists the actors it reads from, so deleting one of those
/// deletes it too.
/// </summary>
public sealed record UtilityActor
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public double X { get; init; }
    public double Y { get; init; }

    /// <summary>"csv" or "txt": which reader its file goes through on update.</summary>
    public required string SourceKind { get; init; }
    public string FileName { get; init; } = string.Empty;

    /// <summary>The reading options of a "txt" actor; null for "csv".</summary>
    public TxtDatasourceOptions? TxtOptions { get; init; }

    public IReadOnlyList<string> Columns { get; init; } = [];
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = [];
    public IReadOnlyList<string> References { get; init; } = [];
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// How a text datasource is read. Format: "lines" (one value per line, the default), "tsv",
/// "csv", "pipe", "semicolon" or "whitespace". Lines starting with <see cref="CommentChar"/> and
/// blank lines are skipped.
/// </summary>
public sealed record TxtDatasourceOptions(string Format, string? CommentChar, bool HasHeader, bool TrimValues);

/// <summary>Keeps the datasource actors.</summary>
public interface IActorStore
{
    Task<UtilityActor?> GetAsync(string id, CancellationToken ct = default);
    Task<IReadOnlyList<UtilityActor>> ListAsync(CancellationToken ct = default);
    Task SaveAsync(UtilityActor actor, CancellationToken ct = default);
    Task<bool> DeleteAsync(string id, CancellationToken ct = default);
}
