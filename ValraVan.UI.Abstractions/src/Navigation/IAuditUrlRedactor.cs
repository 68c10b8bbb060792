namespace ValraVan.UI.Abstractions.Navigation;

/// <summary>Redacts a URL before it is written to the audit log.</summary>
public interface IAuditUrlRedactor
{
    /// <summary>
    /// Returns the URL with sensitive parts removed; the result is what gets logged.
    /// </summary>
    string Redact(string url);
}
