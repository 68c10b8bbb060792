namespace ValraVan.Plugin.SqlExplorer;

/// <summary>
/// Verdict of <see cref="SqlStatementValidator.Validate"/>: valid, or refused with the reason.
/// </summary>
public sealed record SqlValidationResult(bool IsValid, string? Error)
{
    public static SqlValidationResult Valid() => new(true, null);

    public static SqlValidationResult Invalid(string error) => new(false, error);
}
