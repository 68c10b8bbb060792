namespace ValraVan.Webhook.Contracts;

/// <summary>Kind of change made to a webhook registration.</summary>
public enum RegistrationChangeType
{
    Created,
    Updated,
    Deleted,
}

/// <summary>
/// Published after a registration is stored or removed, so registration caches reload it.
/// </summary>
public sealed record WebhookRegistrationChanged
{
    public string SourceId { get; init; } = string.Empty;
    public RegistrationChangeType ChangeType { get; init; }

    /// <summary>The registration as stored; null when deleted.</summary>
    public WebhookRegistration? Registration { get; init; }
}
