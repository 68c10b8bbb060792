/*
 * Declares storage of VersionLedger aggregates, read by tenant, work unit and line, and listed per
 * work unit or per tenant. A pair of methods checks and records bump claims identified by ledger,
 * line, trigger item, rule, correlation and content type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Domain.Aggregates;

namespace ValraVan.Domain.Repositories;

public interface IVersionLedgerRepository
{
    /// <summary>
    /// line defaults to "main", and the result is nullable.
    /// </summary>
    Task<VersionLedger?> GetByWorkUnitAsync(
        string tenantId,
        string workUnitId,
        string line = "main",
        CancellationToken ct = default);

    Task<IReadOnlyList<VersionLedger>> ListLinesAsync(
        string tenantId,
        string workUnitId,
        CancellationToken ct = default);

    Task<IReadOnlyList<VersionLedger>> ListByTenantAsync(
        string tenantId,
        CancellationToken ct = default);

    Task SaveAsync(VersionLedger ledger, CancellationToken ct = default);

    Task<bool> IsBumpClaimedAsync(
        string ledgerId,
        string line,
        Guid triggerItemId,
        string ruleId,
        string correlationId,
        string contentType,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same identifying values as IsBumpClaimedAsync plus tenantId, so a recorded claim
    /// can be checked later with matching arguments.
    /// </summary>
    Task ClaimBumpAsync(
        string tenantId,
        string ledgerId,
        string line,
        Guid triggerItemId,
        string ruleId,
        string correlationId,
        string contentType,
        CancellationToken ct = default);
}
