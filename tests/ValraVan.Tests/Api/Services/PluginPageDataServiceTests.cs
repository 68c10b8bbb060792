/*
 * Checks that a plugin page's data fetch goes through the plugin registry's ExecuteAsync and that
 * the service turns the registry result into a JSON document or an exception. A fake registry
 * records every request it receives into a list and answers with one fixed PluginResult. Each test
 * can then inspect both the data returned and the request the service built.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Api.Services;
using ValraVan.Domain.Entities;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Plugin.Abstractions;
using ValraVan.Storage.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Services;

namespace ValraVan.Tests.Api.Services;

/// <summary>Plugin pages fetch their data through the plugin registry, as the viewer, on the UI channel.</summary>
public sealed class PluginPageDataServiceTests
{
    /// <summary>
    /// The viewer scope whose user and tenant ids the request context is expected to carry.
    /// </summary>
    private static readonly UiScopeContext Viewer = new() { UserId = "u1", TenantId = "t1" };

    private static PluginPageDataService Build(PluginResult result, List<PluginRequest> seen)
    {
        // Only ExecuteAsync calls are answered and recorded. args[1] is cast to PluginRequest, so
        // the request must be that call's second argument. Any other member called on the registry
        // gets null.
        var (registry, _) = Fake<IPluginRegistry>.Create((name, args) =>
        {
            if (name != nameof(IPluginRegistry.ExecuteAsync)) return null;
            seen.Add((PluginRequest)args[1]!);
            return result;
        });
        // The tenant context and tenant repository are plain fakes, and these tests give them no
        // behaviour.
        var (tenants, _) = Fake<ITenantContext>.Create();
        var (repository, _) = Fake<IRepository<Tenant>>.Create();
        return new PluginPageDataService(registry, tenants, repository, NullLogger<PluginPageDataService>.Instance);
    }

    [Fact]
    public async Task Items_become_one_array_and_the_request_carries_the_action_and_viewer()
    {
        var seen = new List<PluginRequest>();
        var service = Build(new PluginResult
        {
            Success = true,
            Items = [JsonDocument.Parse("""{"id":1}"""), JsonDocument.Parse("""{"id":2}""")],
        }, seen);

        var data = await service.FetchAsync("shop", "list-orders", Viewer, new() { ["page"] = "2" });

        // Two item documents come back as one JSON array, in their original order and written
        // without whitespace.
        Assert.Equal("""[{"id":1},{"id":2}]""", data.RootElement.GetRawText());
        var request = Assert.Single(seen);
        // The action name and the extra page parameter both land as string properties of the one
        // Parameters object.
        Assert.Equal(("list-orders", "2"), (request.Parameters!.RootElement.GetProperty("action").GetString(),
            request.Parameters.RootElement.GetProperty("page").GetString()));
        Assert.Equal(("u1", "t1", ValraVan.Plugin.Abstractions.Consent.CallerChannel.Ui),
            (request.Context!.UserId, request.Context.TenantId, request.Context.CallerChannel));
    }

    [Theory]
    [InlineData("CONSENT_REQUIRED", typeof(PluginConsentRequiredException))]
    [InlineData("BOOM", typeof(PluginOperationFailedException))]
    public async Task A_failed_result_raises_a_consent_challenge_or_a_plain_failure(string code, Type expected)
    {
        var service = Build(new PluginResult { Success = false, Error = "no", ErrorCode = code }, []);

        // ThrowsAnyAsync also accepts derived types, so the exact type is compared afterwards.
        // CONSENT_REQUIRED must give the consent exception, and the other code gives the plain
        // failure.
        var ex = await Assert.ThrowsAnyAsync<PluginOperationFailedException>(
            () => service.FetchAsync("shop", "pay", Viewer));

        Assert.Equal(expected, ex.GetType());
    }
}
