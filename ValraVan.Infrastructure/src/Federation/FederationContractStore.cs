using ValraVan.Federation;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Federation contracts kept in <c>FederationContracts</c>: the signed bytes and both signatures as one
/// canonical document, keyed by the contract's content id. Recording a contract again adds the
/// signatures it carries to the ones already held.
/// </summary>
public sealed class FederationContractStore(ValraVanDbContext db) : IFederationContractStore
{
    /// <inheritdoc />
    public async Task<string> RecordAsync(FederationContract contract, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(contract);
        var id = contract.Id;
        var row = await db.FederationContracts.FirstOrDefaultAsync(c => c.Id == id, ct).ConfigureAwait(false);
        if (row is not null && Read(row) is { } held)
        {
            contract = contract with
            {
                SignatureA = contract.SignatureA is { Length: > 0 } ? contract.SignatureA : held.SignatureA,
                SignatureB = contract.SignatureB is { Length: > 0 } ? contract.SignatureB : held.SignatureB,
            };
        }
        if (row is null)
        {
            row = new FederationContractEntity { Id = id };
            db.FederationContracts.Add(row);
        }

        row.Document = Write(contract);
        row.PartyA = contract.PartyA;
        row.PartyB = contract.PartyB;
        row.Version = contract.Version;
        row.ValidFrom = contract.ValidFrom.UtcDateTime;
        row.ValidUntil = contract.ValidUntil.UtcDateTime;
        row.FullySigned = contract.FullySigned;
        row.RecordedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return id;
    }

    /// <inheritdoc />
    public async Task<FederationContract?> GetAsync(string contractId, CancellationToken ct = default)
    {
        var row = await db.FederationContracts.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == contractId, ct).ConfigureAwait(false);
        return row is null ? null : Read(row);
    }

    /// <inheritdoc />
    public async Task<FederationContract?> FindForSendAsync(string self, string peer, string kind,
        DateTimeOffset now, CancellationToken ct = default)
    {
        var at = now.UtcDateTime;
        var rows = await db.FederationContracts.AsNoTracking()
            .Where(c => c.FullySigned && c.ValidFrom <= at && c.ValidUntil > at
                        && ((c.PartyA == self && c.PartyB == peer) || (c.PartyA == peer && c.PartyB == self)))
            .OrderByDescending(c => c.RecordedAt)
            .ToListAsync(ct).ConfigureAwait(false);

        return rows.Select(Read).FirstOrDefault(c => c is not null && c.PermitsSending(self, kind, now) is null);
    }

    private static string Write(FederationContract c) => Convert.ToBase64String(new CanonicalBytes()
        .Add(c.SignedBytes())
        .AddNullable(c.SignatureA)
        .AddNullable(c.SignatureB)
        .ToArray());

    private static FederationContract? Read(FederationContractEntity row)
    {
        var reader = new CanonicalReader(Convert.FromBase64String(row.Document));
        if (!reader.TryReadBytes(out var signed)
            || !reader.TryReadNullableBytes(out var a, out var aNull)
            || !reader.TryReadNullableBytes(out var b, out var bNull)
            || !reader.AtEnd)
            return null;
        return FederationContract.TryParse(signed, aNull ? null : a.ToArray(), bNull ? null : b.ToArray(), out var contract)
            ? contract
            : null;
    }
}
