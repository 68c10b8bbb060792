namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>Result of a user-agent dispatch — mirrors the Dispatch client's ack shape.</summary>
public sealed record UserDispatchResult(bool Ok, string? Error = null)
{
    /// <summary>Operation completed successfully.</summary>
    public static UserDispatchResult Succeeded() => new(true);

    /// <summary>Failure with an error message.</summary>
    public static UserDispatchResult Failed(string error) => new(false, error);
}
