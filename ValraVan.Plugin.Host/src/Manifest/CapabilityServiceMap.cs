using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Configuration.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using System.Net.Http;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Static map from a driver's required capability to the host types that satisfy it. Shared
/// by the kernel binding gate (boundary types) and the manifest probe gate so both
/// enforce the same rule. <c>options:</c> is a prefix because <c>options:&lt;SectionName&gt;</c>
/// is open-ended: only the sections a manifest requested can satisfy a typed options service.
/// </summary>
internal static class CapabilityServiceMap
{
    private static readonly Dictionary<string, HashSet<Type>> s_exactMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["logging"] = new()
            {
                typeof(ILoggerFactory),
                typeof(ILogger<>)
            },
            ["credentials:plugin"] = new()
            {
                typeof(IPluginSecretProvider)
            }
        };

    private static readonly (string Prefix, HashSet<Type> Types)[] s_prefixMap =
    {
        ("http:outbound:", new HashSet<Type> { typeof(IHttpClientFactory) }),
        ("options:", new HashSet<Type>
        {
            typeof(Microsoft.Extensions.Options.IOptions<>),
            typeof(Microsoft.Extensions.Options.IOptionsSnapshot<>),
            typeof(Microsoft.Extensions.Options.IOptionsMonitor<>)
        })
    };

    private static readonly Dictionary<string, HashSet<string>> s_typeNameMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["storage:blob"] = new() { "ValraVan.Storage.Abstractions.IBlobStore" },
            ["storage:kv"] = new() { "ValraVan.Storage.Abstractions.IKeyValueStore" },
            ["media:asset"] = new() { "ValraVan.Media.Abstractions.IMediaAssetStore" },
            ["storage:relational"] = new() { "ValraVan.Storage.Abstractions.IPluginRelationalStore" },
            ["inbox:emit"] = new() { "ValraVan.Plugin.Abstractions.Inbox.IPluginInboxEmitter" },
            ["sql-explorer:query"] = new() { "ValraVan.Plugin.Abstractions.Services.ISqlReadQueryBroker" },
            ["coordination:lock"] = new() { "ValraVan.Coordination.IDistributedLockManager" }
        };

    internal static bool IsServiceAllowed(Type serviceType, IReadOnlyList<PluginCapability> capabilities)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        ArgumentNullException.ThrowIfNull(capabilities);

        // Reduce closed generic types (IOptions<MyOptions>) to open definitions so they match
        // the open generic entries in the maps.
        var normalizedType = serviceType.IsGenericType && !serviceType.IsGenericTypeDefinition
            ? serviceType.GetGenericTypeDefinition()
            : serviceType;

        foreach (var capability in capabilities)
        {
            // A capability is matched as the full raw string, case-insensitively, for example
            // "logging" or "credentials:plugin".
            if (s_exactMap.TryGetValue(capability.Raw, out var exactTypes) && exactTypes.Contains(normalizedType))
            {
                return true;
            }

            foreach (var (prefix, types) in s_prefixMap)
            {
                // Any capability that starts with "http:outbound:" admits IHttpClientFactory
                // whatever follows the prefix.
                if (capability.Raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && types.Contains(normalizedType))
                {
                    // A bare "options:" must not admit arbitrary typed options: only the section
                    // the manifest declared can satisfy an open-generic IOptions<TOptions>.
                    if (prefix.Equals("options:", StringComparison.OrdinalIgnoreCase) &&
                        !IsOptionsSectionMatch(serviceType, capability.Raw, prefix))
                    {
                        continue;
                    }

                    return true;
                }
            }

            if (s_typeNameMap.TryGetValue(capability.Raw, out var typeNames))
            {
                // Types listed by full name in s_typeNameMap can be matched without this assembly
                // referencing them.
                var fullName = normalizedType.FullName ?? normalizedType.Name;
                if (typeNames.Contains(fullName))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsOptionsSectionMatch(Type serviceType, string capabilityRaw, string prefix)
    {
        // For "options:Smtp" the section is "Smtp". The check admits only the type names
        // SmtpOptions and Smtp.
        var sectionName = capabilityRaw[prefix.Length..];
        if (string.IsNullOrEmpty(sectionName))
        {
            return false;
        }

        // An open IOptions<> definition is allowed here because it names no concrete options type
        // to compare.
        if (!serviceType.IsGenericType || serviceType.IsGenericTypeDefinition)
        {
            // Non-generic or open options services are allowed.
            return true;
        }

        var optionsType = serviceType.GetGenericArguments().FirstOrDefault();
        if (optionsType is null)
        {
            return true;
        }

        // Match the section name to the options type name: the type name equals the
        // section name, or equals it with an "Options" suffix.
        var typeName = optionsType.Name;

        return typeName.Equals(sectionName, StringComparison.OrdinalIgnoreCase) ||
               typeName.Equals(sectionName + "Options", StringComparison.OrdinalIgnoreCase);
    }

    internal static string DescribeRequiredCapability(Type serviceType)
    {
        var normalizedType = serviceType.IsGenericType && !serviceType.IsGenericTypeDefinition
            ? serviceType.GetGenericTypeDefinition()
            : serviceType;

        foreach (var (raw, types) in s_exactMap)
        {
            if (types.Contains(normalizedType))
            {
                return raw;
            }
        }

        foreach (var (prefix, types) in s_prefixMap)
        {
            if (types.Contains(normalizedType))
            {
                // The trailing "*" shows the capability is open-ended. The caller must still pick
                // a concrete suffix.
                return prefix + "*";
            }
        }

        foreach (var (raw, typeNames) in s_typeNameMap)
        {
            var fullName = normalizedType.FullName ?? normalizedType.Name;
            if (typeNames.Contains(fullName))
            {
                return raw;
            }
        }

        return "(unknown capability for " + serviceType.Name + ")";
    }
}
