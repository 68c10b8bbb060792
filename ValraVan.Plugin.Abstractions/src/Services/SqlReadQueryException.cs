using System;

namespace ValraVan.Plugin.Abstractions.Services;

/// <summary>
/// Thrown by <see cref="IPluginSqlReadRunner.ExecuteJsonAsync"/> when a query fails or
/// is rejected.  <see cref="ErrorCode"/> is a machine-readable identifier the UI layer
/// maps to a localized user message; it never contains raw SQL or internal diagnostics.
/// Well-known codes: <c>QUERY_TIMEOUT</c>, <c>QUERY_TOO_LARGE</c>, <c>QUERY_FORBIDDEN</c>,
/// <c>QUERY_FAILED</c>.
/// </summary>
public sealed class SqlReadQueryException : Exception
{
    /// <summary>Stable, machine-readable error code from the PluginApi server.</summary>
    public string ErrorCode { get; }

    public SqlReadQueryException(string message, string errorCode) : base(message)
    {
        // Null, empty or whitespace codes fall back to QUERY_FAILED, so ErrorCode is never blank;
        // for example "  " becomes QUERY_FAILED.
        ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? "QUERY_FAILED" : errorCode;
    }
}
