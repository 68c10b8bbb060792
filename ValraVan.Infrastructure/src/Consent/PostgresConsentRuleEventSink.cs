using Microsoft.EntityFrameworkCore;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;

namespace ValraVan.Infrastructure.Consent;

/// <summary>
/// Appends each consent rule change as one row of the <c>consent_rule_events</c> ledger.
/// </summary>
public sealed class PostgresConsentRuleEventSink(IDbContextFactory<ValraVanDbContext> factory) : IConsentRuleEventSink
{
    public async Task RecordAsync(ConsentRuleEvent evt, CancellationToken ct = default)
    {
        await using var ctx = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        ctx.ConsentRuleEvents.Add(new ConsentRuleEventEntity
        {
            Id = Guid.NewGuid().ToString("N"),
            TenantId = evt.TenantId,
            EventType = evt.EventType,
            Actor = evt.Actor,
            Surface = evt.Surface,
            OccurredAt = evt.OccurredAtUtc,
            PluginName = evt.PluginName,
            Capability = evt.Capability,
            Operation = evt.Operation,
            OperationString = evt.OperationString,
            Level = evt.Level,
            Source = evt.Source,
            ExpiresAt = evt.ExpiresAt,
            RuleJson = evt.RuleJson
        });
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
