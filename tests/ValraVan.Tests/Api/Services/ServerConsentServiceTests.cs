/*
 * Tests drive ServerConsentService through the IUiConsentService interface over a real
 * FileConsentStore, while the plugin registry, manifest ops and audit logger are fakes and
 * authentication is an empty principal. Each test builds its own store on the path in _file, adds
 * or removes rules and reads them back with ListAllAsync to check level, source and operation
 * text. The last test writes a truncated JSON file first and checks that constructing the store
 * fails without touching the file. Dispose deletes the file after every test.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using ValraVan.Api.Services;
using ValraVan.Application.Abstractions.Actions;
using ValraVan.Application.Audit;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host.Consent;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Tests.Api.Services;

/// <summary>The consent-rules page over the file consent store: levels and tiers survive the round trip.</summary>
public sealed class ServerConsentServiceTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, and xUnit creates a new class instance
    /// for each test, so every test gets its own file path.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"valravan-consent-{Guid.NewGuid():N}.json");

    [Fact]
    public async Task A_rule_added_here_lists_as_a_user_rule_with_its_level_and_removes_by_default()
    {
        using var store = new FileConsentStore(_file);
        // TestIdentity is given user "u1" and tenant "t1" here; the tenantless test below passes
        // null for the tenant instead.
        IUiConsentService service = new ServerConsentService(store, Fake<IPluginRegistry>.Create().Object,
            Fake<IPluginManifestOps>.Create().Object, new TestIdentity("u1", "t1"), new Anonymous(),
            Fake<IAuditLogger>.Create().Object);

        // An expiry one minute in the past is refused with ArgumentException, so when the next add
        // succeeds the list holds exactly one rule.
        await Assert.ThrowsAsync<ArgumentException>(() => service.AddRuleAsync(
            new UiAddConsentRuleRequest("shop", "sync-orders", UiConsentLevel.Allow, DateTime.UtcNow.AddMinutes(-1))));
        await service.AddRuleAsync(new UiAddConsentRuleRequest("shop", "sync-orders", UiConsentLevel.AllowOtp, null));

        var rule = Assert.Single(await service.ListAllAsync());
        // Comparing tuples checks four fields in one assertion; a rule added through this service
        // must list with source User.
        Assert.Equal(("shop", "sync-orders", UiConsentLevel.AllowOtp, UiConsentRuleSource.User),
            (rule.PluginName, rule.OperationDisplay, rule.Level, rule.Source));

        // The capability is taken from the listed rule rather than built here, so the removal
        // matches whatever capability the service stored.
        await service.RemoveRuleAsync(rule.PluginName, rule.Capability, rule.OperationDisplay);
        Assert.Empty(await service.ListAllAsync());
    }

    [Fact]
    public async Task Rules_for_two_operations_of_one_plugin_are_both_kept()
    {
        using var store = new FileConsentStore(_file);
        IUiConsentService service = new ServerConsentService(store, Fake<IPluginRegistry>.Create().Object,
            Fake<IPluginManifestOps>.Create().Object, new TestIdentity("u1", "t1"), new Anonymous(),
            Fake<IAuditLogger>.Create().Object);

        await service.AddRuleAsync(new UiAddConsentRuleRequest("shop", "sync-orders", UiConsentLevel.AllowOtp, null));
        // Same plugin but a different operation: the second add must not replace the first rule.
        await service.AddRuleAsync(new UiAddConsentRuleRequest("shop", "refund", UiConsentLevel.Block, null));

        // Sorting by operation text makes the check independent of list order, and "refund" sorts
        // before "sync-orders".
        Assert.Equal([("refund", UiConsentLevel.Block), ("sync-orders", UiConsentLevel.AllowOtp)],
            (await service.ListAllAsync()).Select(r => (r.OperationDisplay, r.Level)).OrderBy(r => r.OperationDisplay));
    }

    [Fact]
    public async Task Without_a_tenant_removing_a_free_form_operation_keeps_the_other_operations_rule()
    {
        using var store = new FileConsentStore(_file);
        IUiConsentService service = new ServerConsentService(store, Fake<IPluginRegistry>.Create().Object,
            Fake<IPluginManifestOps>.Create().Object, new TestIdentity("u1", null), new Anonymous(),
            Fake<IAuditLogger>.Create().Object);
        await service.AddRuleAsync(new UiAddConsentRuleRequest("shop", "sync-orders", UiConsentLevel.AllowOtp, null));
        await service.AddRuleAsync(new UiAddConsentRuleRequest("shop", "refund", UiConsentLevel.Block, null));

        // The capability is passed as null (the null-forgiving operator only silences the
        // compiler), so the match rests on plugin and operation text, and only the "sync-orders"
        // rule may go.
        await service.RemoveRuleAsync("shop", null!, "sync-orders");

        Assert.Equal("refund", Assert.Single(await service.ListAllAsync()).OperationDisplay);
    }

    [Fact]
    public async Task A_consent_file_cut_short_fails_to_load_and_is_left_as_it_was()
    {
        // The JSON stops before its closing brace and bracket, so it cannot be parsed.
        const string cutShort = "[{\"pluginName\":\"shop\",\"operationString\":\"sync-orders\",\"level\":\"allow\"";
        await File.WriteAllTextAsync(_file, cutShort);

        Assert.Throws<InvalidDataException>(() => new FileConsentStore(_file));
        // The text must be unchanged after the failed load, so a bad file is neither rewritten nor
        // reset.
        Assert.Equal(cutShort, await File.ReadAllTextAsync(_file));
    }

    /// <summary>
    /// File.Delete does not throw when the file is missing, so this is fine for tests that never
    /// create it.
    /// </summary>
    public void Dispose() => File.Delete(_file);

    /// <summary>
    /// A ClaimsIdentity built with no authentication type is unauthenticated, so this provider
    /// reports a signed-out caller.
    /// </summary>
    private sealed class Anonymous : AuthenticationStateProvider
    {
        public override Task<AuthenticationState> GetAuthenticationStateAsync()
            => Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity())));
    }
}
