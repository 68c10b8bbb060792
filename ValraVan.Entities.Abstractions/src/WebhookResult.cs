namespace ValraVan.Entities.Abstractions
{
    /// <summary>
    /// Outcome of one webhook send: success, the HTTP status when a response came back, and an
    /// error text on failure.
    /// </summary>
    public sealed record WebhookResult(bool Success, int? StatusCode, string? Error);
}
