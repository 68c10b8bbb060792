namespace ValraVan.CollectiveOps.Application;

/// <summary>Small result carrier for operations that can fail. Failure is a value,
/// not an exception, at the application boundary.</summary>
public sealed record Result(bool IsSuccess, string? Error)
{
    /// <summary>Failure result with the given error message.</summary>
    public static Result Fail(string e) => new(false, e);
}
