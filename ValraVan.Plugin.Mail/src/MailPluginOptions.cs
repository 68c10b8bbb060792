namespace ValraVan.Plugin.Mail;

/// <summary>
/// Configuration options for Mail plugin.
/// Loaded from appsettings.json or injected via IOptions&lt;T&gt;.
/// </summary>
public sealed class MailPluginOptions
{
    /// <summary>Default mail provider (microsoft, google).</summary>
    public string Provider { get; set; } = "microsoft";

    /// <summary>Page size for mail list responses.</summary>
    public int DefaultPageSize { get; set; } = 20;

    /// <summary>Maximum body length for mail messages.</summary>
    public int MaxBodyLength { get; set; } = 10000;

    /// <summary>Microsoft Graph API base URL; mailboxes are <c>/me</c> or <c>/users/{mailbox}</c> under it.</summary>
    public string GraphBaseUrl { get; set; } = "https://graph.microsoft.com/v1.0";

    /// <summary>Gmail API base URL; the signed-in mailbox is <c>/users/me</c> under it.</summary>
    public string GmailBaseUrl { get; set; } = "https://www.googleapis.com/gmail/v1";

    /// <summary>The caller's own Graph mailbox.</summary>
    public string GraphMe => $"{GraphBaseUrl}/me";

    /// <summary>The signed-in Gmail mailbox.</summary>
    public string GmailMe => $"{GmailBaseUrl}/users/me";

    /// <summary>HTTP request timeout in seconds.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
}
