namespace ValraVan.Application.Abstractions.Services;

/// <summary>Global health: overall status, when it was taken, and a one-line summary such as "3 of 4 targets up".</summary>
public record HealthSummary(string Status, DateTime Timestamp, string Message);
