namespace ValraVan.CollectiveOps.Application;

/// <summary>Result carrying a value on success, or an error code on failure.</summary>
public sealed record Result<T>(bool IsSuccess, T? Value, string? Error);
