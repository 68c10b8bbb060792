/*
 * Drives ValidationRuleAuthoringService end to end with an in-memory rule store and a fake shop
 * plugin. The steps are parsing a JSON draft, publishing, dry-running against the plugin's
 * entities, retiring, and refusing rules that fail linting. The store's row count serves as the
 * version, and the fake contributor's three entities are built so a dry run meets each outcome
 * once.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.SharedKernel;
using ValraVan.Validation.Application;

namespace ValraVan.Tests.Validation.Application;

public class ValidationRuleAuthoringServiceTests
{
    /// <summary>
    /// Good is retail with qty 5, Bad is retail with 500, and Other is wholesale with 500. The ids
    /// are random but fixed for the class.
    /// </summary>
    private static readonly Guid Good = Guid.NewGuid(), Bad = Guid.NewGuid(), Other = Guid.NewGuid();
    private readonly Store _store = new();
    private readonly ValidationRuleAuthoringService _service;

    public ValidationRuleAuthoringServiceTests() =>
        _service = new(_store, new ValidationRuleEvaluator(NullLogger<ValidationRuleEvaluator>.Instance), [new Shop()]);

    [Fact]
    public async Task A_parsed_draft_is_linted_published_dry_run_and_retired()
    {
        var (rule, error) = ValidationRuleAuthoringService.ParseDraft("""
            {"code":"qty-max","pluginKey":"shop","target":{"kind":"field","code":"qty"},"kind":"range",
             "params":{"max":"100"},"condition":"channel == \"retail\"","severity":"warn"}
            """, SafeJson.CamelCase);
        Assert.Null(error);

        // The first append makes one row, so the version is 1.
        var published = await _service.PublishAsync("t1", rule!);
        Assert.True(published.Published);
        Assert.Equal(1, published.Version);

        var (dry, findings) = await _service.DryRunAsync("t1", "qty-max", draft: null);
        Assert.Empty(findings);
        // Trace: the rule has max 100 under channel retail. Other is wholesale, so only Good and
        // Bad apply. Good's 5 passes and Bad's 500 fails, giving 3 swept, 2 applicable and 1
        // violated, with Bad as the only sample.
        Assert.Equal((3, 2, 1), (dry!.Swept, dry.Applicable, dry.Violated));
        Assert.Equal(Bad, Assert.Single(dry.Samples).EntityId);

        // Retiring appends a second row rather than deleting, so the version reaches 2; promoting
        // afterwards reports not_found.
        Assert.Equal(2, (await _service.RetireAsync("t1", "qty-max")).Version);
        Assert.Equal("not_found", Assert.Single((await _service.PromoteAsync("t1", "qty-max")).Findings).Code);
    }

    [Fact]
    public async Task A_rule_that_does_not_lint_is_refused_and_not_stored()
    {
        var rule = Rules.Make(ValidationRuleKind.Required, target: "gone") with { PluginKey = "shop" };
        var result = await _service.PublishAsync("t1", rule);
        Assert.False(result.Published);
        // gone is not among the plugin's targets, so linting stops publication before anything is
        // appended.
        Assert.Equal("unknown_target", Assert.Single(result.Findings).Code);
        Assert.Empty(_store.Rows);
    }

    private sealed class Shop : IValidationTargetContributor
    {
        public string PluginKey => "shop";
        public string LifecycleAdapterKey => "shop";
        public Task<ValidationContextSchema> GetContextSchemaAsync(string tenantId, CancellationToken ct = default) =>
            Task.FromResult(new ValidationContextSchema(new Dictionary<string, ValidationContextType> { ["channel"] = ValidationContextType.Text }));
        public Task<IReadOnlyList<ValidationTarget>> GetTargetsAsync(string tenantId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ValidationTarget>>([new(ValidationTargetKind.Field, "qty")]);
        /// <summary>
        /// The limit is ignored, so every sweep sees all three ids.
        /// </summary>
        public Task<IReadOnlyList<Guid>> EnumerateEntityIdsAsync(string tenantId, int limit, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<Guid>>([Good, Bad, Other]);
        public Task<IReadOnlyDictionary<string, object>> BuildContextAsync(string tenantId, Guid entityId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyDictionary<string, object>>(new Dictionary<string, object>
            {
                ["channel"] = entityId == Other ? "wholesale" : "retail",
                ["value.qty"] = entityId == Good ? "5" : "500",
            });
    }

    private sealed class Store : IValidationRuleStore
    {
        public List<ValidationRuleVersion> Rows { get; } = [];
        /// <summary>
        /// Throws, so any tested path that reached it would fail.
        /// </summary>
        public Task<IReadOnlyList<ValidationRuleVersion>> GetActiveAsync(string tenantId, string pluginKey, CancellationToken ct = default) =>
            throw new NotSupportedException();
        public Task<IReadOnlyList<ValidationRuleVersion>> GetHistoryAsync(string tenantId, string ruleCode, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ValidationRuleVersion>>(Rows.Where(r => r.Rule.Code == ruleCode).OrderByDescending(r => r.Version).ToList());
        public Task<int> AppendVersionAsync(string tenantId, ValidationRule rule, bool retired = false, CancellationToken ct = default)
        {
            // Versions count every row in the store, whatever its rule code, which equals a
            // per-rule count only while one rule is stored.
            Rows.Add(new(rule, Rows.Count + 1, retired, DateTime.UtcNow));
            return Task.FromResult(Rows.Count);
        }
    }
}
