/*
 * Registers a PostgreSQL vector store on a storage builder by building one data source from the
 * connection string and handing it to a singleton.
 */
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace ValraVan.Storage.Pgvector.Extensions;

public static class PgvectorBuilderExtensions
{
    public static StorageBuilder UsePgvector(this StorageBuilder builder, string connectionString)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // Created at registration, outside the factory, so the singleton store reuses this data
        // source.
        var dataSource = NpgsqlDataSource.Create(connectionString);
        builder.Services.AddSingleton<IVectorStore>(_ => new PgVectorStore(dataSource));
        return builder;
    }
}
