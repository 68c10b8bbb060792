namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// Whether a redacted property is mandatory or optional.
/// </summary>
public enum RedactionKind
{
    /// <summary>
    /// Must is 0, so a default RedactionKind means mandatory redaction.
    /// </summary>
    Must = 0,
    Can = 1
}
