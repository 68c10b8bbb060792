namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// Outcome of firing a lifecycle transition: the states moved between and, on refusal, a
/// machine-readable <c>lifecycle_*</c> error code with a human-readable message.
/// </summary>
public sealed record TransitionResult(
    bool Success,
    string? FromStateId,
    string ToStateId,
    string? ErrorCode = null,
    string? ErrorMessage = null)
{
    /// <summary>The transition was applied (or the entity already rests at its target).</summary>
    public static TransitionResult Ok(string fromStateId, string toStateId)
        => new(true, fromStateId, toStateId);

    /// <summary>The transition was refused; <paramref name="detail"/> becomes <see cref="ErrorMessage"/>.</summary>
    public static TransitionResult Fail(string? fromStateId, string toStateId, string errorCode, string? detail)
        => new(false, fromStateId, toStateId, errorCode, detail);
}
