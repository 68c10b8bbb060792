namespace ValraVan.Api.Services;

/// <summary>
/// The public address a provider posts a source's webhooks to: the configured webhook base URL,
/// else the tenant's <c>webhooks.</c> host, followed by the source id.
/// </summary>
public static class WebhookAddress
{
    /// <summary>Null when neither a base URL nor a primary hostname is configured.</summary>
    public static string? For(string? publicBaseUrl, string? primaryHostname, string sourceId)
    {
        var baseUrl = !string.IsNullOrWhiteSpace(publicBaseUrl)
            ? publicBaseUrl.Trim().TrimEnd('/')
            : !string.IsNullOrWhiteSpace(primaryHostname)
                ? "https://webhooks." + primaryHostname.Trim()
                : null;
        return baseUrl is null ? null : baseUrl + "/" + Uri.EscapeDataString(sourceId);
    }
}
