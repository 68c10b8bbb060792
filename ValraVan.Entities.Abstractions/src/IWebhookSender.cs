namespace ValraVan.Entities.Abstractions
{
    /// <summary>
    /// Pure transport. Every request detail (url, method, body, idempotencyKey) is supplied by the caller.
    /// </summary>
    public interface IWebhookSender
    {
        /// <summary>
        /// The caller builds the URL, method, body and optional idempotency key; the sender adds
        /// none of them.
        /// </summary>
        Task<WebhookResult> SendAsync(string url, string method, string? bodyJson,
            string? idempotencyKey = null, CancellationToken ct = default);
    }
}
