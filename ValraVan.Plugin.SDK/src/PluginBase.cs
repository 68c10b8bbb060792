using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.SDK;

/// <summary>
/// Base of the native plugins. <see cref="ExecuteAsync"/> runs <see cref="OnExecuteAsync"/>, turns a
/// <see cref="PluginException"/> into a failed result and stamps name, operation and duration on the
/// result. The static helpers read request parameters, credentials and configuration.
/// </summary>
public abstract class PluginBase : IPlugin
{
    private static readonly JsonSerializerOptions s_readOptions = new(SafeJson.CamelCase)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>Creates a plugin registered under <paramref name="key"/>, described by <paramref name="name"/>.</summary>
    protected PluginBase(string key, string name, string version)
        : this(key, name, version, null, null)
    {
    }

    protected PluginBase(string pluginName, string description, string version,
        IPluginKnowledgeStore? knowledgeStore = null, ILogger? logger = null)
    {
        Name = pluginName;
        Description = description;
        Version = version;
        KnowledgeStore = knowledgeStore;
        Logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The key the host registers and finds the plugin under.</summary>
    public string Name { get; }
    public string Description { get; }
    public string Version { get; }
    public PluginType Type => PluginType.Native;
    public virtual IReadOnlyList<PluginOperation> SupportedOperations { get; } = [PluginOperation.Execute];
    public virtual Scope DefaultScope => Scope.User;

    /// <summary>Shared cross-plugin knowledge store, when the host supplies one.</summary>
    protected IPluginKnowledgeStore? KnowledgeStore { get; }
    protected ILogger Logger { get; }

    public virtual Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    public async Task<PluginResult> ExecuteAsync(PluginRequest request, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        PluginResult result;
        try
        {
            result = await OnExecuteAsync(request, cancellationToken);
        }
        catch (PluginException ex)
        {
            Logger.LogDebug("Plugin {Plugin} failed with {Code}: {Message}", Name, ex.ErrorCode, ex.Message);
            result = Fail(ex.Message, ex.ErrorCode);
        }
        return result with { PluginName = Name, Operation = request.Operation, Duration = sw.Elapsed };
    }

    /// <summary>The plugin's work; throw <see cref="PluginException"/> for an expected failure.</summary>
    protected abstract Task<PluginResult> OnExecuteAsync(PluginRequest request, CancellationToken ct);

    /// <summary>A single-item result: a <see cref="JsonDocument"/> as is, anything else serialized camelCase.</summary>
    protected PluginResult Ok(object value)
        => PluginResult.Ok(value as JsonDocument ?? JsonSerializer.SerializeToDocument(value, value.GetType(), SafeJson.CamelCase),
            Name, default, TimeSpan.Zero);

    protected PluginResult Collection(List<JsonDocument> items, int? totalCount, int page, int pageSize, string? nextPageToken = null)
        => PluginResult.Collection(items, totalCount, page, pageSize, nextPageToken, Name, default, TimeSpan.Zero);

    protected PluginResult Fail(string error, string? errorCode)
        => PluginResult.Fail(error, errorCode, Name, default, TimeSpan.Zero);

    /// <summary>The caller's user id.</summary>
    protected static string UserId(PluginRequest request) => request.Context.UserId;

    /// <summary>The <c>action</c> parameter, or null.</summary>
    protected static string? GetAction(PluginRequest request) => Get<string>(request, "action");

    /// <summary>
    /// Parameter <paramref name="name"/> as <typeparamref name="T"/>; <paramref name="defaultValue"/>
    /// when absent or null. A value of the wrong type is an INVALID_INPUT failure.
    /// </summary>
    [return: NotNullIfNotNull(nameof(defaultValue))]
    public static T? Get<T>(PluginRequest request, string name, T? defaultValue = default)
    {
        if (request.Parameters is not { RootElement.ValueKind: JsonValueKind.Object } p
            || !p.RootElement.TryGetProperty(name, out var el)
            || el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return defaultValue;
        try
        {
            return el.Deserialize<T>(s_readOptions) ?? defaultValue;
        }
        catch (JsonException)
        {
            throw new PluginException($"Parameter '{name}' is not a valid {typeof(T).Name}.", PluginErrorCodes.InvalidInput);
        }
    }

    /// <summary>Parameter <paramref name="name"/>; a missing, null or blank value is a MISSING_PARAMETER failure.</summary>
    public static T Require<T>(PluginRequest request, string name)
    {
        var value = Get<T>(request, name);
        if (value is null || value is string s && string.IsNullOrWhiteSpace(s))
            throw new PluginException($"'{name}' parameter is required.", PluginErrorCodes.MissingParameter);
        return value;
    }

    /// <summary>The host-resolved credentials read as <typeparamref name="T"/>, or null when none or unreadable.</summary>
    public static T? GetCredentials<T>(PluginRequest request) where T : class
    {
        if (request.ResolvedCredentials is null) return null;
        try
        {
            return request.ResolvedCredentials.RootElement.Deserialize<T>(s_readOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Configuration value <paramref name="key"/> (e.g. "Plugins:GitHub:ApiBaseUrl") from the
    /// host-resolved config; <paramref name="defaultValue"/> when unset or not convertible.
    /// </summary>
    [return: NotNullIfNotNull(nameof(defaultValue))]
    public static T? GetConfig<T>(PluginRequest request, string key, T? defaultValue)
    {
        if (request.ResolvedConfig is not { RootElement.ValueKind: JsonValueKind.Object } cfg
            || !cfg.RootElement.TryGetProperty(key, out var el)
            || el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return defaultValue;
        try
        {
            // Config values are stored as text, so "30" or "true" is converted to the asked type.
            if (el.ValueKind == JsonValueKind.String && typeof(T) != typeof(string))
            {
                var converter = TypeDescriptor.GetConverter(Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
                return (T?)converter.ConvertFromInvariantString(el.GetString()!) ?? defaultValue;
            }
            return el.Deserialize<T>(s_readOptions) ?? defaultValue;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or NotSupportedException or ArgumentException)
        {
            return defaultValue;
        }
    }
}
