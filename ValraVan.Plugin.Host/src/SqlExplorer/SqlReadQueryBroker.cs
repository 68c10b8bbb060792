/*
 * Runs a read query by calling the "sql-explorer" plugin through the registry with a custom
 * "db:query" request. Each returned JSON object is flattened into a case-insensitive
 * column-to-string dictionary. SerializeParams builds the request body as a JsonDocument, which
 * QueryAsync disposes once the call completes. A failed result becomes a SqlReadQueryException
 * that carries the plugin's error code.
 */
using System.IO;
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Services;

namespace ValraVan.Plugin.Host.SqlExplorer;

/// <summary>
/// Consumer over the stock <c>sql-explorer</c> plugin. Resolves the plugin
/// from <see cref="IPluginRegistry"/>, builds a request with operation <c>"db:query"</c>,
/// and maps the plugin's response items to flat read rows.
/// </summary>
internal sealed class SqlReadQueryBroker : ISqlReadQueryBroker
{
    private const string SqlExplorerPlugin = "sql-explorer";

    private readonly IPluginRegistry _registry;

    public SqlReadQueryBroker(IPluginRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public async Task<IReadOnlyList<IReadOnlyDictionary<string, string?>>> QueryAsync(
        string connectionKey,
        string sql,
        object? paramsObj,
        int maxRows,
        ScopeContext scope,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);
        ArgumentNullException.ThrowIfNull(scope);

        // The using declaration disposes the request document when QueryAsync exits, which is
        // after the awaited ExecuteAsync has finished.
        using var requestDoc = SerializeParams(connectionKey, sql, paramsObj, maxRows);

        var request = new PluginRequest
        {
            Operation = PluginOperation.Custom,
            OperationString = "db:query",
            Parameters = requestDoc,
            Context = scope
        };

        var result = await _registry.ExecuteAsync(SqlExplorerPlugin, request, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            // A failure that comes without an error code is reported as "QUERY_FAILED".
            var code = result.ErrorCode ?? "QUERY_FAILED";
            throw new SqlReadQueryException($"sql-explorer query failed (code={code}).", code);
        }

        // Null Items is treated as no rows, so the method returns an empty list.
        var items = result.Items ?? new List<JsonDocument>();
        var rows = new List<IReadOnlyDictionary<string, string?>>(items.Count);
        foreach (var doc in items)
        {
            var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // A non-object item still adds a row, but an empty one, so the row count always equals
            // the item count.
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Strings keep their value, and null and undefined become null; numbers,
                    // booleans, objects and arrays keep their raw JSON text, so 42 becomes "42". A
                    // repeated name differing only in case overwrites the earlier value.
                    row[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.Undefined => null,
                        JsonValueKind.String => prop.Value.GetString(),
                        JsonValueKind.Null => null,
                        _ => prop.Value.GetRawText()
                    };
                }
            }

            rows.Add(row);
        }

        return rows;
    }

    private static JsonDocument SerializeParams(string connectionKey, string sql, object? paramsObj, int maxRows)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("connection", connectionKey);
            writer.WriteString("sql", sql);
            writer.WriteNumber("maxRows", maxRows);
            // When paramsObj is null, "params" is left out entirely rather than written as JSON
            // null.
            if (paramsObj is not null)
            {
                writer.WritePropertyName("params");
                JsonSerializer.Serialize(writer, paramsObj);
            }

            writer.WriteEndObject();
        }

        // The writer is disposed first, which flushes it, and the stream is rewound so that Parse
        // reads the JSON from the start.
        stream.Position = 0;
        return JsonDocument.Parse(stream);
    }
}
