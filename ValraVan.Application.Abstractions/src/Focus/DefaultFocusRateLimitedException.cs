using System;

namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Thrown by the <c>_default</c> resolver when a default-focus WRITE exceeds its
/// per-(tenant, storage userKey) rate budget. The caller must NOT be confirmed as
/// having written. A typed application exception, mapped to HTTP 429 by the web layer.
/// </summary>
public sealed class DefaultFocusRateLimitedException : InvalidOperationException
{
    /// <summary>Create the exception for the rate-limited (tenant, storage userKey) pair.</summary>
    public DefaultFocusRateLimitedException(string tenantId, string storageUserKey, TimeSpan retryAfter)
        : base($"Default focus write rate-limit exceeded for ({tenantId}, {storageUserKey}). " +
               $"Retry after {retryAfter.TotalSeconds:0}s.")
    {
        // The message rounds RetryAfter to whole seconds: 1.6s shows as "2s" and 0.4s as "0s".
        // RetryAfter itself keeps full precision for callers that need an exact wait.
        TenantId = tenantId;
        StorageUserKey = storageUserKey;
        RetryAfter = retryAfter;
    }

    /// <summary>The caller's tenant.</summary>
    public string TenantId { get; }

    /// <summary>The opaque storage userKey.</summary>
    public string StorageUserKey { get; }

    /// <summary>How long until the caller may next write.</summary>
    public TimeSpan RetryAfter { get; }
}
