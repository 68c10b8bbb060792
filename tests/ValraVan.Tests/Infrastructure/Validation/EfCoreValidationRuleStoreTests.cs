/*
 * Runs EfCoreValidationRuleStore on a migrated SQLite database. Versions are numbered per tenant
 * and rule code, and active reads return the head version of each rule in a category. A retired
 * head removes its rule from active reads, while history still lists versions newest first.
 */
using ValraVan.Infrastructure.Validation;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.Tests.Infrastructure.Inbox;

namespace ValraVan.Tests.Infrastructure.Validation;

/// <summary>The versioned validation rule store on SQLite.</summary>
public sealed class EfCoreValidationRuleStoreTests
{
    [Fact]
    public async Task Appends_number_versions_and_a_retired_head_hides_the_rule()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var store = new EfCoreValidationRuleStore(db.Factory);

        // Numbering is kept per code: iban gets 1 and then 2, while vat starts again at 1.
        Assert.Equal(1, await store.AppendVersionAsync("t1", Rule("iban", ValidationSeverity.Warn)));
        Assert.Equal(2, await store.AppendVersionAsync("t1", Rule("iban", ValidationSeverity.Block)));
        Assert.Equal(1, await store.AppendVersionAsync("t1", Rule("vat", ValidationSeverity.Warn)));

        var active = await store.GetActiveAsync("t1", "billing");
        Assert.Equal(["iban", "vat"], active.Select(v => v.Rule.Code));
        // The first active entry is iban, and its Block severity comes from version 2 rather than
        // the Warn of version 1, which shows that active reads use the head.
        Assert.Equal(ValidationSeverity.Block, active[0].Rule.Severity);

        // Appending a retired version of vat makes it vat's head, so vat drops out of
        // GetActiveAsync and iban stays.
        await store.AppendVersionAsync("t1", Rule("vat", ValidationSeverity.Warn), retired: true);
        Assert.Equal(["iban"], (await store.GetActiveAsync("t1", "billing")).Select(v => v.Rule.Code));
        Assert.Equal([2, 1], (await store.GetHistoryAsync("t1", "iban")).Select(v => v.Version));
    }

    /// <summary>
    /// Every rule built here is in category "billing" and targets an attribute named after its
    /// code. Each uses kind Required, one English message and the Gate enforcement point.
    /// </summary>
    private static ValidationRule Rule(string code, ValidationSeverity severity) => new(
        code, "billing", new ValidationTargetRef(ValidationTargetKind.Attribute, code), ValidationRuleKind.Required,
        new Dictionary<string, string>(), null, severity, new Dictionary<string, string> { ["en"] = "required" },
        [ValidationEnforcementPoint.Gate]);
}
