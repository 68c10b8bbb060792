namespace ValraVan.Application.Abstractions;

/// <summary>Read model of the consumer's GridCredit balance.</summary>
public record CreditStatus(
    decimal Used,
    decimal Remaining,
    decimal Budget,
    DateTime? WindowExpiresAt,
    IReadOnlyList<LeaseRecord> ActiveLeases);
