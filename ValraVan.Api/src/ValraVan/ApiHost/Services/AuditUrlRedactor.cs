using System.Text.RegularExpressions;
using ValraVan.UI.Abstractions.Navigation;

namespace ValraVan.Api.Services;

/// <summary>
/// Redacts navigation URLs for the audit log: user info in the authority and the values of query
/// parameters that carry credentials (tokens, codes, keys, secrets, passwords, signatures) become
/// <c>REDACTED</c>.
/// </summary>
public sealed partial class AuditUrlRedactor : IAuditUrlRedactor
{
    [GeneratedRegex(@"(?<=[?&])(?<name>[^=&#]*(token|code|key|secret|password|passwd|pwd|signature|sig|auth|session|state)[^=&#]*)=[^&#]*",
        RegexOptions.IgnoreCase)]
    private static partial Regex SensitiveParameter();

    [GeneratedRegex(@"(?<=://)[^/@?#]+@")]
    private static partial Regex UserInfo();

    public string Redact(string url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        var withoutUser = UserInfo().Replace(url, "REDACTED@");
        return SensitiveParameter().Replace(withoutUser, m => m.Groups["name"].Value + "=REDACTED");
    }
}
