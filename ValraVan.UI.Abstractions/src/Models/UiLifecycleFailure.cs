/*
 * Describes one lifecycle failure with init-only properties, paired with a result type whose Ok
 * and Fail factories build success or failure outcomes.
 */
using System;

namespace ValraVan.UI.Abstractions.Models;

public sealed class UiLifecycleFailure
{
    /// <summary>
    /// This and the other string properties default to empty rather than null when an initializer
    /// leaves them unset.
    /// </summary>
    public string          Id             { get; init; } = "";
    public string          AggregateKey   { get; init; } = "";
    public string          Source         { get; init; } = "";
    public string          Action         { get; init; } = "";
    public string          Origin         { get; init; } = "";
    public string          Reason         { get; init; } = "";
    public DateTime        OccurredAtUtc  { get; init; }
}

public sealed class UiLifecycleFailureActionResult
{
    public bool    Success { get; init; }
    public string? Message { get; init; }

    public static UiLifecycleFailureActionResult Ok(string? message = null) =>
        new() { Success = true, Message = message };

    /// <summary>
    /// Fail always takes a message, while Ok may leave Message null.
    /// </summary>
    public static UiLifecycleFailureActionResult Fail(string message) =>
        new() { Success = false, Message = message };
}
