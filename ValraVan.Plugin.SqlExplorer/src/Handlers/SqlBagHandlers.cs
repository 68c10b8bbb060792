/*
 * Five handlers give save, search, fetch, edit and delete over a plugin knowledge store of SQL
 * findings. Each one reads the optional store when a command arrives and throws
 * KNOWLEDGE_STORE_UNAVAILABLE if none was injected, so a missing store fails each command rather
 * than construction. Results go back by writing onto the command: SavedId for save and edit,
 * Response for list and get, and Success for delete. Edit reads the stored finding, overlays the
 * supplied fields and passes it to the same RememberAsync call that save uses.
 */
using Dispatch;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel;
using System.Text.Json;

namespace ValraVan.Plugin.SqlExplorer.Handlers
{
    using Commands;

    /// <summary>
    /// Stores an important SQL query, procedure, expression, or other
    /// database artifact in the structured knowledge base.
    /// </summary>
    public sealed class SqlBagSaveHandler : ISendHandler<SqlBagSaveCommand>
    {
        /// <summary>
        /// Null when no store is registered; the default parameter lets the handler be built
        /// anyway.
        /// </summary>
        private readonly IPluginKnowledgeStore? _knowledgeStore;

        public SqlBagSaveHandler(IPluginKnowledgeStore? knowledgeStore = null)
        {
            _knowledgeStore = knowledgeStore;
        }

        public async Task HandleAsync(SqlBagSaveCommand message, CancellationToken ct)
        {
            // The check runs per call, so the handler can be constructed without a store while
            // every save still fails.
            var store = _knowledgeStore ?? throw new PluginException(
                "Knowledge store not configured.", "KNOWLEDGE_STORE_UNAVAILABLE");
            var finding = new PluginFinding
            {
                Name = message.Name,
                Purpose = message.Purpose,
                Sql = message.Sql,
                Context = message.Context_,
                Tags = message.Tags is { } t ? t.ToList() : null,
                Scope = message.Connection,
            };
            // Params arrives as a JSON string holding a camel-cased array of PluginParam; null or
            // empty leaves Params unset, and malformed JSON makes Deserialize throw before
            // anything is stored.
            if (!string.IsNullOrEmpty(message.Params))
                finding.Params = JsonSerializer.Deserialize<List<PluginParam>>(message.Params, SafeJson.CamelCase);
            // An empty Related array is treated like null, leaving Related unset.
            if (message.Related is { Length: > 0 })
                finding.Related = message.Related.ToList();

            // Whatever id the store returns becomes the command's result.
            message.SavedId = await store.RememberAsync(finding, ct);
        }
    }

    /// <summary>
    /// Searches stored SQL findings using semantic recall.
    /// </summary>
    public sealed class SqlBagListHandler : ISendHandler<SqlBagListCommand>
    {
        private readonly IPluginKnowledgeStore? _knowledgeStore;

        public SqlBagListHandler(IPluginKnowledgeStore? knowledgeStore = null)
        {
            _knowledgeStore = knowledgeStore;
        }

        public async Task HandleAsync(SqlBagListCommand message, CancellationToken ct)
        {
            var store = _knowledgeStore ?? throw new PluginException(
                "Knowledge store not configured.", "KNOWLEDGE_STORE_UNAVAILABLE");
            // Recall is limited to the "sql-explorer" scope, and message.Limit is passed through
            // unchanged.
            var findings = await store.RecallAsync(
                message.Query, message.Limit, "sql-explorer", ct);

            // Serializing and then parsing turns each finding into a camel-cased JSON tree, so
            // TotalCount is the size of this recalled page, not of the whole store.
            var items = findings.Select(f =>
                SafeJson.Parse(JsonSerializer.Serialize(f, SafeJson.CamelCase))).ToList();

            message.Response = new SqlCollectionResponse
            {
                Items = items,
                TotalCount = items.Count
            };
        }
    }

    /// <summary>
    /// Retrieves a specific stored finding by its id.
    /// </summary>
    public sealed class SqlBagGetHandler : ISendHandler<SqlBagGetCommand>
    {
        private readonly IPluginKnowledgeStore? _knowledgeStore;

        public SqlBagGetHandler(IPluginKnowledgeStore? knowledgeStore = null)
        {
            _knowledgeStore = knowledgeStore;
        }

        public async Task HandleAsync(SqlBagGetCommand message, CancellationToken ct)
        {
            var store = _knowledgeStore ?? throw new PluginException(
                "Knowledge store not configured.", "KNOWLEDGE_STORE_UNAVAILABLE");
            // A null from GetAsync becomes a NOT_FOUND error naming the requested id.
            var finding = await store.GetAsync(message.Id, ct)
                          ?? throw new PluginException(
                              $"Finding '{message.Id}' not found.", "NOT_FOUND");

            message.Response = SafeJson.Parse(JsonSerializer.Serialize(finding, SafeJson.CamelCase));
        }
    }

    /// <summary>
    /// Edits a previously saved SQL finding.
    /// </summary>
    public sealed class SqlBagEditHandler : ISendHandler<SqlBagEditCommand>
    {
        private readonly IPluginKnowledgeStore? _knowledgeStore;

        public SqlBagEditHandler(IPluginKnowledgeStore? knowledgeStore = null)
        {
            _knowledgeStore = knowledgeStore;
        }

        public async Task HandleAsync(SqlBagEditCommand message, CancellationToken ct)
        {
            var store = _knowledgeStore ?? throw new PluginException(
                "Knowledge store not configured.", "KNOWLEDGE_STORE_UNAVAILABLE");
            var existing = await store.GetAsync(message.Id, ct)
                           ?? throw new PluginException(
                               $"Finding '{message.Id}' not found.", "NOT_FOUND");

            // For these four text fields, null means keep the stored value, while an empty string
            // still overwrites it.
            if (message.Name != null) existing.Name = message.Name;
            if (message.Purpose != null) existing.Purpose = message.Purpose;
            if (message.Sql != null) existing.Sql = message.Sql;
            if (message.Context_ != null) existing.Context = message.Context_;
            // Tags and Related need at least one element to replace the stored list, so an empty
            // array keeps the old values and cannot clear them.
            if (message.Tags is { Length: > 0 }) existing.Tags = message.Tags.ToList();
            if (message.Related is { Length: > 0 }) existing.Related = message.Related.ToList();

            // The merged finding goes back through RememberAsync, and SavedId takes whatever id
            // the store returns for it.
            message.SavedId = await store.RememberAsync(existing, ct);
        }
    }

    /// <summary>
    /// Deletes a stored SQL finding.
    /// </summary>
    public sealed class SqlBagDeleteHandler : ISendHandler<SqlBagDeleteCommand>
    {
        private readonly IPluginKnowledgeStore? _knowledgeStore;

        public SqlBagDeleteHandler(IPluginKnowledgeStore? knowledgeStore = null)
        {
            _knowledgeStore = knowledgeStore;
        }

        public async Task HandleAsync(SqlBagDeleteCommand message, CancellationToken ct)
        {
            var store = _knowledgeStore ?? throw new PluginException(
                "Knowledge store not configured.", "KNOWLEDGE_STORE_UNAVAILABLE");
            await store.ForgetAsync(message.Id, ct);
            // Success is set once ForgetAsync returns without throwing; this code does not check
            // whether the id existed.
            message.Success = true;
        }
    }
}
