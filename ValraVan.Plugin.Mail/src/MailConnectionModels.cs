using ValraVan.Redaction.Abstractions;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Plugin.Mail;

/// <summary>
/// One connected mailbox.
/// </summary>
public sealed class MailConnection
{
    /// <summary>Provider scheme owning this mailbox (e.g. <c>"microsoft"</c>).</summary>
    public string Provider { get; set; } = "microsoft";

    /// <summary>
    /// Tokens never reach the masked view, which always shows a fixed "****". Email is shown there
    /// as stored.
    /// </summary>
    [MustRedact("api-key")] public string AccessToken { get; set; } = string.Empty;
    [MustRedact("api-key")] public string? RefreshToken { get; set; }

    [CanRedact("email")] public string? Email { get; set; }

    public DateTime ExpiresAt { get; set; }
    public DateTime ConnectedAt { get; set; }
    public List<string> GrantedScopes { get; set; } = [];

    /// <summary>Last time the mailbox was seen.</summary>
    public DateTimeOffset? LastSeenAt { get; set; }

    /// <summary>Connected mailbox address.</summary>
    public string? Mailbox { get; set; }

    /// <summary>Token source; when set the connection counts as valid without stored tokens.</summary>
    public string? TokenSource { get; set; }

    /// <summary>
    /// A token source alone makes the connection valid even when both tokens are empty.
    /// Whitespace-only tokens count as absent.
    /// </summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(TokenSource) || !string.IsNullOrWhiteSpace(AccessToken) || !string.IsNullOrWhiteSpace(RefreshToken);
}

/// <summary>
/// The persisted shape of one principal's mail connections — one contribution to
/// the per-principal <c>SettingsDocument</c> row, keyed by connection key.
/// </summary>
public sealed class MailConnectionCredentials : IPluginCredentials
{
    public Dictionary<string, MailConnection> Connections { get; set; } = new();

    /// <summary>
    /// An empty dictionary is invalid. One valid connection is enough, even if the others are not.
    /// </summary>
    public bool IsValid() => Connections.Count > 0 && Connections.Values.Any(c => c.IsValid());

    /// <summary>Masks tokens, keeping one entry per connection.</summary>
    public object GetMaskedView() => new
    {
        mailboxes = Connections.ToDictionary(
            kvp => kvp.Key,
            kvp => (object)new { kvp.Value.Provider, token = "****", email = kvp.Value.Email })
    };
}
