/*
 * Immutable record holding one plugin key's connection health status, a detail text and the time
 * it was checked.
 */
namespace ValraVan.UI.Abstractions.Services;

public sealed record UiConnectionHealth(string PluginKey, UiConnectionHealthStatus Status, string Detail, DateTime CheckedAtUtc);
