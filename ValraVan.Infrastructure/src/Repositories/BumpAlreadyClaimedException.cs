namespace ValraVan.Infrastructure.Repositories;

/// <summary>
/// Thrown when a version bump's idempotency row already exists, so another caller claimed it.
/// </summary>
public sealed class BumpAlreadyClaimedException(string message) : InvalidOperationException(message);
