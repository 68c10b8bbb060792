namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Record for a single plugin-driver participant: plugin name, service name,
/// priority, fallback flag, implementation and an optional health probe.
/// </summary>
public sealed record DriverRegistration(
  string PluginName,
  string ServiceName,
  int Priority,
  bool Fallback,
  object? Implementation,
  Func<CancellationToken, Task<bool>>? HealthProbe = null);
