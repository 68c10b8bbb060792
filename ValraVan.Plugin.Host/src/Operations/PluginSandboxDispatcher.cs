using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Operations;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.Host.Operations;

/// <summary>
/// Runs a plugin operation named by key and operation string through the host's normal
/// dispatch path (<see cref="IPluginRegistry.ExecuteAsync"/>: enable gate, consent, typed or
/// native execution, redaction). Also turns an executed typed command into a <see cref="PluginResult"/>.
/// </summary>
public sealed class PluginSandboxDispatcher : IPluginSandboxDispatcher
{
    private readonly IPluginRegistry _host;
    private readonly IPluginOperationRegistry? _operations;
    private readonly ILogger<PluginSandboxDispatcher>? _logger;

    public PluginSandboxDispatcher(
        IPluginRegistry host,
        IPluginOperationRegistry? operations = null,
        ILogger<PluginSandboxDispatcher>? logger = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _operations = operations;
        _logger = logger;
    }

    /// <inheritdoc/>
    public Task<PluginResult> DispatchAsync(
        string key, string operationString, JsonDocument parameters,
        ScopeContext? callerScope = null, string? correlationId = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationString);

        // The key is usually the manifest key; the host dispatches by the plugin's own name.
        var pluginName = _operations?.ResolveByKey(key)?.Name ?? key;
        var request = new PluginRequest
        {
            Operation = OperationStringMapper.FromOperationString(operationString) ?? PluginOperation.CustomAction,
            OperationString = operationString,
            Parameters = parameters ?? JsonDocument.Parse("{}"),
            Context = callerScope ?? new ScopeContext(),
            CorrelationId = correlationId ?? Guid.NewGuid().ToString("N"),
        };

        _logger?.LogDebug("Sandbox dispatch {Key} → {Plugin}.{Operation}", key, pluginName, operationString);
        return _host.ExecuteAsync(pluginName, request, ct);
    }

    /// <summary>
    /// Reads what a handler left on an executed command. A <c>Response</c> property becomes the
    /// result (a JSON document as an item, a document list or an object with <c>Items</c> as a
    /// collection, anything else serialized); without one, the command's handler-set properties
    /// (e.g. <c>Success</c>, <c>SavedId</c>) form the item. <c>Success == false</c> is a failure.
    /// </summary>
    public static PluginResult ConvertToPluginResult(IPluginCommand command, string pluginName)
    {
        ArgumentNullException.ThrowIfNull(command);
        var type = command.GetType();
        var op = OperationStringMapper.FromOperationString(command.OperationName) ?? PluginOperation.CustomAction;

        if (type.GetProperty("Success", BindingFlags.Public | BindingFlags.Instance) is { PropertyType: var st } sp &&
            st == typeof(bool) && sp.GetValue(command) is false)
        {
            return PluginResult.Fail($"'{command.OperationName}' did not succeed.", "OPERATION_FAILED",
                pluginName, op, TimeSpan.Zero);
        }

        var responseProp = type.GetProperty("Response", BindingFlags.Public | BindingFlags.Instance);
        if (responseProp is not null)
        {
            var response = responseProp.GetValue(command);
            switch (response)
            {
                case JsonDocument doc:
                    return PluginResult.Ok(doc, pluginName, op, TimeSpan.Zero);
                case IEnumerable<JsonDocument> docs:
                {
                    var list = docs.ToList();
                    return PluginResult.Collection(list, list.Count, 0, list.Count, null, pluginName, op, TimeSpan.Zero);
                }
                case not null when response.GetType().GetProperty("Items")?.GetValue(response) is IEnumerable<JsonDocument> items:
                {
                    var list = items.ToList();
                    var rt = response.GetType();
                    var total = rt.GetProperty("TotalCount")?.GetValue(response) as int? ?? list.Count;
                    var next = (rt.GetProperty("NextPageToken") ?? rt.GetProperty("NextLink"))?.GetValue(response)?.ToString();
                    return PluginResult.Collection(list, total, 0, list.Count, next, pluginName, op, TimeSpan.Zero);
                }
                case not null:
                    return PluginResult.Ok(JsonSerializer.SerializeToDocument(response, response.GetType(), SafeJson.CamelCase),
                        pluginName, op, TimeSpan.Zero);
            }
        }

        // No response: report the properties the handler may set (non-init setters).
        var outputs = new Dictionary<string, object?>();
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.SetMethod is null || p.Name == "Response" || IsInitOnly(p)) continue;
            outputs[JsonNamingPolicy.CamelCase.ConvertName(p.Name)] = p.GetValue(command);
        }
        if (outputs.Count == 0) outputs["success"] = true;
        return PluginResult.Ok(JsonSerializer.SerializeToDocument(outputs, SafeJson.CamelCase), pluginName, op, TimeSpan.Zero);
    }

    private static bool IsInitOnly(PropertyInfo p) =>
        p.SetMethod!.ReturnParameter.GetRequiredCustomModifiers().Contains(typeof(IsExternalInit));
}
