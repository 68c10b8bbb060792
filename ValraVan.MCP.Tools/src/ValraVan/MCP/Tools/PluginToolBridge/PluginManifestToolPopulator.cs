using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions.Actions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.PluginToolBridge;

/// <summary>
/// Projects the host's <see cref="IActionCatalog"/> onto the MCP tool registry: one
/// <see cref="McpToolDescriptor"/> per plugin-prefixed catalog action, enriched with the
/// description and input schema from the plugin manifests.
///
/// <list type="bullet">
///   <item><description>Tool names are built with <see cref="PluginToolNameSanitizer"/>.</description></item>
///   <item><description>Each tool also carries a <see cref="McpToolDescriptor.Operation"/> resolved from the
///     category name and the plugin's supported operations.</description></item>
///   <item><description>Categories declared in the manifest yield a typed descriptor; all others get a
///     permissive object schema.</description></item>
///   <item><description>Refreshes, debounced, when <see cref="IActionCatalog.Changed"/> or
///     <see cref="IPluginLoader.PluginsChanged"/> fires.</description></item>
/// </list>
/// </summary>
public sealed class PluginManifestToolPopulator : IHostedService, IDisposable
{
    private readonly IPluginRegistry _plugins;
    private readonly IPluginLoader _loader;
    private readonly IActionCatalog _catalog;
    private readonly IMcpToolRegistry _tools;
    private readonly ILogger<PluginManifestToolPopulator> _logger;

    private CancellationTokenSource? _debounceCts;
    private readonly TimeSpan _debounce = TimeSpan.FromMilliseconds(250);
    private readonly object _debounceLock = new();

    public PluginManifestToolPopulator(
        IPluginRegistry         plugins,
        IPluginLoader           loader,
        IMcpToolRegistry        tools,
        IActionCatalog          catalog,
        ILogger<PluginManifestToolPopulator> logger)
    {
        _plugins = plugins;
        _loader = loader;
        _catalog = catalog;
        _tools = tools;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The initial build runs before the handlers are attached, so a change raised in between
        // triggers no refresh until the next event.
        Refresh();
        _catalog.Changed += OnRefreshTriggered;
        _loader.PluginsChanged += OnPluginsChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _catalog.Changed -= OnRefreshTriggered;
        _loader.PluginsChanged -= OnPluginsChanged;

        lock (_debounceLock)
        {
            // Only the pending debounce is cancelled. A Refresh already running still completes.
            _debounceCts?.Cancel();
        }
        return Task.CompletedTask;
    }

    private void OnRefreshTriggered(object? sender, EventArgs e) => ScheduleRefresh();
    private void OnPluginsChanged(object? sender, PluginLoaderChangedEventArgs e) => ScheduleRefresh();

    private void ScheduleRefresh()
    {
        CancellationToken token;
        lock (_debounceLock)
        {
            // Each event cancels the previous wait, so a burst of events within 250 ms produces
            // one Refresh, 250 ms after the last event.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            token = _debounceCts.Token;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_debounce, token).ConfigureAwait(false);
                // The cancellation can land after Delay has already completed, so the token is
                // checked again before refreshing.
                if (token.IsCancellationRequested) return;
                Refresh();
            }
            catch (OperationCanceledException)
            {
                // Expected when a new event fires before the previous debounce window closed.
            }
            catch (Exception ex)
            {
                // Swallowed here because the task is fire-and-forget; the exception would
                // otherwise go unobserved.
                _logger.LogError(ex, "MCP tool registry refresh failed");
            }
        });
    }

    public void Dispose()
    {
        lock (_debounceLock)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }
    }

    /// <summary>
    /// Rebuilds the whole tool set from the catalog and replaces the registry in one call. This can
    /// run on the StartAsync thread and on a debounce task.
    /// </summary>
    public void Refresh()
    {
        // 1) Snapshot plugin metadata by name.
        IReadOnlyList<PluginMetadata> metadata = _plugins.GetPlugins();
        // ToDictionary throws on two plugins whose names differ only in case, and that aborts the
        // whole refresh.
        var metadataByName = metadata.ToDictionary(m => m.Name, m => m, StringComparer.OrdinalIgnoreCase);

        // 2) Project the catalog onto MCP tools: one McpToolDescriptor per plugin-op catalog row.
        var outTools = new List<McpToolDescriptor>();
        int richCount = 0;

        foreach (var d in _catalog.Query(binding: ActionBinding.PluginOp))
        {
            // Plugin-prefixed (in-process) IDs only.
            int split = d.Id.IndexOf(':');
            // Requires a non-empty prefix and suffix: "git:" and ":x" are skipped, while "a:b:c"
            // gives plugin "a" and category "b:c".
            if (split <= 0 || split >= d.Id.Length - 1) continue;
            string pluginKey = d.Id[..split];
            string category  = d.Id[(split + 1)..];

            // Manifest is what gives us the typed schema and the display description.
            if (!metadataByName.TryGetValue(pluginKey, out var md))
            {
                _logger.LogDebug("Skipping catalog op {Id}: plugin {Plugin} is not in the registry.", d.Id, pluginKey);
                continue;
            }
            PluginManifest? manifest = _loader.GetManifest(pluginKey);
            string manifestDesc      = manifest?.Description ?? md.Description;
            // Only a key equal to the whole category, ignoring case, matches, so "b:c" must appear
            // in the manifest in full.
            OperationCategoryDef? opDef = manifest?.OperationCategoryDefs?.FirstOrDefault(d => string.Equals(d.Key, category, StringComparison.OrdinalIgnoreCase));

            // Keep the legacy operation axis populated on the wire for existing consumers.
            PluginOperation legacyOp = ResolveOperation(category, md.SupportedOperations);

            // A definition with a blank key is treated like a missing one and gets the permissive
            // schema.
            if (opDef is not null && !string.IsNullOrWhiteSpace(opDef.Key))
            {
                outTools.Add(BuildRichDescriptor(pluginKey, manifestDesc, opDef, legacyOp));
                richCount++;
            }
            else
            {
                outTools.Add(BuildLegacyDescriptor(pluginKey, manifestDesc, category, legacyOp));
            }
        }

        // Tools whose sanitized names collide are reduced to one by Replace, so the logged count
        // can exceed the number registered.
        _tools.Replace(outTools);
        _logger.LogInformation(
            "MCP tool registry populated from catalog: {ToolCount} tools ({Rich} typed, {Legacy} permissive)",
            outTools.Count, richCount, outTools.Count - richCount);

        // Per-op consent: log the manifests' declared defaults.
        var consentStats = new List<string>();
        // The plugin list is read again here, so consent logging can see a different snapshot than
        // the tool projection above.
        foreach (var md in _plugins.GetPlugins())
        {
            IReadOnlyList<OperationCategoryDef>? ops = _loader.GetManifest(md.Name)?.OperationCategoryDefs;
            if (ops is null || ops.Count == 0) continue;
            foreach (var d in ops)
            {
                if (string.IsNullOrEmpty(d.Consent)) continue;
                consentStats.Add($"{md.Name}/{d.Key}={d.Consent}");
            }
        }
        if (consentStats.Count > 0)
        {
            _logger.LogInformation("Per-op consent defaults declared in manifests: {Defaults}",
                string.Join(", ", consentStats));
        }
    }

    /// <summary>Builds the permissive tool descriptor: an open object schema and a description derived from the plugin key and category.</summary>
    private static McpToolDescriptor BuildLegacyDescriptor(string pluginKey, string manifestDesc, string category, PluginOperation op)
    {
        string name      = Sanitize(pluginKey) + "_" + Sanitize(category);
        string displayDescription = $"[{pluginKey}] {category}" + (string.IsNullOrEmpty(manifestDesc) ? string.Empty : " — " + manifestDesc);
        var schema = new JsonObject
        {
            ["type"]                   = "object",
            ["additionalProperties"]   = true,
            ["description"]            = "Parameters forwarded to " + pluginKey + "." + category,
        };
        return new McpToolDescriptor
        {
            Name              = name,
            Description       = displayDescription,
            InputSchema       = schema,
            PluginKey         = pluginKey,
            OperationCategory = category,
            Operation         = op,
        };
    }

    /// <summary>
    /// Builds a typed MCP tool descriptor from a manifest's <see cref="OperationCategoryDef"/>.
    /// Uses the category's <c>Description</c> and <c>InputSchema</c> when present and names the tool
    /// through <see cref="PluginToolNameSanitizer"/>.
    /// </summary>
    private static McpToolDescriptor BuildRichDescriptor(string pluginKey, string manifestDesc, OperationCategoryDef def, PluginOperation op)
    {
        string name      = Sanitize(pluginKey) + "_" + Sanitize(def.Key);
        string description = !string.IsNullOrWhiteSpace(def.Description)
            ? def.Description!
            : $"[{pluginKey}] {def.Key}" + (string.IsNullOrEmpty(manifestDesc) ? string.Empty : " — " + manifestDesc);

        // Use the category's InputSchema when it is an object; otherwise default to a permissive object.
        JsonNode schema = def.InputSchema is { ValueKind: JsonValueKind.Object } sx
            ? JsonNode.Parse(sx.GetRawText()) ?? new JsonObject { ["type"] = "object", ["additionalProperties"] = true }
            : new JsonObject
            {
                ["type"]                 = "object",
                ["additionalProperties"] = true,
                ["description"]          = "Parameters forwarded to " + pluginKey + "." + def.Key,
            };

        return new McpToolDescriptor
        {
            Name              = name,
            Description       = description,                // category description wins
            InputSchema       = schema,                     // typed schema wins
            PluginKey         = pluginKey,
            OperationCategory = def.Key,
            Operation         = op,
        };
    }

    /// <summary>
    /// Order of preference: an enum name, then a CRUD alias, then the first supported operation,
    /// then ExecuteCommand.
    /// </summary>
    private static PluginOperation ResolveOperation(string category, IReadOnlyList<PluginOperation> supported)
    {
        // Strip any remaining prefix (e.g. "github:comment" -> "comment").
        // An empty `supported` list accepts any operation.
        string bare = category;
        int idx = category.IndexOf(':');
        // A trailing colon is left in place: "x:" stays "x:", which then matches nothing and falls
        // through to the default.
        if (idx >= 0 && idx < category.Length - 1) bare = category[(idx + 1)..];

        // Direct enum match for canonical operation names.
        if (Enum.TryParse<PluginOperation>(bare, ignoreCase: true, out var direct)
            && (supported.Count == 0 || supported.Contains(direct)))
        {
            return direct;
        }

        // CRUD-style heuristics for category names that are not enum-shaped.
        var mapped = bare.ToLowerInvariant() switch
        {
            "read" or "get" or "by_id"        => PluginOperation.GetById,
            "find" or "search"                => PluginOperation.Search,
            "create" or "update" or "comment" => PluginOperation.Create,
            "run" or "execute"                => PluginOperation.ExecuteCommand,
            _                                 => (PluginOperation?)null,
        };
        // An alias the plugin does not support is ignored rather than returned. Example: "search"
        // with supported [Create] gives Create.
        if (mapped is { } m && (supported.Count == 0 || supported.Contains(m))) return m;

        // Default: the first supported operation; ExecuteCommand when none are advertised.
        return supported.Count > 0 ? supported[0] : PluginOperation.ExecuteCommand;
    }

    internal static string Sanitize(string input)
        => ValraVan.Plugin.Abstractions.Manifest.PluginToolNameSanitizer.Sanitize(input);
}
