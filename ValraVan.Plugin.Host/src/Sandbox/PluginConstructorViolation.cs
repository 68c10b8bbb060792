using System.Reflection;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// One forbidden constructor service-injection observed during host load-time
/// validation of a plugin type.
/// </summary>
public sealed record PluginConstructorViolation(
    Type PluginType,
    ConstructorInfo Constructor,
    string ParameterName,
    string ForbiddenTypeFullName);
