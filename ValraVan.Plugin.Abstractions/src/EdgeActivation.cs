namespace ValraVan.Plugin.Abstractions;

/// <summary>An active EDGE connection relay: when it was ticked on and which databases it backs up.</summary>
public sealed record EdgeActivation(DateTimeOffset Since, IReadOnlyList<string> Databases);
