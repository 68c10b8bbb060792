namespace ValraVan.RegionPacks.Abstractions;

/// <summary>
/// Definition of a leave type used for accrual, carryover, and balance-impact rules.
/// </summary>
/// <param name="LeaveTypeCode">Identifier for the leave type.</param>
/// <param name="AccrualRule">Rule code describing how the leave type accrues.</param>
/// <param name="IsAdditivePool">Whether this leave type forms an additive pool.</param>
/// <param name="BalanceImpact">How consumption affects the balance.</param>
/// <param name="PayRule">Rule code describing how time off of this type is paid.</param>
/// <param name="CarryoverRule">Rule code describing unused-balance carryover.</param>
/// <param name="MinDaysPerYear">Minimum days per year for this leave type.</param>
public sealed record LeaveTypeDef(
    string LeaveTypeCode,
    string AccrualRule,
    bool IsAdditivePool,
    string BalanceImpact,
    string PayRule,
    string CarryoverRule,
    int MinDaysPerYear);
