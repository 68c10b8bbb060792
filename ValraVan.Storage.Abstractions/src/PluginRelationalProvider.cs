namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Relational tabular store a child plugin may request (aligned with same-type home store for v1).
/// </summary>
public enum PluginRelationalProvider
{
    Postgres,
    /// <summary>
    /// This value maps to a schema within the home store that matches its type.
    /// </summary>
    Sqlite,
    /// <summary>Same as <see cref="Postgres"/>.</summary>
    PostgreSql = Postgres
}
