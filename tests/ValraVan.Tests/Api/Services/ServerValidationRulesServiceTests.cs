/*
 * Runs the validation-rules page service end to end over a migrated SQLite rule store: publishing,
 * listing and retiring a rule. The page service wraps an authoring service that shares the same
 * store, the evaluator and one fake contributor. A local helper builds the page service for a
 * given identity. The same store is then seen by an author, an admin and a user of another tenant.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Api.Services;
using ValraVan.Application.Audit;
using ValraVan.Infrastructure.Validation;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.Tests.Infrastructure.Inbox;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Validation.Application;

namespace ValraVan.Tests.Api.Services;

/// <summary>The validation-rules page over the SQLite rule store.</summary>
public sealed class ServerValidationRulesServiceTests
{
    /// <summary>
    /// A draft for rule qty-required of plugin shop, on field qty, with warn severity and one
    /// English message. Only the kind and the enforcement list vary.
    /// </summary>
    private static UiValidationRuleDraft Draft(string kind, params string[] enforcement) => new(
        "qty-required", "shop", "field", "qty", kind, new Dictionary<string, string>(), null, "warn",
        new Dictionary<string, string> { ["en"] = "Quantity is required" }, enforcement);

    [Fact]
    public async Task Drafts_map_fail_closed_publish_list_and_retire_only_for_admins()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var store = new EfCoreValidationRuleStore(db.Factory);
        var evaluator = new ValidationRuleEvaluator(NullLogger<ValidationRuleEvaluator>.Instance);
        IValidationTargetContributor[] contributors = [new Shop()];
        var authoring = new ValidationRuleAuthoringService(store, evaluator, contributors);
        ServerValidationRulesService For(TestIdentity who) => new(authoring, store, evaluator, contributors, who,
            Fake<IAuditLogger>.Create().Object, NullLogger<ServerValidationRulesService>.Instance);
        var author = For(new TestIdentity("u1", "t1"));
        var admin = For(new TestIdentity("a1", "t1", "admin"));

        // Publishing needs the admin role, and the author is refused with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => author.PublishAsync(Draft("required", "editor")));
        var bad = await admin.PublishAsync(Draft("mandatory"));
        // An unknown kind is not thrown. It comes back as an unpublished result with a single
        // invalid_kind finding.
        Assert.Equal((false, "invalid_kind: 'mandatory'"), (bad.Published, Assert.Single(bad.Findings)));

        var published = await admin.PublishAsync(Draft("required", "editor"));
        // The first publish of a code is version 1.
        Assert.Equal((true, 1), (published.Published, published.Version));
        var row = Assert.Single(await author.ListAsync("shop"));
        // Listed rows give the draft's lower-case values as capitalised names: field becomes
        // Field, required becomes Required, warn becomes Warn and editor becomes Editor.
        Assert.Equal(("qty-required", "Field", "Required", "Warn", "Editor"),
            (row.Code, row.TargetKind, row.Kind, row.Severity, Assert.Single(row.Enforcement)));
        // Rules are kept per tenant, so a user of t9 sees none of t1's rules.
        Assert.Empty(await For(new TestIdentity("u9", "t9")).ListAsync("shop"));

        // Retiring is also admin only; once retired, the rule no longer appears in the list.
        await Assert.ThrowsAsync<InvalidOperationException>(() => author.RetireAsync("shop", "qty-required"));
        Assert.True((await admin.RetireAsync("shop", "qty-required")).Published);
        Assert.Empty(await author.ListAsync("shop"));
    }

    /// <summary>
    /// Contributor for plugin shop. It offers one field target, qty, which is the target the draft
    /// names, along with an empty context schema and no entities.
    /// </summary>
    private sealed class Shop : IValidationTargetContributor
    {
        public string PluginKey => "shop";
        public string LifecycleAdapterKey => "shop";
        public Task<ValidationContextSchema> GetContextSchemaAsync(string tenantId, CancellationToken ct = default) =>
            Task.FromResult(new ValidationContextSchema(new Dictionary<string, ValidationContextType>()));
        public Task<IReadOnlyList<ValidationTarget>> GetTargetsAsync(string tenantId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ValidationTarget>>([new(ValidationTargetKind.Field, "qty")]);
        public Task<IReadOnlyDictionary<string, object>> BuildContextAsync(string tenantId, Guid entityId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyDictionary<string, object>>(new Dictionary<string, object>());
        public Task<IReadOnlyList<Guid>> EnumerateEntityIdsAsync(string tenantId, int limit, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<Guid>>([]);
    }
}
