using System.Data.Common;
using System.Text.Json;
using Dispatch;
using ValraVan.Plugin.SqlExplorer.Dialects;
using ValraVan.Plugin.SDK;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.SqlExplorer.Handlers
{
    using Commands;

    /// <summary>
    /// Componente: SQL Catalog Handler.
    /// 
    /// Responsabilidade:
    /// - Tratar o comando SqlCatalogCommand.
    /// 
    /// Fluxo:
    /// 1. Recebe a mensagem do comando.
    /// 2. Resolve o contexto da conexão SQL ativa.
    /// 3. Monta a query SQL com base no tipo de catálogo solicitado.
    ///    Placeholders de filtro @schemaName, @tableName, @routineName,
    ///    @pattern e @namePattern são usados contra o dialeto em vez de
    ///    interpolar valores no texto da query.
    /// 4. Executa a query no SQL Server, MySQL, PostgreSQL ou SQLite.
    /// 5. Aplica paginação quando Take é informado, exceto quando Name é fornecido,
    ///    pois nesses casos o resultado esperado é uma definição específica e não uma lista.
    /// 6. Lê o resultado da consulta com limite máximo de linhas.
    /// 7. Retorna os itens encontrados na resposta do comando.
    ///
    /// Responsabilidades deste componente:
    /// - Orquestrar a chamada do banco.
    /// - Não gerar o SQL diretamente; isso fica delegado ao dialeto SQL.
    /// - Não decidir como um tipo específico de banco escapa filtros.
    /// - Retornar os resultados no formato padronizado de coleção.
    ///
    /// Dependências:
    /// - ConnectionManager: fornece a conexão ativa por usuário e conexão.
    /// - SqlExplorerOptions: fornece limites padrão, como limite de linhas.
    /// - ISqlDialect: gera as queries específicas de cada banco.
    /// - DbCommand/DbDataReader: executam e leem os dados do banco.
    /// </summary>
    public sealed class SqlCatalogHandler : ISendHandler<SqlCatalogCommand>
    {
        private readonly ConnectionManager _connectionManager;
        private readonly SqlExplorerOptions _options;

        public SqlCatalogHandler(
            ConnectionManager connectionManager,
            IOptions<SqlExplorerOptions> options)
        {
            _connectionManager = connectionManager;
            _options = options.Value;
        }

        public async Task HandleAsync(SqlCatalogCommand message, CancellationToken ct)
        {
            var conn = _connectionManager.Get(message.Context.UserId, message.Connection)
                ?? throw new PluginException(
                    $"Connection '{message.Connection}' not active.",
                    "NOT_CONNECTED");

            // The name filter only applies to list types when no specific Name is asked for; the
            // dialect escapes LIKE wildcards in Pattern and the result is wrapped for a contains
            // match, e.g. "a_b" becomes "%a\_b%" under a backslash escape.
            var namePattern = IsPagedListType(message.CatalogType)
                              && !string.IsNullOrWhiteSpace(message.Pattern)
                              && string.IsNullOrEmpty(message.Name)
                ? "%" + conn.Dialect.EscapeLikePattern(message.Pattern) + "%"
                : null;

            // Scoping to a database wraps the already built catalog query, so it must come before
            // paging, which wraps the scoped query in turn.
            var query = ResolveCatalogQuery(conn.Dialect, message, namePattern);
            if (!string.IsNullOrWhiteSpace(message.Database))
                query = conn.Dialect.ScopeCatalogToDatabase(query, message.Database);

            // Paging is skipped when Name is given because a named lookup expects one definition,
            // not a page; Skip defaults to 0 and only Take switches paging on.
            if (IsPagedListType(message.CatalogType) && message.Take is { } take && string.IsNullOrEmpty(message.Name))
                query = conn.Dialect.ApplyPaging(query, message.Skip ?? 0, take);

            using var cmd = conn.Connection.CreateCommand();
            cmd.CommandText = query;
            cmd.CommandTimeout = conn.QueryTimeoutSeconds;

            // Values are bound as parameters named as the dialect queries reference them; empty
            // strings are not bound, so the query must not reference a placeholder whose filter is
            // absent.
            if (!string.IsNullOrEmpty(message.Schema))
                SqlExplorerPlugin.AddParam(cmd, "schemaName", message.Schema);
            if (!string.IsNullOrEmpty(message.Table))
                SqlExplorerPlugin.AddParam(cmd, "tableName", message.Table);
            if (!string.IsNullOrEmpty(message.Name))
                SqlExplorerPlugin.AddParam(cmd, "routineName", message.Name);
            // Pattern is bound raw for queries such as Search, separately from the escaped and
            // wrapped namePattern used by list types.
            if (!string.IsNullOrEmpty(message.Pattern))
                SqlExplorerPlugin.AddParam(cmd, "pattern", message.Pattern);
            if (namePattern != null)
                SqlExplorerPlugin.AddParam(cmd, "namePattern", namePattern);

            using var reader = await cmd.ExecuteReaderAsync(ct);
            // Rows are capped at DefaultRowLimit even when no paging is applied, so an unpaged
            // catalog list can come back truncated.
            var items = await SqlExplorerPlugin.ReadResultsAsync(reader, _options.DefaultRowLimit, ct);

            // TotalCount counts only the rows returned, not the full catalog size.
            message.Response = new SqlCollectionResponse { Items = items, TotalCount = items.Count };
        }

        private static string ResolveCatalogQuery(ISqlDialect dialect, SqlCatalogCommand message, string? namePattern)
        {
            return message.CatalogType switch
            {
                SqlCatalogType.Tables => dialect.GetTablesQuery(message.Schema, namePattern),
                SqlCatalogType.Databases => dialect.GetDatabasesQuery(),
                SqlCatalogType.Views => dialect.GetViewsQuery(message.Schema, namePattern),
                SqlCatalogType.Procedures => dialect.GetProceduresQuery(message.Schema, message.Name, namePattern),
                SqlCatalogType.Functions => dialect.GetFunctionsQuery(message.Schema, message.Name, namePattern),
                SqlCatalogType.Indexes => dialect.GetIndexesQuery(message.Table, message.Schema),
                SqlCatalogType.Relationships => dialect.GetRelationshipsQuery(message.Table, message.Schema),
                SqlCatalogType.Triggers => dialect.GetTriggersQuery(message.Table, message.Schema),
                SqlCatalogType.Search => dialect.GetSearchQuery(message.Pattern, message.Schema),
                SqlCatalogType.Definition => dialect.GetDefinitionQuery(message.Pattern ?? "procedures", message.Schema),
                _ => throw new PluginException(
                    $"Unknown catalog type: {message.CatalogType}",
                    "INVALID_CATALOG_TYPE")
            };
        }

        /// <summary>
        /// Only these four catalog types accept a name filter and paging; the others ignore Take
        /// and Skip.
        /// </summary>
        private static bool IsPagedListType(SqlCatalogType type)
        {
            return type is SqlCatalogType.Tables
                or SqlCatalogType.Views
                or SqlCatalogType.Procedures
                or SqlCatalogType.Functions;
        }
    }
}
