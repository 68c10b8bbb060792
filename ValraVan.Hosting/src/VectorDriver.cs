using Microsoft.Extensions.Configuration;

namespace ValraVan.Hosting;

/// <summary>
/// The vector store choices and why a chosen one cannot work in a given configuration.
/// </summary>
public static class VectorDriver
{
    public const string Capability = "Vector store";
    public const string Key = "Vectors:Driver";
    public const string Sqlite = "sqlite";
    public const string PgVector = "pgvector";
    public const string Qdrant = "qdrant";

    public static string DefaultFor(bool useSqlite, bool isStandalone) =>
        useSqlite ? Sqlite : isStandalone ? PgVector : Qdrant;

    /// <summary>
    /// A function naming why the chosen driver is unusable, or <c>null</c> when it is fine.
    /// </summary>
    public static Func<string, string?> WhyUnavailable(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        return chosen => chosen switch
        {
            PgVector when string.IsNullOrWhiteSpace(configuration.GetConnectionString("Postgres")) =>
                "pgvector stores vectors in Postgres, and ConnectionStrings:Postgres is not set. Set it, or choose 'sqlite' or 'qdrant'.",
            Sqlite when string.IsNullOrWhiteSpace(configuration.GetConnectionString("Sqlite")) =>
                "the SQLite vector store lives in a SQLite database, and ConnectionStrings:Sqlite is not set. Set it, or choose 'pgvector' or 'qdrant'.",
            _ => null,
        };
    }
}
