/*
 * Exposes three MCP tool methods that let a client store named data pipelines, run them, and list
 * them. tool_define parses the pipeline JSON to check it and saves a definition record. When
 * embedding and vector services resolve, it also indexes the tool's name, description and example
 * into the tool_embeddings collection under the same id. tool_run loads a definition by name and
 * feeds its steps through ExecutePipelineAsync, where each step takes the previous step's output,
 * then increments the usage count. tool_discover either searches tool_embeddings by intent or
 * lists stored definitions, then places a fixed set of builtin entries ahead of them, and every
 * method opens its own service scope and answers with a JSON envelope from Ok or Error.
 */
using ValraVan.AI.Embeddings;
using ValraVan.MCP.Infrastructure.Factories;
using ValraVan.Storage.Abstractions;
using ValraVan.Application.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// MCP Tools for DYNAMIC layer - create tools on demand via pipeline definition.
/// </summary>
[Authorize]
[McpServerToolType]
public class DynamicToolRegistry
{
    /// <summary>
    /// Each tool call creates a fresh scope from this factory and resolves its services there, so
    /// no store instance is held between calls.
    /// </summary>
    private readonly IMcpServiceFactory _serviceFactory;
    private readonly ILogger<DynamicToolRegistry> _logger;

    public DynamicToolRegistry(IMcpServiceFactory serviceFactory, ILogger<DynamicToolRegistry> logger)
    {
        _serviceFactory = serviceFactory;
        _logger = logger;
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // TOOL_DEFINE
    // ═══════════════════════════════════════════════════════════════════════════

    [McpServerTool(Title = "Tool Define", ReadOnly = false), Description(@"Define a new semantic tool that can be invoked dynamically.

Use when you need to:
- Create a custom tool for a specific domain
- Define a reusable query pattern
- Build a composite tool from existing operations

Example:
tool_define(
  name='timeline',
  description='Show chronological history of a topic',
  pipeline='[{""op"":""search"",""source"":""continuum""},{""op"":""sort"",""by"":""date""}]'
)

Pipeline operations:
- search: Query vector stores (continuum, experiences)
- filter: Apply conditions
- transform: Map/reshape data
- aggregate: Group/summarize
- sort: Order results

Returns: Tool definition ID")]
    public async Task<string> tool_define(
        [Description("Tool name (verb, lowercase)")] string name,
        [Description("What the tool does (for LLM)")] string description,
        [Description("Pipeline steps as JSON array")] string pipeline,
        [Description("Optional: Input schema as JSON")] string? inputSchema = null,
        [Description("Optional: Output schema as JSON")] string? outputSchema = null,
        [Description("Optional: Example usage")] string? example = null,
        [Description("Optional: Category for grouping")] string? category = null)
    {
        try
        {
            // Services resolved from the scope may come back null; only the definition store is
            // required, while the embedding and vector services are optional and their absence
            // just skips indexing.
            using var scope = _serviceFactory.CreateScope();
            var toolStore = scope.GetService<IToolDefinitionStore>();
            var embeddingService = scope.GetService<IEmbeddingService>();
            var vectorStore = scope.GetService<IVectorStore>();
            
            // Without a definition store nothing can be saved, so the call stops here before the
            // name and pipeline checks run.
            if (toolStore == null)
                return Error("Database unavailable");

            // Validate tool name
            if (!IsValidToolName(name))
                return Error("Tool name must be lowercase verb with no spaces (e.g., 'synthesize', 'compare')");

            // Parse and validate pipeline
            List<PipelineStep> steps;
            try
            {
                // The pipeline is only parsed here, not executed, so an unknown op name is
                // accepted now and fails later in tool_run; a JSON literal null deserializes to
                // null and is caught by the check below.
                steps = JsonSerializer.Deserialize<List<PipelineStep>>(pipeline, SafeJson.CamelCase)!;
                if (steps == null || steps.Count == 0)
                    return Error("Pipeline must have at least one step");
            }
            catch (JsonException ex)
            {
                // Malformed JSON is answered here through the sanitizer instead of reaching the
                // outer catch, so the client gets a parse-specific message.
                return Error(ExceptionSanitizer.SanitizeJsonError(ex));
            }

            // The same generated id keys both the stored record and its vector entry, which is
            // what ties a discovery hit back to a definition.
            var toolId = Guid.NewGuid().ToString();
            var now = DateTime.UtcNow;

            // The raw pipeline string is stored rather than the parsed steps, so tool_run
            // re-parses it on every run; a missing category becomes "custom" here and in the
            // vector metadata so both discovery paths report the same value.
            var record = new ToolDefinitionRecord
            {
                Id = toolId,
                Name = name,
                Description = description,
                PipelineJson = pipeline,
                InputSchemaJson = inputSchema,
                OutputSchemaJson = outputSchema,
                Example = example,
                Category = category ?? "custom",
                Enabled = true,
                UsageCount = 0,
                CreatedAt = now,
                UpdatedAt = now
            };

            // The record is written before embedding, so if embedding or the vector upsert throws,
            // the outer catch returns an error while the definition stays in the store.
            await toolStore.CreateAsync(record).ConfigureAwait(false);

            // Generate embedding for semantic discovery
            if (embeddingService != null && vectorStore != null)
            {
                // With example null the text ends in ". ", e.g. name "timeline" and description
                // "Show history" give "timeline: Show history. ".
                var textToEmbed = $"{name}: {description}. {example}";
                var embedding = await embeddingService.GenerateEmbeddingAsync(textToEmbed).ConfigureAwait(false);
                // The collection is created sized to this embedding's length, so the first indexed
                // tool fixes the dimension that later embeddings must match.
                await EnsureToolCollectionAsync(vectorStore, embedding.Length).ConfigureAwait(false);

                // Upsert keyed by toolId; the metadata holds the name, description and category
                // that tool_discover reads back for semantic hits.
                await vectorStore.UpsertAsync("tool_embeddings", new VectorRecord
                {
                    Id = toolId,
                    Vector = embedding,
                    Metadata = new Dictionary<string, object>
                    {
                        ["name"] = name,
                        ["description"] = description,
                        ["category"] = category ?? "custom"
                    }
                }).ConfigureAwait(false);
            }

            _logger.LogInformation("Created dynamic tool: {Name} ({Id})", name, toolId);
            // The step count comes from the parsed list, confirming how many steps were accepted.
            return Ok(new { toolId, name, description, steps = steps.Count, message = $"Tool '{name}' is now available" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to define tool");
            return Error(ExceptionSanitizer.Sanitize(ex));
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // TOOL_RUN
    // ═══════════════════════════════════════════════════════════════════════════

    [McpServerTool(Title = "Tool Run", ReadOnly = true), Description(@"Execute a dynamic tool by name.

Examples:
- tool_run('timeline', query='authentication changes')
- tool_run('compare', items='[""exp-1"", ""exp-2""]')

Returns: Tool execution results")]
    public async Task<string> tool_run(
        [Description("Tool name to execute")] string name,
        [Description("Optional: Query parameter")] string? query = null,
        [Description("Optional: Items to process as JSON array")] string? items = null,
        [Description("Optional: Additional parameters as JSON")] string? parameters = null)
    {
        try
        {
            using var scope = _serviceFactory.CreateScope();
            var toolStore = scope.GetService<IToolDefinitionStore>();
            var embeddingService = scope.GetService<IEmbeddingService>();
            var vectorStore = scope.GetService<IVectorStore>();
            
            if (toolStore == null)
                return Error("Database unavailable");

            // Find tool
            var toolDef = await toolStore.FindByNameAsync(name).ConfigureAwait(false);
            // A name with no stored definition yields an error envelope rather than an exception.
            if (toolDef == null)
                return Error($"Tool '{name}' not found");

            // Parse pipeline
            var pipeline = JsonSerializer.Deserialize<List<PipelineStep>>(toolDef.PipelineJson, SafeJson.CamelCase)!;
            // A stored pipeline of literal null deserializes to null and is rejected here along
            // with an empty array.
            if (pipeline == null || pipeline.Count == 0)
                return Error("Tool has empty pipeline");

            // Execute pipeline
            var ctx = new PipelineContext
            {
                Query = query,
                Items = items,
                Parameters = parameters,
                EmbeddingService = embeddingService,
                VectorStore = vectorStore
            };

            // Exceptions from steps, such as an unknown op or a non-numeric string in a numeric
            // filter, jump to the catch below, so usage is counted only after a run completes.
            var result = await ExecutePipelineAsync(pipeline, ctx).ConfigureAwait(false);

            // Track usage
            await toolStore.IncrementUsageAsync(toolDef.Id).ConfigureAwait(false);

            return Ok(new { tool = name, query, result });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to run tool {Name}", name);
            return Error(ExceptionSanitizer.Sanitize(ex));
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // TOOL_DISCOVER
    // ═══════════════════════════════════════════════════════════════════════════

    [McpServerTool(Title = "Tool Discover", ReadOnly = true), Description(@"Find available dynamic tools, optionally filtered by semantic similarity to intent.

Examples:
- tool_discover() - List all tools
- tool_discover(intent='show history over time')
- tool_discover(category='analysis')

Returns: List of available tools with descriptions")]
    public async Task<string> tool_discover(
        [Description("Optional: Intent to match semantically")] string? intent = null,
        [Description("Optional: Filter by category")] string? category = null,
        [Description("Optional: Limit results")] int? limit = null)
    {
        try
        {
            using var scope = _serviceFactory.CreateScope();
            var toolStore = scope.GetService<IToolDefinitionStore>();
            var embeddingService = scope.GetService<IEmbeddingService>();
            var vectorStore = scope.GetService<IVectorStore>();
            
            if (toolStore == null)
                return Error("Database unavailable");

            // The limit defaults to 10 and is applied both to the store or vector query and again
            // to the final output.
            var effectiveLimit = limit ?? 10;
            var tools = new List<ToolInfo>();

            // Semantic search runs only when an intent is given and both services resolved;
            // otherwise stored definitions are listed, filtered by category.
            if (!string.IsNullOrEmpty(intent) && embeddingService != null && vectorStore != null)
            {
                // Semantic discovery
                var intentEmbedding = await embeddingService.GenerateEmbeddingAsync(intent).ConfigureAwait(false);
                // Creates tool_embeddings if absent, sized to the intent embedding, so the search
                // below targets an existing collection.
                await EnsureToolCollectionAsync(vectorStore, intentEmbedding.Length).ConfigureAwait(false);

                // The category argument is not passed to this search, so semantic results come
                // from all categories.
                var results = await vectorStore.SearchAsync(
                    "tool_embeddings",
                    intentEmbedding,
                    effectiveLimit).ConfigureAwait(false);

                foreach (var r in results)
                {
                    // Missing metadata entries give an empty name or description and the category
                    // "custom"; the score is rounded to three places, so 0.87654 becomes 0.877.
                    tools.Add(new ToolInfo
                    {
                        Name = GetValue(r.Metadata, "name")?.ToString() ?? "",
                        Description = GetValue(r.Metadata, "description")?.ToString() ?? "",
                        Category = GetValue(r.Metadata, "category")?.ToString() ?? "custom",
                        Relevance = Math.Round(r.Score, 3)
                    });
                }
            }
            else
            {
                // List all
                var defs = await toolStore.ListAsync(category, effectiveLimit).ConfigureAwait(false);
                // Only this path fills UsageCount; Relevance stays 0 for listed definitions.
                foreach (var d in defs)
                {
                    tools.Add(new ToolInfo
                    {
                        Name = d.Name,
                        Description = d.Description,
                        Category = d.Category,
                        UsageCount = d.UsageCount
                    });
                }
            }

            // Always include builtin tools
            var builtinTools = new List<ToolInfo>
            {
                new() { Name = "landscape", Description = "Get the big picture - overview of current state", Category = "builtin" },
                new() { Name = "similar", Description = "Find related items using semantic similarity", Category = "builtin" },
                new() { Name = "explore", Description = "Deep dive into a specific focus", Category = "builtin" },
                new() { Name = "drill", Description = "Get exact details of a specific item", Category = "builtin" },
                new() { Name = "aggregate", Description = "Summarize and commit a focus", Category = "builtin" },
                new() { Name = "remember", Description = "Store knowledge for later retrieval", Category = "builtin" }
            };

            // Builtins are added when no category is given or it is "builtin", always ahead of
            // stored tools.
            if (string.IsNullOrEmpty(category) || category == "builtin")
                tools.InsertRange(0, builtinTools);

            // count is taken before Take, so it can exceed the returned list: with limit 10 and 10
            // stored tools, count is 16, the six builtins fill the first slots, and only four
            // stored tools are returned.
            return Ok(new { intent, category, count = tools.Count, tools = tools.Take(effectiveLimit) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover tools");
            return Error(ExceptionSanitizer.Sanitize(ex));
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // INTERNAL HELPERS
    // ═══════════════════════════════════════════════════════════════════════════

    private static async Task<object> ExecutePipelineAsync(List<PipelineStep> pipeline, PipelineContext ctx)
    {
        // current starts null and carries each step's output into the next step.
        object? current = null;

        foreach (var step in pipeline)
        {
            // A search step ignores current and starts a fresh row list, while the other ops work
            // on current; an unrecognised op throws, which tool_run turns into an error envelope.
            current = step.Op switch
            {
                "search" => await ExecuteSearchAsync(step, ctx).ConfigureAwait(false),
                "filter" => ExecuteFilter(step, current),
                "transform" => ExecuteTransform(step, current),
                "aggregate" => ExecuteAggregate(step, current),
                "sort" => ExecuteSort(step, current),
                _ => throw new InvalidOperationException($"Unknown pipeline op: {step.Op}")
            };
        }

        // Falls back to an empty object if no step produced a value.
        return current ?? new { };
    }

    private static async Task<object> ExecuteSearchAsync(PipelineStep step, PipelineContext ctx)
    {
        // source names the vector collection to search, "continuum" by default, and the match
        // count defaults to 10.
        var source = step.Source ?? "continuum";
        var results = new List<Dictionary<string, object>>();

        // Without a query or either service the step returns an empty list instead of failing, so
        // later steps receive zero rows.
        if (ctx.VectorStore != null && ctx.EmbeddingService != null && !string.IsNullOrEmpty(ctx.Query))
        {
            var embedding = await ctx.EmbeddingService.GenerateEmbeddingAsync(ctx.Query).ConfigureAwait(false);

            var matches = await ctx.VectorStore.SearchAsync(
                source,
                embedding,
                step.Limit ?? 10).ConfigureAwait(false);

            foreach (var m in matches)
            {
                // id and score are set first and metadata is copied after, so a metadata entry
                // named "id" or "score" replaces them.
                var row = new Dictionary<string, object>
                {
                    ["id"] = m.Id,
                    ["score"] = m.Score
                };

                if (m.Metadata != null)
                {
                    foreach (var kv in m.Metadata)
                        row[kv.Key] = kv.Value;
                }

                results.Add(row);
            }
        }

        return results;
    }

    private static object ExecuteFilter(PipelineStep step, object? data)
    {
        // Input that is not a list of rows passes through unchanged and null becomes an empty
        // list; transform, aggregate and sort follow the same rule.
        if (data is not IEnumerable<Dictionary<string, object>> items)
            return data ?? new List<object>();

        var field = step.Field ?? "score";
        var op = step.Operator ?? ">=";
        // A JSON value arrives as a JsonElement; strings stay strings and other kinds are read as
        // a double, while an absent value compares against 0.0; field and operator default to
        // "score" and ">=".
        var value = step.Value is JsonElement je
            ? (je.ValueKind == JsonValueKind.String ? (object)je.GetString()! : je.GetDouble())
            : step.Value ?? 0.0;

        return items.Where(item =>
        {
            // Rows lacking the field are dropped whatever the operator.
            if (!item.TryGetValue(field, out var itemValue))
                return false;

            var itemNum = ToDoubleStrict(itemValue);
            // Example: field "score", operator ">=", value 0.75 keeps a row scored 0.8 and drops
            // one scored 0.6; "==" treats values within 0.001 as equal, so 0.8004 matches 0.8; an
            // unrecognised operator keeps every row that has the field.
            return op switch
            {
                ">=" => itemNum >= ToDoubleStrict(value),
                ">" => itemNum > ToDoubleStrict(value),
                "<=" => itemNum <= ToDoubleStrict(value),
                "<" => itemNum < ToDoubleStrict(value),
                "==" => Math.Abs(itemNum - ToDoubleStrict(value)) < 0.001,
                _ => true
            };
        }).ToList();
    }

    /// <summary>
    /// Strings are parsed with the invariant culture so "0.5" reads the same on any server locale;
    /// a non-numeric string throws FormatException and ends the run with an error.
    /// </summary>
    private static double ToDoubleStrict(object? v) => v is string s
        ? double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)
        : Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);

    private static object ExecuteTransform(PipelineStep step, object? data)
    {
        if (data is not IEnumerable<Dictionary<string, object>> items)
            return data ?? new List<object>();

        // Without an explicit field list each row is reduced to its id and score.
        var fields = step.Fields ?? ["id", "score"];

        return items.Select(item =>
        {
            var result = new Dictionary<string, object>();
            foreach (var f in fields)
            {
                // Requested fields a row lacks are left out, so output rows can have fewer keys
                // than asked for.
                if (item.TryGetValue(f, out var val))
                    result[f] = val;
            }
            return result;
        }).ToList();
    }

    private static object ExecuteAggregate(PipelineStep step, object? data)
    {
        if (data is not IEnumerable<Dictionary<string, object>> items)
            return data ?? new { };

        var itemsList = items.ToList();
        var groupBy = step.GroupBy;

        // Without groupBy, total counts every row and avgScore averages only rows that have a
        // score, e.g. rows scored 0.9 and 0.7 plus one unscored give total 3 and avgScore 0.8;
        // with no scored rows avgScore is 0.
        if (string.IsNullOrEmpty(groupBy))
        {
            return new
            {
                total = itemsList.Count,
                avgScore = itemsList.Any(i => i.ContainsKey("score")) ? itemsList.Where(i => i.ContainsKey("score")).Average(i => ToDoubleStrict(i["score"])) : 0
            };
        }

        // Rows are grouped by the string form of the field, and a missing or null value falls into
        // "unknown"; each group keeps its full rows.
        return itemsList.GroupBy(i => i.GetValueOrDefault(groupBy)?.ToString() ?? "unknown")
            .Select(g => new
            {
                group = g.Key,
                count = g.Count(),
                items = g.ToList()
            }).ToList();
    }

    private static object ExecuteSort(PipelineStep step, object? data)
    {
        if (data is not IEnumerable<Dictionary<string, object>> items)
            return data ?? new List<object>();

        var field = step.Field ?? "score";
        // Sorting is descending unless the step says otherwise, so the highest scores come first
        // by default.
        var descending = step.Descending ?? true;

        // Values are compared with the default object comparer, where a missing field (null) ranks
        // lowest, so such rows come last when descending and first when ascending.
        return descending
            ? items.OrderByDescending(i => i.GetValueOrDefault(field)).ToList()
            : items.OrderBy(i => i.GetValueOrDefault(field)).ToList();
    }

    private static bool IsValidToolName(string name)
    {
        // Only lowercase letters and underscores pass: "time_line" is accepted, while "Timeline",
        // "compare2" and the empty string are rejected.
        return !string.IsNullOrEmpty(name) &&
               name.All(c => char.IsLower(c) || c == '_') &&
               !name.Contains(' ');
    }

    /// <summary>
    /// Returns null both when the dictionary is null and when the key is absent.
    /// </summary>
    private static object? GetValue(IDictionary<string, object>? dict, string key) =>
        dict == null ? null : dict.TryGetValue(key, out var val) ? val : null;

    /// <summary>Creates the tool_embeddings collection on first use, sized to the embedding model.</summary>
    private static async Task EnsureToolCollectionAsync(IVectorStore vectorStore, int dimension)
    {
        // An existing collection is reused as it is, whatever dimension is passed in.
        if (!await vectorStore.CollectionExistsAsync("tool_embeddings").ConfigureAwait(false))
            await vectorStore.CreateCollectionAsync("tool_embeddings", dimension).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps a payload as {"success": true, "data": ...} using the shared CamelCase options.
    /// </summary>
    private static string Ok(object data) => JsonSerializer.Serialize(new { success = true, data }, SafeJson.CamelCase);
    /// <summary>
    /// Error counterpart of Ok: {"success": false, "error": msg}.
    /// </summary>
    private static string Error(string msg) => JsonSerializer.Serialize(new { success = false, error = msg }, SafeJson.CamelCase);

    // ═══════════════════════════════════════════════════════════════════════════
    // INTERNAL TYPES
    // ═══════════════════════════════════════════════════════════════════════════

    private sealed class PipelineStep
    {
        /// <summary>
        /// An op left empty fails the pipeline switch as unknown.
        /// </summary>
        public string Op { get; set; } = "";
        public string? Source { get; set; }
        public int? Limit { get; set; }
        public string? Field { get; set; }
        public string? Operator { get; set; }
        /// <summary>
        /// Declared as object, so deserialization leaves a JsonElement here, which ExecuteFilter
        /// unpacks.
        /// </summary>
        public object? Value { get; set; }
        public List<string>? Fields { get; set; }
        public string? GroupBy { get; set; }
        public bool? Descending { get; set; }
    }

    /// <summary>
    /// Carries the tool_run arguments and services into the steps; ExecuteSearchAsync reads Query
    /// and the two services.
    /// </summary>
    private sealed class PipelineContext
    {
        public string? Query { get; set; }
        public string? Items { get; set; }
        public string? Parameters { get; set; }
        public IEmbeddingService? EmbeddingService { get; set; }
        public IVectorStore? VectorStore { get; set; }
    }

    /// <summary>
    /// Relevance is set only for semantic hits and UsageCount only for listed definitions; the
    /// other stays 0.
    /// </summary>
    private sealed class ToolInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public double Relevance { get; set; }
        public int UsageCount { get; set; }
    }
}
