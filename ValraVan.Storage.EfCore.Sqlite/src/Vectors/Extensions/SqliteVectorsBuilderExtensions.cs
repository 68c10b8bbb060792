using Microsoft.Extensions.DependencyInjection;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.Sqlite.Vectors.Extensions;

/// <summary>Registration of the SQLite vector store.</summary>
public static class SqliteVectorsBuilderExtensions
{
    /// <summary>Registers <see cref="SqliteVectorStore"/> on <paramref name="connectionString"/> as the <see cref="IVectorStore"/>.</summary>
    public static StorageBuilder UseSqliteVectors(this StorageBuilder builder, string connectionString)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        builder.Services.AddSingleton<IVectorStore>(_ => new SqliteVectorStore(connectionString));
        return builder;
    }
}
