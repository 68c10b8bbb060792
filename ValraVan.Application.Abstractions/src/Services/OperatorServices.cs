using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ValraVan.Application.Abstractions.Services;

/// <summary>
/// Summary of health for all external services in the ValraVan stack.
/// </summary>
/// <param name="Status">Overall status: "ok", "degraded", or "error".</param>
/// <param name="Timestamp">Timestamp of the health check.</param>
/// <param name="Components">List of component health details.</param>
public record StackHealthSummary(
    string Status,
    DateTime Timestamp,
    IReadOnlyList<ComponentHealth> Components
);

/// <summary>
/// Summary of health for a specific external service component.
/// </summary>
/// <param name="Name">Display name of the service.</param>
/// <param name="Status">Status: "ok", "degraded", or "error".</param>
/// <param name="Url">URL of the health check endpoint.</param>
/// <param name="ResponseTime">Response time in milliseconds.</param>
/// <param name="StatusCode">HTTP status code, if available.</param>
public record ComponentHealth(
    string Name,
    string Status,
    string? Url = null,
    double ResponseTime = -1,
    int? StatusCode = null
);

/// <summary>
/// Result of an OTP verification.
/// </summary>
/// <param name="Success">Indicates whether verification succeeded.</param>
/// <param name="ConsentToken">The generated consent token (only present on successful Inbox delivery).</param>
/// <param name="Error">Error message (only present on failure).</param>
public sealed record OtpVerificationResult(
    bool Success,
    string? ConsentToken,
    string? Error
);

/// <summary>
/// Information about OTP readiness and hints for the OTP modal.
/// </summary>
/// <param name="Ready">Indicates whether OTP is ready (is OTP ContactPoint configured).</param>
/// <param name="Channel">The configured OTP channel (e.g. "email", "sms", "whatsapp").</param>
/// <param name="Hint">The hint for the OTP destination (e.g. email address, phone number).</param>
/// <param name="Message">The JSON message for not-ready state.</param>
public sealed record OtpStatusInfo(
    bool Ready,
    string Channel,
    string Hint,
    string? Message
);

/// <summary>
/// A request to replay webhook events within the configured window.
/// </summary>
public record ReplayRequest
{
    /// <summary>
    /// The exact event type to replay (e.g. "Document.Classified").
    /// </summary>
    [Required]
    [MaxLength(256)]
    [RegularExpression("^[A-Za-z][A-Za-z0-9\\.]*$", ErrorMessage = "EventType must be a valid type name")]
    public string EventType { get; init; } = string.Empty;

    /// <summary>
    /// The target (tenant or system) whose ledger events should be replayed.
    /// </summary>
    [Required]
    [MaxLength(256)]
    [RegularExpression("^[a-zA-Z0-9_\\-\\.]+$", ErrorMessage = "Target must contain only alphanumeric characters, hyphens, underscores, and dots.")]
    public string Target { get; init; } = string.Empty;

    /// <summary>
    /// Inclusive lower bound on AppendedAtUtc.
    /// </summary>
    public DateTime? CreatedAfter { get; init; }

    /// <summary>
    /// Inclusive upper bound on AppendedAtUtc.
    /// </summary>
    public DateTime? CreatedBefore { get; init; }

    /// <summary>
    /// Runtime orchestration configuration overrides.
    /// </summary>
    public ReplayConfig? Config { get; init; }

    /// <summary>
    /// Queue priority: "low", "normal", or "high". Defaults to "low".
    /// </summary>
    [RegularExpression("^(low|normal|high)$", ErrorMessage = "Priority must be 'low', 'normal', or 'high'.")]
    public string? Priority { get; init; } = "low";

    /// <summary>
    /// Maximum number of events to process (1–1000).
    /// </summary>
    [Range(1, 1000)]
    public int? BatchSize { get; init; }
}

/// <summary>
/// Optional runtime orchestration configuration overrides for replay.
/// </summary>
public record ReplayConfig
{
    /// <summary>
    /// Override the embedding model.
    /// </summary>
    [MaxLength(256)]
    public string? EmbeddingModel { get; init; }

    /// <summary>
    /// Override the LLM model.
    /// </summary>
    [MaxLength(256)]
    public string? LlmModel { get; init; }

    /// <summary>
    /// Override the chunk size.
    /// </summary>
    [Range(1, 10000)]
    public int? ChunkSize { get; init; }

    /// <summary>
    /// Override the chunk overlap.
    /// </summary>
    [Range(0, 5000)]
    public int? ChunkOverlap { get; init; }

    /// <summary>
    /// Skip idempotency checks, forcing reprocessing.
    /// </summary>
    public bool ForceReprocess { get; init; }

    /// <summary>
    /// Override the target Qdrant collection name.
    /// </summary>
    [MaxLength(256)]
    public string? TargetCollection { get; init; }
}
