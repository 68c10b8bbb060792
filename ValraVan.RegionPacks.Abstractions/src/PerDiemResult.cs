namespace ValraVan.RegionPacks.Abstractions;

/// <summary>The computed per-diem entitlement for a single travel period.</summary>
/// <param name="FullDays">Count of days billed at the full per-diem rate.</param>
/// <param name="HalfDays">Count of days billed at the half per-diem rate.</param>
/// <param name="Amount">Total reimbursable per-diem amount.</param>
/// <param name="Currency">Currency code for the amount.</param>
public readonly record struct PerDiemResult(int FullDays, int HalfDays, decimal Amount, string Currency);
