namespace ValraVan.SharedKernel;

/// <summary>
/// A failure carried by a <see cref="Result"/>: a wire code (see <see cref="ErrorCodes"/>) and a
/// message for the caller.
/// </summary>
public sealed record Error(string Code, string Message)
{
    /// <summary>The named entity does not exist.</summary>
    public static Error NotFound(string entity, string id) =>
        new(ErrorCodes.NotFound, $"{entity} '{id}' was not found");

    /// <summary>The input was refused.</summary>
    public static Error Validation(string message) => new(ErrorCodes.Validation, message);

    /// <summary>The request clashes with the current state.</summary>
    public static Error Conflict(string message) => new(ErrorCodes.Conflict, message);

    /// <summary>Something failed inside the service.</summary>
    public static Error Internal(string message) => new(ErrorCodes.InternalError, message);

    public override string ToString() => $"{Code}: {Message}";
}
