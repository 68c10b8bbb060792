namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>One persisted invocation sample.</summary>
public sealed record InvocationSample(
    DateTime InvokedAt,
    bool Success);
